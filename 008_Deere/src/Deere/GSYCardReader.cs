/*
 * Reads yield log files (*.gsy) from a card folder through a COM field-operation device and a
 * yield driver created by ProgID. GetFileList builds the card-file table. The constructor calls it
 * once, stopping at the first file, to set HasData, and FilesCore calls it again to build the full
 * list and cache it. Archive copies the selected raw files and their setup folders into archive
 * sets. ProcessOneFileType asks the device to read each selected file on its own, exports the
 * result to a temp file, and imports that file into a single Harvest field operation. The driver
 * and device live in shared fields that GetFileList and ProcessOneFileType create on demand and
 * reuse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.COM.FODM;
using System.Reflection;
using TorraNor.Utilities;
using TorraNor.Utilities.IO;
using TorraNor.Utilities.Logging;
using TorraNor.Utilities.UI;
using log4net;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Editors;
using TorraNor.FieldOps.FODMImport;
using TorraNor.FieldOps.Enumerations;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    public class GSYCardReader : mpnFieldOpsCardReader
    {
        #region Private Fields

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Key that identifies this reader; it is passed to the base constructor.
        /// </summary>
        private static readonly Guid _key = new Guid("de206222-8fa6-48c4-b379-7448d45e42ef");
        private static readonly Guid _hostID = new Guid("{571C785D-7703-4d9f-97DC-229F4C48B4F5}");
        /// <summary>
        /// Column keys for the card-file property table that GetFileList defines; only device
        /// properties with one of these keys, or a base-class key, are copied onto a card file.
        /// </summary>
        internal const string SizePropertyName = "Size";
        internal const string SerialPropertyName = "Serial";
        internal const string MachinePropertyName = "Machine";
        internal const string SubFolderPropertyName = "SubFolder";
        internal const string VersionPropertyName = "Version";
        internal const string TimePropertyName = "Time";
        /// <summary>
        /// COM device and driver objects, created on first use and shared by GetFileList and
        /// ProcessOneFileType; ProcessOneFileType sets _device back to null when it finishes
        /// reading.
        /// </summary>
        private IfoDevice _device;
        private IfoFODD _fodd;
        /// <summary>
        /// Cached result of FilesCore; stays null until HasData is true and the list has been built
        /// once.
        /// </summary>
        private mpnCardFiles _files;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Sets HasData only when a *.gsy file exists somewhere under BaseFolder and the "pfdata"
        /// subfolder yields at least one card file; breakOnAny stops the scan after the first file,
        /// so this check stays cheap.
        /// </summary>
        public GSYCardReader(string baseFolder, mpnCardManager manager, mpnCardOptions options) : base(_key, baseFolder, manager, options)
        {
            if (TorraNor.LandeFen.CardManager.mpnCardReader.EnumerateValidFiles(BaseFolder, "*.gsy", SearchOption.AllDirectories).Any())
                HasData = GetFileList(BaseFolder, "pfdata", true).Any();
        }

        /// <summary>
        /// Builds the full file list from "pfdata" on the first read after HasData is set and
        /// returns the cached list after that; while HasData is false it returns null.
        /// </summary>
        protected override mpnCardFiles FilesCore
        {
            get { if (_files == null && HasData) _files = GetFileList(BaseFolder, "pfdata"); return _files; }
        }

        #endregion Public Constructors

        #region Private Methods

        /// <summary>
        /// Returns a card-file table for baseFolder/subFolder, or an empty table when that folder
        /// has no top-level *.gsy file. Any exception is logged and the entries added so far are
        /// returned. With breakOnAny set, the table holds at most one file.
        /// </summary>
        private mpnCardFiles GetFileList(string baseFolder, string subFolder, bool breakOnAny = false)
        {

            var results = new mpnCardFiles();
            // The number given with each definition is the column size, for example 4 for Season
            // and Serial and 25 for the rest.
            results.PropertyDefinitions.AddPropertyDefinition(TimePropertyName, typeof(string), 25);
            results.PropertyDefinitions.AddPropertyDefinition(FarmPropertyName, typeof(string), 25);
            results.PropertyDefinitions.AddPropertyDefinition(FieldPropertyName, typeof(string), 25);
            results.PropertyDefinitions.AddPropertyDefinition(SeasonPropertyName, typeof(string), 4);
            results.PropertyDefinitions.AddPropertyDefinition(DatePropertyName, typeof(string), 25);
            results.PropertyDefinitions.AddPropertyDefinition(SizePropertyName, typeof(string), 25);
            results.PropertyDefinitions.AddPropertyDefinition(CropPropertyName, typeof(string), 25);
            results.PropertyDefinitions.AddPropertyDefinition(SerialPropertyName, typeof(string), 4);
            results.PropertyDefinitions.AddPropertyDefinition(MachinePropertyName, typeof(string), 25);
            results.PropertyDefinitions.AddPropertyDefinition(SubFolderPropertyName, typeof(string), 25);
            results.PropertyDefinitions.AddPropertyDefinition(VersionPropertyName, typeof(string), 25);
            try
            {
                var folder = Path.Combine(baseFolder, subFolder);
                // Only the subfolder's top level is checked for *.gsy files, unlike the
                // constructor's recursive check of BaseFolder.
                if (Directory.Exists(folder) && TorraNor.LandeFen.CardManager.mpnCardReader.EnumerateValidFiles(folder, "*.gsy", SearchOption.TopDirectoryOnly).Any())
                {
                    // The driver is created, license-validated and switched to the "Yield" context
                    // only once; later calls reuse it.
                    if (_fodd == null)
                    {
                        var fodd_progID = "gsFOD.gsYieldDriver";
                        var device_type = Type.GetTypeFromProgID(fodd_progID) ?? throw new ApplicationException("Unable to get type from ProgID " + fodd_progID);
                        _fodd = Activator.CreateInstance(device_type) as IfoFODD;
                        if (_fodd == null)
                            throw new ApplicationException("Unable to load GS1 FODD");
                        (_fodd as IfoLicense).Validate("TorraNor", "");
                        _fodd.Context = "Yield";
                    }
                    if (_device == null)
                    {
                        _device = Activator.CreateInstance(Type.GetTypeFromProgID("FODM.foDevice")) as IfoDevice;
                    }
                    if (_device == null)
                        throw new ApplicationException("Unable to load FODM Device");
                    // The driver is loaded and the device folder is set on every call; the folder
                    // is baseFolder, not the subfolder, so the device itself decides which files
                    // it lists.
                    _device.LoadDriver(_fodd);
                    _device.Folder = baseFolder;

                    foreach (IfoFile ifoFile in _device.Files)
                    {
                        var file = new FileInfo(ifoFile.FullPath);
                        // Every file starts with Season "0", which GetSummary treats as no year.
                        var cardFile = new GSYCardFile(ifoFile.Key, file, subFolder, this)
                        {
                            Season = "0"
                        };

                        DateTime result;
                        // The device date is read as yyyyMMdd, so "20190415" becomes 15 April
                        // 2019; if parsing fails, result keeps DateTime.MinValue and that value is
                        // stored.
                        DateTime.TryParseExact(ifoFile.Properties["Date"].Value, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out result);
                        cardFile.Date = result;

                        // A missing Task property becomes an empty string instead of null.
                        cardFile.Task = ifoFile.Properties["Task"] != null ? ifoFile.Properties["Task"].Value : string.Empty;

                        foreach (IfoProperty property in ifoFile.Properties)
                        {
                            // Device properties with no matching definition in results are
                            // dropped.
                            if (results.PropertyDefinitions.Contains(property.Key))
                            {
                                cardFile.Properties[property.Key] = property.Value;
                            }
                        }
                        results.Add(cardFile);
                        // Returning inside the try still returns the table that holds the first
                        // file.
                        if (breakOnAny) return results;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error in GSYCardReader.GetFileList", mpnLogMsgType.General, ex);
            }
            return results;
        }

        /// <summary>
        /// Builds an HTML summary of the card: the date range, any years found, the selected-file
        /// count and the date of each selected file.
        /// </summary>
        public override string GetSummary()
        {
            var builder = new StringBuilder();
            builder.Append(string.Format("<p><font size='3' face='verdana' color='green'><b>{0} Summary</b></font></p><font size='2' face='verdana'>", Name));
            // Any exception inside is swallowed, and the HTML built up to that point is returned.
            try
            {
                // Initial bounds: with no files, the range shown runs from 1 Jan 1970 to the
                // current time.
                DateTime minDate = DateTime.Now;
                var maxDate = DateTime.Parse("1/1/1970");
                var years = new List<int>();
                int selected = 0;
                var logDates = new List<DateTime>();
                var names = new List<string>();
                foreach (GSYCardFile file in Files)
                {
                    // A file without a Date falls back to DefaultDate when the minimum is computed
                    // and when it is listed.
                    var date = file.Date ?? file.DefaultDate;
                    if (date < minDate)
                        minDate = date;
                    // This compares the nullable file.Date, so a file whose Date is null never
                    // moves maxDate.
                    if (file.Date > maxDate)
                        maxDate = date;
                    if (file.Selected)
                    {
                        selected++;
                        logDates.Add(date);
                    }
                    if (file.Season != null)
                    {
                        // Seasons that don't parse, or that parse to 0, are skipped, and each year
                        // is listed once; the list is shown only when more than one year is found.
                        int year = ParseExtensions.TryParse<int>(file.Season) ?? 0;
                        if (year > 0 && !years.Contains(year))
                            years.Add(year);
                    }

                }
                builder.Append(string.Format("<p>{0} files logged between {1:MMM d, yyyy} and {2:MMM d, yyyy}</p>", Files.Count, minDate, maxDate));

                if (years.Count > 1)
                {
                    builder.Append("<p>Multiple years of data were found on the card:");
                    builder.Append("<ul>");
                    foreach (var year in years)
                    {
                        builder.Append(string.Format("<li>{0}</li>", year));
                    }
                    builder.Append("</ul></p>");
                }
                builder.Append(string.Format("<p>{0} of {1} files selected", selected, Files.Count));

                if (names.Count > 1)
                {
                    builder.Append(string.Format("<p>This card contains the data for the growers listed below:"));
                    builder.Append("<ul>");
                    foreach (var grower in names)
                    {
                        builder.Append(string.Format("<li>{0}</li>", grower));
                    }
                    builder.Append("</ul></p>");
                }
                builder.Append("<p>Individual file dates are listed below:");
                builder.Append("<ul>");
                foreach (var date in logDates)
                {
                    builder.Append(string.Format("<li>{0:MMM d, yyyy  h:mm tt}</li>", date));
                }
                builder.Append("</ul>");
                builder.Append("</font><p><i><font size='1' face='verdana' color='green'>Powered by AgStudio<sup>TM</sup></font></i></p>");
            }
            catch { }
            return builder.ToString();
        }

        /// <summary>
        /// Copies each selected file into the raw folder of a Harvest archive set for its season,
        /// creating a set when the result has none yet. Per-file errors are logged and the loop
        /// moves on. After the loop, the pfSetup and pfDoc folders of each subfolder used are
        /// copied into every set that was used; an error in that phase is logged and rethrown.
        /// </summary>
        public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData, string comment, int? cropYear, bool disableSplitting = false)
        {
            var callbackForwarder = new mpnCallbackForwarder(callback);

            var result = new mpnArchiveResult(archive);
            var usedSets = new List<ArchiveDataSet.ArchiveSetRow>();
            ArchiveDataSet.ArchiveSetRow archiveSet = null;
            var rawFolders = new List<string>();
            callbackForwarder.ShowProgress(0, Files.Count, "Copying files");
            foreach (mpnCardFile sourceXmlFile in Files)
            {
                if (sourceXmlFile.Selected)
                {
                    var cropYr = sourceXmlFile.Season;
                    string taskName = "Harvest";

                    // A false return from Increment ends the copy loop, but the sets already used
                    // still get their setup folders copied below.
                    if (!callbackForwarder.Increment())
                        break;
                    try //Inner
                    {
                        var fileName = Path.GetFileName(sourceXmlFile.FullPath);

                        // When onlyNewData is set, a file whose name is already in the archive
                        // under this manager's key is skipped and adds no entry.
                        if (!onlyNewData || !archive.HasFile(CardManager.Key, fileName))
                        {
                            // Files with the same season share the last set the result holds for
                            // Harvest and that season, so each season gets one set per run.
                            archiveSet = result.ArchiveSets.FindLastByTaskNameAndSeason(taskName, cropYr);

                            if (archiveSet == null)
                            {
                                archiveSet = CreateArchiveSet(archive, sourceXmlFile, cropYear, taskName, comment);
                                result.ArchiveSets.Add(archiveSet);
                            }

                            //write the raw time log file into the archive folder
                            string subFolder = ((GSYCardFile)sourceXmlFile).SubFolder;
                            // The raw file keeps its card subfolder under the set's RawFolder and
                            // overwrites any copy already there.
                            var subFolderPath = Path.Combine(archiveSet.RawFolder, subFolder);
                            Directory.CreateDirectory(subFolderPath);
                            var destPath = Path.Combine(subFolderPath, fileName);
                            File.Copy(sourceXmlFile.FullPath, destPath, true);
                            if (!rawFolders.Contains(subFolder))
                                rawFolders.Add(subFolder);

                            // The top-level files of BaseFolder/pfsetup are copied only the first
                            // time a set is used in this run.
                            if (!usedSets.Contains(archiveSet))
                            {
                                //copy pfsetup files
                                var outPath = Path.Combine(archiveSet.RawFolder, "pfsetup");
                                var inPath = Path.Combine(BaseFolder, "pfsetup");
                                foreach (var sourceFile in Directory.Exists(inPath) ? Directory.GetFiles(inPath) : new string[0])
                                {
                                    var info = new FileInfo(sourceFile);
                                    Directory.CreateDirectory(outPath);
                                    File.Copy(sourceFile, Path.Combine(outPath, info.Name),true);
                                }
                                usedSets.Add(archiveSet);
                            }
                            // Size is recorded in whole kilobytes by integer division, so a file
                            // of 2,500 bytes is recorded as 2.
                            var kb = (int)(new FileInfo(sourceXmlFile.FullPath).Length / 1024);
                            archiveSet.AddFile(fileName, kb);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex.Message, ex);
                    }//end inner
                }
            }
            callbackForwarder.EndProgress();
            // Every used set receives every subfolder seen during the run, not only the subfolders
            // of its own files.
            foreach (var usedSet in usedSets)
            {
                archiveSet = usedSet;
                try
                {
                    foreach(var subFolder in rawFolders)
                    {
                        //copy the fct files from the pffiles directory into the raw subfolder folder
                        var inFctFilesPath = Path.Combine(Path.Combine(BaseFolder, subFolder), "pfSetup");
                        if (Directory.Exists(inFctFilesPath))
                        {
                            var outFctFilesPath = Path.Combine(Path.Combine(archiveSet.RawFolder, subFolder), "pfSetup");
                            mpnDirectory.CopyDirectory(inFctFilesPath, outFctFilesPath);
                        }

                        var inMacAddFilesPath = Path.Combine(Path.Combine(BaseFolder, subFolder), "pfDoc");
                        if (Directory.Exists(inMacAddFilesPath))
                        {
                            var outMacAddFilesPath = Path.Combine(Path.Combine(archiveSet.RawFolder, subFolder), "pfDoc");
                            mpnDirectory.CopyDirectory(inMacAddFilesPath, outMacAddFilesPath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex.Message, ex);
                    throw;
                }

            }

            return result;
        }

        /// <summary>
        /// Processing is the same as ProcessOneFileType; no other file type is handled.
        /// </summary>
        public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
        {
            return ProcessOneFileType(callback);
        }

        /// <summary>
        /// This is an iterator, so no COM or file work runs until the caller starts enumerating.
        /// Each selected file is read by the device on its own and exported to a temp file. Each
        /// temp file is then imported into its own mpnFieldOps with one Harvest task. A result is
        /// yielded only when that produced regions or errors.
        /// </summary>
        public override IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback cb)
        {
            // Unlike GetFileList, this creates the driver and device without null checks; the
            // license is validated right after.
            if (_fodd == null)
            {
                var fodd_progID = "gsFOD.gsYieldDriver";
                var device_type = Type.GetTypeFromProgID(fodd_progID);
                _fodd = Activator.CreateInstance(device_type) as IfoFODD;
            }
            if (_device == null)
            {
                var device_progID = "FODM.foDevice";
                var device_interfaceType = Type.GetTypeFromProgID(device_progID);
                _device = Activator.CreateInstance(device_interfaceType) as IfoDevice;
            }
            // A null callback is replaced so that EndProgress can still be called at the end.
            if (cb == null)
                cb = new mpnCallbackForwarder(null);
            var selected_key_files = new HashSet<string>();

            var files = new Dictionary<string, string>();

            (_fodd as IfoLicense).Validate("TorraNor", "");

            _device.LoadDriver(_fodd);
            _device.Folder = BaseFolder;

            // GetShouldProcessFile decides which card files are read; their keys match the device
            // file keys because GetFileList built the card files from them.
            foreach (mpnCardFile file in Files)
            {
                if (!GetShouldProcessFile(file)) continue;
                selected_key_files.Add(file.Key);
            }
            IfoSummary summary;
            foreach (var ifo_file in selected_key_files)
            {
                try
                {
                    // Selecting only the current key makes ReadFiles return a summary for that
                    // single file.
                    foreach (IfoFile file in _device.Files)
                        file.Selected = file.Key.Equals(ifo_file);
                    summary = _device.ReadFiles();
                    // A summary with no regions produces no temp file, so that file yields no
                    // result.
                    if (summary != null && summary.Regions.Count > 0)
                    {
                        // Each export goes to a temp file with a unique name, keyed by the card
                        // file key for the import phase.
                        var tempPath = Path.Combine(mpnTempPath.TorraNorTempPath, Guid.NewGuid().ToString() + ".tmp");
                        summary.ExportFile(tempPath, FODM_SummaryContents.FODM_SC_ALL);
                        files.Add(ifo_file, tempPath);
                    }
                    summary = null;
                }
                catch (Exception ex)
                {
                    _logger.Error(ex.Message);
                }
            }
            // Clearing the device forces a new one the next time GetFileList or this method runs.
            _device = null;

            foreach (var kvp in files)
            {
                var fieldOps = new mpnFieldOps();

                mpnFieldOpRow task = null;
                var errors = new List<mpnFieldOpsCardFileReadError>();
                try
                {
                    // task is always null here, so each file gets its own new Harvest task.
                    if (task == null)
                    {
                        var taskName = "Harvest";
                        var op = mpnFieldOpTaskTypes.Harvest;
                        task = new mpnFieldOpRow(Guid.NewGuid(), taskName, mpnFieldOpTask.Convert(op))
                        {
                            Name = taskName,
                            SrcName = taskName
                        };
                        fieldOps.Add(task);
                    }
                    var fileName = kvp.Value;
                    new mpnFODMImporter(task).ImportFODMTablesFromFile(fileName);
                    // The temp file is deleted only after a successful import.
                    File.Delete(fileName);
                }
                catch (Exception ex)
                {
                    _logger.Error("Error reading CNHVoyager data: " + ex.Message, ex);
                    errors.Add(new mpnFieldOpsCardFileReadError(ex));
                }

                if (task != null)
                {
                    foreach (mpnOpRegionRow region in task.OpRegions)
                    {
                        // Every region is tagged with the monitor brand, monitor model and this
                        // manager's key before the shared post-processing runs.
                        region.MonitorBrand = "Deere";
                        region.MonitorModel = "GS1";
                        region.CardManagerRef = CardManager.Key;
                    }

                    PostProcessOpRegions(task);
                }


                // Harvest cleanup runs even when the import failed and the field operations are
                // empty.
                mpnHarvestFieldOpCleaner.FixHarvestFieldOps(fieldOps);


                // Files[kvp.Key] looks up the card file by the key that was stored with its temp
                // file.
                if (fieldOps.GetAllOpRegions().Any() || errors.Any())
                    yield return new mpnFieldOpsCardFileReadResult(this, Files[kvp.Key], fieldOps, errors);

            }
            // EndProgress runs only once the caller has enumerated every result.
            cb.EndProgress();

        }

        /// <summary>
        /// Deletes each card file together with its .fdd and .fdr siblings; a failure on one file
        /// is logged and the loop goes on, so the result is always true.
        /// </summary>
        public virtual bool Clean()
        {
            foreach (mpnCardFile file in this.Files)
            {
                try
                {
                    File.Delete(file.FullPath);
                    // The .fdd file is deleted without an existence check; File.Delete does not
                    // throw when the file itself is missing.
                    File.Delete(Path.ChangeExtension(file.FullPath, ".fdd"));
                    var fdr_path = Path.ChangeExtension(file.FullPath, ".fdr");
                    if (File.Exists(fdr_path))
                        File.Delete(fdr_path);
                }
                catch (Exception ex)
                {
                    _logger.Error("Clean", ex);
                }

            }
            return true;
        }


        #endregion Private Methods

        /// <summary>
        /// Always returns an empty string.
        /// </summary>
        public override string TypeOfFieldOps
        {
            get { return ""; }
        }
    }
}
