// Stand-in for the LandeFen host: TorraNor.Utilities.IO temporary files, file deletion, valid file names and MD5 hashes of files.
using System;
using System.IO;
using System.Security.Cryptography;

namespace TorraNor.Utilities.IO
{
    public static class mpnTempPath
    {
        /// <summary>The program's folder of temporary files, made when missing.</summary>
        public static string TorraNorTempPath => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "TorraNor")).FullName;

        /// <summary>A folder of that name in the program's folder of temporary files, made.</summary>
        public static string CreateTorraNorTempFolder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(TorraNorTempPath, name)).FullName;
        }
    }

    public static class mpnFile
    {
        /// <summary>Deletes the file where it is there.</summary>
        public static void DeleteFile(string path)
        {
            if (File.Exists(path))
                File.Delete(path);
        }

        /// <summary>The name with each character a Windows file name cannot hold replaced by '_'.</summary>
        public static string MakeValidFilename(string name)
        {
            return name.AsValidFilename(true);
        }
    }

    public class mpnMD5HashCalculator
    {
        /// <summary>The file's MD5 hash in hexadecimal.</summary>
        public string GetMD5HashFromFile(string path)
        {
            using (FileStream stream = File.OpenRead(path))
                return Convert.ToHexString(MD5.HashData(stream)).ToLowerInvariant();
        }
    }
}
