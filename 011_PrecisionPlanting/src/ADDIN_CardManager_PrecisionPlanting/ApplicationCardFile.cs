/*
 * Wraps one planting data file found on a card as a selectable card file, naming it from its path
 * and storing its size, rounded to the nearest kilobyte, as the "Size" property.
 */
using TorraNor.LandeFen.CardManager;
using System;
using System.Globalization;
using System.IO;

namespace TorraNor.LandeFen.CardManagers.PrecisionPlanting
{
    public class ApplicationCardFile : mpnCardFile
    {
        //construction

        public ApplicationCardFile(string key, FileInfo fileInfo) : base(key)
        {
            FileInfo = fileInfo;
            FullPath = fileInfo.FullName;
            Selected = true;

            Name = Path.GetFileName(FullPath);
            // Adding 512 before dividing by 1024 rounds to the nearest KB: 1536 bytes gives 2, 500
            // bytes gives 0.
            var fileKB = (long)((Convert.ToDouble(fileInfo.Length, NumberFormatInfo.InvariantInfo) + 512) / 1024);
            Properties.Set("Size", string.Format("{0} KB", fileKB.ToString()));
            Season = Properties["Season"] != null ? Properties["Season"].ToString() : "0";
        }

        //internal properties

        internal FileInfo FileInfo { get; set; }
        internal DateTime Date { get; set; }

        internal bool IsValid { get { return FileInfo != null; } }
    }
}
