/*
 * Describes one Raven card found on disk, filling the host's card-file fields from the
 * advanced.xml in the card's directory. The constructor fully reads that file and picks the major
 * task type from the first implement. For application jobs, it retypes solution products in every
 * region segment as spray material. Grower, farm, field, task and start date come from the XML,
 * while the file size and the date fallbacks come from the FileInfo.
 */
using TorraNor.LandeFen.CardManager;
using TorraNor.Utilities.Xml;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TorraNor.LandeFen.CardManagers.Raven
{
    public class BaseCardFile : mpnCardFile
    {
        public BaseCardFile(string key, FileInfo fileInfo, DirectoryInfo directoryInfo, mpnCardReader reader) : base(key, reader)
        {
            DirectoryInfo = directoryInfo;
            FileInfo = fileInfo;
            this.FullPath = this.FileInfo.FullName;
            Selected = true;

            Name = System.IO.Path.GetFileNameWithoutExtension(FullPath);
            // The card is identified by its directory's full path, which is also stored as the
            // CardID property.
            CardID = directoryInfo.FullName;
            Properties.Set("CardID", CardID);

            var avpFilename = Path.Combine(this.DirectoryInfo.FullName, "advanced.xml");
            this.AvpFile = AvpFile.ReadAvpFile(avpFilename);

            if (this.AvpFile.Implements.Count > 0)
            {
                // Only the first implement decides the task type. A combine harvester means grain
                // harvest, and any other type, including Unknown, means application.
                if (this.AvpFile.Implements[0].ImplementType == ImplementType.CombineHarvester)
                {
                    this.MajorTaskType = MajorTaskType.GrainHarvest;
                }
                else
                {
                    this.MajorTaskType = MajorTaskType.Application;
                    // Set spray products from Combo to Liquid for Raven
                    foreach (var region in this.AvpFile.Regions)
                    {
                        foreach (ImplementSegment segment in region.ImplementSegments)
                        {
                            foreach (mpnCardProduct product in segment.Products)
                            {
                                if (product.Type == Utilities.Data.mpnProductType.Solution)
                                {
                                    product.Type = Utilities.Data.mpnProductType.SprayMaterial;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                this.MajorTaskType = MajorTaskType.None;
            }

            Grower = this.AvpFile.GrowerName;
            Farm = this.AvpFile.FarmName;
            Field = this.AvpFile.FieldName;
            Task = this.AvpFile.JobName;
            Date = this.AvpFile.StartDate.DateTime;
            // Rounds to the nearest KB. For example, 1536 bytes gives (1536+512)/1024 = 2, while
            // 1535 bytes gives 1.999, which is truncated to 1.
            var fileSizeKb = (long)((Convert.ToDouble(FileInfo.Length, NumberFormatInfo.InvariantInfo) + 512) / 1024);
            Properties.Set("FileSize", $"{fileSizeKb.ToString()} KB");
            Season = "0";
        }

        #region Properties
        internal DirectoryInfo DirectoryInfo { get; set; }
        internal FileInfo FileInfo { get; }
        public override DateTime? Date
        {
            // Falls back to the file's last write time when the base has no date.
            get { return base.Date ?? FileInfo.LastWriteTime; }
        }
        public override DateTime DefaultDate
        {
            get { return FileInfo.LastWriteTime; }
        }

        internal MajorTaskType MajorTaskType { get; private set; }
        internal AvpFile AvpFile { get; private set; }
        internal bool IsValid
        {
            get { return (this.FileInfo != null); }
        }
        #endregion
    }
}
