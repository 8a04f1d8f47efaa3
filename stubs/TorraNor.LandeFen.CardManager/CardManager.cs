// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager card manager and reader base classes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorraNor.FieldOps;
using TorraNor.LandeFen.Data;
using TorraNor.Resource.Data;
using TorraNor.Utilities.UI;

namespace TorraNor.LandeFen.CardManager
{
    /// <summary>A card manager: the program finds each one by MEF.</summary>
    public abstract class mpnCardManager
    {
        public abstract Guid Key { get; }
        public abstract string Name { get; }
        public abstract Version Version { get; }

        /// <summary>A reader of the field ops on a card, or null when the folder holds none for this manager.</summary>
        public virtual mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
        {
            return null;
        }

        public virtual bool CanReadResourcesCards => false;

        /// <summary>A reader of the setup resources on a card.</summary>
        public virtual mpnResourcesCardReader GetResourcesCardReader(string baseFolder, mpnCardOptions options = null)
        {
            return null;
        }

        public virtual bool CanWriteCards => false;

        /// <summary>A writer of the resources and prescriptions to a card in the folder.</summary>
        public virtual mpnCardWriter GetCardWriter(string baseFolder, mpnResourceDataSet resources, mpnProductDataSet productDataSet, mpnVRAWriterConfiguration configuration)
        {
            return null;
        }

        /// <summary>An exporter of the export request to a card in the folder.</summary>
        public virtual Exporter.ICardExporter CreateCardExporter(string outputPath, Exporter.Export export, int? version)
        {
            return null;
        }
    }

    public abstract class mpnFieldOpsCardManager : mpnCardManager
    {
    }

    public class mpnCardOptions
    {
        /// <summary>The sensors a read takes.</summary>
        public mpnSensorClassification.SensorClassificationType SensorClassificationFilter { get; set; }
        /// <summary>The keys of the files the user chose; null when the reader chooses.</summary>
        public List<string> SelectedFiles { get; set; }
    }

    public abstract class mpnCardReader
    {
        public const string SeasonPropertyName = "Season";
        public const string GrowerPropertyName = "Grower";
        public const string FarmPropertyName = "Farm";
        public const string FieldPropertyName = "Field";
        public const string CropPropertyName = "Crop";
        public const string DatePropertyName = "Date";

        protected mpnCardReader(Guid key, string baseFolder, mpnCardManager manager, mpnCardOptions options)
        {
            Key = key;
            BaseFolder = baseFolder;
            CardManager = manager;
            CardOptions = options;
        }

        public Guid Key { get; }
        public string BaseFolder { get; }
        public mpnCardManager CardManager { get; }
        /// <summary>The options the reader was made with, or null.</summary>
        public mpnCardOptions CardOptions { get; }

        /// <summary>How large a split card or an archive set may grow.</summary>
        public class SplitParameters
        {
            public double DataSizeMB { get; set; }
        }

        /// <summary>Null where the reader does not split.</summary>
        public SplitParameters SplitDefinition { get; protected set; }

        /// <summary>Whether the archive set has grown to the split size, so the next file goes into a new one.</summary>
        protected bool ShouldSplitArchive(ArchiveDataSet.ArchiveSetRow archiveSet)
        {
            return SplitDefinition != null && archiveSet.DataSize_kb >= SplitDefinition.DataSizeMB * 1024;
        }
        public string Name => CardManager.Name;
        public bool HasData { get; protected set; }

        public mpnCardFiles Files => FilesCore ?? new mpnCardFiles();

        protected abstract mpnCardFiles FilesCore { get; }

        /// <summary>The files under a folder that match the pattern, without hidden or system files and unreadable folders.</summary>
        public static IEnumerable<string> EnumerateValidFiles(string folder, string searchPattern, SearchOption searchOption)
        {
            if (!Directory.Exists(folder))
                return Enumerable.Empty<string>();
            return Directory.EnumerateFiles(folder, searchPattern, ValidEntryOptions(searchOption)).OrderBy(f => f, StringComparer.Ordinal);
        }

        /// <summary>The folders under a folder that match the pattern, without hidden or system folders and unreadable ones.</summary>
        public static IEnumerable<string> EnumerateValidDirectories(string folder, string searchPattern, SearchOption searchOption)
        {
            if (!Directory.Exists(folder))
                return Enumerable.Empty<string>();
            return Directory.EnumerateDirectories(folder, searchPattern, ValidEntryOptions(searchOption)).OrderBy(f => f, StringComparer.Ordinal);
        }

        private static EnumerationOptions ValidEntryOptions(SearchOption searchOption)
        {
            return new EnumerationOptions
            {
                RecurseSubdirectories = searchOption == SearchOption.AllDirectories,
                IgnoreInaccessible = true,
                MatchCasing = MatchCasing.CaseInsensitive,
                AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
            };
        }

