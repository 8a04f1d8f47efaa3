/*
 * Wraps one file found on a card as a selected mpnCardFile. Its parent folder serves as the card
 * id, and its size, rounded to whole KB, is stored in Properties.
 */
using System;
using System.Globalization;
using System.IO;

namespace TorraNor.LandeFen.CardManagers.AgLeader
{
    public class YLDApplicationCardFile : TorraNor.LandeFen.CardManager.mpnCardFile
    {
        public YLDApplicationCardFile(string key, FileInfo fileInfo, TorraNor.LandeFen.CardManager.mpnCardReader reader)
            : base(key, reader)
        {
            FileInfo = fileInfo;

            FullPath = fileInfo.FullName;
            Selected = true;

            Name = Path.GetFileName(FullPath);
            CardID = fileInfo.Directory.FullName; // parent folder
            Properties.Set("CardID", CardID);
           
            //AG Leader doesn't have a card identifier string.
            //convert the file size into KB
            var cardSizeInKB = (long)((System.Convert.ToDouble(fileInfo.Length, NumberFormatInfo.InvariantInfo) + 512) / 1024D);
            Properties.Set("Size", string.Format("{0} KB", cardSizeInKB.ToString()));

            Season = "0"; // untouched
        }

        internal FileInfo FileInfo { get; private set; }

        /// <summary>
        /// True whenever a FileInfo was supplied to the constructor.
        /// </summary>
        internal bool IsValid { get { return FileInfo != null; } }
    }
}
