// Stand-in for the LandeFen host: TorraNor.Utilities.IO folder helpers.
using System.IO;

namespace TorraNor.Utilities.IO
{
    public static class mpnDirectory
    {
        /// <summary>Copies a folder's files, and its subfolders' when <paramref name="recursive"/>, into the target folder.</summary>
        public static void CopyDirectory(string source, string target, bool recursive, bool overwrite, bool skipHidden = false)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                if (!skipHidden || !File.GetAttributes(file).HasFlag(FileAttributes.Hidden))
                    File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite);
            }
            if (recursive)
            {
                foreach (string folder in Directory.GetDirectories(source))
                    CopyDirectory(folder, Path.Combine(target, Path.GetFileName(folder)), true, overwrite, skipHidden);
            }
        }
    }
}
