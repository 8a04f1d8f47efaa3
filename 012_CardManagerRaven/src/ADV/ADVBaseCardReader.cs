using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Editors;
using TorraNor.FieldOps.Enumerations;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.Utilities;
using TorraNor.Utilities.UI;

namespace TorraNor.LandeFen.CardManagers.Raven
{
    /// <summary>The reader of Raven advanced cards: each folder's advanced.xml names (DeviceFileName) the tab-separated data file beside it;
    /// the data file is the card file, kept when its first implement is of the reader's task.</summary>
    public abstract class ADVBaseCardReader : mpnFieldOpsCardReader
    {
        /// <summary>
        /// Name of the settings file searched for in every folder of the card. Its DeviceFilename
        /// names the data file that sits beside it.
        /// </summary>
        internal const string AvpFileName = "advanced.xml";
        internal const string SizePropertyName = "FileSize";

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private mpnCardFiles _files;

        protected ADVBaseCardReader(Guid key, string baseFolder, MajorTaskType taskType, RavenBaseCardManager manager, mpnCardOptions options)
            : base(key, baseFolder, manager, options)
        {
            TaskType = taskType;
            // Probing with breakOnAny stops at the first file of this task, which keeps
            // construction cheap. The full list is built later in FilesCore.
            HasData = GetFileList(BaseFolder, true).Any();
        }

        internal MajorTaskType TaskType { get; private set; }

        public override string TypeOfFieldOps
        {
            get { return TaskType == MajorTaskType.GrainHarvest ? "Harvest" : "Application"; }
        }

        /// <summary>Creates the card file of a data file with its advanced.xml in the folder.</summary>
        protected abstract BaseCardFile CreateCardFileCore(string key, FileInfo fileInfo, DirectoryInfo directoryInfo);

        protected override mpnCardFiles FilesCore
        {
            get
            {
                // The list is built once and cached. When the constructor's probe found nothing,
                // it is never built and null is returned, so callers must allow for a null list.
                if (_files == null && HasData)
                    _files = GetFileList(BaseFolder, false);
                return _files;
            }
        }

        /// <summary>
        /// Lists the card files of this reader's task under rootFolder. A folder is skipped if its
        /// advanced.xml names no data file, names a file that is not there, or fails to read. The
        /// skip is logged, and one bad folder never stops the scan.
        /// </summary>
        protected override mpnCardFiles GetFileList(string rootFolder, bool breakOnAny)
        {
            mpnCardFiles files = new mpnCardFiles();
            files.PropertyDefinitions.AddPropertyDefinition(GrowerPropertyName, typeof(string), 25);
            files.PropertyDefinitions.AddPropertyDefinition(FarmPropertyName, typeof(string), 25);
            files.PropertyDefinitions.AddPropertyDefinition(FieldPropertyName, typeof(string), 25);
            files.PropertyDefinitions.AddPropertyDefinition(mpnCardFile.TaskPropertyName, typeof(string), 25);
            files.PropertyDefinitions.AddPropertyDefinition(SeasonPropertyName, typeof(string), 4);
            files.PropertyDefinitions.AddPropertyDefinition(DatePropertyName, typeof(string), 25);
            files.PropertyDefinitions.AddPropertyDefinition(SizePropertyName, typeof(string), 10);

            foreach (string avpFilename in EnumerateValidFiles(rootFolder, AvpFileName, SearchOption.AllDirectories))
            {
                try
                {
                    string dataFilename = AvpFile.ScanAvpFile(avpFilename).DeviceFilename;
                    FileInfo fileInfo = new FileInfo(Path.Combine(Path.GetDirectoryName(avpFilename), dataFilename));
                    // Path.Combine with an empty name gives the folder path itself, so the empty
                    // name is caught on its own.
                    if (dataFilename.Length == 0 || !fileInfo.Exists)
                    {
                        _logger.Warn($"{avpFilename} names the data file '{dataFilename}', which is not on the card; skipped.");
                        continue;
                    }

                    BaseCardFile file = CreateCardFileCore(GetStandardFileKey(fileInfo), fileInfo, fileInfo.Directory);
                    // Files of other task types are dropped here. This lets a harvest reader and
                    // an applied reader on the same card each list only their own files.
                    if (file.MajorTaskType == TaskType)
                    {
                        files.Add(file);
                        if (breakOnAny)
                            break;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"Error in {Name} Card Manager reading {avpFilename}: {ex.Message}", ex);
                }
            }
            return files;
        }

        public override string GetSummary()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(String.Format("<p><font size='3' face='verdana' color='green'><b>{0} Card Manager Summary</b></font></p><font size='2' face='verdana'>", Name));
            // Every listed file must carry a date, because Date.Value is read without a check.
            List<DateTime> dates = Files.Select(f => f.Date.Value).ToList();
            if (dates.Count > 0)
            {
                sb.Append(String.Format("<p>{0} files logged between {1:MMM d, yyyy} and {2:MMM d, yyyy}</p>", Files.Count, dates.Min(), dates.Max()));
            }
            sb.Append(String.Format("<p>{0} of {1} files selected</p>", Files.Count(f => f.Selected), Files.Count));
            List<string> growers = Files.Select(f => f.Grower ?? String.Empty).Distinct().ToList();
            // The grower list appears only when the files span more than one grower. A null grower
            // counts as the empty name.
            if (growers.Count > 1)
            {
                sb.Append("<p>This card contains the data for the growers listed below:<ul>");
                growers.ForEach(grower => sb.Append(String.Format("<li>{0}</li>", grower)));
                sb.Append("</ul></p>");
            }
            sb.Append("<p>Individual jobs are listed below:<ul>");
            foreach (mpnCardFile file in Files.Where(f => f.Selected))
            {
                sb.Append(String.Format("<li>{0}: {1}, {2}, {3} ({4:MMM d, yyyy  h:mm tt})</li>", file.Task, file.Grower, file.Farm, file.Field, file.Date));
            }
            sb.Append("</ul></font>");
            return sb.ToString();
        }

