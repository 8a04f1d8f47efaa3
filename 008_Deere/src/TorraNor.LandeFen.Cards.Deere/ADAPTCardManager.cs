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
using AgGateway.ADAPT.ApplicationDataModel.Prescriptions;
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

namespace TorraNor.LandeFen.CardManagers.Deere
{
    public class ADAPTCardManager : mpnFieldOpsCardManager
    {
        protected Guid _key;
        protected string _name;
        public ADAPTCardManager(Guid key, string name, string pluginName)
        {
            _key = key;
            _name = name;
            PluginName = pluginName;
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
        public override Version Version { get { return Assembly.GetExecutingAssembly().GetName().Version; } }

        public IPlugin GetPlugin()
        {
            var pluginFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ADAPTPlugins");
            var pluginFactory = new PluginFactory(pluginFolder);
            IPlugin plugin;
            try
            {
                plugin = pluginFactory.GetPlugin(PluginName);
            }
            catch (NotSupportedException)
            {
                _logger.Error($"Unable to load plugin from pluginPath '{pluginFolder}'");
                throw;
            }
            InitializePlugin(plugin);
            return plugin;
        }
        public virtual void InitializePlugin(IPlugin plugin) { }

        public override string ToString()
        {
            return _name;
        }
        protected static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
    public abstract class ADAPTCardReader : mpnFieldOpsCardReader
    {
        internal const string SeasonPropertyName = "Season";
        internal const string DatePropertyName = "Date";
        internal const string CropPropertyName = "Crop";
        internal const string GrowerPropertyName = "Grower";
        internal const string FarmPropertyName = "Farm";
        internal const string FieldPropertyName = "Field";
        internal const string CropZonePropertyName = "CropZone";
        internal const string MachinePropertyName = "Machine";
        internal const string CardIDPropertyName = "CardID";
        mpnCardFiles _files;
        readonly IPlugin _plugin;
        protected (string, IPlugin, IList<ApplicationDataModel>) _cachedAdaptRead;
        private Farm _lastFarm;
        private Field _lastField;

        protected ADAPTCardReader(Guid key, string baseFolder, mpnCardManager manager, mpnCardOptions options = null)
            : base(key, baseFolder, manager, options)
        {
            _plugin = ((ADAPTCardManager)CardManager).GetPlugin();
        }
        public override string TypeOfFieldOps
        {
            get { return ""; }
        }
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

        protected abstract IEnumerable<string> GetCardLocations(string baseFolder);

        protected mpnCardFiles GetFileList(string baseFolder, bool breakOnAny)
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

            try
            {
                if (Directory.Exists(baseFolder))
                {
                    var cardsLocations = GetCardLocations(baseFolder);
                    foreach (var cardLocation in cardsLocations)
                    {

                        if (_plugin.IsDataCardSupported(cardLocation))
                        {
                            if (_cachedAdaptRead.Item1 != cardLocation
                                || _cachedAdaptRead.Item2 != _plugin
                                || _cachedAdaptRead.Item3 == null)
                            {
                                var datamodels = _plugin.Import(cardLocation);
                                _cachedAdaptRead = (cardLocation, _plugin, datamodels);
                            }
                            foreach (var dataModel in _cachedAdaptRead.Item3)
                            {
                                foreach (var loggedData in dataModel.Documents.LoggedData)
                                {
                                    String loggedDataUuid = "";
                                    if (loggedData.Id.UniqueIds.Count > 0)
                                    {
                                        loggedDataUuid = loggedData.Id.UniqueIds[0].Id;
                                    }
                                    else
                                    {
                                        throw new ApplicationException("Unable to determine a static key to identify file.");
                                    }
                                    if (!files.Contains(loggedDataUuid))
                                    {
                                        ADAPTFile file = new ADAPTFile(loggedDataUuid, cardLocation, loggedData, dataModel);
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
                    var files = Files.Where(c => c.CardID == card).Cast<ADAPTFile>();

                    int selectedCount = files.Count(c => c.Selected);
                    DateTime begDate = DateTime.Now;
                    DateTime endDate = DateTime.Parse("1/1/1970");

                    begDate = files.Where(c => c.Date.HasValue).Min(c => c.Date.Value);
                    endDate = files.Where(c => c.Date.HasValue).Max(c => c.Date.Value);
                    var dates = files.Where(c => c.Date.HasValue).OrderBy(c => c.Date.Value).Select(c => c.Date.Value).Distinct();

                    var growers = files.Where(c => c.Properties[GrowerPropertyName] != null).Select(c => c.Properties[GrowerPropertyName].ToString()).Distinct();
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

        public override mpnArchiveResult Archive(ImpnCallback callback,
                                                ArchiveDataSet archive,
                                                bool onlyNewData,
                                                string comment,
                                                int? cropYear)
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
                    var task = (file as ADAPTFile).Task;

                    try
                    {
                        if (!cb.Increment())
                            break;

                        string fileName = Path.GetFileNameWithoutExtension(file.FullPath);
                        if (filesDone.Contains(file.FullPath))
                            continue;

                        if (onlyNewData && archive.HasFile(CardManager.Key, fileName))
                            continue;

                        if (archiveSet == null)
                        {
                            archiveSet = CreateArchiveSet(archive, file, cropYear, task, comment);
                            archiveResult.ArchiveSets.Add(archiveSet);
                        }


                        Directory.CreateDirectory(archiveSet.RawFolder);
                        mpnDirectory.CopyDirectory(file.FullPath, archiveSet.RawFolder, true, true, false);
                        filesDone.Add(file.FullPath);

                        long fileSize = DirectorySize(file.FullPath);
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

        public override IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback cb)
        {
            if (cb == null)
                cb = new mpnCallbackForwarder(null);

            int index = 0;
            foreach (ADAPTFile file in Files.Cast<ADAPTFile>().OrderBy(f => f?.Field?.Description).ThenBy(f => f?.Farm?.Description))
            {
                index++;
                if (!cb.Increment())
                    break;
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
                        _lastFarm = file.Farm;
                        _lastField = file.Field;
                    }
                }

                FixupFieldOps(fieldOps);

                yield return new mpnFieldOpsCardFileReadResult(this, file, fieldOps, readExceptions);
            }
            cb.EndProgress();
        }

        private bool ShouldFlushFieldOps(ADAPTFile file, mpnFieldOps fieldOps)
        {
            return (fieldOps.Count > 0
                    && fieldOps.OpRegionCount > 0
                    && (file.Farm != _lastFarm || file.Field != _lastField));
        }

        void FixupFieldOps(mpnFieldOps fieldOps)
        {
            PostProcessOpRegions(fieldOps);

            FieldOps.Editors.mpnHarvestFieldOpCleaner.FixHarvestFieldOps(fieldOps);
        }

        private mpnFieldOpRow GetFieldOp(ADAPTFile file, mpnFieldOps fieldOps)
        {
            var fieldOpTask = new Enumerations.mpnFieldOpTask(Enumerations.mpnFCD.Unknown,
                Enumerations.mpnTaskState.NA,
                Enumerations.mpnTaskCategory.Unknown,
                Enumerations.mpnTask.Unknown);
            string fieldOpTaskName = "Unknown";
            if (file.OperationType == OperationTypeEnum.Harvesting)
            {
                fieldOpTaskName = "Harvest";
                fieldOpTask.Category = Enumerations.mpnTaskCategory.Harvest;
                if (file.Crop != null && file.Crop.Name.ToLower()== "cotton")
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
                fieldOp.SrcName = Enum.GetName(typeof(OperationTypeEnum), file.OperationType);
                if (file.SrcGrowerKey.HasValue)
                {
                    fieldOp.GrowerXRef = file.SrcGrowerKey.Value;
                }
                fieldOps.Add(fieldOp);
            }
            return fieldOp;
        }

        protected static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }


    class DeereADAPTSection
    {
        public DeereADAPTSection(DeviceElementUse deviceElementUse)
        {
            DeviceElementUse = deviceElementUse;
            FCDData = new Dictionary<string, WorkingData>();
            NonFCDData = new Dictionary<string, WorkingData>();
            ChildSections = new List<DeereADAPTSection>();
        }
        public int Depth { get { return DeviceElementUse.Depth; } }
        public int Order { get { return DeviceElementUse.Order; } }
        public double LeftEdge { get; set; }
        public double RightEdge { get; set; }
        public double CenterOffset { get; set; }
        public double Width { get; set; }

        public DeereADAPTSection ParentSection { get; set; }

        public List<DeereADAPTSection> ChildSections { get; set; }

        public const string EngagedWorkingDataCode = "dtRecordingStatus";
        public const string Engaged = "On";

        public DeviceElementUse DeviceElementUse { get; set; }

        public Dictionary<string, WorkingData> NonFCDData { get; set; }

        public Dictionary<string, WorkingData> FCDData { get; set; }

        public const string DistanceWorkingDataCode = "vrDistanceTraveled";
        public const string HeadingWorkingDataCode = "vrHeading";
        public const string ProductIndexWorkingDataCode = "vrProductIndex";

        public NumericWorkingData ProductIndexWorkingData { get; set; }

        public bool HasProductIndex { get { return ProductIndexWorkingData != null; } }

        public static bool IsApplyingDefinedProduct(SpatialRecord record, mpnSensorUseRow rateSensor)
        {
            var containerCode = rateSensor.ContainerUse.CardContainer().Product.Code;
            DeereADAPTSection section = rateSensor.ComponentUse.CardComponent().SrcObject as DeereADAPTSection;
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
                    foreach (DeereADAPTSection childSection in ChildSections)
                    {
                        ret += childSection.GetEngagedWidth(record);
                    }
                }
            }
            return ret;
        }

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
                    foreach (DeereADAPTSection childSection in ChildSections)
                    {
                        if (childSection.GetIsEngaged(record))
                            return true;
                    }
                }
            }
            return false;
        }

        public double? GetValue(string representation, SpatialRecord record)
        {
            if (FCDData.ContainsKey(representation))
                return ((record.GetMeterValue(FCDData[representation]) as NumericRepresentationValue)).Value.Value;
            else
                return null;
        }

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
