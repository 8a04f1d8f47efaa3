/*
 * Wraps one file found on a PFL card, setting its path, name and selection from the given
 * FileInfo. It records the size as rounded kilobytes and uses "0" as the season. IsValid only
 * checks that a FileInfo is present.
 */
using TorraNor.LandeFen.CardManager;
using System;
using System.Globalization;

namespace TorraNor.LandeFen.CardManagers.AgLeader
{
    public class PFLCardFile : mpnCardFile
    {
        public PFLCardFile(string key, System.IO.FileInfo fileInfo, mpnCardReader reader)
            :base(key, reader)
        {
            FileInfo = fileInfo;
            FullPath = fileInfo.FullName;
            Selected = true;
            Name = System.IO.Path.GetFileName(FullPath);
            // Adding 512 before dividing rounds to the nearest kilobyte, so 1536 bytes becomes 2
            // KB and 511 bytes becomes 0 KB.
            var sizeInK = (long)((Convert.ToDouble(fileInfo.Length, NumberFormatInfo.InvariantInfo) + 512) / 1024);
            Properties.Set("Size", string.Format("{0} KB", sizeInK.ToString()));
            Season = "0";
        }
        internal System.IO.FileInfo FileInfo {get;}
        internal bool IsValid
        {
            get
            {
                return FileInfo != null;
            }
        }
    }
}
