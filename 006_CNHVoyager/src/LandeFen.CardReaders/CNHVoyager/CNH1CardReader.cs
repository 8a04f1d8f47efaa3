/*
 * Reads CNH Voyager cards through COM: a driver object created from a ProgID is loaded into a
 * generic FODM device, which is pointed at a folder and lists the files there. The constructor
 * probes for data, the Files property then builds and caches the full list with one card file per
 * device file, and GetSummary, Archive and Process all work from that list. Archive copies
 * selected files into archive sets grouped by card folder. Process reads each selected file on its
 * own, exports the device summary to a temp file and imports it into a harvest field op. The
 * driver and device are shared fields, created on demand and reused across calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.COM.FODM;
using TorraNor.Utilities;
using TorraNor.Utilities.IO;
using TorraNor.Utilities.UI;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Editors;
using TorraNor.FieldOps.Enumerations;
using TorraNor.FieldOps.FODMImport;

using Util = TorraNor.Utilities;

using log4net;
using TorraNor.Utilities.Logging;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager
{
    public class CNH1CardReader : mpnFieldOpsCardReader
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Fixed key handed to the base reader.
        /// </summary>
        private static readonly Guid _key = new Guid("1ebafd1a-598f-4b1e-9407-52d89d04a5ef");
        private static readonly Guid _hostID = new Guid("{571C785D-7703-4d9f-97DC-229F4C48B4F5}");

        public override string TypeOfFieldOps
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Names of extra per-file properties; a device property whose key matches one of these, or
        /// one of the base season, grower, farm, field and crop names, is copied onto the card
        /// file.
        /// </summary>
        internal const string LogNamePropertyName = "LogName";
        internal const string AcresPropertyName = "Acres";
        internal const string TimePropertyName = "StartTime";
        internal const string CardIDPropertyName = "CardID";

        /// <summary>
        /// Shared COM objects, created lazily in GetFileList and ProcessOneFileType;
        /// ProcessOneFileType drops _device after reading, so the next call builds a fresh one,
        /// while _fodd is kept.
        /// </summary>
        private IfoDevice _device;
        private IfoFODD _fodd;

        /// <summary>
        /// ProgID of the CNH driver that the device must load before it can list or read files.
        /// </summary>
        readonly String _foddProgID = "vygFOD.vygHarvest";

        /// <summary>
        /// Full file list cached by FilesCore; stays null until it is first built.
        /// </summary>
        private mpnCardFiles _files;

        public CNH1CardReader(String baseFolder, mpnCardManager manager, mpnCardOptions options)
            : base(_key, baseFolder, manager, options)
        {
            // The probe runs in two steps: a directory scan for *.cnh, then a driver listing with
            // breakOnAny, so HasData is set true only when the driver itself reports at least one
            // file.
            if (EnumerateValidDirectories(baseFolder, "*.cnh", SearchOption.AllDirectories).Any())
            {
                HasData = GetFileList(BaseFolder, true).Any();
            }
        }

        protected override mpnCardFiles FilesCore
        {
            get
            {
                // Built once on first access without the early stop; when the probe found nothing
                // this returns null rather than an empty list.
                if (_files == null && HasData)
                    _files = GetFileList(BaseFolder);

                return _files;
            }
        }

        /// <summary>
        /// Lists every file the driver reports in each directory that EnumerateValidDirectories
        /// yields for *.cnh, searching subfolders too. Any exception is logged and the list built
        /// so far is returned, so a failing folder or an unregistered COM component gives a partial
        /// or empty list instead of an error.
        /// </summary>
        private mpnCardFiles GetFileList(String baseFolder, bool breakOnAny = false)
        {
            mpnCardFiles files = new mpnCardFiles();

            // Definitions must exist before the loop, because only device properties whose key has
            // a definition here are copied onto each file.
            files.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.SeasonPropertyName, typeof(string), 4, 0);
            files.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.GrowerPropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.FarmPropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.FieldPropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.CropPropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(TimePropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(AcresPropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(LogNamePropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(CardIDPropertyName, typeof(string), 25, 0);

            try
            {
                if (Directory.Exists(baseFolder))
                {
                    foreach (var folder in EnumerateValidDirectories(baseFolder, "*.cnh", SearchOption.AllDirectories))
                    {
                        // Driver and device are created once and reused for every folder; an
                        // unregistered ProgID gives a null type, CreateInstance then throws, and
                        // the catch below logs it.
                        if (_fodd == null)
                        {
                            _fodd = Activator.CreateInstance(Type.GetTypeFromProgID(_foddProgID)) as IfoFODD;
                            if (_fodd == null)
                            {
                                throw new ApplicationException("Unable to load CNH FODD");
                            }
                        }

                        if (_device == null)
                        {
                            _device = Activator.CreateInstance(Type.GetTypeFromProgID("FODM.foDevice")) as IfoDevice;
                        }

                        if (_device == null)
                        {
                            throw new ApplicationException("Unable to load FODM Device");
                        }

                        // The driver is loaded and the folder set for each directory so that
                        // _device.Files below lists what the device finds in this folder.
                        _device.LoadDriver(_fodd);
                        _device.Folder = folder;

                        foreach (IfoFile iFile in _device.Files)
                        {
                            FileInfo fileInfo = new FileInfo(iFile.FullPath);
                            // The device file key becomes the card file key; ProcessOneFileType
                            // and the Files indexer later look files up by it.
                            CNH1CardFile file = new CNH1CardFile(iFile.Key, fileInfo, this);
                            file.Season = "0";

                            file.Date = fileInfo.LastWriteTime;
                            // Task falls back to an empty string when the device reports no Task
                            // property.
                            file.Task = iFile.Properties["Task"] != null ? iFile.Properties["Task"].Value : String.Empty;
                            // The folder path serves as the card ID, so all files from one folder
                            // share a card, which GetSummary and Archive group by.
                            file.CardID = folder;

                            file.Properties.Set(CardIDPropertyName, file.CardID);

                            foreach (IfoProperty iProp in iFile.Properties)
                            {
                                if (files.PropertyDefinitions.Contains(iProp.Key))
                                {
                                    file.Properties[iProp.Key] = iProp.Value;
                                }
                            }

                            files.Add(file);

                            // With breakOnAny set, the loop over this folder's files ends once a
                            // file has been added.
                            if (breakOnAny && files.Any())
                            {
                                break;
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.Error("Error in " + Name + " Card Manager GetFilesCore(): " + ex.Message, default(mpnLogMsgType), ex);
            }

            return files;
        }


        /// <summary>
        /// Builds a text summary for each distinct card ID among the selected files: growers, crop
        /// years, file count with earliest and latest dates, the selected count and the distinct
        /// file dates. Any exception is swallowed and whatever was appended so far is returned.
        /// </summary>
        public override string GetSummary()
        {
            StringBuilder sb = new StringBuilder();

            try
            {
                sb.Append(mpnCardSummaryFormatter.FormatTitle(Name, "red"));

                // Only selected files contribute card IDs, so a card whose files are all
                // deselected is left out of the summary.
                IEnumerable<String> cardIDs = Files.Where(c => c.Selected).Select(c => c.CardID).Distinct();

                sb.Append(mpnCardSummaryFormatter.FormatCardCount(cardIDs.Count()));

                foreach (String card in cardIDs)
                {
                    sb.Append(mpnCardSummaryFormatter.FormatCardLocation(card));

                    // The per-card figures cover all of that card's files, selected or not; the
                    // selected count is the only part that filters.
                    IEnumerable<CNH1CardFile> files = Files.Where(c => c.CardID == card).Cast<CNH1CardFile>();

                    var selected = files.Where(c => c.Selected).Count();

                    DateTime minDate = DateTime.Now;
                    DateTime maxDate = DateTime.Parse("1/1/1970");

                    // Files without a Date use DefaultDate, so Min and Max never see null; the
                    // sequence is never empty because each card ID came from at least one file.
                    minDate = files.Min(c => (c.Date == null) ? c.DefaultDate : c.Date.GetValueOrDefault());
                    maxDate = files.Max(c => (c.Date == null) ? c.DefaultDate : c.Date.GetValueOrDefault());

                    IEnumerable<DateTime> fileDates = files.OrderBy(c => c.Date)
                                                           .Select(c => (c.Date == null) ? c.DefaultDate : c.Date.GetValueOrDefault()).Distinct();

                    IEnumerable<string> growers = files.Where(c => c.Grower != null).Select(c => c.Grower).Distinct();
                    // Only seasons that parse to a positive integer count as crop years, so the
                    // "0" set at load is left out.
                    IEnumerable<int> cropYear = files.Where(c => c.Season.TryParse<int>() > 0).Select(c => c.Season.TryParse<int>().Value).Distinct();

                    sb.Append(mpnCardSummaryFormatter.FormatGrowers(growers));
                    sb.Append(mpnCardSummaryFormatter.FormatCropYears(cropYear));
                    sb.Append(mpnCardSummaryFormatter.FormatFileTimeline(files.Count(), minDate, maxDate));
                    sb.Append(mpnCardSummaryFormatter.FormatLine(String.Format("{0} of {1} files selected", selected, files.Count())));
                    sb.Append(mpnCardSummaryFormatter.FormatDates(fileDates));
                }

                sb.Append(mpnCardSummaryFormatter.FormatTrademark());
            }
            catch
            {
            }

            return sb.ToString();
        }

        /// <summary>
        /// Copies each selected file into an archive set, walking files in card ID order. Files
        /// whose Acres property is exactly "0" are deselected and skipped. A failure on one file is
        /// logged, recorded as a warning when an archive set is at hand, and the loop moves on; the
        /// result holds every set created.
        /// </summary>
        public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData, string comment, int? cropYear, bool disableSplitting = false)
        {
            mpnCallbackForwarder cb = new mpnCallbackForwarder(callback);

            mpnArchiveResult result = new mpnArchiveResult(archive);

            ArchiveDataSet.ArchiveSetRow archiveSet = null;

            int withoutAcres = 0;
            int total = 0;

            // The progress maximum counts all files, selected or not, while Increment runs only
            // for selected files that pass the acres check.
            cb.ShowProgress(0, base.Files.Count, "Copying files");
            string lastArchived = string.Empty;

            try
            {
                // Ordering by CardID keeps each card's files together, which the lastArchived
                // comparison below needs to start one archive set per card.
                foreach (mpnCardFile file in base.Files.OrderBy(c => c.CardID).Where(c => c.Selected))
                {
                    total++;
                    string season = file.Season;
                    string taskName = "Harvest";

                    var acres = file.Properties[AcresPropertyName];
                    // Example: Acres "0" drops the file, adds one to withoutAcres and undoes the
                    // total increment; a missing Acres property (null) keeps the file.
                    if ((acres != null) && (acres.ToString().Equals("0", StringComparison.OrdinalIgnoreCase)))
                    {
                        withoutAcres++;
                        total--;
                        file.Selected = false;
                        continue;
                    }

                    // Increment returning false ends the loop; sets created so far stay in the
                    // result.
                    if (!cb.Increment()) break;

                    try
                    {
                        string fileName = Path.GetFileName(file.FullPath);

                        //  Check if file has already been archived if only handling new data
                        if (!onlyNewData || !archive.HasFile(CardManager.Key, fileName))
                        {
                            archiveSet = result.ArchiveSets.FindLastByTaskNameAndSeason(taskName, season);

                            //  Archive new data
                            if ((archiveSet == null) || (lastArchived != file.CardID))
                            {
                                archiveSet = base.CreateArchiveSet(archive, file, cropYear, taskName, comment);
                                result.ArchiveSets.Add(archiveSet);

                                if (withoutAcres > 0)
                                {
                                    var message = $"{withoutAcres} selected files contained no GPS acres and will not be archived or processed.  The remaining {total} selected files will be processed.";
                                    result.AddArchiveSetMessage(archive, archiveSet.ArchiveSetKey, "", ArchiveDataSet.MessageType.Warning, message, "");
                                }
                            }

                            lastArchived = file.CardID;

                            //  Copy raw files
                            String rawFolder = archiveSet.RawFolder;

                            // CreateDirectory leaves an existing folder as it is, so it can run
                            // for every file.
                            Directory.CreateDirectory(rawFolder);

                            String destPath = Path.Combine(rawFolder, file.Name);

                            // Copies what lies at the file's path into the set's raw folder under
                            // the file's own name.
                            mpnDirectory.CopyDirectory(file.FullPath, destPath, true, true);

                            // Size in KB uses integer division, e.g. 5000 bytes gives 4.
                            int sizeInKb = (int)(mpnDirectory.GetDirectorySize(file.FullPath, SearchOption.AllDirectories) / 1024);

                            // Add file entry
                            archiveSet.AddFile(file.Key, sizeInKb);
                        }
                    }
                    catch(Exception ex)
                    {
                        _logger.Error("CNH Voyager Archive: " + ex.Message);
                        // The warning is attached only when some archive set is at hand; otherwise
                        // the failure is only logged.
                        if (archiveSet != null)
                        {
                            result.AddArchiveSetMessage(archive, archiveSet.ArchiveSetKey, "", ArchiveDataSet.MessageType.Warning, $"{file.Name} could not be archived: {ex.Message}", "");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }
            finally
            {
                // EndProgress runs on every exit path, including cancellation and errors.
                cb.EndProgress();
            }

            return result;
        }

        public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
        {
            return ProcessOneFileType(callback);
        }

        /// <summary>
        /// Iterator method: nothing below runs until the caller starts enumerating. A first pass
        /// reads each file that GetShouldProcessFile accepts, one at a time, and exports its
        /// summary to a temp file; a second pass imports each temp file into its own harvest field
        /// op and yields a result for each file that gave regions or errors.
        /// </summary>
        public override IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback cb)
        {
            // This part has no try block, so any exception from creating these objects reaches the
            // code enumerating the results.
            if (_fodd == null)
            {
                _fodd = Activator.CreateInstance(Type.GetTypeFromProgID(_foddProgID)) as IfoFODD;
            }

            if (_device == null)
            {
                _device = Activator.CreateInstance(Type.GetTypeFromProgID("FODM.foDevice")) as IfoDevice;
            }

            if (cb == null)
            {
                cb = new mpnCallbackForwarder(null);
            }

            // The HashSet drops repeated keys, so each file is read once.
            HashSet<String> filesToProcess = new HashSet<String>();
            Dictionary<String, String> odsMap = new Dictionary<String, String>();

            _device.LoadDriver(_fodd);
            // Keys from Files are matched against the files this device lists for BaseFolder.
            _device.Folder = BaseFolder;

            foreach (mpnCardFile file in Files)
            {
                if (GetShouldProcessFile(file))
                {
                    filesToProcess.Add(file.Key);
                }
            }

            foreach (string file_ in filesToProcess)
            {
                try
                {
                    // Only the current file is marked selected, so ReadFiles reads it alone.
                    foreach (IfoFile iFile in _device.Files)
                    {
                        iFile.Selected = iFile.Key.Equals(file_);
                    }

                    IfoSummary summary = _device.ReadFiles();
                    // A null summary or one with no regions adds no map entry, so that file yields
                    // no result later.
                    if (summary != null && summary.Regions.Count > 0)
                    {
                        string tempFile = Path.Combine(mpnTempPath.TorraNorTempPath, Guid.NewGuid().ToString() + ".tmp");

                        // Writes the summary to a uniquely named temp file, using a fixed content
                        // mask cast to FODM_SummaryContents; the importer below reads it back.
                        summary.ExportFile(tempFile, (FODM_SummaryContents)0x7FFF);

                        // odsMap links card file key to temp path; Add would throw on a repeated
                        // key, but the HashSet keeps keys unique.
                        odsMap.Add(file_, tempFile);
                    }

                    summary = null;
                }
                catch (Exception ex)
                {
                    // A failure on one file is logged and skipped, so it yields no result and the
                    // other files still run.
                    _logger.Error(ex.Message);
                }
            }

            // Dropping the device makes the next call create and load a new one.
            _device = null;

            foreach (KeyValuePair<String, String> kvp in odsMap)
            {
                mpnFieldOps fieldOps = new mpnFieldOps();
                mpnFieldOpRow fieldOp = null;

                var readErrors = new List<mpnFieldOpsCardFileReadError>();

                try
                {
                    // fieldOp is always null here, so each temp file gets its own new Harvest
                    // field op inside its own mpnFieldOps container.
                    if (fieldOp == null)
                    {
                        String taskName = "Harvest";
                        mpnFieldOpTaskTypes opTaskType = (mpnFieldOpTaskTypes)352321543;

                        fieldOp = new mpnFieldOpRow(Guid.NewGuid(), taskName, mpnFieldOpTask.Convert(opTaskType))
                        {
                            Name = taskName,
                            SrcName = taskName
                        };
                        fieldOps.Add(fieldOp);
                    }
                    string file = kvp.Value;
                    mpnFODMImporter odsImporter = new mpnFODMImporter(fieldOp);
                    odsImporter.ImportFODMTablesFromFile(file);

                    // The temp file is removed once its tables are imported.
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    _logger.Error("Error reading CNHVoyager data: " + ex.Message, ex);
                    // A recorded import error still yields a result for this file, so the caller
                    // sees the failure.
                    readErrors.Add(new mpnFieldOpsCardFileReadError(ex, null));
                }

                if (fieldOp != null)
                {
                    // Every region is tagged with the CNH Voyager monitor and this manager's key
                    // before post-processing.
                    foreach (mpnOpRegionRow opRegion in fieldOp.OpRegions)
                    {
                        opRegion.MonitorBrand = "CNH";
                        opRegion.MonitorModel = "Voyager";
                        opRegion.CardManagerRef = CardManager.Key;
                    }

                    PostProcessOpRegions(fieldOp);
                }

                // Runs even after a failed import, on whatever the container holds.
                mpnHarvestFieldOpCleaner.FixHarvestFieldOps(fieldOps);

                // A result is yielded when the file produced regions or recorded an error; an
                // import with neither yields nothing.
                if (fieldOps.GetAllOpRegions().Any() || readErrors.Any())
                {
                    // Files is indexed by the same key that selected the device file.
                    mpnCardFile file_ = Files[kvp.Key];

                    yield return new mpnFieldOpsCardFileReadResult(this, file_, fieldOps, readErrors);
                }
            }

            // Reached only when the caller enumerates to the end; a caller that stops early skips
            // EndProgress.
            cb.EndProgress();
        }
    }
}
