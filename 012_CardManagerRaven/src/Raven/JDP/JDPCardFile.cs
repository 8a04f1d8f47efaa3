/*
 * Describes one JDP card file on disk. The constructor fills the card's name, ID, size property
 * and date from the file itself, and sets placeholder values for season and task.
 */
using TorraNor.LandeFen.CardManager;
using TorraNor.Utilities;
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.IO.Compression;
using TorraNor.FieldOps;
using Newtonsoft.Json;
using TorraNor.GIS;

namespace TorraNor.LandeFen.CardManagers.Raven
{
    public class JDPCardFile : mpnCardFile
    {
        public JDPCardFile(string key, FileInfo fileInfo, mpnCardReader reader) : base(key, reader)
        {
            string dir = Path.GetDirectoryName(fileInfo.FullName);
            FileInfo = fileInfo;
            FullPath = FileInfo.FullName;
            Selected = true;
            Name = Path.GetFileNameWithoutExtension(FullPath);
            CardID = FullPath;
            Properties.Set("CardID", CardID);
            // Rounds the byte length to the nearest kilobyte: 1536 bytes gives (1536+512)/1024 =
            // 2, while 1535 gives 1.
            long num = (long)((Convert.ToDouble(FileInfo.Length, NumberFormatInfo.InvariantInfo) + 512.0) / 1024.0);
            Properties.Set("FileSize", $"{num} KB");
            Season = "0";
            Task = "Unknown";

            Date = fileInfo.LastWriteTime;
        }

        internal FileInfo FileInfo { get; }
        /// <summary>
        /// Uses the file's last write time whenever the base date is null.
        /// </summary>
        public override DateTime? Date
        {
            get
            {
                DateTime? Date1 = base.Date;
                return Date1 ?? FileInfo.LastWriteTime;
            }
        }
        /// <summary>
        /// Valid exactly when a file was supplied.
        /// </summary>
        internal bool IsValid { get { return FileInfo != null; } }
    }
}
