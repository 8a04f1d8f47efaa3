// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager.mpnCardLocator, which finds the card locations under a folder by a
// regular expression on the folders that hold a card's files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorraNor.LandeFen.CardManager
{
    public static class mpnCardLocator
    {
        /// <summary>
        /// The card locations under the root folder (itself included): for each folder holding files of the target pattern whose path the
        /// pattern matches (whitespace and # comments in it are ignored), the path its group of that name captures. The readers' patterns
        /// are written for Windows paths ("C:\..." or "\\server\..."), so elsewhere a path is matched in that form, its root as "\\"
        /// ("/media/card/RCD" as "\\media\card\RCD"), and the location captured is given back as a path of this system.
        /// </summary>
        public static IEnumerable<string> GetCardLocationsRegex(string rootFolder, string pattern, string groupName, string targetFilePattern)
        {
            var regex = new Regex(pattern, RegexOptions.IgnorePatternWhitespace);
            var locations = new List<string>();
            if (!Directory.Exists(rootFolder))
                return locations;

            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive };
            IEnumerable<string> folders = new[] { Path.GetFullPath(rootFolder) }.Concat(Directory.EnumerateDirectories(rootFolder, "*", options).Select(Path.GetFullPath));
            foreach (string folder in folders.Where(f => Directory.EnumerateFiles(f, targetFilePattern, new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive }).Any()))
            {
                Match match = regex.Match(ToWindowsPath(folder));
                if (match.Success && match.Groups[groupName].Success)
                {
                    string location = FromWindowsPath(match.Groups[groupName].Value);
                    if (!locations.Contains(location))
                        locations.Add(location);
                }
            }
            return locations.OrderBy(l => l, StringComparer.Ordinal).ToList();
        }

        private static bool IsWindows => Path.DirectorySeparatorChar == '\\';

        private static string ToWindowsPath(string path)
        {
            return IsWindows ? path : @"\\" + path.TrimStart('/').Replace('/', '\\');
        }

        private static string FromWindowsPath(string path)
        {
            return IsWindows ? path : "/" + path.Substring(2).Replace('\\', '/');
        }
    }
}
