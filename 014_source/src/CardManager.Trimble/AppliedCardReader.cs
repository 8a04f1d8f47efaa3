/*
 * Finds Trimble applied coverage shapefiles under a base folder, exposes them as card files, and
 * summarizes, archives and processes them into field operation records. The constructor runs a
 * quick scan that stops at the first qualifying file, only to set HasData. FilesCore later runs
 * the full scan once and caches it in _files. A file qualifies when it sits under a folder holding
 * a Coverage.shp, is not judged harvest data, has its companion files and carries all four
 * required attribute columns. GetSummary and Archive group Files by CardID, while
 * ProcessOneFileType merges them by task name into one field operations collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ComponentModel.Composition;
using System.Reflection;
using TorraNor.LandeFen.CardManager;
using TorraNor.Utilities;
using TorraNor.Utilities.UI;
using TorraNor.Utilities.Logging;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.IO;
using log4net;
using TorraNor.GIS.DataProviders.Shapefile;
using TorraNor.LandeFen.Data;
using TorraNor.Resource.Data;
using System.Text.RegularExpressions;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Enumerations;
using System.Text;
using TorraNor.GIS.Data;

namespace TorraNor.LandeFen.CardManagers.Trimble
{
    public class AppliedCardReader : mpnFieldOpsCardReader
    {
        #region Fields

        /// <summary>
        /// Fixed identifier handed to the base constructor for this reader.
        /// </summary>
        private static readonly Guid _key = new Guid("99ED9BD7-C72E-42DF-B5B2-1C7A498EC81E");
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        #region Constructors

        private mpnCardFiles _files;

        internal const string CardIDPropertyName = "CardID";
        /// <summary>
        /// The directory separator escaped for use in a regular expression; on Windows the
        /// backslash becomes "\\" so it matches literally.
        /// </summary>
        private static string _dirSepRegex;

        static AppliedCardReader()
        {
            char dirSeparator = Path.DirectorySeparatorChar;
            _dirSepRegex = Regex.Escape(dirSeparator.ToString());
        }

        public AppliedCardReader(string baseFolder, mpnCardManager cardManager, mpnCardOptions options)
            : base(_key, baseFolder, cardManager, options)
        {
            // Passing true makes the scan return at the first qualifying file, so construction
            // stays cheap and only answers whether any data exists.
            HasData = GetFileList(baseFolder, true).Any();
        }

        #endregion

        #region Public Properties
        public override string TypeOfFieldOps { get { return ""; } }

        #endregion

        #region mpnCardReader Items

        protected override mpnCardFiles FilesCore
        {
            get
            {
                // When the constructor found nothing, no full scan runs and the property returns
                // null; once filled, the list is reused until _files is reset.
                if ((_files == null) && (HasData)) //if list isn't populated, do so
                {
                    _files = GetFileList(BaseFolder, false);
                }

                return _files;
            }
        }

        private mpnCardFiles GetFileList(string rootFolder, bool breakOnAny)
        {
            mpnCardFiles files = new mpnCardFiles();

            // Property columns are defined before any file is added; Season is limited to 4
            // characters, enough for a year.
            files.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.GrowerPropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.FarmPropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.FieldPropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.CropPropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.SeasonPropertyName, typeof(string), 4, 0);
            files.PropertyDefinitions.AddPropertyDefinition(mpnCardReader.DatePropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(CardIDPropertyName, typeof(string), 25, 0);

            try
            {
                if (Directory.Exists(rootFolder))
                {
                    DirectoryInfo di = new DirectoryInfo(rootFolder);

                    // Each file named Coverage.shp anywhere below the root contributes its
                    // directory as a card folder.
                    foreach (string cardFolder in di.GetFiles("Coverage.shp", SearchOption.AllDirectories).Select(file => file.DirectoryName))
                    {
                        try
                        {
                        if (Directory.Exists(cardFolder))
                        {
                            // Within a card folder, every matching Coverage*.shp in it or its
                            // subfolders is a candidate.
                            foreach (string cf in mpnCardReader.EnumerateValidFiles(cardFolder, "Coverage*.shp", SearchOption.AllDirectories))
                            {
                                FileInfo cfi = new FileInfo(cf);
                                string path = GetStandardFileKey(cfi);

                                // Harvest coverage is skipped without logging, since this reader
                                // handles applied data only.
                                if (!GetIsHarvest(cfi))
                                {
                                        if (!mpnCardReader.IsShapefileComplete(cf))
                                        {
                                            _logger.Warn("Shapefile " + cf + " is incomplete, missing either the .shx or .dbf file");
                                            continue;
                                        }

                                        // Only the attribute list is inspected here, so at most
                                        // one row is requested from the shapefile.
                                        using (var gisVectorFeatureSet = mpnShapefileReader.ReadIntoGISVectorFeatureSet(cf,
                                            new mpnShapefileReader.Options() { MaxRows = 1 }))
                                        {
                                            var requiredShapefileAttributes = new List<string>();
                                            requiredShapefileAttributes.Add("Population");
                                            requiredShapefileAttributes.Add("Grain_Flow");
                                            requiredShapefileAttributes.Add("Material");
                                            requiredShapefileAttributes.Add("MaterialID");
                                            var skip = false;
                                            foreach (var attribute in requiredShapefileAttributes)
                                            {
                                                // A file missing any one required column is rejected
                                                // whole, logged at Info level rather than as a
                                                // warning.
                                                if (!gisVectorFeatureSet.Attributes.Contains(attribute))
                                                {
                                                    var error = "Required columns are missing from Trimble file: " + cf.Right(cf.Length - rootFolder.Length);
                                                    _logger.Info(error);
                                                    skip = true;
                                                    break;
                                                }
                                            }
                                            // The flag is needed because break only leaves the
                                            // column loop; continue then moves on to the next
                                            // coverage file.
                                            if (skip) { continue; };

                                            var aca = new AppliedCardFile(path, cfi, this);

                                            // CardID is the folder that held Coverage.shp, so
                                            // every coverage file found beneath it shares one
                                            // CardID, which is the grouping key for summaries and
                                            // archiving.
                                            aca.CardID = cardFolder;
                                            aca.Properties.Set(CardIDPropertyName, aca.CardID);

                                            files.Add(aca);
                                            // The quick scan from the constructor exits here with
                                            // a one-element list.
                                            if (breakOnAny) return files;
                                        };
                                }
                            }
                        }
                        }
                        catch (Exception e)
                        {
                            // A failure inside one card folder is logged and the scan moves on to
                            // the next folder. The outer catch handles failures while enumerating
                            // the root and still returns whatever was collected.
                            _logger.Error("Error reading Trimble files: " + e.Message, e);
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
        /// Trims the base file key so it starts at an "AgGPS" folder. For example,
        /// "D:\Card1\AgGPS\Data\Coverage.shp" becomes "AgGPS\Data\Coverage.shp". The \b word
        /// boundary means a folder such as "MyAgGPS" does not match. Without a match, the base key
        /// is returned unchanged.
        /// </summary>
        protected override string GetStandardFileKey(FileInfo fileInfo)
        {
            string path = base.GetStandardFileKey(fileInfo);

            // Use regular expression to keep the path starting at the "AgGPS" folder...
            string pattern = @"\bAgGPS" + _dirSepRegex + ".*";
            Match match = Regex.Match(path, pattern);

            if (match.Success)
            {
                path = match.Value;
            }
            return path;
        }

        /// <summary>
        /// A file counts as harvest when "harvest" appears in its full path in any letter case,
        /// including inside longer folder names such as "Harvesting", or when YieldMonitor.xml sits
        /// in the same directory.
        /// </summary>
        private static bool GetIsHarvest(FileInfo coverageFileInfo)
        {
            // If we see the word 'harvest' in the file path...
            if (coverageFileInfo.FullName.ToLower().Contains("harvest"))
            {
                return true;
            }

            // If the YieldMonitor.xml file exists in the folder of this Coverage.shp file...
            if (coverageFileInfo.Directory.GetFiles("YieldMonitor.xml").Length > 0)
            {
                return true;
            }

            return false;
        }

        public override string GetSummary()
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Append(mpnCardSummaryFormatter.FormatTitle(Name, "blue"));

                // A card is listed only when it has at least one selected file. The per-card
                // figures below still cover all of that card's files, selected or not.
                var cardNames = Files.Where(c => c.Selected).Select((c) => c.CardID).Distinct();

                sb.Append(mpnCardSummaryFormatter.FormatCardCount(cardNames.Count()));

                foreach (var card in cardNames)
                {
                    sb.Append(mpnCardSummaryFormatter.FormatCardLocation(card));

                    var cardFiles = Files.Where((c) => c.CardID == card).Cast<AppliedCardFile>();

                    var selectedCount = cardFiles.Where(c => c.Selected).Count();

                    // Date.Value throws for a file without a date; the empty catch below then
                    // returns the summary text built so far.
                    DateTime minSelectedDate = cardFiles.Min((c) => c.Date.Value);
                    DateTime maxSelectedDate = cardFiles.Max((c) => c.Date.Value);

                    IEnumerable<DateTime> dates = cardFiles.OrderBy((c) => c.Date.Value).Select(c => c.Date.Value).Distinct();

                    IEnumerable<string> growers = cardFiles.Where((c) => c.Grower != null).Select((c) => c.Grower).Distinct();

                    // Only seasons that parse to a positive integer are kept: "2019" gives 2019,
                    // while "0" or "abc" are dropped.
                    IEnumerable<int> cropyears = cardFiles.Where(c => (c.Season.TryParse<int>() != null) && (c.Season.TryParse<int>() > 0))
                                                          .Select(c => c.Season.TryParse<int>().Value).Distinct();

                    sb.Append(mpnCardSummaryFormatter.FormatGrowers(growers));
                    sb.Append(mpnCardSummaryFormatter.FormatCropYears(cropyears));
                    sb.Append(mpnCardSummaryFormatter.FormatFileTimeline(cardFiles.Count(), minSelectedDate, maxSelectedDate));
                    sb.Append(mpnCardSummaryFormatter.FormatLine(string.Format("{0} of {1} files selected", selectedCount, cardFiles.Count())));
                    sb.Append(mpnCardSummaryFormatter.FormatDates(dates));

                }

                sb.Append(mpnCardSummaryFormatter.FormatTrademark());
            }
            catch { }

            return sb.ToString();
        }

        /// <summary>
        /// Copies, for each card, the field directory of each selected file into one archive set
        /// per card. The set is created only when the first folder actually needs copying, so a
        /// card with nothing new adds no set. A false from Increment ends only the current card's
        /// loop; the next card is still processed.
        /// </summary>
        public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData, string comment, int? cropYear, bool disableSplitting = false)
        {
            mpnCallbackForwarder callbackForwarder = new mpnCallbackForwarder(callback);
            mpnArchiveResult result = new mpnArchiveResult(archive);
            try
            {
                var cardNames = Files.Select((c) => c.CardID).Distinct();

                foreach (var card in cardNames)
                {
                    ArchiveDataSet.ArchiveSetRow archiveSetRow = null;
                    // Several coverage files can share a field directory; this set ensures each
                    // directory is copied and recorded once per card.
                    HashSet<string> alreadyDone = new HashSet<string>();

                    var cardFiles = (from c in Files
                                     where c.CardID == card && c.Selected == true
                                     select c).Cast<AppliedCardFile>();

                    var ArchiveSetList = new mpnArchiveSetList();
                    foreach (var cf in cardFiles)
                    {
                        var season = cf.Season;
                        var task = cf.Task;

                        try
                        {
                            if (!callbackForwarder.Increment()) break;

                            string src = cf.FullPath;
                            string fieldFolderPath = cf.FieldDirectoryPath;

                            if (alreadyDone.Contains(fieldFolderPath)) continue;

                            // With onlyNewData, folders the archive already records under this
                            // card manager's key are skipped.
                            if (onlyNewData && archive.HasFile(CardManager.Key, fieldFolderPath)) continue;

                            if (archiveSetRow == null)
                            {
                                // The set takes its task from the first file copied; later files
                                // of the same card join this set even if their task differs.
                                archiveSetRow = CreateArchiveSet(archive, cf, cropYear, task, comment);
                                ArchiveSetList.Add(archiveSetRow);
                            }

                            // The destination mirrors the folder's path relative to BaseFolder
                            // beneath the set's raw folder.
                            string relativePath = BaseFolder.GetRelativePath(cf.FieldDirectoryPath);
                            string dst = Path.Combine(archiveSetRow.RawFolder, relativePath);

                            mpnDirectory.CopyDirectory(cf.FieldDirectoryPath, dst, true, true);

                            alreadyDone.Add(cf.FieldDirectoryPath);

                            long size = mpnFieldOpsCardReader.DirectorySize(cf.FieldDirectoryPath, "*.*");
                            // Size is recorded in kilobytes by integer division, so 5,000,000
                            // bytes gives 4882.
                            archiveSetRow.AddFile(fieldFolderPath, (int)size / 1024);
                        }
                        catch (Exception ex)
                        {
                            // A failure on one file is logged and the remaining files of the card
                            // continue.
                            _logger.Error(ex.Message);
                            continue;
                        }
                    }
                    foreach (var archiveSet in ArchiveSetList)
                    {

                        result.ArchiveSets.Add(archiveSet);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Trimble Card Reader Archive: " + e.Message);

            }
            finally
            {
                // Progress is closed even when an exception escapes the card loop.
                callbackForwarder.EndProgress();
            }
            return result;
        }

        #endregion

        #region mpnFieldOpsCardReader Items
        /// <summary>
        /// As an iterator, nothing runs until the caller enumerates the result.
        /// </summary>
        public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
        {
            var mapRows = ProcessOneFileType(callback);

            foreach (var mapRow in mapRows)
            {
                yield return mapRow;
            }
        }

        /// <summary>
        /// Reads every file that should be processed into one mpnFieldOps, reusing one row per task
        /// name. It yields at most one result. lsf starts as the first file so the result names a
        /// file even when none was read, and it then tracks the last file actually attempted.
        /// </summary>
        public override IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback cb)
        {
            mpnFieldOps fieldOps = new mpnFieldOps();


            // A null callback is replaced so the later Increment and EndProgress calls need no
            // null checks.
            if (cb == null) cb = new mpnCallbackForwarder(null);

            mpnCardFile lsf = Files.FirstOrDefault();
            var excludedFiles = new List<mpnFieldOpsCardFileReadError>();
            int fileCount = 0;

            foreach (AppliedCardFile f in Files)
            {
                fileCount++;

                // Cancelling stops reading further files, but post-processing still runs and a
                // result can still be yielded.
                if (!cb.Increment())
                {
                    break;
                }

                // Skip and continue to the next file if this file should not be processed.
                if (!this.GetShouldProcessFile(f))
                {
                    continue;
                }

                lsf = f;

                try
                {
                    string taskName = string.Empty;
                    mpnFieldOpRow task = null;
                    // The task template is built for every file but is used only when no row with
                    // this task name exists yet.
                    mpnFieldOpTask fop = new mpnFieldOpTask(mpnFCD.ActualApplied, mpnTaskState.InProgress, mpnTaskCategory.Nutrient, mpnTask.Unknown);
                    taskName = f.Task;
                    // Files sharing a task name are read into the same row.
                    task = fieldOps.Find(item => item.Name == taskName);
                    if (task == null)
                    {
                        task = new mpnFieldOpRow(Guid.NewGuid(), taskName, fop);
                        task.Name = taskName;
                        task.SrcName = taskName;
                        fieldOps.Add(task);
                    }
                    f.ReadAsApplied(cb, task);
                }
                catch (Exception ex)
                {
                    // A file that throws is recorded as an error with no accompanying data and
                    // does not stop the loop.
                    excludedFiles.Add(new mpnFieldOpsCardFileReadError(ex, null));
                    _logger.Error(ex.Message);
                    continue;
                }
            }

            // Post-processing runs once, over all rows, after every file has been read.
            this.PostProcessOpRegions(fieldOps);
            
            var opregions = fieldOps.GetAllOpRegions();
            int opRegionCount = opregions == null ? 0 : opregions.Count();

            // With no op regions and no errors, the sequence is empty.
            if (opRegionCount > 0 || excludedFiles.Count > 0)
            {
                yield return new mpnFieldOpsCardFileReadResult(this, lsf, fieldOps, excludedFiles);
            }

            // Because this follows the yield, it runs only when the caller keeps enumerating past
            // the result or there was nothing to yield.
            cb.EndProgress();
        }
        #endregion
    }
}
