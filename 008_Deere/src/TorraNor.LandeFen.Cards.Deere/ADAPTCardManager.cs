/*
 * Exposes an ADAPT plugin as a card source. It lists the plugin's logged data as card files, reads
 * them into field operations, archives them and summarizes them. ADAPTCardManager supplies the
 * plugin, either one it was given or one loaded by name from an "ADAPTPlugins" folder beside this
 * assembly. ADAPTCardReader asks that plugin, for each card location, whether it can read it. It
 * then imports the location, keeping only the last import, and makes one ADAPTCardFile per
 * LoggedData, keyed so that duplicates across locations are added once. ProcessOneFileType then
 * reads the files in field and farm order, mapping each operation type to a task and releasing
 * spatial records after each file. ADAPTSection wraps one device element use and answers, per
 * spatial record, how much width is engaged, whether it is engaged and what a logged value is.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.Common;
using AgGateway.ADAPT.ApplicationDataModel.Equipment;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using AgGateway.ADAPT.ApplicationDataModel.Logistics;
using AgGateway.ADAPT.ApplicationDataModel.Representations;
using AgGateway.ADAPT.PluginManager;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.COM.FODM;
using TorraNor.FieldOps;
using TorraNor.Utilities;
using TorraNor.Utilities.IO;
using TorraNor.Utilities.Logging;
using TorraNor.Utilities.UI;
using Newtonsoft.Json;
using Enumerations = TorraNor.FieldOps.Enumerations;

namespace TorraNor.LandeFen.CardManager
{
    /// <summary>
    /// A card kind identified by a key and a name, which also names the plugin its readers use.
    /// </summary>
    public class ADAPTCardManager : mpnFieldOpsCardManager
    {
        protected Guid _key;
        protected string _name;
        /// <summary>
        /// Set only by the second constructor; when set, GetPlugin returns it instead of loading
        /// one from the plugin folder.
        /// </summary>
        private readonly IPlugin _plugin;
        public ADAPTCardManager(Guid key, string name, string pluginName)
        {
            _key = key;
            _name = name;
            PluginName = pluginName;
        }
        /// <summary>A manager whose plugin is given rather than loaded from the plugin folder.</summary>
        public ADAPTCardManager(Guid key, string name, string pluginName, IPlugin plugin)
            : this(key, name, pluginName)
        {
            _plugin = plugin;
        }
        public override Guid Key
        {
            get { return _key; }
        }
        public override string Name
        {
            get { return _name; }
        }
        public virtual string PluginName { get; private set; }
        /// <summary>
        /// Comes from the assembly holding this code, so every manager defined here reports the
        /// same version.
        /// </summary>
        public override Version Version { get { return Assembly.GetExecutingAssembly().GetName().Version; } }

        /// <summary>
        /// Without a given plugin, each call builds a new PluginFactory and looks the plugin up
        /// again by PluginName. InitializePlugin runs on every return, including each return of the
        /// given plugin, so an override may see the same plugin more than once.
        /// </summary>
        public virtual IPlugin GetPlugin()
        {
            if (_plugin != null)
            {
                InitializePlugin(_plugin);
                return _plugin;
            }
            // The folder is "ADAPTPlugins" inside the directory that holds the executing assembly,
            // not the working directory.
            var pluginFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ADAPTPlugins");
            var pluginFactory = new PluginFactory(pluginFolder);
            IPlugin plugin;
            try
            {
                plugin = pluginFactory.GetPlugin(PluginName);
            }
            catch (NotSupportedException)
            {
                // Only a NotSupportedException from the lookup is logged here, and it is rethrown
                // unchanged, so callers such as the reader's constructor still fail.
                _logger.Error($"Unable to load plugin from pluginPath '{pluginFolder}'");
                throw;
            }
            InitializePlugin(plugin);
            return plugin;
        }
        /// <summary>
        /// A hook for subclasses to prepare the plugin before it is used; it does nothing here.
        /// </summary>
        public virtual void InitializePlugin(IPlugin plugin) { }

        public override string ToString()
        {
            return _name;
        }
        /// <summary>
        /// Shared by every instance; during static initialization, GetCurrentMethod().DeclaringType
        /// resolves to this class.
        /// </summary>
        protected static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
    public abstract class ADAPTCardReader : mpnFieldOpsCardReader
    {
        /// <summary>
        /// These names serve as the column names that CreateCardFiles defines, and GetSummary reads
        /// the grower column back by GrowerPropertyName.
        /// </summary>
        internal const string SeasonPropertyName = "Season";
        internal const string DatePropertyName = "Date";
        internal const string CropPropertyName = "Crop";
        internal const string GrowerPropertyName = "Grower";
        internal const string FarmPropertyName = "Farm";
        internal const string FieldPropertyName = "Field";
        internal const string CropZonePropertyName = "CropZone";
        internal const string MachinePropertyName = "Machine";
        internal const string CardIDPropertyName = "CardID";
        /// <summary>
        /// Filled lazily by FilesCore and then kept for the reader's lifetime.
        /// </summary>
        mpnCardFiles _files;
        protected IPlugin _plugin;
        /// <summary>
        /// Holds the card location, the plugin and the models of the last import. The default tuple
        /// has null items, so the first CacheADAPTData call always imports.
        /// </summary>
        protected (string, IPlugin, IList<ApplicationDataModel>) _cachedAdaptRead;
        /// <summary>
        /// _lastFarm and _lastField hold the farm and field of the last file ProcessOneFileType
        /// read. As fields, they carry over between calls and are never reset.
        /// </summary>
        private Farm _lastFarm;
        private Field _lastField;
        /// <summary>The monitor's maker and model, as the reader tells them.</summary>
        protected string _manufacturer;
        protected string _version;

        protected ADAPTCardReader(Guid key, string baseFolder, mpnCardManager manager, mpnCardOptions options = null)
            : base(key, baseFolder, manager, options)
        {
            // Loads the plugin as the reader is built. The cast throws InvalidCastException when
            // the manager is not an ADAPTCardManager.
            _plugin = ((ADAPTCardManager)CardManager).GetPlugin();
            ResourceFactory = new ADAPTResourceFactory();
        }

        /// <summary>
        /// Takes the plugin and resource factory directly, so the manager's GetPlugin is never
        /// called.
        /// </summary>
        protected ADAPTCardReader(string baseFolder, mpnCardManager manager, Guid key, IPlugin plugin, ADAPTResourceFactory resourceFactory, mpnCardOptions options = null)
            : base(key, baseFolder, manager, options)
        {
            _plugin = plugin;
            ResourceFactory = resourceFactory;
        }

        /// <summary>Makes the machines, products and implements of the card's data.</summary>
        public ADAPTResourceFactory ResourceFactory { get; }

        /// <summary>The settings handed to the plugin; none by default.</summary>
        protected virtual Properties PluginProperties
        {
            get { return null; }
        }
        public override string TypeOfFieldOps
        {
            get { return ""; }
        }
        protected override mpnCardFiles FilesCore
        {
            get
            {
                // The list is built only once HasData is true. Until then, null is returned and
                // the check repeats on the next get. An empty list that has been built is kept
                // like any other.
                if (_files == null && HasData)
                {
                    _files = GetFileList(BaseFolder, false);
                }
                return _files;
            }
        }

        /// <summary>The folders the plugin reads one by one: the card folder itself unless a reader lists its data folders.</summary>
        protected override IEnumerable<string> GetCardLocations(string baseFolder)
        {
            return base.GetCardLocations(baseFolder);
        }

        /// <summary>What tells the reader the card has data: the files <see cref="FindFiles"/> finds, unless a reader looks for folders.</summary>
        protected virtual IEnumerable<string> FindData(string baseFolder)
        {
            return FindFiles(baseFolder);
        }

        /// <summary>The card's data files of the reader's kind; none unless the reader says.</summary>
        protected virtual List<string> FindFiles(string baseFolder)
        {
            return new List<string>();
        }

        /// <summary>The list of card files with the reader's columns.</summary>
        protected mpnCardFiles CreateCardFiles()
        {
            mpnCardFiles files = new mpnCardFiles();
            files.PropertyDefinitions.AddPropertyDefinition(DatePropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(SeasonPropertyName, typeof(string), 4, 0);
            files.PropertyDefinitions.AddPropertyDefinition(CropPropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(GrowerPropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(FarmPropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(FieldPropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(CropZonePropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(MachinePropertyName, typeof(string), 25, 0);
            files.PropertyDefinitions.AddPropertyDefinition(CardIDPropertyName, typeof(string), 25, 0);
            return files;
        }

        /// <summary>
        /// Builds the list afresh on each call and does not touch the _files cache. Logged data
        /// that yields no key is skipped. A key already in the list is skipped too, so the first
        /// location to hold that logged data wins. With breakOnAny, the list is returned after its
        /// first new file. Any exception is logged and the files gathered so far are returned.
        /// </summary>
        protected override mpnCardFiles GetFileList(string baseFolder, bool breakOnAny)
        {
            mpnCardFiles files = CreateCardFiles();

            try
            {
                // FindData acts as a cheap check before the plugin is asked about each location;
                // when it finds nothing, no import happens.
                if (Directory.Exists(baseFolder) && FindData(baseFolder).Any())
                {
                    var cardsLocations = GetCardLocations(baseFolder);
                    foreach (var cardLocation in cardsLocations)
                    {

                        if (_plugin.IsDataCardSupported(cardLocation, PluginProperties))
                        {
                            // Sets _cachedAdaptRead, which the next line reads, so the models
                            // walked are always those of this location.
                            CacheADAPTData(cardLocation);
                            foreach (var dataModel in _cachedAdaptRead.Item3)
                            {
                                foreach (var loggedData in dataModel.Documents.LoggedData)
                                {
                                    String loggedDataUuid = GetFileKey(loggedData, dataModel, cardLocation);
                                    // GetDerivedFileKey returns null for logged data with no
                                    // spatial record, which lands here.
                                    if (loggedDataUuid.IsNullOrEmpty())
                                    {
                                        _logger.Error("Unable to determine a static key to identify file.");
                                        continue;
                                    }
                                    if (!files.Contains(loggedDataUuid))
                                    {
                                        ADAPTCardFile file = CreateADAPTCardFile(loggedDataUuid, GetFileLocation(loggedData, dataModel, cardLocation), cardLocation, loggedData, dataModel, ResourceFactory);
                                        // Files whose monitor names no brand take the reader's
                                        // maker and model. These may still be null when a reader
                                        // sets them only later, and ProcessStandardCard assigns
                                        // them again.
                                        if (file.MonitorBrand == null)
                                        {
                                            file.Manufacturer = _manufacturer;
                                            file.Version = _version;
                                        }
                                        files.Add(file);
                                        if (breakOnAny)
                                            return files;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error in " + Name + " Card Manager GetFilesCore(): " + ex.Message, mpnLogMsgType.Debug, ex);
            }
            return files;
        }

        /// <summary>Imports the card location with the plugin, unless it was the last one imported, and patches what was read.</summary>
        protected void CacheADAPTData(string cardLocation)
        {
            // Imports again when the location differs by string value, the plugin differs by
            // reference, or nothing was imported yet. Only one location is kept, so alternating
            // between two locations imports on each switch.
            if (_cachedAdaptRead.Item1 != cardLocation
                || _cachedAdaptRead.Item2 != _plugin
                || _cachedAdaptRead.Item3 == null)
            {
                var datamodels = _plugin.Import(cardLocation, PluginProperties);
                // Patching runs before caching, so cached models are already patched and a cache
                // hit never patches them twice.
                PatchADAPTData(datamodels);
                _cachedAdaptRead = (cardLocation, _plugin, datamodels);
            }
        }

        /// <summary>Mends what the plugin read where a monitor logs it wrongly; nothing by default.</summary>
        protected virtual void PatchADAPTData(IList<ApplicationDataModel> sourceData)
        {
        }

        /// <summary>The file's key: the logged data's first outside id, else one derived from what it logged.</summary>
        protected virtual string GetFileKey(LoggedData loggedData, ApplicationDataModel model, string cardLocation)
        {
            // Only the first of several ids is used; an empty list falls back to the derived key.
            if (loggedData.Id.UniqueIds.Count > 0)
            {
                return loggedData.Id.UniqueIds[0].Id;
            }
            return GetDerivedFileKey(model, loggedData);
        }

        /// <summary>A key of logged data without an outside id, the same each time the card is read: its field, its operations
        /// and the time of its first record; null when it logged no record.</summary>
        protected string GetDerivedFileKey(ApplicationDataModel model, LoggedData loggedData)
        {
            // Takes at most the first spatial record of each operation and keeps the earliest
            // timestamp. Operations without records add nothing, and Min over only nulls gives
            // null.
            var operations = loggedData.OperationData.ToList();
            DateTime? start = operations.SelectMany(o => o.GetSpatialRecords().Take(1)).Select(r => (DateTime?)r.Timestamp).Min();
            if (!start.HasValue)
            {
                return null;
            }
            // The field's description is found by matching FieldId against catalog fields'
            // ReferenceId. When FieldId is absent or unmatched, "No Field" is used.
            string field = loggedData.FieldId.HasValue ? model.Catalog.Fields.FirstOrDefault(f => f.Id.ReferenceId == loggedData.FieldId.Value)?.Description : null;
            string types = string.Join("+", operations.Select(o => o.OperationType.ToString()));
            // For example, Harvesting and Fertilizing logged on field "East" give
            // "East_Harvesting+Fertilizing_" followed by the first record's time in UTC as
            // yyyyMMdd'T'HHmmss. Renaming the field in the catalog changes the key.
            return $"{field ?? "No Field"}_{types}_{start.Value.ToUniversalTime():yyyyMMdd'T'HHmmss}";
        }

        /// <summary>Where the logged data lies: the card location unless a reader finds its own file.</summary>
        protected virtual string GetFileLocation(LoggedData loggedData, ApplicationDataModel model, string cardLocation)
        {
            return cardLocation;
        }

        /// <summary>The card file of logged data found in a card location.</summary>
        protected virtual ADAPTCardFile CreateADAPTCardFile(string key, string fileLocation, string cardLocation, LoggedData data, ApplicationDataModel model, ADAPTResourceFactory resourceFactory)
        {
            // Records the card location on the file after the overload without one builds it.
            ADAPTCardFile file = CreateADAPTCardFile(key, fileLocation, data, model, resourceFactory);
            file.SetCardLocation(cardLocation);
            return file;
        }

        /// <summary>The card file of logged data at a path.</summary>
        protected virtual ADAPTCardFile CreateADAPTCardFile(string key, string baseFolder, LoggedData data, ApplicationDataModel model, ADAPTResourceFactory resourceFactory)
        {
            return new ADAPTCardFile(key, baseFolder, data, model, resourceFactory);
        }

        /// <summary>Lets go of the spatial records the file read.</summary>
        protected virtual void ReleaseSpatialData(LoggedData loggedData)
        {
            // ProcessOneFileType calls this after each file, whether or not the read succeeded.
            loggedData.ReleaseSpatialData();
        }

        /// <summary>Reads the files as <see cref="ProcessOneFileType"/>; the monitor's maker and model go to the op regions of files
        /// that name none, and each op region is marked as the manager's.</summary>
        protected IEnumerable<mpnFieldOpsCardFileReadResult> ProcessStandardCard(ILog logger, ImpnCallback callback, string manufacturer, string version, Guid cardManagerKey)
        {
            // This is an iterator, so nothing here runs, not even these assignments, until the
            // caller starts enumerating.
            foreach (ADAPTCardFile file in Files.OfType<ADAPTCardFile>().Where(f => f.MonitorBrand == null))
            {
                file.Manufacturer = manufacturer;
                file.Version = version;
            }
            foreach (mpnFieldOpsCardFileReadResult result in ProcessOneFileType(callback))
            {
                foreach (mpnOpRegionRow opRegion in result.FieldOps.GetAllOpRegions())
                {
                    // Runs after ProcessOneFileType has fixed up the field ops, so op regions
                    // added by that fixup are marked too.
                    opRegion.CardManagerRef = cardManagerKey;
                }
                foreach (mpnFieldOpsCardFileReadError error in result.Errors)
                {
                    // Each read error is logged with the reader's name and the file key, and the
                    // result is still passed on.
                    logger.Error($"{Name}: {result.CardFile?.Key}: {error.Exception.Message}");
                }
                yield return result;
            }
        }



        /// <summary>
        /// Lists each distinct card id among selected files. Counts, dates, growers and seasons
        /// come from all files on that card, selected or not; for example, 2 selected of 3 gives "2
        /// of 3 files selected". When no file of a card has a date, Min throws. The empty catch
        /// then returns what was appended so far, without the trademark line.
        /// </summary>
        public override string GetSummary()
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Append(mpnCardSummaryFormatter.FormatTitle(Name, "green"));
                var cards = Files.Where(c => c.Selected).Select(c => c.CardID).Distinct();
                sb.Append(mpnCardSummaryFormatter.FormatCardCount(cards.Count()));
                foreach (var card in cards)
                {
                    sb.Append(mpnCardSummaryFormatter.FormatCardLocation(card));
                    var files = Files.Where(c => c.CardID == card).Cast<ADAPTCardFile>();

                    int selectedCount = files.Count(c => c.Selected);
                    DateTime begDate = DateTime.Now;
                    DateTime endDate = DateTime.Parse("1/1/1970");

                    begDate = files.Where(c => c.Date.HasValue).Min(c => c.Date.Value);
                    endDate = files.Where(c => c.Date.HasValue).Max(c => c.Date.Value);
                    var dates = files.Where(c => c.Date.HasValue).OrderBy(c => c.Date.Value).Select(c => c.Date.Value).Distinct();

                    var growers = files.Where(c => c.Properties[GrowerPropertyName] != null).Select(c => c.Properties[GrowerPropertyName].ToString()).Distinct();
                    // Only seasons that parse as positive integers count as crop years.
                    var cropYears = files.Where(c => c.Season.TryParse<int>() != null
                                                && c.Season.TryParse<int>() > 0).Select(c => c.Season.TryParse<int>().Value).Distinct();

                    sb.Append(mpnCardSummaryFormatter.FormatGrowers(growers));
                    sb.Append(mpnCardSummaryFormatter.FormatCropYears(cropYears));
                    sb.Append(mpnCardSummaryFormatter.FormatFileTimeline(files.Count(), begDate, endDate));
                    sb.Append(mpnCardSummaryFormatter.FormatLine(String.Format("{0} of {1} files selected", selectedCount, files.Count())));
                    sb.Append(mpnCardSummaryFormatter.FormatDates(dates));
                }
                sb.Append(mpnCardSummaryFormatter.FormatTrademark());
            }
            catch { }
            return sb.ToString();
        }

        /// <summary>
        /// Archives selected files into one archive set, created from the first file actually
        /// copied with that file's task and the given crop year and comment. Later files join that
        /// set. Cancelling through the callback stops the loop. A failure on one file is logged and
        /// the loop goes on.
        /// </summary>
        public override mpnArchiveResult Archive(ImpnCallback callback,
                                                ArchiveDataSet archive,
                                                bool onlyNewData,
                                                string comment,
                                                int? cropYear,
                                                bool disableSplitting = false)
        {
            mpnCallbackForwarder cb = new mpnCallbackForwarder(callback);

            // Data Archiving:  computes the raw data folder and copies the files to the archive
            mpnArchiveResult archiveResult = new mpnArchiveResult(archive);

            ArchiveDataSet.ArchiveSetRow archiveSet = null;
            HashSet<string> filesDone = new HashSet<string>();
            foreach (mpnCardFile file in Files)
            {
                if (file.Selected)
                {
                    var task = (file as ADAPTCardFile).Task;

                    try
                    {
                        if (!cb.Increment())
                            break;

                        string fileName = Path.GetFileNameWithoutExtension(file.FullPath);
                        // A file is matched by full path, so the same path selected twice is
                        // copied once.
                        if (filesDone.Contains(file.FullPath))
                            continue;

                        // With onlyNewData, a file already archived under this manager's key and
                        // its name without extension is skipped.
                        if (onlyNewData && archive.HasFile(CardManager.Key, fileName))
                            continue;

                        if (archiveSet == null)
                        {
                            archiveSet = CreateArchiveSet(archive, file, cropYear, task, comment);
                            archiveResult.ArchiveSets.Add(archiveSet);
                        }


                        string copied = CopyArchivedFiles(file, archiveSet, fileName);
                        // The path is recorded only after the copy succeeds, so a failed copy
                        // leaves it free to be tried again.
                        filesDone.Add(file.FullPath);

                        long fileSize = DirectorySize(copied);
                        // The size is recorded in kilobytes by integer division; for example, 5000
                        // bytes become 4.
                        archiveSet.AddFile(fileName, (int)fileSize / 1024);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex.Message);
                    }
                }
            }
            cb.EndProgress();
            return archiveResult;
        }

        /// <summary>Copies the file into the archive set's raw folder and gives the folder copied into.</summary>
        protected virtual string CopyArchivedFiles(mpnCardFile file, ArchiveDataSet.ArchiveSetRow archiveSet, string fileKey)
        {
            // By default the file key is ignored; readers that override this can use it.
            return CopyArchivedFiles(file, archiveSet);
        }

        /// <summary>Copies the file (a folder with its subfolders, or one file) into the archive set's raw folder.</summary>
        protected virtual string CopyArchivedFiles(mpnCardFile file, ArchiveDataSet.ArchiveSetRow archiveSet)
        {
            // CreateDirectory does nothing when the raw folder already exists, so every file of
            // the set can call it.
            Directory.CreateDirectory(archiveSet.RawFolder);
            if (Directory.Exists(file.FullPath))
            {
                mpnDirectory.CopyDirectory(file.FullPath, archiveSet.RawFolder, true, true, false);
            }
            else
            {
                // A single file keeps its name and overwrites a file of that name already in the
                // raw folder.
                File.Copy(file.FullPath, Path.Combine(archiveSet.RawFolder, Path.GetFileName(file.FullPath)), true);
            }
            return archiveSet.RawFolder;
        }

        /// <summary>
        /// Yields one result per file, in order of field description and then farm description,
        /// with nulls first. Files that are not to be processed still yield a result, holding only
        /// what FixupFieldOps adds. A read exception is logged and stored in the result. When
        /// ReadDetails returns false, the loop stops and yields nothing for that file.
        /// </summary>
        public override IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback cb)
        {
            if (cb == null)
                cb = new mpnCallbackForwarder(null);

            int index = 0;
            foreach (ADAPTCardFile file in Files.Cast<ADAPTCardFile>().OrderBy(f => f?.Field?.Description).ThenBy(f => f?.Farm?.Description))
            {
                index++;
                if (!cb.Increment())
                    break;
                // Each file starts from empty field ops, so one file's operations never mix with
                // the next file's.
                mpnFieldOps fieldOps = new mpnFieldOps();
                var readExceptions = new List<mpnFieldOpsCardFileReadError>();
                if (GetShouldProcessFile(file))
                {
                    if (ShouldFlushFieldOps(file, fieldOps))
                    {
                        FixupFieldOps(fieldOps);
                        yield return new mpnFieldOpsCardFileReadResult(this, file, fieldOps, readExceptions);
                        fieldOps = new mpnFieldOps();
                    }
                    try
                    {
                        if (!file.ReadDetails(cb, GetFieldOp(file, fieldOps)))
                        {
                            cb.EndProgress();
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex.Message);

                        readExceptions.Add(new mpnFieldOpsCardFileReadError(ex));
                    }
                    finally
                    {
                        // Runs after success and failure alike. It frees the file's records and
                        // stores its farm and field for ShouldFlushFieldOps.
                        ReleaseSpatialData(file.LoggedData);
                        _lastFarm = file.Farm;
                        _lastField = file.Field;
                    }
                }

                FixupFieldOps(fieldOps);

                yield return new mpnFieldOpsCardFileReadResult(this, file, fieldOps, readExceptions);
            }
            cb.EndProgress();
        }

        /// <summary>
        /// True when the ops already hold at least one field op and one op region and the file's
        /// farm or field is not the same object as the last file's.
        /// </summary>
        private bool ShouldFlushFieldOps(ADAPTCardFile file, mpnFieldOps fieldOps)
        {
            return (fieldOps.Count > 0
                    && fieldOps.OpRegionCount > 0
                    && (file.Farm != _lastFarm || file.Field != _lastField));
        }

        /// <summary>
        /// The base post-processing of op regions runs before the harvest cleaner, so the cleaner
        /// sees processed regions.
        /// </summary>
        void FixupFieldOps(mpnFieldOps fieldOps)
        {
            PostProcessOpRegions(fieldOps);

            FieldOps.Editors.mpnHarvestFieldOpCleaner.FixHarvestFieldOps(fieldOps);
        }

        /// <summary>
        /// Maps the file's operation type to a task. Harvesting gives HarvestCotton when the crop
        /// is "cotton" in any case, else GrainHarvest; for example, crop "Cotton" gives
        /// HarvestCotton. Tillage keeps the Unknown category from the constructor. An existing
        /// field op whose task is Equal is reused; otherwise a new one with a new Guid is added.
        /// </summary>
        private mpnFieldOpRow GetFieldOp(ADAPTCardFile file, mpnFieldOps fieldOps)
        {
            var fieldOpTask = new mpnFieldOpTask(Enumerations.mpnFCD.Unknown,
                Enumerations.mpnTaskState.NA,
                Enumerations.mpnTaskCategory.Unknown,
                Enumerations.mpnTask.Unknown);
            string fieldOpTaskName = "Unknown";
            if (file.OperationType == OperationTypeEnum.Harvesting)
            {
                fieldOpTaskName = "Harvest";
                fieldOpTask.Category = Enumerations.mpnTaskCategory.Harvest;
                if (file.Crop != null && file.Crop.ToLower()== "cotton")
                    fieldOpTask.Task = Enumerations.mpnTask.HarvestCotton;
                else
                    fieldOpTask.Task = Enumerations.mpnTask.GrainHarvest;
            }
            else if (file.OperationType == OperationTypeEnum.ForageHarvesting)
            {
                fieldOpTaskName = "Forage Harvest";
                fieldOpTask.Category = Enumerations.mpnTaskCategory.Harvest;
                fieldOpTask.Task = Enumerations.mpnTask.ForageHarvest;
            }
            else if (file.OperationType == OperationTypeEnum.SowingAndPlanting)
            {
                fieldOpTaskName = "Planting";
                fieldOpTask.Category = Enumerations.mpnTaskCategory.ApplyApp;
                fieldOpTask.Task = Enumerations.mpnTask.Seeding;
            }
            else if (file.OperationType == OperationTypeEnum.Tillage)
            {
                fieldOpTaskName = "Tillage";
                fieldOpTask.Task = Enumerations.mpnTask.TillageTask;
            }
            else if (file.OperationType == OperationTypeEnum.Fertilizing)
            {
                fieldOpTaskName = "Fertilizing";
                fieldOpTask.Category = Enumerations.mpnTaskCategory.ApplyApp;
                fieldOpTask.Task = Enumerations.mpnTask.Fertilizing;
            }
            else if (file.OperationType == OperationTypeEnum.CropProtection)
            {
                fieldOpTaskName = "Spraying";
                fieldOpTask.Category = Enumerations.mpnTaskCategory.ApplyApp;
                fieldOpTask.Task = Enumerations.mpnTask.Spraying;
            }
            else
            {
                fieldOpTaskName = "Unknown";
                fieldOpTask.Category = Enumerations.mpnTaskCategory.Unknown;
                fieldOpTask.Category = Enumerations.mpnTaskCategory.Unknown;
            }
            var fieldOp = fieldOps.FirstOrDefault(f => f.FieldOpTask.Equals(fieldOpTask));
            if (fieldOp == null)
            {
                fieldOp = new mpnFieldOpRow(Guid.NewGuid(), fieldOpTaskName, fieldOpTask);
                fieldOp.Name = fieldOpTaskName;
                // The source name is the enum member name, for example "SowingAndPlanting" for a
                // planting file.
                fieldOp.SrcName = Enum.GetName(typeof(OperationTypeEnum), file.OperationType);
                if (file.SrcGrowerKey.HasValue)
                {
                    // The grower cross-reference is set only when the file knows its source
                    // grower.
                    fieldOp.GrowerXRef = file.SrcGrowerKey.Value;
                }
                fieldOps.Add(fieldOp);
            }
            return fieldOp;
        }

        /// <summary>
        /// Separate from ADAPTCardManager's logger, so the reader's messages are logged under the
        /// reader class.
        /// </summary>
        protected static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }


    /// <summary>A device element (section) as an operation used it: its place on the implement and the data it logged.</summary>
    public class ADAPTSection
    {
        /// <summary>
        /// Every collection starts empty rather than null, so the lookups below need no null checks
        /// unless a caller replaces them.
        /// </summary>
        public ADAPTSection(DeviceElementUse deviceElementUse)
        {
            DeviceElementUse = deviceElementUse;
            FCDData = new Dictionary<string, WorkingData>();
            NonFCDData = new Dictionary<string, WorkingData>();
            ChildSections = new List<ADAPTSection>();
            DerivedData = new List<ADAPTDerivedData>();
        }
        /// <summary>The section with its configuration, device element and device model from the catalog.</summary>
        public ADAPTSection(DeviceElementUse deviceElementUse, Catalog catalog)
            : this(deviceElementUse)
        {
            // Follows the catalog chain from configuration to device element to device model,
            // taking the first match at each step. When a step finds nothing, it and every later
            // step stay null.
            DeviceElementConfiguration = catalog.DeviceElementConfigurations.FirstOrDefault(c => c.Id.ReferenceId == deviceElementUse.DeviceConfigurationId);
            if (DeviceElementConfiguration != null)
            {
                DeviceElement = catalog.DeviceElements.FirstOrDefault(d => d.Id.ReferenceId == DeviceElementConfiguration.DeviceElementId);
            }
            if (DeviceElement != null)
            {
                DeviceModel = catalog.DeviceModels.FirstOrDefault(d => d.Id.ReferenceId == DeviceElement.DeviceModelId);
            }
        }
        /// <summary>
        /// Depth and Order are read live from the device element use, not copied.
        /// </summary>
        public int Depth { get { return DeviceElementUse.Depth; } }
        public int Order { get { return DeviceElementUse.Order; } }
        /// <summary>
        /// LeftEdge, RightEdge, CenterOffset and Width are set by callers. GetEngagedWidth sums
        /// Width for engaged sections.
        /// </summary>
        public double LeftEdge { get; set; }
        public double RightEdge { get; set; }
        public double CenterOffset { get; set; }
        public double Width { get; set; }
        /// <summary>Meters ahead of the implement's reference point.</summary>
        public double InlineOffsetAbsolute { get; set; }

        public DeviceElementConfiguration DeviceElementConfiguration { get; set; }
        public DeviceElement DeviceElement { get; set; }
        public DeviceModel DeviceModel { get; set; }

        /// <summary>
        /// Not set by either constructor; callers link parents and children.
        /// </summary>
        public ADAPTSection ParentSection { get; set; }

        public List<ADAPTSection> ChildSections { get; set; }

        /// <summary>Values the section's data give by reckoning (a flow from a mass per record, a fixed moisture).</summary>
        public List<ADAPTDerivedData> DerivedData { get; set; }

        /// <summary>Whether the section logs a moisture, or one is derived for it.</summary>
        public bool HasMoisture
        {
            // The key match is case-sensitive, on any FCD key containing "Moisture". A derived
            // value must be classified exactly "Moisture".
            get { return FCDData.Keys.Any(k => k.Contains("Moisture")) || DerivedData.Any(d => d.Classification == "Moisture"); }
        }

        /// <summary>
        /// This code is looked up in NonFCDData, and its enumerated value counts as engaged only
        /// when it equals Engaged.
        /// </summary>
        public const string EngagedWorkingDataCode = "dtRecordingStatus";
        public const string Engaged = "On";

        public DeviceElementUse DeviceElementUse { get; set; }

        public Dictionary<string, WorkingData> NonFCDData { get; set; }

        public Dictionary<string, WorkingData> FCDData { get; set; }

        public const string DistanceWorkingDataCode = "vrDistanceTraveled";
        public const string HeadingWorkingDataCode = "vrHeading";
        public const string ProductIndexWorkingDataCode = "vrProductIndex";

        /// <summary>
        /// When set, IsApplyingDefinedProduct compares this data's value in each record with the
        /// container's product code.
        /// </summary>
        public NumericWorkingData ProductIndexWorkingData { get; set; }

        public bool HasProductIndex { get { return ProductIndexWorkingData != null; } }

        /// <summary>
        /// The record's product index is truncated to an integer and compared with the product code
        /// as text; for example, 2.7 becomes "2" and matches code "2". When there is no section, no
        /// index data or no numeric value, the record counts as applying the product.
        /// </summary>
        public static bool IsApplyingDefinedProduct(SpatialRecord record, mpnSensorUseRow rateSensor)
        {
            var containerCode = rateSensor.ContainerUse.CardContainer().Product.Code;
            ADAPTSection section = rateSensor.ComponentUse.CardComponent().SrcObject as ADAPTSection;
            if (section?.ProductIndexWorkingData != null)
            {
                var ProductIndexValue = record.GetMeterValue(section.ProductIndexWorkingData) as NumericRepresentationValue;
                if (ProductIndexValue != null)
                {
                    if (((int)ProductIndexValue.Value.Value).ToString() == containerCode)
                        return true;
                    else
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns 0 without engaged data. When the record holds an enumerated value, the result is
        /// Width if it is "On", else 0, and children are not consulted. Otherwise the children's
        /// engaged widths are summed recursively; for example, two children of width 3 with one
        /// "On" give 3.
        /// </summary>
        public double GetEngagedWidth(SpatialRecord record)
        {
            double ret = 0;
            if (EngagedData != null) // No data, can't have implement width
            {
                var value = record.GetMeterValue(EngagedData) as EnumeratedValue;
                if (value != null) // The data represents Engaged/Disengaged
                {

                    if (value.Value.Value == Engaged)
                    {
                        ret += Width;
                    }
                }
                else // Represents subsections
                {
                    foreach (ADAPTSection childSection in ChildSections)
                    {
                        ret += childSection.GetEngagedWidth(record);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Follows GetEngagedWidth's rules, but returns true as soon as any child reports engaged.
        /// </summary>
        public bool GetIsEngaged(SpatialRecord record)
        {
            if (EngagedData != null)
            {
                var value = record.GetMeterValue(EngagedData) as EnumeratedValue;
                if (value != null) // The data represents Engaged/Disengaged
                {
                    return value.Value.Value == Engaged;
                }
                else // Represents subsections
                {
                    foreach (ADAPTSection childSection in ChildSections)
                    {
                        if (childSection.GetIsEngaged(record))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null only when the representation is not an FCD key. When the key is present,
        /// the record is expected to hold a numeric value for that data.
        /// </summary>
        public double? GetValue(string representation, SpatialRecord record)
        {
            if (FCDData.ContainsKey(representation))
                return ((record.GetMeterValue(FCDData[representation]) as NumericRepresentationValue)).Value.Value;
            else
                return null;
        }

        /// <summary>
        /// A lookup that finds nothing is retried on each get, so a key added later is picked up.
        /// Once found, the value is kept even if NonFCDData changes. DistanceData and HeadingData
        /// cache the same way.
        /// </summary>
        WorkingData _engagedData;
        public WorkingData EngagedData
        {
            get
            {
                if (_engagedData == null)
                    _engagedData = NonFCDData.ContainsKey(EngagedWorkingDataCode) ? NonFCDData[EngagedWorkingDataCode] : null;
                return _engagedData;
            }
        }

        private WorkingData _distanceData;
        public WorkingData DistanceData
        {
            get
            {
                if (_distanceData == null)
                    _distanceData = NonFCDData.ContainsKey(DistanceWorkingDataCode) ? NonFCDData[DistanceWorkingDataCode] : null;
                return _distanceData;
            }
        }

        private WorkingData _headingData;
        public WorkingData HeadingData
        {
            get
            {
                if (_headingData == null)
                    _headingData = NonFCDData.ContainsKey(HeadingWorkingDataCode) ? NonFCDData[HeadingWorkingDataCode] : null;
                return _headingData;
            }
        }
    }
}
