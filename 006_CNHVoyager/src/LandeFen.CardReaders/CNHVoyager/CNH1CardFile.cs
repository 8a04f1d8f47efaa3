/*
 * Wraps one file reported by the CNH device driver as a selectable card file, taking its full path
 * and file name from the given FileInfo and fixing Season at "0"; IsValid only checks that
 * FileInfo was supplied.
 */
using System.IO;

using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager
{
    public class CNH1CardFile : mpnCardFile
    {
        public CNH1CardFile(string key, FileInfo fileInfo, mpnCardReader reader) : base(key, reader)
        {
            FileInfo = fileInfo;

            FullPath = fileInfo.FullName;
            Selected = true;
            Name = Path.GetFileName(FullPath);
            Season = "0";
        }

        internal FileInfo FileInfo { get; }

        internal bool IsValid
        {
            get
            {
                return FileInfo != null;
            }
        }
    }
}
