/*
 * Reads harvest data files from a Precision Planting card folder, lists them for selection,
 * summarizes them as HTML, copies selected files into archive sets and converts them into harvest
 * field operations. File discovery and processing share one FODM device and one FODD driver
 * object, which are created lazily and reused. The file list is built by GetFileList and cached in
 * FilesCore. Archive and Process then walk that cached list and act only on the files chosen for
 * them. Processing reads each chosen file on its own through the device, exports it to a temporary
 * file and imports it into one harvest field operation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.COM.FODM;
using TorraNor.FieldOp.FODMImport;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Editors;
using TorraNor.FieldOps.Enumerations;
using TorraNor.Utilities;
using TorraNor.Utilities.COM;
using TorraNor.Utilities.IO;
using TorraNor.Utilities.Logging;
using TorraNor.Utilities.UI;

namespace TorraNor.LandeFen.CardManagers.PrecisionPlanting
{
    public class HarvestCardReader : mpnFieldOpsCardReader
    {
        private static readonly ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        internal const string FieldIDPropertyName = "Field ID";
        internal const string FarmPropertyName = "Farm";
        internal const string FieldPropertyName = "Field";
        internal const string SeasonPropertyName = "Season";
        internal const string CropPropertyName = "Crop";
        internal const string SizePropertyName = "Size";
        internal const string DatePropertyName = "Date";
        /// <summary>
        /// Created on first use by GetFileList or ProcessOneFileType and reused afterwards;
        /// ProcessOneFileType clears it after reading, so the next use builds a new device.
        /// </summary>
        private IfoDevice _device;
        /// <summary>
        /// Driver object loaded into _device; its Context is set to "Harvest" only when GetFileList
        /// creates it.
        /// </summary>
        private IfoFODD _fodd;
        /// <summary>
        /// Cached full file list, filled on the first read of FilesCore.
        /// </summary>
        private mpnCardFiles _files;

        public override string TypeOfFieldOps
        {
            get { return ""; }
        }
        private static readonly Guid _key = new Guid("e28ce400-20c3-4f66-8712-cca0399c61ec");
        private static readonly Guid _hostID = new Guid("{571C785D-7703-4d9f-97DC-229F4C48B4F5}");
        private string _foddProgID = "pp2020FOD.fodPrecisionPlantingReader";

        /// <summary>
        /// Runs the FODM file listing only when at least one .dat file exists somewhere under
        /// baseFolder. breakOnAny stops after the first listed file, so HasData is a quick check
        /// rather than a full scan.
        /// </summary>
        public HarvestCardReader(string baseFolder, mpnCardManager manager, mpnCardOptions options) : base(_key, baseFolder, manager, options)
        {
            if (Directory.GetFiles(baseFolder, "*.dat", SearchOption.AllDirectories).GetLength(0) > 0)
            {
                HasData = GetFileList(BaseFolder, true).Any();
            }
        }

        /// <summary>
        /// Builds the list only once, and only when HasData is true; otherwise this returns null.
        /// </summary>
        protected override mpnCardFiles FilesCore
        {
            get
            {
                if (_files == null && HasData)
                {
                    _files = GetFileList(BaseFolder, false);
                }
                return _files;
            }
        }
        /// <summary>
        /// The seven property definitions decide which FODM file properties are copied onto each
        /// card file; any other key is dropped. Any exception is logged and swallowed, so callers
        /// get whatever was collected before the failure, possibly an empty list.
        /// </summary>
        private mpnCardFiles GetFileList(string baseFolder, bool breakOnAny)
        {
            mpnCardFiles files = new mpnCardFiles();
            // Season is limited to 4 characters, which fits a year; the other columns allow 25.
            files.PropertyDefinitions.AddPropertyDefinition(SeasonPropertyName, typeof(String), 4);
            files.PropertyDefinitions.AddPropertyDefinition(FarmPropertyName, typeof(String), 25);
            files.PropertyDefinitions.AddPropertyDefinition(FieldPropertyName, typeof(String), 25);
            files.PropertyDefinitions.AddPropertyDefinition(FieldIDPropertyName, typeof(String), 25);
            files.PropertyDefinitions.AddPropertyDefinition(CropPropertyName, typeof(String), 25);
            files.PropertyDefinitions.AddPropertyDefinition(DatePropertyName, typeof(String), 25);
            files.PropertyDefinitions.AddPropertyDefinition(SizePropertyName, typeof(String), 25);

            try
            {
          
                if (Directory.Exists(baseFolder) && (Directory.GetFiles(baseFolder, "*.dat", SearchOption.AllDirectories).Length > 0))
                {
                    if (_fodd == null)
                    {
                        // The driver is created from a ProgID string through mpnObjectManager; if
                        // it cannot be created, the whole listing fails through the catch below.
                        _fodd = mpnObjectManager.CreateObject(_foddProgID) as IfoFODD;
                        if (_fodd == null)
                        {
                            throw new ApplicationException("Unable to load Precision Planting FODD");
                        }
                        _fodd.Context = "Harvest";
                    }
                    if (_device == null)
                    {
                        _device = mpnObjectManager.CreateObject("FODM.foDevice") as IfoDevice;
                    }
                    if (_device == null)
                    {
                        throw new ApplicationException("Unable to load FODM Device");
                    }
                    // The driver must be loaded and the folder set before enumerating
                    // _device.Files, which the device builds from that folder.
                    _device.LoadDriver(_fodd);
                    _device.Folder = baseFolder;
                    foreach (IfoFile ifoFile in _device.Files)
                    {
                        FileInfo info = new FileInfo(ifoFile.FullPath);
                        HarvestCardFile cardFile = new HarvestCardFile(ifoFile.Key, info);
                        // Every file starts with Season "0"; GetSummary ignores a season of 0 when
                        // counting years.
                        cardFile.Season = "0";
                        // Uses the file's Date property when it parses as a date, else the file's
                        // last write time; for example an unparsable Date value falls back to the
                        // timestamp on disk.
                        cardFile.Date = (ifoFile.Properties[DatePropertyName] != null && DateTime.TryParse(ifoFile.Properties[DatePropertyName].Value, out DateTime parsedDate)) ? parsedDate : info.LastWriteTime;
                        cardFile.Task= ifoFile.Properties["Task"] is null ? string.Empty : ifoFile.Properties["Task"].Value;
                        foreach (IfoProperty property in ifoFile.Properties)
                        {
                            if (files.PropertyDefinitions.Contains(property.Key))
                            {
                                cardFile.Properties[property.Key] = property.Value;
                            }
                        }
                        files.Add(cardFile);
                        // With breakOnAny only the first file is added, which is enough for the
                        // HasData check.
                        if (breakOnAny)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Error in PP Card Manager:  Get files core", mpnLogMsgType.Error, e);
            }
            return files;
        }

        /// <summary>
        /// Builds an HTML fragment of the date range, seasons found, selection count and the dates
        /// of the selected files. Any exception is swallowed and the HTML built so far is returned.
        /// </summary>
        public override string GetSummary()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(string.Format("<p><font size='3' face='verdana' color='maroon'><b>{0} Summary</b></font></p><font size='2' face='verdana'>", Name));
            try
            {
                // The range starts inverted, with earliest at now and latest at 1970, so the first
                // file sets both. With no files the text shows now as the start and 1 Jan 1970 as
                // the end.
                DateTime earliestCardDate = DateTime.Now;
                DateTime latestCardDate = DateTime.Parse("1/1/1970");
                List<int> years = new List<int>();
                int selectedCount = 0;
                List<DateTime> selectedDates = new List<DateTime>();
                List<DateTime> skippedDates = new List<DateTime>();
                List<string> growers = new List<string>();
                foreach (HarvestCardFile rxFile in Files)
                {
                    FileInfo file = new FileInfo(rxFile.FullPath);
                    if (rxFile.Date < earliestCardDate)
                    {
                        earliestCardDate = rxFile.Date;
                    }
                    if (rxFile.Date > latestCardDate)
                    {
                        latestCardDate = rxFile.Date;
                    }
                    if (rxFile.Selected)
                    {
                        selectedCount++;
                        selectedDates.Add(rxFile.Date);
                    }
                    if (rxFile.Season != null)
                    {
                        int season = 0;
                        // A season that does not parse, or is 0, stays out of the years list; each
                        // positive season is added once.
                        int.TryParse(rxFile.Season, out season);
                        if ((season > 0) && !years.Contains(season))
                        {
                            years.Add(season);
                        }
                    }
                }
                builder.Append(string.Format("<p>{0} files logged between {1:MMM d, yyyy} and {2:MMM d, yyyy}</p>", Files.Count, earliestCardDate, latestCardDate));

                // The multiple-years block appears only when two or more distinct positive seasons
                // were found.
                if (years.Count > 1)
                {
                    builder.Append("<p>Multiple years of data were found on the card:");
                    builder.Append("<ul>");
                    foreach (int year in years)
                    {
                        builder.Append(string.Format("<li>{0}</li>", year));
                    }
                    builder.Append("</ul></p>");
                }

                builder.Append(string.Format("<p>{0} of {1} files selected", selectedCount, Files.Count));
                if (growers.Count > 1)
                {
                    builder.Append(string.Format("<p>This card contains the data for the growers listed below:"));
                    builder.Append("<ul>");
                    foreach (string grower in growers)
                    {
                        builder.Append(string.Format("<li>{0}</li>", grower));
                    }
                    builder.Append("</ul></p>");
                }
                builder.Append("<p>Individual file dates are listed below:");
                builder.Append("<ul>");
                // Dates are listed in the order of Files, and only for selected files.
                foreach (DateTime selectedDate in selectedDates)
                {
                    builder.Append(string.Format("<li>{0:MMM d, yyyy  h:mm tt}</li>", selectedDate));
                }
                builder.Append("</ul>");
                builder.Append("</font><p><i><font size='1' face='verdana' color='green'>Powered by TorraNor AgStudio<sup>TM</sup> &copy 2014</font></i></p>");
            }
            catch { }
            return builder.ToString();
        }

        /// <summary>
        /// Copies each selected file into the raw folder of an archive set and records it as its
        /// name plus "_" plus its MD5 hash. Sets are grouped by task "Harvest" and the file's
        /// season. A file that fails is logged and, if a set exists, reported as a warning on that
        /// set, and the loop goes on with the next file.
        /// </summary>
        public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData, string comment, int? cropYear)
        {
            mpnCallbackForwarder progress = new mpnCallbackForwarder(callback);
            mpnArchiveResult result = new mpnArchiveResult(archive);
            ArchiveDataSet.ArchiveSetRow archiveSet = null;
            progress.ShowProgress(0, Files.Count, "Copying files");
            foreach (mpnCardFile cardFile in Files)
            {
                if (cardFile.Selected)
                {
                    string season = cardFile.Season;
                    string taskName = "Harvest";
                    // Progress advances only for selected files; a false return from Increment
                    // stops archiving the remaining files.
                    if (!progress.Increment())
                    {
                        break;
                    }
                    try
                    {
                        string file = Path.GetFileName(cardFile.FullPath);
                        // With onlyNewData, a file whose name is already in the archive for this
                        // card manager is skipped.
                        if (!onlyNewData || !archive.HasFile(CardManager.Key, file))
                        {
                            ArchiveDataSet.DataFileRow[] dataFileRows = null;
                            bool createNewArchive = false;
                            // Only sets already added to this result are reused, so each call
                            // starts new sets.
                            archiveSet = result.ArchiveSets.FindLastByTaskNameAndSeason(taskName, season);
                            if (archiveSet != null)
                            {
                                dataFileRows = archiveSet.GetDataFileRows();
                                int numberOfRows = 0;
                                if (dataFileRows != null)
                                {
                                    numberOfRows = dataFileRows.Length;
                                }
                                // A new set is started when the current one exceeds 10 * 1024 KB
                                // (10 MB) or already holds 20 files; for example the 21st file of
                                // one season goes into a fresh set.
                                if (!createNewArchive && (archiveSet.DataSize_kb > 10 * 1024))
                                {
                                    createNewArchive = true;
                                }
                                if (!createNewArchive && (numberOfRows >= 20))
                                {
                                    createNewArchive = true;
                                }
                            }
                            if ((archiveSet == null) || createNewArchive)
                            {
                                archiveSet = archive.CreateArchiveSet(CardManager.Key, null, CardManager.Name, CardManager.Version, "FieldOps");
                                archiveSet.Comment = comment;
                                archiveSet.Season = season;
                                archiveSet.TaskName = taskName;
                                // Every new set records the keys of all selected files, not only
                                // the file that caused it to be created.
                                archiveSet.WriteContent(Key, GetSelectedFileKeys(), cropYear);
                                result.ArchiveSets.Add(archiveSet);
                            }
                            // Builds the file's folder relative to BaseFolder. For "C:\card" (7
                            // characters) and "C:\card\sub\a.dat", Substring(8) gives "sub\a.dat"
                            // and so "sub". A drive root such as "E:\" already ends in a
                            // separator, so Substring(3) is used instead.
                            string relativeFolder = BaseFolder.Length > 3
                                ? Path.GetDirectoryName(cardFile.FullPath.Substring(BaseFolder.Length + 1))
                                : Path.GetDirectoryName(cardFile.FullPath.Substring(BaseFolder.Length));
                            string destinationFolder = Path.Combine(archiveSet.RawFolder, relativeFolder);
                            Directory.CreateDirectory(destinationFolder);
                            string destFile = Path.Combine(destinationFolder, cardFile.Name);
                            // Overwrites any copy already in the destination.
                            File.Copy(cardFile.FullPath, destFile, true);
                            string md5Hash = new mpnMD5HashCalculator().GetMD5HashFromFile(cardFile.FullPath);
                            // Integer division truncates, so a 1500-byte file is recorded as 1 KB.
                            int size_kb = (int)(new FileInfo(cardFile.FullPath).Length / 1024);
                            archiveSet.AddFile(file + "_" + md5Hash, size_kb);
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Error("Precision Planting Harvest Archive: " + e.Message);
                        if (archiveSet != null)
                        {
                            result.AddArchiveSetMessage(archive, archiveSet.ArchiveSetKey, "", ArchiveDataSet.MessageType.Warning, $"{cardFile.Name} could not be archived: {e.Message}", "");
                        }
                    }
                }
            }
            progress.EndProgress();
            return result;
        }

        /// <summary>
        /// Returns the number of regions exported to destinationFolder, or 0 when processing
        /// produced none; in that case nothing is written and the folder is not created. Errors are
        /// logged and rethrown.
        /// </summary>
        public override int Process(ImpnCallback callback, string destinationFolder)
        {
            int regionCount = 0;
            try
            {
                mpnFieldOps fieldOps = new mpnFieldOps();
                ProcessOneFileType(callback, fieldOps);
               
                if (fieldOps.OpRegion.Count > 0)
                {
                    foreach (mpnOpRegionRow OpRegion in fieldOps.OpRegion)
                    {
                        // Each region is stamped with the monitor brand, model and this card
                        // manager's key before export.
                        OpRegion.MonitorBrand = "Precision Planting";
                        OpRegion.MonitorModel = "2020";
                        OpRegion.CardManagerRef = CardManager.Key;
                    }

                    Directory.CreateDirectory(destinationFolder);
                    fieldOps.Export(destinationFolder);
                    regionCount = fieldOps.OpRegion.Count;
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to ProcessArchive: " + e.Message, e);
                throw;
            }
            return regionCount;
        }
        /// <summary>
        /// Reads each file that GetShouldProcessFile accepts through the device, one file at a
        /// time, and merges all results into one "Harvest" field operation added to fieldOps.
        /// Regions then get merge signatures built from their Farm and Field properties.
        /// mpnHarvestFieldOpCleaner runs on fieldOps even when there are no files.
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
           
            if (cb == null)
            {
                // Substitutes a forwarder with no callback, so EndProgress at the end can be
                // called without a null check.
                cb = new mpnCallbackForwarder(null);
            }
            if (Files.Count > 0)
            {
                try
                {
                    _device.LoadDriver(_fodd);
                    _device.Folder = BaseFolder;
                    HashSet<string> selectedFiles = new HashSet<string>();
                    HashSet<string> shapeFileNames = new HashSet<string>();
                    foreach (mpnCardFile file in Files)
                    {
                        if (GetShouldProcessFile(file))
                        {
                            selectedFiles.Add(file.Key);
                        }
                    }
                    // For each chosen key, every device file is deselected except the one with
                    // that key, so each ReadFiles call yields a summary for exactly one file.
                    foreach (string fileKey in selectedFiles)
                    {
                        foreach (IfoFile file in _device.Files)
                        {
                            file.Selected = file.Key.Equals(fileKey);
                        }
                        IfoSummary summary = _device.ReadFiles();
                        if ((summary != null) && (summary.Regions.Count > 0))
                        {
                            // Each summary with regions is exported to a uniquely named temporary
                            // file, which is deleted after it has been imported below.
                            string path = Path.Combine(mpnTempPath.TorraNorTempPath, Guid.NewGuid().ToString() + ".tmp");
                            summary.ExportFile(path, FODM_SummaryContents.FODM_Full);
                            shapeFileNames.Add(path);
                        }
                        summary = null;
                    }
                    // The device is dropped once reading is done; the next listing or processing
                    // creates a new one.
                    _device = null;
                    //Process into FieldOps
                    mpnFieldOpRow fieldOp = null;
                    foreach (string filePath in shapeFileNames)
                    {
                        // One field operation is created for the first temporary file only; every
                        // later file is imported into that same operation.
                        if (fieldOp == null)
                        {
                            string name = "Harvest";
                            
                            mpnFieldOpTaskTypes taskTypes= mpnFieldOpTaskTypes.Harvest;

                            fieldOp = new mpnFieldOpRow(Guid.NewGuid(), name, taskTypes);
                            fieldOp.Name = name;
                            fieldOp.SrcName = name;
                            fieldOps.Add(fieldOp);
                        }
                        mpnFODMImporter importer = new mpnFODMImporter(fieldOp);
                        importer.ImportFODMTablesFromFile(filePath);
                        File.Delete(filePath);
                    }
                    if(fieldOp != null)
                    {
                        foreach (mpnOpRegionRow region in fieldOp.OpRegions)
                        {
                            // Farm and field names come from the region's task properties and are
                            // null when missing; they feed the merge signature together with the
                            // operation name.
                            string farm = region.TaskPropertyUses?.FirstOrDefault(t => t.Name == FarmPropertyName)?.Value;
                            string fieldName = region.TaskPropertyUses?.FirstOrDefault(t => t.Name == FieldPropertyName)?.Value;
                            mpnCardFarm myFarm = mpnCardFarm.CreateFarm(farm);
                            mpnCardField field = mpnCardField.CreateField(fieldName, myFarm);

                            region.MergeSignature = mpnCardRegion.GetMergeSignature(region, field, fieldOp.Name, String.Empty);
                        }
                        PostProcessOpRegions(fieldOp);
                        
                    }
                }
                catch (Exception exception)
                {
                    logger.Error(exception.Message);
                    throw;
                }
            }
            
            mpnHarvestFieldOpCleaner.FixHarvestFieldOps(fieldOps);
            cb.EndProgress();
            return;
        }
    }
}
