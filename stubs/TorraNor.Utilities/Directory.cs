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

        /// <summary>Copies the folder with its subfolders into the target folder, over files already there.</summary>
        public static void CopyDirectory(string source, string target)
        {
            CopyDirectory(source, target, true, true);
        }

        /// <summary>Deletes the folder (with its content when <paramref name="recursive"/>) if it is there.</summary>
        public static void DeleteDirectory(string folder, bool recursive)
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive);
        }

        /// <summary>The bytes of the folder's files, its subfolders' too with <see cref="SearchOption.AllDirectories"/>.</summary>
        public static long GetDirectorySize(this string folder, SearchOption searchOption)
        {
            long size = 0;
            foreach (string file in Directory.GetFiles(folder, "*", searchOption))
                size += new FileInfo(file).Length;
            return size;
        }
    }

    public static class mpnFileUtilities
    {
        /// <summary>Copies the folder into the target folder: as a subfolder of its own name when <paramref name="includeFolder"/>, else its content.</summary>
        public static void CopyFolder(string source, string target, bool recursive, bool overwrite, bool includeFolder)
        {
            mpnDirectory.CopyDirectory(source, includeFolder ? Path.Combine(target, Path.GetFileName(Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar))) : target, recursive, overwrite);
        }
    }
}
