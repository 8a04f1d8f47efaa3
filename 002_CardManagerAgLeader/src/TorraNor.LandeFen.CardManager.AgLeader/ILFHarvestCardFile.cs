/*
 * Wraps one harvest file from a card as a card-file entry for the host. It records the file's path
 * and name, uses the parent folder as the card ID, marks the file selected, and publishes CardID
 * and a rounded size as properties.
 */
using System;
using System.Globalization;
using System.IO;

using TorraNor.LandeFen.CardManager;
using TorraNor.GIS.Data;

namespace TorraNor.LandeFen.CardManagers.AgLeader
{
    public class ILFHarvestCardFile : mpnCardFile
    {
        public ILFHarvestCardFile(string key, FileInfo fileInfo, mpnCardReader reader)
            : base(key, reader)
        {
            FileInfo = fileInfo;

            FullPath = fileInfo.FullName;
            Selected = true;
            Name = Path.GetFileName(FullPath);
            CardID = fileInfo.Directory.FullName;

            // the host expects some special properties where ever possible
            Properties.Set("CardID", CardID);

            // Adding 512 bytes before the truncating cast rounds to the nearest KB, e.g. 1536
            // bytes gives 2048 / 1024 = 2 KB.
            var sizeKB = (long)((Convert.ToDouble(fileInfo.Length, NumberFormatInfo.InvariantInfo) + 512) / 1024d);
            Properties.Set("Size", string.Format("{0} KB", sizeKB.ToString()));

            Season = "0";
        }

        internal FileInfo FileInfo { get; }

        internal bool IsValid => FileInfo != null;
    }
}
