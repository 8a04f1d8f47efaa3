/*
 * Reads a card folder holding .dat files through two COM objects, a device and a driver created by
 * ProgID. It lists the card's files with a fixed set of properties, builds an HTML summary, copies
 * selected files into archive sets, and imports them as field operations. The constructor only
 * probes for data, stopping at the first file; FilesCore builds the full list lazily on first
 * access. _device and _fodd are created on demand and shared by GetFileList and
 * ProcessOneFileType. ProcessOneFileType clears _device once reading is done, so the next caller
 * creates a fresh device.
 */
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.COM.FODM;
using TorraNor.FieldOp.FODMImport;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Editors;
using TorraNor.FieldOps.Enumerations;
using TorraNor.FieldOps.Patches;
using TorraNor.Resource.Data;
using TorraNor.Utilities.COM;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.IO;
using TorraNor.Utilities.Logging;
using TorraNor.Utilities.UI;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Data;

namespace TorraNor.LandeFen.CardManagers.PrecisionPlanting
{
    /// <summary>
    /// This is Precision Planting application data
    /// </summary>
    public class AppliedCardReader : mpnFieldOpsCardReader
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Type key for this reader, handed to the base constructor.
        /// </summary>
        private static readonly Guid _key = new Guid("166e34bf-b9ec-4446-9854-e401dd9fdde8");

        /// <summary>
        /// Every card read by this class reports an empty field-ops type.
        /// </summary>
        public override string TypeOfFieldOps
        {
            get
            {
                return "";
            }
        }
        // This is the device identifier GUID of the TorraNor Client - do not change 
        private static readonly Guid _hostID = new Guid("{571C785D-7703-4d9f-97DC-229F4C48B4F5}");

        /// <summary>
        /// Created on demand and reused; the driver must be loaded into the device before its Files
        /// or ReadFiles are used.
        /// </summary>
        private IfoDevice _device = null;
        private IfoFODD _fodd = null;
        /// <summary>
        /// ProgID of the COM driver object that GetFileList and ProcessOneFileType create.
        /// </summary>
        private string _foddProgID = "pp2020FOD.fodPrecisionPlantingReader";
        /// <summary>
        /// Full file list, built on the first FilesCore read and then reused.
        /// </summary>
        private mpnCardFiles _files = null;

        /// <summary>
        /// These names serve as the column definitions of the file list. Only device file
        /// properties whose key matches one of them are copied onto a card file. Farm and Field are
        /// also used to find the grower and field names on imported regions.
        /// </summary>
        internal const string FieldIDPropertyName = "Field ID";
        internal const string FarmPropertyName = "Farm";
        internal const string FieldPropertyName = "Field";
        internal const string SeasonPropertyName = "Season";
        internal const string CropPropertyName = "Crop";
        internal const string SizePropertyName = "Size";
        internal const string DatePropertyName = "Date";

        public AppliedCardReader(string baseFolder, mpnCardManager manager, mpnCardOptions options) :
            base(_key, baseFolder, manager, options)
        {
            // The probe looks in the base folder and up to three folder levels below it for a .dat
            // file; HasData is only assigned when one is found.
            if (Is2020Card(baseFolder, 3))
            {
                // breakOnAny true makes GetFileList return after the first file, so the probe does
                // not read the whole card.
                HasData = this.GetFileList(this.BaseFolder, true).Any();
            }
        }

