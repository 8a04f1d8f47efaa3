/*
 * Reads a card folder whose FODM files are the top-level .xml or .fsf files with "<FODM" on their
 * first line. The constructor runs a quick scan that stops at the first match to set HasData, and
 * FilesCore builds the full list on first access. GetSummary renders HTML about the listed files.
 * Archive copies selected files into archive sets keyed by task and season. ProcessOneFileType
 * imports each file into field-operation rows merged by task name, then yields one read result for
 * the whole folder.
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
using TorraNor.FieldOps;
using TorraNor.FieldOps.Editors;
using TorraNor.FieldOps.Enumerations;
using TorraNor.FieldOps.FODMImport;
using TorraNor.Utilities;
using TorraNor.Utilities.Logging;
using TorraNor.Utilities.UI;

namespace TorraNor.LandeFen.CardManagers.FODMSummary
{
    public class FODMSummaryCardReader : mpnFieldOpsCardReader
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly Guid _key = new Guid("DF8BA01F-1032-4617-9B00-25A65C983B48");
        /// <summary>
        /// Name of the extra string property defined on every file list that GetFileList builds.
        /// </summary>
        internal const string DatePropertyName = "File Date";

        /// <summary>
        /// Cached full file list, built on the first FilesCore access and reused after that.
        /// </summary>
        private mpnCardFiles _files;

        public FODMSummaryCardReader(string baseFolder, mpnCardManager manager, mpnCardOptions options)
            : base(_key, baseFolder, manager, options)
        {
            // Files are opened to look for the FODM marker only when the base class finds at least
            // one .xml or .fsf candidate; otherwise HasData is not set here.
            if (mpnCardReader.EnumerateValidFiles(baseFolder, "*.xml", SearchOption.TopDirectoryOnly).Any() ||
                mpnCardReader.EnumerateValidFiles(baseFolder, "*.fsf", SearchOption.TopDirectoryOnly).Any())
            {
                // With breakOnAny set, the scan stops at the first FODM file, so this tests for
                // existence without listing everything.
                HasData = GetFileList(BaseFolder, true).Any();
            }
        }

        public override string TypeOfFieldOps
        {
            get { return ""; }
        }

        protected override mpnCardFiles FilesCore
        {
            get
            {
                // The list is built at most once, and only if the constructor found data; while
                // HasData is false this returns null.
                if (_files == null && HasData)
                    _files = GetFileList(BaseFolder, false);
                return _files;
            }
        }

        /// <summary>
        /// Treats a file as FODM when it is non-empty and its first line contains "&lt;FODM". With
        /// breakOnAny true the result holds at most one file. An exception ends the whole scan, is
        /// logged, and the files gathered before it are still returned.
        /// </summary>
        private mpnCardFiles GetFileList(string baseFolder, bool breakOnAny)
        {
            var files = new mpnCardFiles();
            files.PropertyDefinitions.AddPropertyDefinition(DatePropertyName, typeof(String), 25, 0);

            try
            {
                if (Directory.Exists(baseFolder))
                {
                    var rawFiles = Directory.GetFiles(baseFolder, "*.xml", SearchOption.TopDirectoryOnly);
                    var rawFiles2 = Directory.GetFiles(baseFolder, "*.fsf", SearchOption.TopDirectoryOnly);
                    // The arrays are concatenated in this order, so .xml files are checked before
                    // .fsf files.
                    var allFiles = rawFiles.Concat(rawFiles2).ToArray();
                    if (allFiles.Length > 0)
                    {
                        foreach (var item in allFiles)
                        {
                            var reportFile = new FileInfo(item);
                            // The length check keeps First() from throwing on an empty file. Only
                            // the first line is read, so the marker must appear there.
                            if (reportFile.Length > 0 && File.ReadLines(item).First().Contains("<FODM"))
                            {
                                var mdbFile = new FODMSummaryCardFile(GetStandardFileKey(reportFile), reportFile, this);
                                files.Add(mdbFile);
                                if (breakOnAny)
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error in " + Name + " Card Manager GetFilesCore(): " + ex.Message, mpnLogMsgType.General, ex);
            }

            return files;
        }

        /// <summary>
        /// Builds an HTML fragment from the file list. It covers the overall date range, the
        /// seasons when more than one distinct year appears, the selected count, and the date of
        /// each selected file in list order. An exception is caught, and whatever HTML was built so
        /// far is returned.
        /// </summary>
        public override string GetSummary()
        {
            var sb = new StringBuilder();
            sb.Append(string.Format("<p><font size='3' face='verdana' color='green'><b>{0} Summary</b></font></p>" +
                                    "<font size='2' face='verdana'>", Name));
            try
            {
                // The range starts inverted (first = now, last = 1970) so the first file's date
                // replaces both; with an empty list these starting values are what gets printed.
                var firstDate = DateTime.Now;
                var lastDate = DateTime.Parse("1/1/1970");
                var seasonsList = new List<int>();
                var selected = 0;
                var selectedDates = new List<DateTime>();
                var growersList = new List<string>();

                foreach (FODMSummaryCardFile item in Files)
                {
                    // A file without a Date falls back to the base class's DefaultDate.
                    var date = item.Date != null ? item.Date.GetValueOrDefault() : item.DefaultDate;
                    if (date < firstDate)
                        firstDate = date;
                    if (date > lastDate)
                        lastDate = date;
                    if (item.Selected)
                    {
                        selected++;
                        selectedDates.Add(date);
                    }
                    if (item.Season != null)
                    {
                        // Only positive years not already seen are kept, so the list holds
                        // distinct seasons in first-seen order.
                        var year = item.Season.TryParse(0);
                        if (year > 0 && !seasonsList.Contains(year))
                        {
                            seasonsList.Add(year);
                        }
                    }
                }

                sb.Append(string.Format("<p>{0} files logged between {1:MMM d, yyyy} and {2:MMM d, yyyy}</p>", Files.Count, firstDate, lastDate));
                // The season list is printed only when at least two distinct years were found.
                if (seasonsList.Count > 1)
                {
                    sb.Append("<p>Multiple years of data were found on the card:");
                    sb.Append("<ul>");
                    foreach (int season in seasonsList)
                        sb.Append(string.Format("<li>{0}</li>", season));
                    sb.Append("</ul></p>");
                }
                sb.Append(string.Format("<p>{0} of {1} files selected", selected, Files.Count));

                if (growersList.Count > 1)
                {
                    sb.Append(string.Format("<p>This card contains the data for the growers listed below:"));
                    sb.Append("<ul>");
                    foreach (var grower in growersList)
                        sb.Append(string.Format("<li>{0}</li>", grower));
                    sb.Append("</ul></p>");
                }

                sb.Append(string.Format("<p>Individual file dates are listed below:"));
                sb.Append("<ul>");
                foreach (var selectedDate in selectedDates)
                    sb.Append(string.Format("<li>{0:MMM d, yyyy  h:mm tt}</li>", selectedDate));
                sb.Append("</ul>");
                sb.Append("</font><p><i><font size='1' face='verdana' color='green'>Powered by AgStudio<sup>TM</sup></font></i></p>");
            }
            catch
            {
            }

            return sb.ToString();
        }

        /// <summary>
        /// Copies each selected file into the raw folder of an archive set. It reuses the last set
        /// in this result with the same task and season, or makes one with CreateArchiveSet. A
        /// failure on one file is logged and the loop moves on to the next file.
        /// </summary>
        public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData, string comment, int? cropYear, bool disableSplitting = false)
        {
            var callbackForwarder = new mpnCallbackForwarder(callback);
            var archiveResult = new mpnArchiveResult(archive);
            ArchiveDataSet.ArchiveSetRow archiveSet = null;


            // The progress total counts every file, but only selected files advance it, so
            // progress can end below its maximum.
            callbackForwarder.ShowProgress(0, Files.Count, "Copying files");
            foreach (mpnCardFile file in Files)
            {
                if (file.Selected)
                {
                    var season = file.Season;
                    var task = file.Task;

                    // A false return from Increment ends the loop before this file is copied; sets
                    // already added stay in the result.
                    if (!callbackForwarder.Increment())
                        break;

                    try
                    {
                        var filename = System.IO.Path.GetFileName(file.FullPath);
                        // With onlyNewData true, a file is skipped when the archive already holds
                        // its bare file name under this card manager's key.
                        if (!onlyNewData || !archive.HasFile(CardManager.Key, filename))
                        {
                            archiveSet = archiveResult.ArchiveSets.FindLastByTaskNameAndSeason(task, season);
                            if (archiveSet == null)
                            {
                                archiveSet = CreateArchiveSet(archive, file, cropYear, task, comment);
                                archiveResult.ArchiveSets.Add(archiveSet);
                            }

                            var saveFolder = archiveSet.RawFolder;
                            // CreateDirectory does nothing when the folder already exists, and
                            // Copy overwrites an earlier copy with the same name.
                            System.IO.Directory.CreateDirectory(saveFolder);
                            var targetFile = System.IO.Path.Combine(saveFolder, file.Name);
                            System.IO.File.Copy(file.FullPath, targetFile, true);
                            // Size is recorded in whole kilobytes, truncated: a 3,000-byte file
                            // records 2.
                            var fileSize = (int)(new FileInfo(file.FullPath).Length / 1024);
                            archiveSet.AddFile(filename, fileSize);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("FODM Summary Card Manager Archive: " + ex.Message);
                    }
                }
            }
            callbackForwarder.EndProgress();
            return archiveResult;
        }

        public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
        {
            return ProcessOneFileType(callback);
        }

        /// <summary>
        /// Each file accepted by GetShouldProcessFile is imported into a temporary row, and its op
        /// regions are then moved into a field op chosen by task name. Files that end up with the
        /// same name share one field op. Errors are collected per file without stopping the loop,
        /// and at most one result is yielded, covering all files.
        /// </summary>
        public override IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback cb)
        {
            var fieldOps = new mpnFieldOps();

            // A null callback is replaced so the final EndProgress call needs no null check.
            if (cb == null)
            {
                cb = new mpnCallbackForwarder(null);
            }
            mpnFieldOpRow fieldOp = null;
            // Holds the last processed file, or the first listed file if none was processed; it is
            // the file the result reports.
            mpnCardFile file = Files.FirstOrDefault();
            string opRegionKey = null;
            var errors = new List<mpnFieldOpsCardFileReadError>();
            foreach (FODMSummaryCardFile summaryFile in this.Files)
            {
                try
                {
                    if (this.GetShouldProcessFile(summaryFile))
                    {
                        file = summaryFile;
                        var taskName = String.Empty;
                        var newOp = new mpnFieldOpRow(Guid.NewGuid(), taskName, mpnFieldOpTask.Convert(mpnFieldOpTaskTypes.Unknown));
                        var importer = new mpnFODMImporter(newOp);
                        // The importer fills newOp's op regions from the file; newOp itself is
                        // never added to fieldOps and serves only to carry them.
                        importer.ImportFODMTablesFromFile(summaryFile.FullPath);
                        // The task type is inferred from the imported data and sets the new field
                        // op's task, and its name when no source task name exists.
                        var type = mpnFieldOpTaskTypesFactory.FindFromFieldOpData(newOp);
                        fieldOp = fieldOps.Find(item => item.Name == taskName);

                        if (fieldOp == null)
                        {
                            fieldOp = new mpnFieldOpRow(Guid.NewGuid(), taskName, mpnFieldOpTask.Convert(type));
                            if (String.IsNullOrEmpty(taskName))
                            {
                                // The first op region with a non-empty source task name supplies
                                // the name.
                                foreach (var opRegion in newOp.OpRegions)
                                {
                                    if (!String.IsNullOrEmpty(opRegion.SrcTaskName))
                                    {
                                        taskName = opRegion.SrcTaskName;
                                        break;
                                    }
                                }
                                if (String.IsNullOrEmpty(taskName))
                                {
                                    // Flags are tested in a fixed order, so a type flagged both
                                    // Harvest and Tillage is named "Harvest".
                                    if (type.HasFlag(mpnFieldOpTaskTypes.Harvest))
                                        taskName = "Harvest";
                                    else if (type.HasFlag(mpnFieldOpTaskTypes.Planting))
                                        taskName = "Planting";
                                    else if (type.HasFlag(mpnFieldOpTaskTypes.Fertility))
                                        taskName = "Fertilizing";
                                    else if (type.HasFlag(mpnFieldOpTaskTypes.Spraying))
                                        taskName = "Spraying";
                                    else if (type.HasFlag(mpnFieldOpTaskTypes.Tillage))
                                        taskName = "Tillage";
                                    else
                                        taskName = "Unknown";
                                }
                            }
                            // A second lookup with the derived name merges same-task files into
                            // the field op already stored, and the freshly built row is dropped.
                            var existingOp = fieldOps.Find(item => item.Name == taskName);
                            if (existingOp != null)
                                fieldOp = existingOp;
                            else
                            {
                                fieldOp.Name = taskName;
                                fieldOp.SrcName = taskName;
                                fieldOps.Add(fieldOp);
                            }
                        }

                        // Each region is given placeholder monitor values and this manager's key
                        // before it is moved, and opRegionKey tracks it so an error can be tied to
                        // it.
                        foreach (var opRegion in newOp.OpRegions)
                        {
                            opRegion.MonitorBrand = "Unknown";
                            opRegion.MonitorVersion = "Unknown";
                            opRegion.CardManagerRef = CardManager.Key;
                            opRegionKey = opRegion.Key.ToString();
                            fieldOp.OpRegions.Add(opRegion);
                        }
                        // Cleared after a file succeeds so a later error is not tied to this
                        // file's last region.
                        opRegionKey = null;
                    }
                }
                catch (Exception ex)
                {
                    // The error records the key of the region being handled, or null when the
                    // failure came before any region.
                    errors.Add(new mpnFieldOpsCardFileReadError(ex, opRegionKey));
                    _logger.Error(ex.Message);
                    opRegionKey = null;
                }
            }

            // Post-processing runs only when some file produced a field op or an error. A result
            // is yielded only if op regions exist or errors were recorded, so an empty read yields
            // nothing.
            if (fieldOp != null || errors.Any())
            {
                PostProcessOpRegions(fieldOps);
                mpnHarvestFieldOpCleaner.FixHarvestFieldOps(fieldOps);
                if (fieldOps.GetAllOpRegions().Any() || errors.Any())
                    yield return new mpnFieldOpsCardFileReadResult(this, file, fieldOps, errors);
            }
            // Because this is an iterator, EndProgress runs only when enumeration continues past
            // the yielded result, or right away when nothing was yielded.
            cb.EndProgress();
        }
    }
}