        /// <summary>Copies each selected data file with its advanced.xml into the archive, in its folder under the card.</summary>
        public override mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData, string comment, int? cropYear, bool disableSplitting = false)
        {
            mpnCallbackForwarder forwarder = new mpnCallbackForwarder(callback);
            mpnArchiveResult result = new mpnArchiveResult(archive);
            forwarder.ShowProgress(0, Files.Count, "Copying Raven files");

            foreach (BaseCardFile file in Files)
            {
                if (!file.Selected)
                    continue;
                // A false return means the run was cancelled. Files copied so far stay in the
                // result.
                if (!forwarder.Increment())
                    break;
                try
                {
                    // With onlyNewData, a file the archive already holds under this manager's key
                    // is skipped.
                    if (!onlyNewData || !archive.HasFile(CardManager.Key, file.Key))
                    {
                        // Files of the same task and season share one archive set, which is
                        // created when first needed.
                        ArchiveDataSet.ArchiveSetRow archiveSet = result.ArchiveSets.FindLastByTaskNameAndSeason(file.Task, file.Season);
                        if (archiveSet == null)
                        {
                            archiveSet = CreateArchiveSet(archive, file, cropYear, file.Task, comment);
                            result.ArchiveSets.Add(archiveSet);
                        }

                        // The directory part of the file's key becomes a subfolder of the raw
                        // folder. The advanced.xml is copied beside its data file so the pair
                        // stays together.
                        string folder = Path.Combine(archiveSet.RawFolder, Path.GetDirectoryName(file.Key));
                        Directory.CreateDirectory(folder);
                        File.Copy(file.FullPath, Path.Combine(folder, file.FileInfo.Name), true);
                        File.Copy(file.AvpFile.Filename, Path.Combine(folder, Path.GetFileName(file.AvpFile.Filename)), true);
                        // Size is stored in whole kilobytes, truncated, so 1,500 bytes is recorded
                        // as 1.
                        archiveSet.AddFile(file.Key, (int)(file.FileInfo.Length / 1024L));
                    }
                }
                catch (Exception ex)
                {
                    // A failed copy is logged, and the remaining files are still copied.
                    _logger.Error("Raven Archive: " + ex.Message, ex);
                }
            }

            forwarder.EndProgress();
            return result;
        }

        public override IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback cb)
        {
            // A forwarder over a null callback stands in, so progress can be reported without null
            // checks.
            if (cb == null)
                cb = new mpnCallbackForwarder(null);

            mpnFieldOps fieldOps = new mpnFieldOps();
            List<mpnFieldOpsCardFileReadError> errors = new List<mpnFieldOpsCardFileReadError>();
            // The single result is tied to the first listed file, whether or not that file was
            // processed.
            mpnCardFile firstFile = Files.FirstOrDefault();
            int progress = 0;
            cb.ShowProgress(0, Files.Count, "Reading Raven files");

            foreach (BaseCardFile file in Files)
            {
                // progress is counted before the cancel and skip checks. It therefore matches the
                // file's position in Files, and that is what the file's reader receives.
                progress++;
                if (!cb.Increment())
                    break;
                if (!GetShouldProcessFile(file))
                    continue;
                try
                {
                    if (TaskType == MajorTaskType.GrainHarvest)
                    {
                        // All harvest files feed one field op named Harvest. Applied files are
                        // grouped into field ops by their task name.
                        mpnFieldOpRow fieldOp = GetFieldOp(fieldOps, "Harvest", new mpnFieldOpTask(mpnFCD.Harvest, mpnTaskState.Completed, mpnTaskCategory.Harvest, mpnTask.Harvest));
                        ((RavenGrainCardFile)file).ReadAsHarvest(cb, progress, fieldOp);
                    }
                    else
                    {
                        mpnFieldOpRow fieldOp = GetFieldOp(fieldOps, file.Task, new mpnFieldOpTask(mpnFCD.ActualApplied, mpnTaskState.Completed, mpnTaskCategory.Application, mpnTask.General));
                        ((RavenAppliedCardFile)file).ReadAsApplied(cb, progress, fieldOp);
                    }
                }
                catch (Exception ex)
                {
                    errors.Add(new mpnFieldOpsCardFileReadError(ex, file));
                    _logger.Error(ex.Message, ex);
                }
            }

            // These steps run once over all field ops, after every file has been read.
            PostProcessOpRegions(fieldOps);
            mpnHarvestFieldOpCleaner.FixHarvestFieldOps(fieldOps);
            // Nothing is yielded when no region was read and no error occurred, so the sequence is
            // then empty.
            if (fieldOps.GetAllOpRegions().Any() || errors.Any())
            {
                yield return new mpnFieldOpsCardFileReadResult(this, firstFile, fieldOps, errors);
            }
            // This line follows the yield, so progress ends only when the caller enumerates to the
            // end.
            cb.EndProgress();
        }

        /// <summary>
        /// Returns the field op with this name, or adds one with a new key on first use. task is
        /// used only when a new field op is created.
        /// </summary>
        private static mpnFieldOpRow GetFieldOp(mpnFieldOps fieldOps, string taskName, mpnFieldOpTask task)
        {
            mpnFieldOpRow fieldOp = fieldOps.FirstOrDefault(item => item.Name == taskName);
            if (fieldOp == null)
            {
                fieldOp = new mpnFieldOpRow(Guid.NewGuid(), taskName, task) { SrcName = taskName };
                fieldOps.Add(fieldOp);
            }
            return fieldOp;
        }
    }
}
