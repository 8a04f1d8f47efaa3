/*
 * Helpers shared by the Precision Planting readers. One repairs operation-region start times left
 * at or before the Unix epoch. The other decides whether a card folder holds Gen 1-2 data from its
 * .dat files and the numeric product code in the folder name, searching subfolders to a bounded
 * depth.
 */
using TorraNor.FieldOps;
using System;
using System.IO;
using System.Linq;

namespace TorraNor.LandeFen.CardManagers.PrecisionPlanting
{
    public static class Common
    {
        /// <summary>
        /// A start date on or before 1970-01-01 is replaced by the epoch plus the first positive
        /// UTC seconds value in the region's FCD; if no value is positive, the time is left
        /// unchanged.
        /// </summary>
        public static void Patch1970StartDates(mpnOpRegionRow opRegion)
        {
            var date19700101UTC = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            if (opRegion.StartTime.HasValue && (opRegion.StartTime.Value.Date - date19700101UTC).TotalSeconds <= 0)
            {
                var firstUtc = opRegion.FCD.UTCArray().FirstOrDefault(u => u > 0);
                if (firstUtc > 0)
                {
                    opRegion.StartTime = date19700101UTC.AddSeconds(firstUtc);
                }
            }
        }
        public static bool IsGen1_2(string sFolder, int recurseLevel)
        {
            if (Directory.Exists(sFolder))
            {
                try
                {
                    var dat_files = Directory.GetFiles(sFolder, "*.dat", SearchOption.TopDirectoryOnly);           //need this to distinguish multiple log OR incorrect subfolders
                    if (dat_files.Length > 0)
                    {
                        string dirName = Path.GetFileName(sFolder);
                        int dirNum;
                        if (int.TryParse(dirName, out dirNum))
                        {
                            // Integer division keeps the leading digits as a product code: folder
                            // "8001234" gives 8 and returns true, "10000042" gives 10 and returns
                            // false. Non-numeric names and unknown codes count as Gen 1-2.
                            int productCode = dirNum / 1000000;
                            switch (productCode)
                            {
                                case 8: //FIELDVUE 800
                                    return true;
                                case 10: //ONTRAC!, ONTRAC! Turbo, ONTRAC! Geode, 20/20
                                    return false;
                                case 30: //sf500
                                    return false;
                                default:
                                    return true;
                            }
                        }
                        else return true;
                    }
                    else if (recurseLevel > 0)
                    {
                        // Without .dat files here, each subfolder is tried with one level less and
                        // the first match wins; any I/O error lands in the empty catch and yields
                        // false.
                        var subffolders = Directory.GetDirectories(sFolder, "*", SearchOption.TopDirectoryOnly);
                        foreach (var subffolder in subffolders)
                        {
                            if (IsGen1_2(subffolder, recurseLevel - 1))
                            {
                                return true;
                            }
                        }
                    }
                }
                catch { }
            }
            return false;
        }
    }
}
