/*
 * Represents one FODM file found on a card. It copies the file's path, name and creation time into
 * the base card-file fields so the reader can list, summarize and archive it.
 */
using System.IO;
using System.Reflection;
using log4net;
using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.FODMSummary
{
    public class FODMSummaryCardFile : mpnCardFile
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        internal FileInfo FileInfo { get; private set; }

        public FODMSummaryCardFile(string key, FileInfo fileInfo, mpnCardReader reader)
            : base(key, reader)
        {
            FileInfo = fileInfo;
            FullPath = fileInfo.FullName;
            Selected = true;
            Name = System.IO.Path.GetFileName(FullPath);
            Date = fileInfo.CreationTime;
            // These placeholder values are the task and season pair that Archive uses to look up
            // archive sets, so files that keep them share one set.
            Task = "Unknown";
            Season = "0";
        }

        internal bool IsValid
        {
            get
            {
                return FileInfo != null;
            }
        }
    }
}