        /// <summary>The folders of the card that hold its data: the card folder itself, where a reader looks no further.</summary>
        protected virtual IEnumerable<string> GetCardLocations(string rootFolder)
        {
            return new[] { rootFolder };
        }

        /// <summary>The file's key: its path under the card folder.</summary>
        protected virtual string GetStandardFileKey(FileInfo fileInfo)
        {
            return Path.GetRelativePath(Path.GetFullPath(BaseFolder), fileInfo.FullName).Replace('\\', '/');
        }

        /// <summary>Whether the shapefile's .shx and .dbf files are beside it.</summary>
        public static bool IsShapefileComplete(string shapefile)
        {
            return File.Exists(shapefile) && File.Exists(Path.ChangeExtension(shapefile, ".shx")) && File.Exists(Path.ChangeExtension(shapefile, ".dbf"));
        }

        /// <summary>The keys of the selected files.</summary>
        protected List<string> GetSelectedFileKeys()
        {
            return Files.Where(f => f.Selected).Select(f => f.Key).ToList();
        }

        protected bool GetShouldProcessFile(mpnCardFile file)
        {
            return file.Selected && (File.Exists(file.FullPath) || Directory.Exists(file.FullPath)); // a card file may be a folder (CNH Voyager's *.cnh)
        }

        /// <summary>A new archive set of this card manager, for the file's season, with its raw folder made.</summary>
        protected ArchiveDataSet.ArchiveSetRow CreateArchiveSet(ArchiveDataSet archive, mpnCardFile file, int? cropYear, string taskName, string comment)
        {
            return archive.NewArchiveSet(CardManager.Key, taskName, file.Season, cropYear, comment);
        }
    }

    public abstract partial class mpnFieldOpsCardReader : mpnCardReader
    {
        protected mpnFieldOpsCardReader(Guid key, string baseFolder, mpnCardManager manager, mpnCardOptions options)
            : base(key, baseFolder, manager, options)
        {
        }

        public abstract string TypeOfFieldOps { get; }

        public abstract string GetSummary();

        /// <summary>Whether the reader splits a large card into smaller ones (<see cref="SplitData"/>).</summary>
        public virtual bool CanSplitData => false;

        /// <summary>Splits the card into folders in <paramref name="outputDirectory"/> and gives them; a reader that does not split gives none.</summary>
        public virtual List<string> SplitData(string sourceDataLocation, string outputDirectory, double? splitSizeInMB = null, int? splitFilesCount = null)
        {
            return new List<string>();
        }

        /// <summary>Messages about the files read, by file key.</summary>
        public mpnCardFileReadResults FileReadResults { get; } = new mpnCardFileReadResults();

        /// <summary>Archives the selected files; a reader overrides this or the older form without <paramref name="disableSplitting"/>.</summary>
        public virtual mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData, string comment, int? cropYear, bool disableSplitting = false)
        {
            return Archive(callback, archive, onlyNewData, comment, cropYear);
        }

