/*
 * Finds AgLeader ILF harvest files under a folder, archives the selected ones and converts them to
 * field operations through the FODM COM driver and device. GetFileList opens each folder holding
 * .ilf files with the device, keeps the entries whose Type mentions harvest, and wraps them as
 * ILFHarvestCardFile objects. The constructor runs it in a stop-early mode to set HasData, and
 * FilesCore runs it in full on first access. The _fodd and _device COM objects are created lazily
 * and shared by listing and processing. ProcessOneFileType reads one selected file at a time into
 * temporary FODM exports, imports them into a single harvest row and deletes each export.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.COM.FODM;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Editors;
using TorraNor.FieldOps.Enumerations;
using TorraNor.FieldOps.FODMImport;
using TorraNor.Resource;
using TorraNor.Resource.Data;
using TorraNor.Resource.Interfaces;
using TorraNor.Utilities;
using TorraNor.Utilities.IO;
using TorraNor.Utilities.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.AgLeader
{
    public class ILFHarvestCardReader : mpnFieldOpsCardReader
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Passed to the base constructor as this reader's identity.
        /// </summary>
        private static readonly Guid _key = new Guid("e0e04ac3-5c04-4407-9c8b-4047eb39b6bc");
        private static readonly Guid _hostID = new Guid("{571C785D-7703-4d9f-97DC-229F4C48B4F5}");
        /// <summary>
        /// These names serve both as card file property definitions and as keys into the FODM file
        /// properties.
        /// </summary>
        internal const string SizePropertyName = "Size";
        internal const string SerialPropertyName = "SerialNumber";
        internal const string VersionPropertyName = "Version";
        internal const string RecordsPropertyName = "Records";
        internal const string TypePropertyName = "Type";
        internal const string InternalIDPropertyName = "InternalID";
        internal const string CardIDPropertyName = "CardID";
        /// <summary>
        /// Created on demand from COM ProgIDs and reused by GetFileList and ProcessOneFileType;
        /// ProcessOneFileType sets _device to null when it finishes reading.
        /// </summary>
        private IfoDevice _device;
        private IfoFODD _fodd;
        public override string TypeOfFieldOps { get { return ""; } }
        private readonly string _foddProgID = "alFOD2.alHarvestDriver";
        /// <summary>
        /// Filled on first read of FilesCore and then reused.
        /// </summary>
        mpnCardFiles _files;
        
        public ILFHarvestCardReader(string baseFolder, mpnCardManager manager, mpnCardOptions options)
            : base(_key, baseFolder, manager, options)
        {
            // A cheap file-system check runs first, so the COM driver is loaded only when at least
            // one .ilf file exists somewhere below the folder.
            if (EnumerateValidFiles(baseFolder, "*.ilf", SearchOption.AllDirectories).Any())
            {
                HasData = GetFileList(BaseFolder, true).Any();
            }
        }

        protected override mpnCardFiles FilesCore
        {
            get
            {
                // Stays null while HasData is false, so Files yields null for a reader that found
                // nothing.
                if (_files == null && HasData)
                {
                    _files = GetFileList(BaseFolder, false);
                }
                return _files;
            }
        }

        /// <summary>
        /// Builds the card file list for every folder that holds .ilf files; with breakOnAny set,
        /// it takes at most the first harvest file in each folder, which is enough to decide
        /// HasData.
        /// </summary>
        mpnCardFiles GetFileList(string baseFolder, bool breakOnAny)
        {
            var cardFiles = new mpnCardFiles();
            // The nine definitions registered here also act as the filter for which FODM
            // properties are copied onto each card file below.
            cardFiles.PropertyDefinitions.AddPropertyDefinition(SeasonPropertyName, typeof(string), CardFileProperty.Sort);
            cardFiles.PropertyDefinitions.AddPropertyDefinition(SerialPropertyName, typeof(string), CardFileProperty.Sort);
            cardFiles.PropertyDefinitions.AddPropertyDefinition(RecordsPropertyName, typeof(string), CardFileProperty.Sort);
            cardFiles.PropertyDefinitions.AddPropertyDefinition(TypePropertyName, typeof(string));
            cardFiles.PropertyDefinitions.AddPropertyDefinition(SizePropertyName, typeof(string));
            cardFiles.PropertyDefinitions.AddPropertyDefinition(VersionPropertyName, typeof(string));
            cardFiles.PropertyDefinitions.AddPropertyDefinition(InternalIDPropertyName, typeof(string));
            cardFiles.PropertyDefinitions.AddPropertyDefinition(DatePropertyName, typeof(string));
            cardFiles.PropertyDefinitions.AddPropertyDefinition(CardIDPropertyName, typeof(string));

            try
            {
                if (Directory.Exists(baseFolder))
                {
                    // One location per distinct directory containing .ilf files, so the device is
                    // pointed at folders, not files.
                    var cards = GetCardLocations(baseFolder);
                    foreach (var card in cards)
                    {
                        if (_fodd == null)
                        {
                            // A driver that cannot be created or cast ends the whole listing
                            // through the catch below, leaving the list empty or partial.
                            _fodd = Activator.CreateInstance(Type.GetTypeFromProgID(_foddProgID)) as IfoFODD;
                            if (_fodd == null)
                            {
                                throw new ApplicationException("Unable to load AgLeader FODD");
                            }
                            // The context is set only when the driver is first created here.
                            _fodd.Context = "Yield";
                        }
                        if (_device == null)
                        {
                            _device = Activator.CreateInstance(Type.GetTypeFromProgID("FODM.foDevice")) as IfoDevice;
                        }
                        if (_device == null)
                        {
                            throw new ApplicationException("Unable to load FODM Device");
                        }

                        // The driver is loaded again for every folder before Folder is set, so the
                        // device lists that folder's files through the harvest driver.
                        _device.LoadDriver(_fodd);
                        _device.Folder = card;
                        foreach (IfoFile fodmFile in _device.Files)
                        {
                            // Matching ignores case and uses a substring test, so any Type value
                            // containing harvest is kept.
                            if (fodmFile.Properties[TypePropertyName].Value.ToLower().Contains("harvest"))
                            {
                                var fi = new FileInfo(fodmFile.FullPath);
                                var cf = new ILFHarvestCardFile(fodmFile.Key, fi, this);

                                cf.Season = fodmFile.Properties["Season"].Value;
                                cf.Date = fi.LastWriteTime;
                                // Task falls back to an empty string when the FODM file has no
                                // Task property.
                                cf.Task = fodmFile.Properties["Task"] != null ? fodmFile.Properties["Task"].Value : String.Empty;

                                foreach (IfoProperty prop in fodmFile.Properties)
                                {
                                    // Only properties whose key was registered as a definition
                                    // above are copied; other FODM properties are dropped.
                                    if (cardFiles.PropertyDefinitions.Contains(prop.Key))
                                    {
                                        cf.Properties[prop.Key] = prop.Value;
                                    }
                                }
                                cardFiles.Add(cf);
                                // This leaves only the loop over the current folder's files, so
                                // the loop over folders continues.
                                if (breakOnAny)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is logged, and the files gathered so far are still returned.
                _logger.Error("Error in " + this.Name + " Card Manager GetFilesCore(): " + e.Message, TorraNor.Utilities.Logging.mpnLogMsgType.Verbose, e);
            }

            return cardFiles;
        }

        public override string GetSummary()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            try
            {
                sb.Append(mpnCardSummaryFormatter.FormatTitle(this.Name, "red"));

                // Cards are taken from the selected files only, and each distinct CardID gets one
                // summary section.
                var cards = Files.Where(c => c.Selected).Select(c => ((ILFHarvestCardFile)c).CardID).Distinct();
                sb.Append(mpnCardSummaryFormatter.FormatCardCount(cards.Count()));
                foreach (var card in cards)
                {
                    sb.Append(mpnCardSummaryFormatter.FormatCardLocation(card));
                    // Counts and dates in a section cover every file of that card, selected or
                    // not.
                    var files = this.Files.Where(c => ((ILFHarvestCardFile)c).CardID == card).Cast<ILFHarvestCardFile>();
                    int selectedCt = files.Where(c => c.Selected).Count();

                    DateTime minInDate = DateTime.Now;
                    DateTime maxInDate = DateTime.Parse("1/1/1970");
                    // The min and max cannot fail on an empty set, because each card id comes from
                    // at least one file; a missing Date uses DefaultDate.
                    minInDate = files.Min(c => c.Date ?? c.DefaultDate);
                    maxInDate = files.Max(c => c.Date ?? c.DefaultDate);
                    var dates = files.OrderBy(c => c.Date).Select(c => c.Date ?? c.DefaultDate).Distinct();

                    IEnumerable<string> unsortedGrowerList = new List<string>();
                    // Only seasons that parse as positive integers become crop years; the PFL
                    // default of "0" is therefore excluded.
                    IEnumerable<int> cropYears = files.Where(c => c.Season.TryParse<int>(null).HasValue && c.Season.TryParse<int>(null) > 0).Select(c => c.Season.TryParse<int>(null).Value).Distinct();

                    sb.Append(mpnCardSummaryFormatter.FormatGrowers(unsortedGrowerList));
                    sb.Append(mpnCardSummaryFormatter.FormatCropYears(cropYears));
                    sb.Append(mpnCardSummaryFormatter.FormatFileTimeline(files.Count(), minInDate, maxInDate));
                    sb.Append(mpnCardSummaryFormatter.FormatLine(string.Format("{0} of {1} files selected", selectedCt, files.Count())));
                    sb.Append(mpnCardSummaryFormatter.FormatDates(dates));
                }
                    // Trademark
                sb.Append(mpnCardSummaryFormatter.FormatTrademark());
            }
            catch
            {
                // Tolerate Errors in Summary
            }

            // Any exception is swallowed, so a partial summary can be returned.
            return sb.ToString();
        }
        public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData, string comment, int? cropYear, bool disableSplitting = false)
        {
            mpnCallbackForwarder cb = new mpnCallbackForwarder(callback);
            mpnArchiveResult result = new mpnArchiveResult(archive);
            int totalArchiveCount = 0;
            int skippedForMissingDataCount = 0;
            // The progress maximum is the count of all files, while the increments below happen
            // only for selected files.
            cb.ShowProgress(0, Files.Count, "Copying files");
            try {
                // Files are grouped by CardID, and each card builds its own list of archive sets.
                foreach (var card in Files.Select(c => c.CardID).Distinct())
                {
                    // grab all the files in the current card/field
                    var filesToPossiblyProcess = Files.Where(c => c.CardID == card);

                    // Add a row for each distinct card that will be written to the arc
                    // Though if we are "appending" then we want to use the current card we have in the list.
                    ArchiveDataSet.ArchiveSetRow arc = null;
                    mpnArchiveSetList recordsInTable = new mpnArchiveSetList();

                    // Within one card, files reuse an archive set that has the same task and
                    // season; task is always Harvest, so there is one set per season per card.
                    foreach (var cardFile in filesToPossiblyProcess.Where(f => f.Selected))
                    {
                        ++totalArchiveCount;
                        string season = cardFile.Season;
                        string task = "Harvest";
                        object recordsObjectValue = cardFile.Properties[RecordsPropertyName];
                        // A Records value of "0" deselects the file and moves it from the archive
                        // count to the skipped count, so the copy step below passes over it.
                        if (recordsObjectValue != null && recordsObjectValue.ToString().Equals("0", StringComparison.OrdinalIgnoreCase))
                        {
                            ++skippedForMissingDataCount;
                            --totalArchiveCount;
                            cardFile.Selected = false;
                        }

                        // A false return from Increment leaves only the current card's loop; later
                        // cards are still processed.
                        if (!cb.Increment())
                        {
                            break;
                        }

                        try {
                            string fileName = Path.GetFileName(cardFile.FullPath);
                            // With onlyNewData, a file whose name the archive already holds for
                            // this manager's key is not copied again.
                            if (cardFile.Selected && (!onlyNewData || !archive.HasFile(this.CardManager.Key, fileName)))
                            {
                                arc = recordsInTable.FindLastByTaskNameAndSeason(task, season);
                                // if it wasn't in the dataset already or this is a different field than previous files
                                // create the new arc
                                if (arc == null)
                                {
                                    // The archive set is created when the first file of a new
                                    // season in this card is copied.
                                    arc = CreateArchiveSet(archive, cardFile, cropYear, task, comment);

                                    // Add new card summary to the list
                                    recordsInTable.Add(arc);

                                    // The counts are the values at the moment the set is created.
                                    // For example, if the first selected file has Records "0",
                                    // this reads 1 skipped and 1 remaining when the second file
                                    // opens the set.
                                    if (skippedForMissingDataCount > 0)
                                    {
                                        string message = string.Format("{0} selected files contained no GPS acres", skippedForMissingDataCount) 
                                                        + " and will not be archived or processed. "
                                                        + string.Format("The remaining {0} selected files will be processed.", totalArchiveCount);
                                        result.AddArchiveSetMessage(archive, arc.ArchiveSetKey, "", ArchiveDataSet.MessageType.Warning, message, "");
                                    }
                                }

                                string archiveFolder = arc.RawFolder;

                                // create the folder and copy the file
                                Directory.CreateDirectory(archiveFolder);
                                string dst = Path.Combine(archiveFolder, cardFile.Name);
                                File.Copy(cardFile.FullPath, dst, true);


                                // add it to our list
                                int size = (int)(new FileInfo(cardFile.FullPath).Length / 1024);
                                // The size is recorded in whole kilobytes, rounded down: a
                                // 1536-byte file is recorded as 1.
                                arc.AddFile(fileName, size);
                            }
                        }
                        catch (Exception ex) {
                            _logger.Error("ILF Harvest Archive: " + ex.Message);
                            // A failure before any set exists for this card is only logged,
                            // because there is no set to attach the warning to.
                            if (arc != null)
                            {
                                result.AddArchiveSetMessage(archive, arc.ArchiveSetKey, "", ArchiveDataSet.MessageType.Warning, string.Format("{0} could not be archived: {1}", cardFile.Name, ex.Message), "");
                            }
                        }
                    }

                    // Take the local record data set of arc sets and insert it into the result
                    result.ArchiveSets.AddRange(recordsInTable);
                }
            } catch(Exception e) {
                // An outer failure ends the archive, and the sets added so far stay in the result.
                _logger.Error("ILF Harvest Archive: ", e);
            } finally {
                // Progress is ended on every path, including after an exception.
                cb.EndProgress();
            }

            return result;
        }
        public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
        {
            // All files are processed as one harvest type, so this delegates directly.
            return ProcessOneFileType(callback);
        }
        protected override IEnumerable<string> GetCardLocations(string rootFolder)
        {
            var result = new List<string>();
            try
            {
                var candidates = Directory.EnumerateFiles(rootFolder, "*.ilf", SearchOption.AllDirectories);
                // Reduces every .ilf path to its containing directory and removes duplicates; an
                // enumeration error is logged and yields an empty or partial list.
                result.AddRange(candidates.Select(c => (new FileInfo(c)).Directory.FullName).Distinct());
            }
            catch (Exception e)
            {
                _logger.Error("Error attempting to process folder: " + rootFolder, e);
            }
            return result;
        }
        /// <summary>
        /// As an iterator, none of this runs until the result is enumerated, and at most one result
        /// is yielded for all selected files together.
        /// </summary>
        public override IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback cb)
        {
            // The COM objects are recreated here because an earlier run sets _device to null when
            // it finishes.
            if (_fodd == null)
            {
                _fodd = Activator.CreateInstance(Type.GetTypeFromProgID(_foddProgID)) as IfoFODD;
            }
            if (_device == null)
            {
                _device = Activator.CreateInstance(Type.GetTypeFromProgID("FODM.foDevice")) as IfoDevice;
            }
            // A forwarder built with a null callback stands in so EndProgress can be called at the
            // end.
            if (cb == null)
            {
                cb = new mpnCallbackForwarder(null);
            }

            // With no files the iterator ends at once, without a result and without ending
            // progress.
            if (!Files.Any())
            {
                yield break;
            }

            mpnFieldOps fieldOps = new mpnFieldOps();
            // Stays the first file when no intermediate export is produced; otherwise it ends up
            // as the last file imported.
            var file = Files.First();
            List<mpnFieldOpsCardFileReadError> errors = new List<mpnFieldOpsCardFileReadError>();

            // Convert each ilf file to a FieldOpRow - It's pretty convoluted...
            // 1. Create a list of file keys from Files that are still selected
            // 2. Create a second list of the fully pathed file names for each of the ones in step one
            // 3. Have the FODDM manager process each file - this will create a list of (1) set(s) of external files (FODM output files)
            // 4. For each FODM file, create a FieldOpRow and import the FODM File to it.
            // Because the FODD context switches based on the files, need to process one file at a time.
            try
            {
                _device.LoadDriver(_fodd);
                _device.Folder = this.BaseFolder;
                HashSet<string> fileKeys = new HashSet<string>();
                HashSet<string> intermediateFiles = new HashSet<string>();

                // Grab the files ahead of time since Files and Intermediate Files are just collections that have notification and property change behavior.
                foreach (var curFile in Files)
                {
                    // Keys are collected into a set first, so the loops below do not enumerate
                    // Files while it is changing.
                    if (GetShouldProcessFile(curFile))
                    {
                        fileKeys.Add(curFile.Key);
                    }
                }

                Dictionary<string, string> intermediateFileTable = new Dictionary<string, string>();		// Ugly, but I don't want to look up the same file twice

                foreach (var key in fileKeys)
                {
                    // The device is pointed at the file's own folder and only the entry with this
                    // key is selected, so each ReadFiles call reads exactly one file.
                    _device.Folder = Path.GetDirectoryName(Files.First(f => f.Key == key).FullPath);
                    foreach (IfoFile fodmFile in _device.Files)
                    {
                        fodmFile.Selected = fodmFile.Key.Equals(key);
                    }

                    IfoSummary fodmSummary = _device.ReadFiles();

                    // Only reads that produce at least one region are exported; other files add
                    // nothing.
                    if (fodmSummary != null && fodmSummary.Regions.Count > 0)
                    {
                        string assetDir = mpnTempPath.TorraNorTempPath;
                        // Each export gets a unique name in the temp folder, and the table maps it
                        // back to the key of its source file.
                        string curFileName = Path.Combine(assetDir, "" + Guid.NewGuid() + ".tmp");
                        fodmSummary.ExportFile(curFileName, FODM_SummaryContents.All);
                        intermediateFiles.Add(curFileName);
                        intermediateFileTable.Add(curFileName, key);
                    }
                    fodmSummary = null;
                }
                // The device is released once every file has been read; the next run creates a new
                // one.
                _device = null;

                mpnFieldOpRow row = null;
                foreach (var curFileName in intermediateFiles)
                {
                    var key = intermediateFileTable[curFileName];
                    file = Files.First(f => f.Key == key);

                    // A single harvest row is created for the first export, and every later export
                    // is imported into that same row.
                    if (row == null)
                    {
                        string type = "Harvest";
                        mpnFieldOpTaskTypes taskType = (mpnFieldOpTaskTypes)avtHarvestTypes.Unknown;
                        row = new mpnFieldOpRow(Guid.NewGuid(), type, mpnFieldOpTask.Convert(taskType))
                        {
                            Name = type,
                            SrcName = type
                        };
                        fieldOps.Add(row);
                    }

                    mpnFODMImporter importer = new mpnFODMImporter(row);
                    importer.ImportFODMTablesFromFile(curFileName);

                    // Each temporary export is deleted right after its import.
                    File.Delete(curFileName);
                }

                if (row != null)
                {
                    // Every region is stamped with the monitor brand and model and this manager's
                    // key before post-processing.
                    foreach (var opRegion in row.OpRegions)
                    {
                        opRegion.MonitorBrand = "AgLeader";
                        opRegion.MonitorModel = "Insight";
                        opRegion.CardManagerRef = CardManager.Key;
                    }

                    PostProcessOpRegions(row);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e.Message);
                errors.Add(new mpnFieldOpsCardFileReadError(e));
            }

            // Cleanup runs even after an error, on whatever regions were imported.
            mpnHarvestFieldOpCleaner.FixHarvestFieldOps(fieldOps);
            // A result is yielded when there are regions or errors, so failures still reach the
            // caller.
            if (fieldOps.GetAllOpRegions().Any() || errors.Any())
            {
                yield return new mpnFieldOpsCardFileReadResult(this, file, fieldOps, errors);
            }
            // Progress is ended only after the caller has consumed the yielded result.
            cb.EndProgress();
        }
    }
}
