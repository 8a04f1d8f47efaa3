/*
 * Finds folders under a base folder that contain .yld files and lists each one's harvest files
 * through a COM field-operations device and driver. It then builds an HTML-style summary, copies
 * selected files into archive sets, and yields per-file processing results. The driver and device
 * objects are created on first use in GetFileList and kept for later scans. The constructor runs a
 * quick scan that stops early to set HasData. FilesCore later runs the full scan once and caches
 * it, and the summary, archive and processing methods all read from that cached list.
 */
namespace TorraNor.LandeFen.CardManagers.AgLeader
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using TorraNor.LandeFen.CardManager;
    using TorraNor.LandeFen.Data;
    using TorraNor.COM.FODM;
    using TorraNor.Geometry;
    using TorraNor.Utilities;
    using TorraNor.Utilities.Logging;
    using TorraNor.Utilities.UI;
    using log4net;

    public partial class YLDHarvestCardReader : mpnFieldOpsCardReader
    {
        /// <summary>
        /// ProgID of the harvest driver, created once through Activator and handed to the device
        /// for every scanned folder.
        /// </summary>
        private readonly string _foddProgID = "alFOD2.alHarvestDriver";
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        internal const string SizePropertyName = "Size";
        internal const string SerialPropertyName = "SerialNumber";
        internal const string VersionPropertyName = "Version";
        internal const string RecordsPropertyName = "Records";
        internal const string TypePropertyName = "Type";
        internal const string InternalIDPropertyName = "InternalID";
        internal const string CardIDPropertyName = "CardID";
        /// <summary>
        /// Key passed to the base reader to identify this card type.
        /// </summary>
        private static readonly Guid _key = new Guid("0e5362f0-3e77-4879-8dce-8087612a52d9");
        private static readonly Guid _hostID = new Guid("{571C785D-7703-4d9f-97DC-229F4C48B4F5}");
        /// <summary>
        /// The device and driver are shared across all scanned folders and across calls, so a
        /// second scan reuses the same COM instances.
        /// </summary>
        private IfoDevice _device;
        private IfoFODD _fodd;
        private mpnCardFiles _files;

        public YLDHarvestCardReader(string baseFolder, mpnCardManager manager, mpnCardOptions options)
            : base(_key, baseFolder, manager, options)
        {
            // A cheap file-system check for any .yld file runs first, so the COM driver is only
            // loaded when there may be data.
            if (mpnCardReader.EnumerateValidFiles(baseFolder, "*.yld", SearchOption.AllDirectories).Any())
            {
                // With breakOnAny set, each folder stops after its first accepted file, so this
                // quick scan returns at most one file per folder.
                this.HasData = this.GetFileList(this.BaseFolder, true).Any();
            }
        }

        public override string TypeOfFieldOps => string.Empty;

        protected override mpnCardFiles FilesCore
        {
            get
            {
                // The full list is built once and cached; when HasData is false nothing is scanned
                // and the getter returns null.
                if (_files == null && this.HasData)
                {
                    _files = GetFileList(this.BaseFolder, false);
                }

                return _files;
            }
        }

        private mpnCardFiles GetFileList(string baseFolder, bool breakOnAny)
        {
            var files = new mpnCardFiles();
            // Definitions are registered before scanning because only driver properties whose key
            // matches a definition are copied onto card files below.
            files.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.SeasonPropertyName, typeof(string), mpnProperty.FleetViewDisplayType.Attribute, mpnProperty.FleetViewEditType.None);
            files.PropertyDefinitions.AddPropertyDefinition(SerialPropertyName, typeof(string), mpnProperty.FleetViewDisplayType.Attribute, mpnProperty.FleetViewEditType.None);
            files.PropertyDefinitions.AddPropertyDefinition(RecordsPropertyName, typeof(string), mpnProperty.FleetViewDisplayType.Attribute, mpnProperty.FleetViewEditType.None);
            files.PropertyDefinitions.AddPropertyDefinition(TypePropertyName, typeof(string), mpnProperty.FleetViewDisplayType.Detail, mpnProperty.FleetViewEditType.None);
            files.PropertyDefinitions.AddPropertyDefinition(SizePropertyName, typeof(string), mpnProperty.FleetViewDisplayType.Detail, mpnProperty.FleetViewEditType.None);
            files.PropertyDefinitions.AddPropertyDefinition(VersionPropertyName, typeof(string), mpnProperty.FleetViewDisplayType.Detail, mpnProperty.FleetViewEditType.None);
            files.PropertyDefinitions.AddPropertyDefinition(InternalIDPropertyName, typeof(string), mpnProperty.FleetViewDisplayType.Detail, mpnProperty.FleetViewEditType.None);
            files.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.DatePropertyName, typeof(string), mpnProperty.FleetViewDisplayType.Detail, mpnProperty.FleetViewEditType.None);
            files.PropertyDefinitions.AddPropertyDefinition(CardIDPropertyName, typeof(string), mpnProperty.FleetViewDisplayType.Detail, mpnProperty.FleetViewEditType.None);

            try
            {
                // A missing folder yields an empty list that still carries the property
                // definitions.
                if (Directory.Exists(baseFolder))
                {
                    var embeddedFiles = GetCardLocations(baseFolder);

                    foreach (var embeddedFile in embeddedFiles)
                    {
                        if (_fodd == null)
                        {
                            // Driver creation failure throws and is caught below, so the whole
                            // scan returns an empty list after logging.
                            _fodd = Activator.CreateInstance(Type.GetTypeFromProgID(_foddProgID)) as IfoFODD;

                            if (_fodd == null)
                            {
                                throw new ApplicationException("Unable to load AgLeader FODD");
                            }

                            // The Yield context is set only when the driver is first created.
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

                        // The driver is loaded again for every folder, and setting Folder
                        // afterwards selects which files the device enumerates.
                        _device.LoadDriver(_fodd);
                        _device.Folder = embeddedFile;

                        foreach (var ifoFile in _device.Files)
                        {
                            var fileInfo = new FileInfo(ifoFile.FullPath);

                            var cardFile = new YLDHarvestCardFile(ifoFile.Key, fileInfo, this);

                            // Season is always set to the string 0 here, so the summary's
                            // positive-season filter counts none of these files.
                            cardFile.Season = "0";
                            cardFile.Date = fileInfo.LastWriteTime;

                            // A missing Task property gives an empty task name rather than null.
                            cardFile.Task = ifoFile.Properties["Task"] != null ? ifoFile.Properties["Task"].Value : string.Empty;

                            foreach (var property in ifoFile.Properties)
                            {
                                if (files.PropertyDefinitions.Contains(property.Key))
                                {
                                    cardFile.Properties[property.Key] = property.Value;
                                }
                            }

                            var fileType = ifoFile.Properties[TypePropertyName].Value;

                            // A file is kept when its type contains harvest in any letter case, or
                            // is exactly Unknown; other types are dropped.
                            if (fileType.ToLower().Contains("harvest") || fileType == "Unknown")
                            {
                                files.Add(cardFile);

                                if (breakOnAny)
                                {
                                    // This break leaves only the current folder's file loop; the
                                    // outer loop still moves on to the next folder.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and the files gathered so far are returned.
                _logger.Error("Error in " + this.Name + " Card Manager GetFilesCore(): " + ex.Message, default(mpnLogMsgType), ex);
            }

            return files;
        }

        public override string GetSummary()
        {
            var builder = new System.Text.StringBuilder();

            try
            {
                builder.Append(mpnCardSummaryFormatter.FormatTitle(this.Name, "red"));

                // Only card locations with at least one selected file get a section in the
                // summary.
                var setLocations = this.Files.Where(c => c.Selected).Select(c => c.CardID).Distinct();
                builder.Append(mpnCardSummaryFormatter.FormatCardCount(setLocations.Count()));

                foreach (var card in setLocations)
                {
                    builder.Append(mpnCardSummaryFormatter.FormatCardLocation(card));

                    // This list holds every file at the location, selected or not, so the counts
                    // and date range cover unselected files too.
                    var fileList = this.Files.Where(c => c.CardID == card).Cast<YLDHarvestCardFile>();
                    int cardFileSetSelectedCount = fileList.Where(c => c.Selected).Count();

                    var startDate = DateTime.Now;
                    var finishDate = DateTime.Parse("1/1/1970");

                    // Files without a Date fall back to DefaultDate, which overrides the
                    // placeholder start and finish values set just above.
                    startDate = fileList.Min(c => c.Date ?? c.DefaultDate);
                    finishDate = fileList.Max(c => c.Date ?? c.DefaultDate);

                    // The files are ordered by raw Date before the fallback is applied, and
                    // Distinct keeps the first occurrence of each date in that order.
                    var sorted = fileList.OrderBy(c => c.Date).Select(c => c.Date ?? c.DefaultDate).Distinct();

                    // The grower list is always empty here.
                    IEnumerable<string> growers = new List<string>();
                    // Only seasons that parse as integers greater than zero are listed; for
                    // example, 0 and non-numeric seasons are skipped.
                    var seasons = fileList.Where(c => c.Season.TryParse<int>() != null && c.Season.TryParse<int>() > 0).Select(c => c.Season.TryParse<int>().Value).Distinct();

                    builder.Append(mpnCardSummaryFormatter.FormatGrowers(growers));
                    builder.Append(mpnCardSummaryFormatter.FormatCropYears(seasons));
                    builder.Append(mpnCardSummaryFormatter.FormatFileTimeline(fileList.Count(), startDate, finishDate));
                    builder.Append(mpnCardSummaryFormatter.FormatLine(string.Format("{0} of {1} files selected", cardFileSetSelectedCount, fileList.Count())));
                    builder.Append(mpnCardSummaryFormatter.FormatDates(sorted));
                }

                builder.Append(mpnCardSummaryFormatter.FormatTrademark());
            }
            catch
            {
            }

            // On failure, the text appended before the exception is returned.
            return builder.ToString();
        }

        /// <summary>
        /// Selected files are grouped by card location, and each group gets its own archive-set
        /// list. Every selected file is counted for progress, checked for records, and then copied
        /// with Config.xml into the set's raw folder.
        /// </summary>
        public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData, string comment, int? cropYear, bool disableSplitting = false)
        {
            var callbackForwarder = new mpnCallbackForwarder(callback);

            var result = new mpnArchiveResult(archive);

            var validSelectedFilesAdded = 0;
            var invalidFilesSelected = 0;

            // The progress maximum counts all files, but Increment is called only for selected
            // ones.
            callbackForwarder.ShowProgress(0, this.Files.Count, "Copying files");

            try
            {
                var setLocations = this.Files.Select(c => c.CardID).Distinct();
                foreach (var card in setLocations)
                {
                    var fileList = this.Files.Where(c => c.CardID == card);

                    ArchiveDataSet.ArchiveSetRow currentArchiveSet = null;
                    var archiveSets = new mpnArchiveSetList();

                    foreach (var cardFile in fileList.Where(f => f.Selected))
                    {
                        validSelectedFilesAdded++;

                        string cropYearFixed = cardFile.Season;
                        string taskName = "Harvest";
                        var recordsExist = cardFile.Properties[RecordsPropertyName];

                        // A file whose Records value is 0 is deselected and moved from the valid
                        // count to the invalid count. For example, with three selected files and
                        // the second empty, both counters read 1 after that file.
                        if (recordsExist != null && recordsExist.ToString().Equals("0", StringComparison.OrdinalIgnoreCase))
                        {
                            invalidFilesSelected++;
                            validSelectedFilesAdded--;
                            cardFile.Selected = false;
                        }

                        if (!callbackForwarder.Increment())
                        {
                            // A cancelled increment ends only this card location's loop; the outer
                            // loop continues with the next location.
                            break;
                        }

                        try
                        {
                            var fileName = Path.GetFileName(cardFile.FullPath);
                            // With onlyNewData, a file whose name is already archived under this
                            // manager's key is skipped.
                            if (cardFile.Selected && (!onlyNewData || !archive.HasFile(this.CardManager.Key, fileName)))
                            {
                                // Every file uses the Harvest task and its own season string, and
                                // the lookup searches only this location's sets. Files sharing a
                                // season therefore share one set per location.
                                currentArchiveSet = archiveSets.FindLastByTaskNameAndSeason(taskName, cropYearFixed);

                                if (currentArchiveSet == null)
                                {
                                    currentArchiveSet = this.CreateArchiveSet(archive, cardFile, cropYear, taskName, comment);

                                    archiveSets.Add(currentArchiveSet);

                                    // The message uses the counts at the moment the set is
                                    // created. If the first selected file is empty and the second
                                    // is valid, it reports 1 skipped and 1 remaining; empty files
                                    // found later are not reported.
                                    if (invalidFilesSelected > 0)
                                    {
                                        string message = $"{invalidFilesSelected} selected files contained no GPS acres" +
                                                    " and will not be archived or processed. " +
                                                    $"The remaining {validSelectedFilesAdded} selected files will be processed.";

                                        result.AddArchiveSetMessage(archive, currentArchiveSet.ArchiveSetKey, string.Empty, ArchiveDataSet.MessageType.Message, message, string.Empty);
                                    }
                                }

                                var folderName = currentArchiveSet.RawFolder;
                                Directory.CreateDirectory(folderName);

                                var destFileName = Path.Combine(folderName, cardFile.Name);
                                // An existing copy in the raw folder is overwritten.
                                File.Copy(cardFile.FullPath, destFileName, true);

                                // Copy Config file if we haven't already
                                var configFilename = Path.Combine(Path.GetDirectoryName(cardFile.FullPath), "Config.xml");
                                // Config.xml is copied from the source file's folder only when the
                                // raw folder does not already have one.
                                var destConfigFilename = Path.Combine(folderName, "Config.xml");
                                if (!File.Exists(destConfigFilename) && File.Exists(configFilename))
                                {
                                    File.Copy(configFilename, destConfigFilename, true);
                                }

                                // Integer division truncates the size, so 1500 bytes records as 1
                                // KB and anything under 1024 bytes as 0.
                                var fileSizeInKB = (int)(new FileInfo(cardFile.FullPath).Length / 1024);
                                currentArchiveSet.AddFile(fileName, fileSizeInKB);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A per-file failure is logged and does not stop the other files; a
                            // warning is attached only when an archive set variable is already
                            // set.
                            _logger.Error("YLD Harvest Archive: " + ex.Message);
                            if (currentArchiveSet != null)
                            {
                                result.AddArchiveSetMessage(archive, currentArchiveSet.ArchiveSetKey, string.Empty, ArchiveDataSet.MessageType.Warning, $"{cardFile.Name} could not be archived: {ex.Message}", string.Empty);
                            }
                        }
                    }

                    ((ICollection<ArchiveDataSet.ArchiveSetRow>)result.ArchiveSets).AddRange(archiveSets);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("YLD Harvest Archive: ", ex);
            }
            finally
            {
                // Progress is ended even when archiving throws.
                callbackForwarder.EndProgress();
            }

            return result;
        }

        public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
        {
            return this.ProcessOneFileType(callback);
        }

        public override IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback cb)
        {
            // Keys from the file list must be unique, since ToDictionary throws on a duplicate.
            var output = this.Files.ToDictionary(cardFile => cardFile.Key, cardFile => cardFile.FullPath);
            int Index = 0;
            int Count = output.Count;

            foreach (KeyValuePair<string, string> kvp in output)
            {
                var fullPath = kvp.Value;

                // The running index is passed along with each path, counting from 0.
                var driverResult = this.ProcessFile(fullPath, Index);

                // display the file processing status
                if (!driverResult.IsValidResult)
                {
                    var message = driverResult.Status == mpnFieldOpsCardFileReadResult.Statuses.NoNavigation
                            ? $"Skipping {kvp.Key}.  File contains no guidance information"
                            : $"Unable to process {kvp.Key}.  {driverResult.Message}";
                    // A failure is an error only when there is a single file; with several files
                    // it is recorded as an info message.
                    if (Count == 1)
                    {
                        this.FileReadResults.AddErrorMessage(kvp.Key, message);
                    }
                    else
                    {
                        this.FileReadResults.AddInfoMessage(kvp.Key, message);
                    }
                }

                // Being an iterator, each file is processed only when the caller asks for the next
                // result.
                yield return driverResult;
                Index++;
                // Cancellation is checked after the current result is yielded, so that file's
                // result is still delivered.
                if (!cb.Increment("YLD Yield Processing")) yield break;
            }
        }

        protected override IEnumerable<string> GetCardLocations(string rootFolder)
        {
            var foundCards = new List<string>();

            try
            {
                    // Each distinct folder holding a .yld file counts as a card location. For
                    // example, a/x.yld, a/y.yld and a/b/z.yld give a and a/b.
                    var foundFiles = mpnCardReader.EnumerateValidFiles(rootFolder, "*.yld", SearchOption.AllDirectories);

                    foundCards.AddRange(foundFiles.Select(c => new FileInfo(c).Directory.FullName).Distinct());
            }
            catch (Exception ex)
            {
                // Errors are logged and an empty or partial list is returned.
                _logger.Error("Error attempting to process folder: " + rootFolder, ex);
            }

            return foundCards;
        }
    }
}
