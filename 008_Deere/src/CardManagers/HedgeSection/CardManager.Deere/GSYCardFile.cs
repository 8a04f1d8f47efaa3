using log4net;
using TorraNor.LandeFen.CardManager;
using System;
using System.Globalization;
using System.IO;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    public class GSYCardFile : mpnCardFile
    {
        /// <summary>
        /// A file is selected by default. Its season is "0" until something sets a real one.
        /// </summary>
        public GSYCardFile(string key, FileInfo fileInfo, string subFolder, mpnCardReader reader) : base(key, reader)
        {
            FileInfo = fileInfo;

            FullPath = fileInfo.FullName;

            this.Selected = true;

            // subfolder is the folder under the GSY folder that contains the operation.  It can be a day if grouped by days
            this.Properties["SubFolder"] = subFolder;

            Name = System.IO.Path.GetFileNameWithoutExtension(FullPath);
            // Rounds to the nearest KB: 1536 bytes gives 2 KB and 1535 bytes gives 1 KB.
            var length = (long)(((System.Convert.ToDouble(fileInfo.Length, NumberFormatInfo.InvariantInfo) + 512.0) / 1024.0));

            this.Properties.Set("Size", $"{length} KB");

            this.Season = "0";
        }

        internal FileInfo FileInfo { get; }

        /// <summary>
        /// Returns an empty string when the property was never set.
        /// </summary>
        internal string SubFolder => Properties["SubFolder"] == null ? string.Empty : Properties["SubFolder"].ToString();

        internal bool IsValid => FileInfo != null;
    }
}
