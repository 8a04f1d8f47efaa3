/*
 * Finds AgLeader ASCII text files under the base folder and turns them into one harvest field
 * operation, with summary and archive support. The constructor runs a quick scan that stops at the
 * first recognised file to set HasData. FilesCore builds the full list lazily on first use and
 * caches it. A file is recognised from its first data line, read after an optional header, through
 * AsciiSite.CreateAsciiSite. ProcessOneFileType creates a single harvest field operation shared by
 * all processed files, lets each CardFile add regions to it, then post-processes the operation and
 * yields at most one result.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Reflection;

using log4net;

using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Enumerations;
using TorraNor.FieldOps.Editors;

using TorraNor.Utilities;
using TorraNor.Utilities.UI;

namespace TorraNor.LandeFen.CardManagers.AgLeaderAscii
{
    class CardReader : mpnFieldOpsCardReader
    {

        #region Private Declarations

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// A fixed identifier passed to the base constructor for this reader type.
        /// </summary>
        private static readonly Guid _key = new Guid("5f9a9709-7f64-4a0c-82d4-3b2907583e08");
        /// <summary>
        /// Null until FilesCore is first read; after that it holds the full file list.
        /// </summary>
        private mpnCardFiles _files;
        #endregion Private Declarations

        #region Constructors

        internal CardReader(string baseFolder, mpnCardManager manager, mpnCardOptions options)
            : base(_key, baseFolder, manager, options)
        {

            // This check only lists file names; files are opened only when at least one .txt
            // exists. HasData is not set when there are none.
            if (mpnCardReader.EnumerateValidFiles(BaseFolder, "*.txt", System.IO.SearchOption.AllDirectories).Any())
            {
                // Passing true makes GetFileList return as soon as one file is recognised, so the
                // result has at most one entry.
                HasData = GetFileList(true).Any();
            }//end if

        }//end internal CardReader(string baseFolder, mpnCardManager manager, mpnCardOptions options)

        #endregion Constructors

        #region Public Properties

        public override string TypeOfFieldOps
        {
            get { return ""; }
        }

        protected override mpnCardFiles FilesCore
        {
            get
            {
                // Built once and not refreshed in this class, so files added to the folder later
                // are not picked up.
                if (_files == null)
                {
                    _files = GetFileList(false);
                }//end if

                return _files;
            }
        }

        #endregion Public Properties

        #region Constants

        /// <summary>
        /// Key used to store size of the file in the properties of the CardFile
        /// </summary>
        internal const string FileSizePropertyName = "FileSize";

        internal const string HarvestTaskName = "Harvest";
        #endregion Constants

        #region Private Methods

        /// <summary>
        /// breakOnAny true stops at the first match; false collects every recognised file.
        /// </summary>
        private mpnCardFiles GetFileList(bool breakOnAny)
        {
            var list = new mpnCardFiles();

            // The match runs on the full path, so folder names count too, and it is
            // case-sensitive: only the ".cn1" and ".CN1" spellings are excluded.
            foreach (string fileName in mpnCardReader.EnumerateValidFiles(BaseFolder, "*.txt", System.IO.SearchOption.AllDirectories)
                                                     .Where(f => !f.Contains(".cn1") && !f.Contains(".CN1") && !f.Contains("GS3_2630") &&
                                                                 !f.Contains("JD-Data") && !f.Contains("TASKDATA")))
            {
                try
                {
                    using (StreamReader reader = File.OpenText(fileName))
                    {
                        string textLine = reader.ReadLine();

                        //Skip the header of the file if we are dealing with the "Advance Format",
                        //we used the "Column Name" to match data now.
                        if (AsciiSite.IsHeader(textLine))
                        {
                            // Skips the header so CreateAsciiSite sees the first data line.
                            textLine = reader.ReadLine();
                        }//end if


                        if (AsciiSite.CreateAsciiSite(textLine) != null)
                        {
                            //Found a field file
                            FileInfo fileInfo = new FileInfo(fileName);
                            string key = GetStandardFileKey(fileInfo);

                            list.Add(new CardFile(key, fileInfo, this));

                            if (breakOnAny)
                            {
                                return list;
                            }
                        }//end if Agleader
                    }//end using (StreamReader reader = File.OpenText(fileName))
                }//end try
                catch (Exception ex)
                {
                    // A file that cannot be opened or parsed is logged and skipped, and the scan
                    // goes on with the next file.
                    _logger.Error(ex.Message, ex);
                }//end catch
            }//end foreach


            return list;
        }//end private mpnCardFiles GetFileList(bool breakOnAny)

        #endregion Private Methods

        #region Public Methods


        public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
        {
            // Because ProcessOneFileType is an iterator, no file is read until the caller
            // enumerates the result.
            return ProcessOneFileType(callback);
        }

        public override string GetSummary()
        {
            StringBuilder sb = new StringBuilder();

            try
            {
                sb.Append(mpnCardSummaryFormatter.FormatTitle(Name, "red"));

                // Only files still marked Selected feed the summary; the constructor of CardFile
                // selects every file.
                IEnumerable<CardFile> selected = Files.Where(c => c.Selected)
                    .Cast<CardFile>();

                // minimum starts at now and maximum at 1970, so the first file replaces both. With
                // no selected files the timeline shows now and 1970.
                DateTime minimum = DateTime.Now;
                DateTime maximum = DateTime.Parse("1/1/1970");

                List<DateTime> fileDates = new List<DateTime>();

                foreach (CardFile cardFile in selected)
                {
                    FileInfo info = new FileInfo(cardFile.FullPath);

                    minimum = (minimum < info.LastWriteTime ? minimum : info.LastWriteTime);
                    maximum = (maximum > info.LastWriteTime ? maximum : info.LastWriteTime);

                    fileDates.Add(info.LastWriteTime);
                }

                // The grower list is always empty for this format.
                IEnumerable<string> growers = new List<string>();

                // Keeps seasons that parse to a positive integer, without duplicates; seasons
                // "2021", "2021" and "x" give just 2021.
                IEnumerable<int> years = selected.Where(c => c.Season.TryParse<int>() != null && c.Season.TryParse<int>() > 0)
                                                .Select(c => c.Season.TryParse<int>().Value)
                                                .Distinct();

                sb.Append(mpnCardSummaryFormatter.FormatGrowers((IEnumerable<string>)growers));
                sb.Append(mpnCardSummaryFormatter.FormatCropYears(years));
                sb.Append(mpnCardSummaryFormatter.FormatFileTimeline(selected.Count(), minimum, maximum));
                sb.Append(mpnCardSummaryFormatter.FormatLine(string.Format("{0} of {1} files selected", selected.Count(), Files.Count)));
                // The write times are de-duplicated and sorted ascending.
                sb.Append(mpnCardSummaryFormatter.FormatDates(fileDates.Distinct().OrderBy(c => c)));

                sb.Append(mpnCardSummaryFormatter.FormatTrademark());
            }//end try
            catch
            {
                // Ignore, we do not want to explode if we are just formatting a summary with error messages.
            }//end catch

            // After an exception this returns whatever text was appended before it.
            return sb.ToString();
        }//end public override string GetSummary()

        public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData, string comment, int? cropYear, bool disableSplitting = false)
        {
            mpnCallbackForwarder CB = new mpnCallbackForwarder(callback);

            CB.ShowProgress(0, Files.Count, "Copying log files");

            mpnArchiveResult result = new mpnArchiveResult(archive);

            ArchiveDataSet.ArchiveSetRow archiveSetRow = null;

            foreach (mpnCardFile file in Files)
            {
                // A false result from Increment stops the loop, leaving the files already copied
                // in the result.
                if (!CB.Increment())
                    break;

                try
                {
                    string name = Path.GetFileNameWithoutExtension(file.FullPath);

                    // With onlyNewData, a file is skipped when the archive already holds its name
                    // without extension under this card manager's key.
                    if (onlyNewData && archive.HasFile(CardManager.Key, name))
                        continue;

                    // The archive set is created only when the first file actually needs
                    // archiving, so skipping every file creates no set.
                    if (archiveSetRow == null)
                    {
                        archiveSetRow = CreateArchiveSet(archive, file, cropYear, "", comment);
                        result.ArchiveSets.Add(archiveSetRow);
                    }

                    string possibility = file.FullPath;

                    int size = 0;

                    if (File.Exists(possibility))
                    {
                        // Keeps the path relative to BaseFolder and forces a .txt extension, so
                        // "sub\load.TXT" is copied to "sub\load.txt" under RawFolder.
                        string bestFit = Path.Combine(archiveSetRow.RawFolder, Path.ChangeExtension(Path.GetRelativePath(BaseFolder, possibility), ".txt"));
                        Directory.CreateDirectory(Path.GetDirectoryName(bestFit));
                        File.Copy(possibility, bestFit, true);
                        size = (int)(new FileInfo(possibility).Length / 1024); //kb
                    }

                    // Files that no longer exist are still recorded, with a size of 0.
                    archiveSetRow.AddFile(name, size);

                    _logger.Info("Archived:  " + name);

                }//end try
                catch (Exception ex)
                {
                    _logger.Error(ex.GetMessage(), ex);
                    // A failure before the archive set exists is only logged, because there is no
                    // set to attach the message to.
                    if (archiveSetRow != null)
                        result.AddArchiveSetMessage(archive, archiveSetRow.ArchiveSetKey, "", ArchiveDataSet.MessageType.Warning, string.Format("{0} could not be archived: {1}", file.Name, ex.Message));
                }//end catch
            }//end foreach

            CB.EndProgress();

            return result;
        }//end public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData, string comment, int? cropYear, bool disableSplitting)

        public override IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback cb)
        {
            mpnFieldOps fieldOps = new mpnFieldOps();

            // A null callback is replaced with a forwarder wrapping null, so the calls below need
            // no null checks.
            if (cb == null)
                cb = new mpnCallbackForwarder(null);

            int i = 0;

            // use first file if we fail completely.
            mpnCardFile failFile = Files.FirstOrDefault();

            var errors = new List<mpnFieldOpsCardFileReadError>();

            foreach (CardFile file in Files)
            {
                i++;

                if (!cb.Increment())
                {
                    break;
                }//end if                

                if (GetShouldProcessFile(file))
                {
                    failFile = file;

                    try
                    {
                        // The harvest field operation is created only once; every later file adds
                        // its regions to fieldOps[0].
                        if (fieldOps.Count == 0)
                        {
                            //Compose the FCD
                            mpnFieldOpTask task = new mpnFieldOpTask(mpnFCD.Harvest, mpnTaskState.Completed, mpnTaskCategory.Primary, mpnTask.HarvestCrop);
                            //Create the Field Operation
                            mpnFieldOpRow harvestTask = new mpnFieldOpRow(System.Guid.NewGuid(), HarvestTaskName, task);
                            harvestTask.Name = HarvestTaskName;
                            harvestTask.SrcName = HarvestTaskName;

                            fieldOps.Add(harvestTask);
                        }//end if


                        // Only exceptions that escape ReadAsHarvest reach the catch below; the
                        // errors it catches itself are just logged inside it.
                        file.ReadAsHarvest(cb, fieldOps[0]);

                    }//end try
                    catch (Exception ex)
                    {
                        errors.Add(new mpnFieldOpsCardFileReadError(ex, null));

                        _logger.Error(ex.Message);
                    }//end catch
                }//end if
            }//end foreach

            // Post-processing and cleaning run once, after all files, on the combined operation.
            PostProcessOpRegions(fieldOps);
            mpnHarvestFieldOpCleaner.FixHarvestFieldOps(fieldOps);

            // Nothing is yielded when no regions were built and no errors were recorded.
            if (fieldOps.GetAllOpRegions().Any() || errors.Any())
            {
                yield return new mpnFieldOpsCardFileReadResult(this, failFile, fieldOps, errors);
            }//end if

            // Runs only if the caller keeps enumerating after the yielded result, or if nothing
            // was yielded.
            cb.EndProgress();

        }//end public override IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback cb)

        #endregion Public Methods
    }
}