        protected override mpnCardFiles FilesCore
        {
            get
            {
                // While HasData is false, no list is built and null is returned.
                if (_files == null && HasData)
                {
                    _files = GetFileList(BaseFolder, false);
                }

                return _files;
            }
        }
        /// <summary>
        /// Builds the card file list from the device's file enumeration. Any exception, including a
        /// COM object that cannot be created, is logged. In that case the files gathered so far are
        /// returned, so callers get a partial or empty list rather than an exception.
        /// </summary>
        private mpnCardFiles GetFileList(string baseFolder, bool breakOnAny)
        {
            mpnCardFiles files = new mpnCardFiles();

            // Seven string columns are defined before any reading, so even an empty list carries
            // the same definitions.
            files.PropertyDefinitions.AddPropertyDefinition(AppliedCardReader.SeasonPropertyName, typeof(string), 4, 0);
            files.PropertyDefinitions.AddPropertyDefinition(AppliedCardReader.FarmPropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(AppliedCardReader.FieldPropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(AppliedCardReader.FieldIDPropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(AppliedCardReader.CropPropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(AppliedCardReader.DatePropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(AppliedCardReader.SizePropertyName, typeof(string), 25, 0);

            try
            {
                // The folder is checked again here because FilesCore calls this method without the
                // constructor's probe.
                if (Directory.Exists(baseFolder) && Is2020Card(baseFolder, 3))
                {
                    if (_fodd == null)
                    {
                        // A failed creation yields null through the as-cast and becomes an
                        // exception, which the catch below logs.
                        _fodd = mpnObjectManager.CreateObject(_foddProgID) as IfoFODD;
                        if (_fodd == null)
                        {
                            throw new ApplicationException("Unable to load Precision Planting FODD");
                        }

                        // The context is set only when the driver is first created, and it stays
                        // in place for later reuse by ProcessOneFileType.
                        _fodd.Context = "Summary";
                    }

                    if (_device == null)
                    {
                        _device = mpnObjectManager.CreateObject("FODM.foDevice") as IfoDevice;
                    }
                    // This check sits outside the creation block, so a device that failed to
                    // create always throws here.
                    if (_device == null)
                    {
                        throw new ApplicationException("Unable to load FODM Device");
                    }

                    // The driver must be loaded and Folder set before _device.Files reflects this
                    // card.
                    _device.LoadDriver(_fodd);
                    _device.Folder = baseFolder;

                    // Each device file becomes an ApplicationCardFile keyed by the device file's
                    // key.
                    foreach (IfoFile fodmFile in _device.Files)
                    {
                        FileInfo file = new FileInfo(fodmFile.FullPath);
                        ApplicationCardFile appliedFile = new ApplicationCardFile(fodmFile.Key, file);
                        // Season is always "0". GetSummary therefore never lists seasons, and
                        // Archive groups every file under season "0".
                        appliedFile.Season = "0"; // This is just a filler
                        // A Date property that parses wins; otherwise the file's last write time
                        // is used. For example, "3/5/2021" is parsed, while a missing value or
                        // "n/a" falls back to LastWriteTime.
                        appliedFile.Date = (fodmFile.Properties[AppliedCardReader.DatePropertyName] != null && DateTime.TryParse(fodmFile.Properties[AppliedCardReader.DatePropertyName].Value, out DateTime parsedDate)) ? parsedDate : file.LastWriteTime;
                        // A missing Task property gives an empty string rather than null.
                        appliedFile.Task = fodmFile.Properties["Task"] == null ? string.Empty : fodmFile.Properties["Task"].Value;
                        foreach (IfoProperty property in fodmFile.Properties)
                        {
                            // Device properties that have no matching column definition are
                            // dropped.
                            if (files.PropertyDefinitions.Contains(property.Key))
                            {
                                appliedFile.Properties[property.Key] = property.Value;
                            }
                        }

                        files.Add(appliedFile);
                        // In probe mode the list holds exactly one file when returned.
                        if (breakOnAny)
                        {
                            return files;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // No rethrow: the list as built so far is returned below.
                logger.Error("Error in PP Card Manager:  Get files core", mpnLogMsgType.Normal, ex);
            }

            return files;
        }

        /// <summary>
        /// True when sFolder, or a subfolder up to recurseLevel levels deeper, holds a .dat file
        /// directly. With 3, the folder and three nested levels are searched. An exception inside a
        /// subfolder's own call makes that subfolder count as false, and the loop moves on to its
        /// siblings.
        /// </summary>
        private bool Is2020Card(string sFolder, int recurseLevel)
        {
            if (Directory.Exists(sFolder))
            {
                try
                {
                    // Subfolders are searched only when the current folder has no .dat file, so a
                    // hit at the top ends the search at once.
                    if (Directory.GetFiles(sFolder, "*.dat", SearchOption.TopDirectoryOnly).Length > 0)
                        return true;
                    else if (recurseLevel > 0)
                        foreach (string sSubFolder in Directory.GetDirectories(sFolder, "*", SearchOption.TopDirectoryOnly))
                            if (Is2020Card(sSubFolder, recurseLevel - 1))
                                return true;
                }
                catch { }
            }
            // Missing folders, folders without .dat files and folders whose listing throws all end
            // here.
            return false;
        }
        #region ICard Card
        /// <summary>
        /// Builds an HTML summary in one pass over Files, tracking the earliest and latest dates
        /// and the selected files. Any exception stops the appending, and the partly built HTML is
        /// still returned.
        /// </summary>
        public override string GetSummary()
        {
            StringBuilder summary = new StringBuilder();
            summary.Append(string.Format("<p><font size='3' face='verdana' color='maroon'><b>{0} Summary</b></font></p>" +
                "<font size='2' face='verdana'>", Name));

            try
            {
                // The starting values are replaced by the first file's date: any file dated before
                // now lowers firstDate, and any file after 1970 raises lastDate. With no files,
                // the range shown runs from today to 1/1/1970.
                DateTime firstDate = DateTime.Now;
                DateTime lastDate = DateTime.Parse("1/1/1970");
                List<int> seasons = new List<int>();
                int selectedFiles = 0;
                List<DateTime> dates = new List<DateTime>();
                List<String> files = new List<String>();


                // The cast assumes every entry is an ApplicationCardFile, as GetFileList creates
                // them.
                foreach (ApplicationCardFile file in Files)
                {
                    FileInfo fileinfo = new FileInfo(file.FullPath);
                    if (file.Date < firstDate)
                    {
                        firstDate = file.Date;
                    }
                    if (file.Date > lastDate)
                    {
                        lastDate = file.Date;
                    }
                    if (file.Selected)
                    {
                        selectedFiles += 1;
                        dates.Add(file.Date);
                    }
                    // Only seasons that parse to a positive number are collected, and each only
                    // once; "0" parses to 0 and is skipped.
                    if (file.Season != null)
                    {
                        int seasonInt = 0;
                        int.TryParse(file.Season, out seasonInt);

                        if (seasonInt > 0)
                        {
                            if (!seasons.Contains(seasonInt))
                            {
                                seasons.Add(seasonInt);
                            }
                        }
                    }
                }

                summary.Append(string.Format("<p>{0} files logged between {1:MMM d, yyyy} and {2:MMM d, yyyy}</p>",
                    Files.Count, firstDate, lastDate));

                // Seasons are listed only when two or more distinct ones were found.
                if (seasons.Count > 1)
                {
                    summary.Append("<p>Multiple years of data were found on the card:");
                    summary.Append("<ul>");
                    foreach (int season in seasons)
                    {
                        summary.Append(string.Format("<li>{0}</li>", season));
                    }
                    summary.Append("</ul></p>");
                }

                // The count is taken over all files, selected or not.
                summary.Append(string.Format("<p>{0} of {1} files selected", selectedFiles, Files.Count));

                // This section appears only when the list holds two or more names.
                if (files.Count > 1)
                {
                    summary.Append(string.Format("<p>This card contains the data for the growers listed below:"));
                    summary.Append("<ul>");
                    foreach (string grower in files)
                    {
                        summary.Append(string.Format("<li>{0}</li>", grower));
                    }
                    summary.Append("</ul></p>");
                }

                // provide the file dates
                summary.Append("<p>Individual file dates are listed below:");
                summary.Append("<ul>");
                // Only the dates of selected files are listed, in card order.
                foreach (DateTime date in dates)
                {
                    summary.Append(string.Format("<li>{0:MMM d, yyyy  h:mm tt}</li>", date));
                }

                // Finish out the table and play nice HTML style
                summary.Append("</ul>");
                // The closing markup is appended only when no exception occurred earlier.
                summary.Append("</font><p><i><font size='1' face='verdana' color='green'>Powered by TorraNor AgStudio<sup>TM</sup> &copy 2014</font></i></p>");
            }
            catch
            {
            }

            return summary.ToString();
        }

        /// <summary>
        /// Copies files from the card to the PP card archive and generates an mpnArchiveResult
        /// </summary>
        /// <param name="callback"></param>
        /// <param name="archive"></param>
        /// <param name="onlyNewData"></param>
        /// <param name="comment"></param>
        /// <param name="cropYear"></param>
        /// <returns></returns>
        public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData, string comment, int? cropYear)
        {
            // The forwarder wraps the caller's callback, and result collects every archive set
            // created during this call.
            mpnCallbackForwarder cb = new mpnCallbackForwarder(callback);
            mpnArchiveResult result = new mpnArchiveResult(archive);
            ArchiveDataSet.ArchiveSetRow archiveSet = null;

            // Progress total is every file, while Increment below runs only for selected files.
            cb.ShowProgress(0, Files.Count, "Copying files");
            foreach (mpnCardFile vrFile in Files)
            {
                if (vrFile.Selected)
                {
                    string season = vrFile.Season;
                    string taskName = "Application";
                    // A false return from Increment ends the loop, and the sets created so far are
                    // still returned.
                    if (!cb.Increment())
                    {
                        break;
                    }

                    try
                    {
                        // With onlyNewData, a file whose name is already archived under this
                        // manager's key is skipped; otherwise it is copied again.
                        string fileName = Path.GetFileName(vrFile.FullPath);
                        // Put the file in the most recent archive set by grower name and season if it doesn't exist, or create new
                        if (!onlyNewData || !archive.HasFile(CardManager.Key, fileName))
                        {
                            ArchiveDataSet.DataFileRow[] archiveFiles = null;
                            bool sizeLimit = false;
                            // The most recent set from this call with the same task and season is
                            // reused. A new set starts when that set exceeds 10 × 1024 = 10240 KB
                            // or already holds 20 files; for example, the 21st file opens a second
                            // set.
                            archiveSet = result.ArchiveSets.FindLastByTaskNameAndSeason(taskName, season);

                            if (archiveSet != null)
                            {
                                archiveFiles = archiveSet.GetDataFileRows();
                                int fileCt = 0;
                                if (archiveFiles != null) { fileCt = archiveFiles.Length; }

                                // Bump the archive size to 10 MB
                                if (!sizeLimit && archiveSet.DataSize_kb > 10 * 1024) { sizeLimit = true; }
                                if (!sizeLimit && fileCt >= 20) { sizeLimit = true; }
                            }

                            // When a new set is created, the selected file keys and the crop year
                            // are written into its content.
                            if (archiveSet == null || sizeLimit)
                            {
                                // Make a new archive part
                                archiveSet = archive.CreateArchiveSet(CardManager.Key, null, CardManager.Name, CardManager.Version,
                                    "FieldOps");
                                archiveSet.Comment = comment;
                                archiveSet.Season = season;
                                archiveSet.TaskName = taskName;
                                archiveSet.WriteContent(Key, GetSelectedFileKeys(), cropYear);
                                result.ArchiveSets.Add(archiveSet);
                            }

                            // Copy the file
                            string dataFolder = this.BaseFolder.Length > 3
                                ? Path.GetDirectoryName(vrFile.FullPath.Substring(this.BaseFolder.Length + 1))
                                : Path.GetDirectoryName(vrFile.FullPath.Substring(this.BaseFolder.Length));
                            // dataFolder is the file's folder relative to BaseFolder. A base of
                            // three characters or fewer, such as "E:\", already ends in a
                            // separator. Base "E:\" with file "E:\x\a.dat" gives "x", and base
                            // "E:\card" with "E:\card\x\a.dat" skips one more character and also
                            // gives "x".
                            string subFolder = Path.Combine(archiveSet.RawFolder, dataFolder);
                            Directory.CreateDirectory(subFolder);

                            string archiveFile = Path.Combine(subFolder, vrFile.Name);
                            // The card's folder layout is kept under RawFolder, and an existing
                            // copy is overwritten.
                            File.Copy(vrFile.FullPath, archiveFile, true);

                            // The hash is taken from the card file, and the entry is named
                            // fileName_hash.
                            string fileHash = new mpnMD5HashCalculator().GetMD5HashFromFile(vrFile.FullPath);
                            // Size is whole kilobytes rounded down; a 1535-byte file counts as 1
                            // KB.
                            int fileSize_kb = (int)(new FileInfo(vrFile.FullPath).Length / 1024);
                            archiveSet.AddFile(fileName + "_" + fileHash, fileSize_kb);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure affects only this file, and the loop goes on with the next
                        // one.
                        logger.Error("Precision Planting Application Archive: " + ex.Message);
                        if (archiveSet != null)
                        {
                            result.AddArchiveSetMessage(archive, archiveSet.ArchiveSetKey, "", ArchiveDataSet.MessageType.Warning, $"{vrFile.Name} could not be archived: {ex.Message}", "");
                        }
                    }
                }
            }

            cb.EndProgress();
            return result;
        }

        /// <summary>
        /// Processes the Precision Planting 2020 card, exports the data to the destination folder 
        /// and returns the count of processed Precision Planting files
        /// </summary>
        /// <param name="callback"></param>
        /// <param name="destinationFolder"></param>
        /// <returns></returns>
        public override int Process(ImpnCallback callback, string destinationFolder)
        {
            // Returns the number of op regions exported, not the number of files. When no regions
            // were imported it returns 0, and neither the folder nor any export is created.
            int processedFilesCount = 0;
            try
            {
                mpnFieldOps fieldOps = new mpnFieldOps();
                ProcessOneFileType(callback, fieldOps);
                // Every region is stamped with the monitor brand, the model and this manager's key
                // before export.
                if (fieldOps.OpRegion.Count > 0)
                {
                    foreach (mpnOpRegionRow opRegion in fieldOps.OpRegion)
                    {
                        opRegion.MonitorBrand = "Precision Planting";
                        opRegion.MonitorModel = "2020";
                        opRegion.CardManagerRef = CardManager.Key;
                    }

                    Directory.CreateDirectory(destinationFolder);
                    fieldOps.Export(destinationFolder);
                    processedFilesCount = fieldOps.OpRegion.Count;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and then rethrown to the caller.
                logger.Error("Failed to ProcessArchive: " + ex.Message, ex);
                throw;
            }

            return processedFilesCount;
        }

        /// <summary>
        /// Reads each file to be processed on its own into a temporary summary file, then imports
        /// all summaries into one field operation and cleans up its regions.
        /// </summary>
        private void ProcessOneFileType(ImpnCallback cb, mpnFieldOps fieldOps)
        {
            if (_fodd == null)
            {
                _fodd = mpnObjectManager.CreateObject(_foddProgID) as IfoFODD;
            }

            if (_device == null)
            {
                _device = mpnObjectManager.CreateObject("FODM.foDevice") as IfoDevice;
            }

            // A forwarder around null keeps the EndProgress call below from needing a null check.
            if (cb == null) { cb = new mpnCallbackForwarder(null); }

            // Reading and importing run only when the card lists files; the harvest cleanup below
            // runs either way.
            if (Files.Count > 0)
            {
                try
                {
                    _device.LoadDriver(_fodd);
                    _device.Folder = BaseFolder;

                    // The HashSet keeps each file key only once, so no file is read twice.
                    HashSet<string> fileKeys = new HashSet<string>();
                    HashSet<string> summaryFiles = new HashSet<string>();
                    Dictionary<string, string> taskNameLookup = new Dictionary<string, string>();

                    foreach (mpnCardFile file in Files)
                    {
                        // The decision is left to the inherited GetShouldProcessFile.
                        if (GetShouldProcessFile(file))
                        {
                            fileKeys.Add(file.Key);
                        }
                    }

                    // Limit so we stay below the memory ceiling
                    foreach (string fileKey in fileKeys)
                    {
                        // Each pass leaves only the matching device file selected, so ReadFiles
                        // returns a summary for that one file.
                        foreach (IfoFile file in _device.Files) { file.Selected = file.Key.Equals(fileKey); }

                        // A summary that is null or has no regions creates no temp file and is
                        // never imported.
                        IfoSummary summary = _device.ReadFiles();
                        if (summary != null && summary.Regions.Count > 0)
                        {
                            // A new Guid for each name keeps temp files apart, so the Add calls
                            // below never meet a duplicate key.
                            string tempFile = Path.Combine(mpnTempPath.TorraNorTempPath, Guid.NewGuid() + ".tmp");
                            summary.ExportFile(tempFile, FODM_SummaryContents.ALLHEADERCONTENTS);
                            summaryFiles.Add(tempFile);

                            string taskName = "Seeding";
                            // The task defaults to "Seeding" unless region 1 carries a Task device
                            // property.
                            if (summary.Regions[1] != null && summary.Regions[1].DeviceProperties["Task"] != null)
                            {
                                taskName = summary.Regions[1].DeviceProperties["Task"].Value;
                            }

                            taskNameLookup.Add(tempFile, taskName);
                        }
                    }

                    // Dropping the device here means GetFileList or a later call here creates a
                    // new one.
                    _device = null;

                    // Import the summary files
                    mpnFieldOpRow fieldOp = null;
                    // Every summary goes into a single field op created on the first file. That op
                    // is always named "Seeding" with type Planting, whatever task each file
                    // carried.
                    foreach (string tempFile in summaryFiles)
                    {
                        if (fieldOp == null)
                        {
                            string taskName = "Seeding";
                            mpnFieldOpTaskTypes fieldOpType = mpnFieldOpTaskTypes.Planting;
                            fieldOp = new mpnFieldOpRow(Guid.NewGuid(), taskName, fieldOpType);
                            fieldOp.Name = taskName;
                            fieldOp.SrcName = taskName;
                            fieldOps.Add(fieldOp);
                        }

                        // Each temp file is deleted once it has been imported.
                        mpnFODMImporter importer = new mpnFODMImporter(fieldOp);
                        importer.ImportFODMTablesFromFile(tempFile);
                        File.Delete(tempFile);
                    }

                    if (fieldOp != null)
                    {
                        foreach (mpnOpRegionRow opRegion in fieldOp.OpRegions)
                        {
                            // Grower and field come from the Farm and Field task properties and
                            // are null when those are absent. They feed the region's merge
                            // signature together with the op name.
                            string grower = opRegion.TaskPropertyUses?.FirstOrDefault(t => t.Name == FarmPropertyName)?.Value;
                            string field = opRegion.TaskPropertyUses?.FirstOrDefault(t => t.Name == FieldPropertyName)?.Value;
                            mpnCardFarm farm = mpnCardFarm.CreateFarm(grower, null);
                            mpnCardField fieldObj = mpnCardField.CreateField(field, farm);
                            opRegion.MergeSignature = mpnCardRegion.GetMergeSignature(opRegion, fieldObj, fieldOp.Name, string.Empty);

                            // Sensor cleanup runs before missing slave sensors are added.
                            RemoveExtraneousSensors(opRegion);
                            mpnMissingSlaveSensorPatch.AddSlaveSensorsIfMissing(opRegion);
                        }

                        // Final fieldOp post-processing
                        PostProcessOpRegions(fieldOp);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex.Message);
                    throw;
                }
            }

            // This cleanup runs on fieldOps even when no file was read.
            mpnHarvestFieldOpCleaner.FixHarvestFieldOps(fieldOps);
            cb.EndProgress(); // Just in case
        }

        /// <summary>
        /// Both removal sets are collected first and applied afterwards, so the collections are not
        /// changed while being enumerated. Sensor uses are removed before the component uses that
        /// own them.
        /// </summary>
        private void RemoveExtraneousSensors(mpnOpRegionRow opRegion)
        {
            // Variable rate drive sensor components
            HashSet<Guid> vs1Components = new HashSet<Guid>();
            // Holds sensor uses from two sources: all those under the components matched below,
            // and top-level sensor uses shadowed by a child.
            HashSet<Guid> sensorUsesToRemove = new HashSet<Guid>();
            // A component use whose name contains "Variable Rate Drive" is removed together with
            // all of its sensor uses.
            foreach (mpnComponentUseRow componentUse in opRegion.ComponentUses.Where(c => c.Name.Contains("Variable Rate Drive")))
            {
                vs1Components.Add(componentUse.Key);

                foreach (mpnSensorUseRow sensorUse in componentUse.GetSensorUses())
                {
                    sensorUsesToRemove.Add(sensorUse.Key);
                }
            }

            // Top level component uses
            foreach (mpnComponentUseRow componentUse in opRegion.ComponentUses.Where(c => c.Parent == null))
            {
                // A top-level sensor use with Class values is dropped when any child has a sensor
                // use of the same classification that also has Class values. Example: parent
                // classification A with Class values and child A with Class values means the
                // parent's use is removed and the child's is kept.
                foreach (mpnSensorUseRow parentSensorUse in componentUse.GetSensorUses().Where(s => s.GetSensorValues(mpnSensorType.Class).Count > 0))
                {
                    foreach (mpnComponentUseRow childComponentUse in componentUse.GetChildComponentUses())
                    {
                        if (childComponentUse.GetSensorUses().Any(s => s.Classification == parentSensorUse.Classification
                            && s.GetSensorValues(mpnSensorType.Class).Count > 0))
                        {
                            sensorUsesToRemove.Add(parentSensorUse.Key);
                        }
                    }
                }
            }

            // Removal is by key, and a key added from both rules sits in the set only once.
            foreach (Guid sensorUseKey in sensorUsesToRemove)
            {
                opRegion.SensorUses.Remove(sensorUseKey);
            }

            // The matched components themselves go last, after their sensor uses.
            foreach (Guid componentUseKey in vs1Components)
            {
                opRegion.ComponentUses.Remove(componentUseKey);
            }
        }
    }
}
#endregion
