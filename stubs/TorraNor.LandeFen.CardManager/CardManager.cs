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
        }

        public Guid Key { get; }
        public string BaseFolder { get; }
        public mpnCardManager CardManager { get; }
        public string Name => CardManager.Name;
        public bool HasData { get; protected set; }

        public mpnCardFiles Files => FilesCore ?? new mpnCardFiles();

        protected abstract mpnCardFiles FilesCore { get; }

        /// <summary>The files under a folder that match the pattern, without hidden or system files and unreadable folders.</summary>
        public static IEnumerable<string> EnumerateValidFiles(string folder, string searchPattern, SearchOption searchOption)
        {
            if (!Directory.Exists(folder))
                return Enumerable.Empty<string>();

            var options = new EnumerationOptions
            {
                RecurseSubdirectories = searchOption == SearchOption.AllDirectories,
                IgnoreInaccessible = true,
                MatchCasing = MatchCasing.CaseInsensitive,
                AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
            };
            return Directory.EnumerateFiles(folder, searchPattern, options).OrderBy(f => f, StringComparer.Ordinal);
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

        protected bool GetShouldProcessFile(mpnCardFile file)
        {
            return file.Selected && File.Exists(file.FullPath);
        }

        /// <summary>A new archive set of this card manager, for the file's season, with its raw folder made.</summary>
        protected ArchiveDataSet.ArchiveSetRow CreateArchiveSet(ArchiveDataSet archive, mpnCardFile file, int? cropYear, string taskName, string comment)
        {
            return archive.NewArchiveSet(CardManager.Key, taskName, file.Season, cropYear, comment);
        }
    }

    public abstract class mpnFieldOpsCardReader : mpnCardReader
    {
        protected mpnFieldOpsCardReader(Guid key, string baseFolder, mpnCardManager manager, mpnCardOptions options)
            : base(key, baseFolder, manager, options)
        {
        }

        public abstract string TypeOfFieldOps { get; }

        public abstract string GetSummary();

        public abstract mpnArchiveResult Archive(ImpnCallback callback, ArchiveDataSet archive, bool onlyNewData, string comment, int? cropYear, bool disableSplitting = false);

        public virtual IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
        {
            return ProcessOneFileType(callback);
        }

        public abstract IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback cb);

        /// <summary>The bytes of the folder's files that match the pattern, subfolders included.</summary>
        public static long DirectorySize(string folder, string searchPattern)
        {
            return Directory.GetFiles(folder, searchPattern, SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
        }

        /// <summary>Drops the op regions that no site was logged in, and takes their times from the sites where unset.</summary>
        protected void PostProcessOpRegions(mpnFieldOps fieldOps)
        {
            foreach (mpnFieldOpRow fieldOp in fieldOps)
            {
                fieldOp.OpRegions.RemoveAll(region => region.FCD.Count == 0);
                foreach (mpnOpRegionRow region in fieldOp.OpRegions)
                {
                    region.StartTime ??= mpnCardFile.UnixEpochDate.AddSeconds(region.FCD.Min(site => site.UTC));
                    region.EndTime ??= mpnCardFile.UnixEpochDate.AddSeconds(region.FCD.Max(site => site.UTC));
                }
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
            Reader = reader;
            CardFile = cardFile;
            FieldOps = fieldOps;
            Errors = errors.ToList();
        }

        public mpnFieldOpsCardReader Reader { get; }
        public mpnCardFile CardFile { get; }
        public mpnFieldOps FieldOps { get; }
        public List<mpnFieldOpsCardFileReadError> Errors { get; }
    }

    public class mpnFieldOpsCardFileReadError
    {
        public mpnFieldOpsCardFileReadError(Exception exception, mpnCardFile cardFile = null)
        {
            Exception = exception;
            CardFile = cardFile;
        }

        public Exception Exception { get; }
        public mpnCardFile CardFile { get; }
    }

    public class mpnArchiveResult
    {
        public mpnArchiveResult(ArchiveDataSet archive)
        {
            Archive = archive;
        }

        public ArchiveDataSet Archive { get; }
        public mpnArchiveSets ArchiveSets { get; } = new mpnArchiveSets();
    }

    public class mpnArchiveSetList : List<ArchiveDataSet.ArchiveSetRow>
    {
    }

    public class mpnArchiveSets : List<ArchiveDataSet.ArchiveSetRow>
    {
        public ArchiveDataSet.ArchiveSetRow FindLastByTaskNameAndSeason(string taskName, string season)
        {
            return this.LastOrDefault(set => set.TaskName == taskName && set.Season == season);
        }
    }
}
