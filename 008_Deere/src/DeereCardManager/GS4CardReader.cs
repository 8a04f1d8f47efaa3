/*
 * Reads Deere GS4 cards: it finds card roots whose path contains a JD-Data\log folder, matches
 * each logged dataset to one source file, and tags the resulting card files with the monitor brand
 * and model. Archive copies the selected log files into archive sets grouped by task and season,
 * keeping each file's path from JD-Data onward. SplitData copies .jdl files into numbered folders
 * of a bounded total size and rebuilds the JD-Data\log layout inside each one. The constructor
 * sets a default split size of 10 MB, which SplitData uses when no size is passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using ApplicationDataModel = AgGateway.ADAPT.ApplicationDataModel.ADM.ApplicationDataModel;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.Utilities;
using TorraNor.Utilities.UI;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    public class GS4CardReader : ADAPTCardReader
    {
        /// <summary>
        /// Pattern for card locations. The named group "card" captures the folder prefix in front
        /// of the jd-data\log segment, which may be in any case. Further folders may follow that
        /// segment.
        /// </summary>
        private static readonly string GS4 =

            @"^(?<card>                 # Named capture group, used to extract card location 
               (?:[a-zA-Z]:\\|\\\\|..\\)     # Will match either a single-char drive name or UNC path or relative path
               (?:[^\:*?<>""|]+\\)*)    # Zero or more directory(s) (with trailing backslash)
               (?:(?i)jd-data\\log)         # The path must contain this literal (case insensitive)
               (?:\\[^\:*?<>""|]+)*     # The path can include zero or more folders below the literal
            $";

        public GS4CardReader(string baseFolder, GS4CardManager manager, IPlugin plugin, ADAPTResourceFactory factory, mpnCardOptions options = null) 
            : base(baseFolder, manager, new Guid("7C5D3621-49AA-4819-83DC-62EC21FA8264"), plugin, factory, options)
        {
            // HasData is true as soon as one JD-Data directory exists anywhere below the base
            // folder. Any() stops the enumeration at the first match.
            HasData = FindData(baseFolder).Any();
            SplitDefinition = new SplitParameters { DataSizeMB = 10 };
        }

        protected override IEnumerable<string> FindData(string baseFolder)
        {
            return mpnCardReader.EnumerateValidDirectories(baseFolder, "JD-Data", SearchOption.AllDirectories);
        }

        protected override string GetFileLocation(LoggedData loggedData, ApplicationDataModel model, string cardLocation)
        {
            // The key from the base class is used as a wildcard fragment, so any file below the
            // card whose name contains it is a candidate.
            var fileKey = GetFileKey(loggedData, model, cardLocation);
            var possibleFiles = mpnCardReader.EnumerateValidFiles(cardLocation, "*" + fileKey + "*", SearchOption.AllDirectories).ToArray();
            if (possibleFiles.Length == 1)
            {
                return possibleFiles.Single();
            }
            // Both zero and several matches land here, and the card folder itself is returned in
            // place of a file path.
            _logger.Error("Unable to reconcile GS4 data to its constituent files.  Data will not archive correctly.");
            return cardLocation;
        }

        protected override ADAPTCardFile CreateADAPTCardFile(string key, string fileLocation, string cardLocation, LoggedData data, ApplicationDataModel model, ADAPTResourceFactory resourceFactory)
        {
            return new DeereADAPTCardFile(key, fileLocation, cardLocation, data, model, resourceFactory, this)
                                                                    {   MonitorBrand = "Deere",
                                                                        MonitorModel = "GS4" };
        }

        public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
        {
            return ProcessOneFileType(callback);
        }

        public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData, string comment, int? cropYear, bool disableSplitting = false)
        {
            var callbackHelper = new mpnCallbackForwarder(callback);
            var result = new mpnArchiveResult(archive);

            var archiveSets = new mpnArchiveSetList();

            try
            {
                foreach (var file in Files.Where(c => c.Selected))
                {
                    var fileInfo = new FileInfo(file.FullPath);
                    // Files of 0x2800 bytes (10240) or less are never archived.
                    if (fileInfo.Length <= 0x2800) continue;

                    if (onlyNewData && archive.HasFile(CardManager.Key, file.Key)) continue;

                    // Only the most recently created set for this task and season is reused. Older
                    // sets for the same pair are not reconsidered.
                    var archiveSet = archiveSets.FindLastByTaskNameAndSeason(file.Task, file.Season);

                    // && binds tighter than ||, so a new set is always made when none exists, and
                    // is made for an existing set only when splitting is enabled and
                    // ShouldSplitArchive asks for it.
                    if (archiveSet == null || !disableSplitting && ShouldSplitArchive(archiveSet))
                    {
                        archiveSet = CreateArchiveSet(archive, file, cropYear, file.Task, comment);
                        archiveSets.Add(archiveSet);
                    }

                    // The check runs across every set built so far, so a file key can enter at
                    // most one set per run.
                    if (archiveSets.Any(set => set.ContainsFile(set.ArchiveSetKey, file.Key)))
                    {
                        _logger.Warn("Skipping file already added to archiveSet: fileKey = '" + file.Key + "'");
                        continue;
                    }
                    else
                    {
                        var dirName = Path.GetDirectoryName(file.FullPath);
                        // This keeps the path from the first case-sensitive "JD-Data" onward, so
                        // the raw folder mirrors the card layout below that point.
                        var relativePath = dirName.Substring(dirName.IndexOf("JD-Data"));
                        var path = Path.Combine(archiveSet.RawFolder, relativePath);
                        Directory.CreateDirectory(path);
                        File.Copy(file.FullPath, Path.Combine(path, Path.GetFileName(file.FullPath)));

                        _logger.Debug(String.Format("Adding file to archiveSet {0}: fileKey = '{1}'", archiveSet.ArchiveSetKey, file.Key));
                        // The size is recorded in whole kilobytes, with the remainder dropped; for
                        // example, 20999 bytes is recorded as 20.
                        archiveSet.AddFile(file.Key, (int)(fileInfo.Length / 1024));
                    }
                }

                foreach (var archiveSetRow in archiveSets)
                {
                    result.ArchiveSets.Add(archiveSetRow);
                }
            }
            catch (Exception exception)
            {
                _logger.Error(exception.Message, exception);
                // Sets built before the failure are still returned, and the last one carries a
                // warning that names the exception.
                if (archiveSets.Count > 0)
                {
                    result.ArchiveSets.AddRange(archiveSets);
                    result.AddArchiveSetMessage(archive, archiveSets.Last().ArchiveSetKey, "", ArchiveDataSet.MessageType.Warning, $"Archiving stopped: {exception.Message}", "");
                }
            }

            return result;
        }

        public override bool CanSplitData
        {
            get { return true; }
        }

        public override List<string> SplitData(string sourceDataLocation, string outputDirectory, double? splitSizeInMB = null, int? splitFilesCount = null)
        {
            long sizeInBytes = 0;
            string outputDirectoryPath = null;
            string sourceDataSubFolder;
            var j = 0;
            var listOutput = new List<string>();

            // Files are taken in path order, so the split folders fill in a repeatable sequence.
            foreach (var logFile in Directory.GetFiles(sourceDataLocation, "*.jdl", SearchOption.AllDirectories).OrderBy(filename => filename))
            {
                var sn = Path.GetFileName(Path.GetDirectoryName(logFile));

                // A file directly in a folder named log keeps JD-Data\log. Any other parent folder
                // name becomes a subfolder of JD-Data\log.
                if (!sn.Equals("log", StringComparison.OrdinalIgnoreCase))
                {
                    sourceDataSubFolder = Path.Combine("JD-Data", "log", sn);
                }
                else {
                    sourceDataSubFolder = Path.Combine("JD-Data", "log");
                }

                var fi = new FileInfo(logFile);
                // Files of 15 KB (15360 bytes) or less are skipped and do not count toward the
                // size.
                if (fi.Length <= 0xF * 1024) continue;

                sizeInBytes += fi.Length;
                // A new split starts with the first file, or when adding this file would pass the
                // limit. For example, with a 10 MB limit, a 6 MB file opens folder "0", and a
                // following 5 MB file makes the total 11 MB, so it opens folder "1" and the count
                // restarts at 5 MB.
                if (outputDirectoryPath == null || sizeInBytes > (splitSizeInMB ?? SplitDefinition.DataSizeMB) * 1024 * 1024)
                {
                    var splitDirectory = Path.Combine(outputDirectory, (j++).ToString());
                    // The subfolder is fixed when the split starts, so later files in the same
                    // split go there even if their own parent folder differs.
                    outputDirectoryPath = Path.Combine(splitDirectory, sourceDataSubFolder);
                    sizeInBytes = fi.Length;
                    Directory.CreateDirectory(outputDirectoryPath);

                    // this is our new split directory --> add it to the list
                    listOutput.Add(splitDirectory);
                }
                // Overwrite is allowed, so files with the same name in one split folder replace
                // each other.
                File.Copy(logFile, Path.Combine(outputDirectoryPath, Path.GetFileName(logFile)), true);

            }
            // The list holds one numbered split folder per split, in creation order, and is empty
            // when no file passes the size filter.
            return listOutput;
        }

        protected override IEnumerable<string> GetCardLocations(string rootFolder)
        {
            var cardLocations = new List<string>();
            try
            {
                cardLocations.AddRange(mpnCardLocator.GetCardLocationsRegex(rootFolder, GS4, "card", "*.jdl"));
            }
            catch (Exception ex)
            {
                // The error is logged rather than thrown, so callers get only the locations
                // collected before the failure.
                _logger.Error("Error attempting to process folder: " + rootFolder, ex);
            }
            return cardLocations;
        }
    }
}