        public virtual mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData, string comment, int? cropYear)
        {
            return Archive(callback, archive, onlyNewData, comment, cropYear, false);
        }

        public virtual IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
        {
            return ProcessOneFileType(callback);
        }

        /// <summary>Reads the selected files; a reader overrides this or the older <see cref="Process(ImpnCallback, string)"/>, whose
        /// field ops the program imports from the folder they were exported to.</summary>
        public virtual IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback cb)
        {
            string folder = Path.Combine(Path.GetTempPath(), "fieldops-" + Guid.NewGuid().ToString("N"));
            var errors = new List<mpnFieldOpsCardFileReadError>();
            try
            {
                Process(cb, folder);
            }
            catch (Exception e)
            {
                errors.Add(new mpnFieldOpsCardFileReadError(e));
            }
            mpnFieldOps fieldOps = mpnFieldOps.Import(folder);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            return new[] { new mpnFieldOpsCardFileReadResult(this, null, fieldOps, errors) };
        }

        /// <summary>The older form: reads the selected files into field ops exported to the folder; gives the number of op regions.</summary>
        public virtual int Process(ImpnCallback callback, string destinationFolder)
        {
            var fieldOps = new mpnFieldOps();
            fieldOps.AddRange(Process(callback).SelectMany(r => r.FieldOps));
            fieldOps.Export(destinationFolder);
            return fieldOps.GetAllOpRegions().Count();
        }

        /// <summary>The card's files; the first only when <paramref name="breakOnAny"/>.</summary>
        protected virtual mpnCardFiles GetFileList(string rootFolder, bool breakOnAny)
        {
            return new mpnCardFiles();
        }

        /// <summary>The bytes of the folder's files that match the pattern, subfolders included.</summary>
        public static long DirectorySize(string folder, string searchPattern)
        {
            return Directory.GetFiles(folder, searchPattern, SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
        }

        /// <summary>Drops the op regions that no site was logged in, and takes their times from the sites where unset.</summary>
        protected void PostProcessOpRegions(mpnFieldOps fieldOps)
        {
            foreach (mpnFieldOpRow fieldOp in fieldOps)
                PostProcessOpRegions(fieldOp);
        }

        protected void PostProcessOpRegions(mpnFieldOpRow fieldOp)
        {
            fieldOp.OpRegions.RemoveAll(region => region.FCD.Count == 0);
            foreach (mpnOpRegionRow region in fieldOp.OpRegions)
            {
                region.StartTime ??= mpnCardFile.UnixEpochDate.AddSeconds(region.FCD.Min(site => site.UTC));
                region.EndTime ??= mpnCardFile.UnixEpochDate.AddSeconds(region.FCD.Max(site => site.UTC));
            }
        }
    }

    /// <summary>A reader of the setup resources (growers, farms, fields, guidance patterns) on a card.</summary>
    public abstract class mpnResourcesCardReader : mpnCardReader
    {
        protected mpnResourcesCardReader(Guid key, string baseFolder, mpnCardManager manager, mpnCardOptions options)
            : base(key, baseFolder, manager, options)
        {
        }

        public mpnResourceDataSet ReadSetup()
        {
            return ReadSetupCore();
        }

        protected abstract mpnResourceDataSet ReadSetupCore();
    }

    public class mpnFieldOpsCardFileReadResult
    {
        public mpnFieldOpsCardFileReadResult(mpnFieldOpsCardReader reader, mpnCardFile cardFile, mpnFieldOps fieldOps, IEnumerable<mpnFieldOpsCardFileReadError> errors)
        {
            CardFile = cardFile;
            FieldOps = fieldOps;
            Errors = errors.ToList();
        }

        /// <summary>The field ops read from several files, with each file's errors.</summary>
        public mpnFieldOpsCardFileReadResult(mpnFieldOpsCardReader reader, mpnFieldOps fieldOps, Dictionary<mpnCardFile, IEnumerable<mpnFieldOpsCardFileReadError>> fileErrors)
            : this(reader, null, fieldOps, fileErrors.Values.SelectMany(e => e))
        {
        }

        public mpnCardFile CardFile { get; }
        public mpnFieldOps FieldOps { get; }
        public List<mpnFieldOpsCardFileReadError> Errors { get; }

        public enum Statuses
        {
            Success,
            NoNavigation,
            Failed,
        }

        /// <summary>How the file read.</summary>
        public Statuses Status { get; set; }
        public string Message { get; set; }
        public bool IsValidResult => Status == Statuses.Success;
    }

    /// <summary>Messages about the files a reader read, by file key; logged as they come.</summary>
    public class mpnCardFileReadResults : List<KeyValuePair<string, string>>
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(mpnCardFileReadResults));

        public void AddErrorMessage(string fileKey, string message)
        {
            Add(new KeyValuePair<string, string>(fileKey, message));
            _logger.Error(message);
        }

        public void AddInfoMessage(string fileKey, string message)
        {
            Add(new KeyValuePair<string, string>(fileKey, message));
            _logger.Info(message);
        }
    }

    public class mpnFieldOpsCardFileReadError
    {
        /// <summary>An error reading a card file, or the op region of that key.</summary>
        public mpnFieldOpsCardFileReadError(Exception exception, object source = null)
        {
            Exception = exception;
            CardFile = source as mpnCardFile;
            OpRegionKey = source as string;
        }

        public string OpRegionKey { get; }

        public Exception Exception { get; }
        public mpnCardFile CardFile { get; }
    }

    public class mpnArchiveResult
    {
        /// <summary>A result of archiving into the archive; the reader adds the archive sets it fills.</summary>
        public mpnArchiveResult(ArchiveDataSet archive)
        {
        }

        public mpnArchiveSets ArchiveSets { get; } = new mpnArchiveSets();

        /// <summary>Adds a message to the archive set of that key in the archive.</summary>
        public void AddArchiveSetMessage(ArchiveDataSet archive, Guid archiveSetKey, string fileName, ArchiveDataSet.MessageType type, string message, string details = "")
        {
            archive.ArchiveSets.First(set => set.ArchiveSetKey == archiveSetKey).Messages.Add($"{type}: {message}{(string.IsNullOrEmpty(details) ? "" : " " + details)}");
        }
    }

    public class mpnArchiveSetList : List<ArchiveDataSet.ArchiveSetRow>
    {
        public ArchiveDataSet.ArchiveSetRow FindLastByTaskNameAndSeason(string taskName, string season)
        {
            return this.LastOrDefault(set => set.TaskName == taskName && set.Season == season);
        }
    }

    /// <summary>The archive sets of an archive result: a list of archive sets under the name the result gives it.</summary>
    public class mpnArchiveSets : mpnArchiveSetList
    {
    }
}
