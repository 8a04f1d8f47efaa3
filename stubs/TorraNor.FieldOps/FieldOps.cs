// Stand-in for the LandeFen host: TorraNor.FieldOps, the field operations a card reader fills.
using System;
using System.Collections.Generic;
using System.Linq;
using TorraNor.FieldOps.Enumerations;
using TorraNor.FieldOps.FCD;
using TorraNor.Utilities.Data;

namespace TorraNor.FieldOps
{
    public partial class mpnFieldOps : List<mpnFieldOpRow>
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, mpnFieldOps> _exported = new System.Collections.Concurrent.ConcurrentDictionary<string, mpnFieldOps>();

        public IEnumerable<mpnOpRegionRow> GetAllOpRegions()
        {
            return this.SelectMany(fieldOp => fieldOp.OpRegions);
        }

        /// <summary>The op regions of all the field ops.</summary>
        public List<mpnOpRegionRow> OpRegion => GetAllOpRegions().ToList();

        /// <summary>Exports the field ops to the folder for the program to import: FieldOps.json lists them with their op regions;
        /// this stand-in keeps the field ops themselves for <see cref="Import"/> in the same process.</summary>
        public void Export(string folder)
        {
            System.IO.Directory.CreateDirectory(folder);
            var list = this.Select(f => new { f.Name, Task = f.Task.ToString(), OpRegions = f.OpRegions.Select(r => new { r.Key, r.Name, Sites = r.FCD.Count, r.Acres, r.StartTime, r.EndTime }) });
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "FieldOps.json"), System.Text.Json.JsonSerializer.Serialize(list, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            _exported[System.IO.Path.GetFullPath(folder)] = this;
        }

        /// <summary>The field ops exported to the folder; none when nothing was.</summary>
        public static mpnFieldOps Import(string folder)
        {
            return _exported.TryRemove(System.IO.Path.GetFullPath(folder), out mpnFieldOps fieldOps) ? fieldOps : new mpnFieldOps();
        }
    }

    public partial class mpnFieldOpTask
    {
        /// <summary>A task of the category whose kind of work its data tell later: General.</summary>
        public mpnFieldOpTask(mpnFCD fcd, mpnTaskState state, mpnTaskCategory category)
            : this(fcd, state, category, mpnTask.General)
        {
        }

        public mpnFieldOpTask(mpnFCD fcd, mpnTaskState state, mpnTaskCategory category, mpnTask task)
        {
            FCD = fcd;
            State = state;
            Category = category;
            Task = task;
        }

        public mpnFCD FCD { get; }
        public mpnTaskState State { get; }
        public mpnTaskCategory Category { get; set; }
        public mpnTask Task { get; set; }

        public override string ToString()
        {
            return $"{FCD}/{State}/{Category}/{Task}";
        }

        /// <summary>Tasks of the same FCD, state, category and task are equal.</summary>
        public override bool Equals(object obj)
        {
            return obj is mpnFieldOpTask other && other.FCD == FCD && other.State == State && other.Category == Category && other.Task == Task;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(FCD, State, Category, Task);
        }

        /// <summary>The task of a kind of work: harvest, planting, application or tillage.</summary>
        public static mpnFieldOpTask Convert(mpnFieldOpTaskTypes type)
        {
            if (type.HasFlag(mpnFieldOpTaskTypes.Harvest))
                return new mpnFieldOpTask(mpnFCD.Harvest, mpnTaskState.Completed, mpnTaskCategory.Harvest, mpnTask.Harvest);
            if (type.HasFlag(mpnFieldOpTaskTypes.Planting))
                return new mpnFieldOpTask(mpnFCD.ActualApplied, mpnTaskState.Completed, mpnTaskCategory.Planting, mpnTask.Planting);
            if (type.HasFlag(mpnFieldOpTaskTypes.Tillage))
                return new mpnFieldOpTask(mpnFCD.ActualApplied, mpnTaskState.Completed, mpnTaskCategory.Application, mpnTask.Tillage);
            mpnTaskCategory category = type == mpnFieldOpTaskTypes.Unknown ? mpnTaskCategory.Primary : mpnTaskCategory.Application;
            return new mpnFieldOpTask(mpnFCD.ActualApplied, mpnTaskState.Completed, category, mpnTask.General);
        }
    }

    public partial class mpnFieldOpRow
    {
        public mpnFieldOpRow(Guid key, string name, mpnFieldOpTask task)
        {
            Key = key;
            Name = name;
            Task = task;
        }

        public Guid Key { get; }
        public string Name { get; set; }
        public string SrcName { get; set; }
        /// <summary>The card's key of the grower the field op was logged for, or null.</summary>
        public Guid? GrowerXRef { get; set; }
        public mpnFieldOpTask Task { get; set; }
        public mpnFieldOpTask FieldOpTask => Task;
        /// <summary>What the field op did, as told from its data.</summary>
        public mpnFieldOpTaskTypes TaskType { get; set; }
        public List<mpnOpRegionRow> OpRegions { get; } = new List<mpnOpRegionRow>();

        /// <summary>A field op of a kind of work (the older SDK's form).</summary>
        public mpnFieldOpRow(Guid key, string name, mpnFieldOpTaskTypes taskType)
            : this(key, name, mpnFieldOpTask.Convert(taskType))
        {
            TaskType = taskType;
        }

        /// <summary>The task the field op's data tell: as <see cref="mpnFieldOpTask.Convert"/>, with fertilizing and spraying told apart.</summary>
        public mpnFieldOpTask GetTaskFromFieldOpData()
        {
            mpnFieldOpTaskTypes types = mpnFieldOpTaskTypesFactory.FindFromFieldOpData(this);
            mpnFieldOpTask task = mpnFieldOpTask.Convert(types);
            if (task.Task != mpnTask.General)
                return task;
            mpnTask kind = types.HasFlag(mpnFieldOpTaskTypes.Fertility) ? mpnTask.Fertilizing : types.HasFlag(mpnFieldOpTaskTypes.Spraying) ? mpnTask.Spraying : mpnTask.General;
            return new mpnFieldOpTask(task.FCD, task.State, task.Category, kind);
        }
    }

    /// <summary>Kinds of field op work.</summary>
    [Flags]
    public enum mpnFieldOpTaskTypes
    {
        Unknown = 0,
        Harvest = 1,
        Harvester = Harvest,
        Planting = 2,
        Fertility = 4,
        Spraying = 8,
        Tillage = 16,
    }

    public static class mpnFieldOpTaskTypesFactory
    {
        /// <summary>What a field op did, told from the types of the products its op regions used.</summary>
        public static mpnFieldOpTaskTypes FindFromFieldOpData(mpnFieldOpRow fieldOp)
        {
            var types = mpnFieldOpTaskTypes.Unknown;
            foreach (var product in fieldOp.OpRegions.SelectMany(r => r.ProductUses).Select(u => u.Resource).OfType<TorraNor.LandeFen.CardManager.mpnCardProduct>())
            {
                switch (product.Type)
                {
                    case mpnProductType.Yield: case mpnProductType.Grain: case mpnProductType.Crop: types |= mpnFieldOpTaskTypes.Harvest; break;
                    case mpnProductType.Seed: types |= mpnFieldOpTaskTypes.Planting; break;
                    case mpnProductType.Fertilizer: types |= mpnFieldOpTaskTypes.Fertility; break;
                    case mpnProductType.Tillage: types |= mpnFieldOpTaskTypes.Tillage; break;
                    case mpnProductType.Unspecified: break;
                    default: types |= mpnFieldOpTaskTypes.Spraying; break;
                }
            }
            return types;
        }
    }

    /// <summary>One logged region of a field op: its sites, its machine uses and its totals.</summary>
    public partial class mpnOpRegionRow
    {
        public mpnOpRegionRow(string key, string taskName)
        {
            Key = key;
            TaskName = taskName;
        }

        public string Key { get; }
        public string TaskName { get; }
        public string Name { get; set; }
        public string SrcName { get; set; }
        /// <summary>The task the monitor logged the region under.</summary>
        public string SrcTaskName { get; set; }
        public string SrcCropName { get; set; }
        public int SrcCropYear { get; set; }
        /// <summary>The card's keys of the crop and field the region was logged in, or null.</summary>
        public Guid? CropXRef { get; set; }
        public Guid? FieldXRef { get; set; }
        /// <summary>The marks (flags) set while the region was logged.</summary>
        public List<mpnMarkerRow> Markers { get; } = new List<mpnMarkerRow>();
        public string MonitorBrand { get; set; }
        public string MonitorModel { get; set; }
        public string MonitorVersion { get; set; }
        public Guid CardManagerRef { get; set; }
        /// <summary>What tells the op regions to merge (see mpnCardRegion.GetMergeSignature).</summary>
        public string MergeSignature { get; set; }
        public double Acres { get; set; }
        public DateTimeOffset DatePosted { get; set; }
        public DateTimeOffset DateCreated { get; set; }
        public DateTimeOffset? StartTime { get; set; }
        public DateTimeOffset? EndTime { get; set; }
        public DateTimeOffset SafeStartTime => StartTime ?? DateTimeOffset.MaxValue;
        public DateTimeOffset SafeEndTime => EndTime ?? DateTimeOffset.MinValue;
        public mpnFCDSites FCD { get; } = new mpnFCDSites();
        public mpnOpRegionUses<mpnComponentUseRow> ComponentUses => _componentUses ??= new mpnOpRegionUses<mpnComponentUseRow>(this);
        public mpnOpRegionUses<mpnProductUseRow> ProductUses => _productUses ??= new mpnOpRegionUses<mpnProductUseRow>(this);
        public mpnOpRegionUses<mpnSensorUseRow> SensorUses => _sensorUses ??= new mpnOpRegionUses<mpnSensorUseRow>(this);
        public List<mpnSensorValueRow> SensorValues { get; } = new List<mpnSensorValueRow>();
        public List<mpnTaskPropertyUseRow> TaskPropertyUses { get; } = new List<mpnTaskPropertyUseRow>();
        public mpnOpRegionUses<mpnContainerUseRow> ContainerUses => _containerUses ??= new mpnOpRegionUses<mpnContainerUseRow>(this);
        public mpnContainerProductUses ContainerProductUses { get; } = new mpnContainerProductUses();
        public mpnOpRegionUses<mpnOperatorUseRow> OperatorUses => _operatorUses ??= new mpnOpRegionUses<mpnOperatorUseRow>(this);
        private mpnOpRegionUses<mpnComponentUseRow> _componentUses;
        private mpnOpRegionUses<mpnSensorUseRow> _sensorUses;
        private mpnOpRegionUses<mpnProductUseRow> _productUses;
        private mpnOpRegionUses<mpnContainerUseRow> _containerUses;
        private mpnOpRegionUses<mpnOperatorUseRow> _operatorUses;
    }

    /// <summary>A use of an op region, keyed.</summary>
    public abstract class mpnOpRegionUse
    {
        public Guid Key { get; } = Guid.NewGuid();
        /// <summary>The op region the use was added to.</summary>
        public mpnOpRegionRow OpRegion { get; internal set; }
    }

    /// <summary>An op region's uses of one kind; a use added knows its op region.</summary>
    public partial class mpnOpRegionUses<T> : List<T> where T : mpnOpRegionUse, new()
    {
        private readonly mpnOpRegionRow _opRegion;

        internal mpnOpRegionUses(mpnOpRegionRow opRegion)
        {
            _opRegion = opRegion;
        }

        /// <summary>A new use, added.</summary>
        public T Add()
        {
            var use = new T();
            Add(use);
            return use;
        }

        public new void Add(T use)
        {
            use.OpRegion = _opRegion;
            base.Add(use);
        }

        /// <summary>Removes the use of that key.</summary>
        public bool Remove(Guid key)
        {
            return RemoveAll(use => use.Key == key) > 0;
        }
    }

    public class mpnOperatorUseRow : mpnOpRegionUse
    {
        public string Name { get; set; }
        public string SrcName { get; set; }
    }

    /// <summary>Which product use each container use holds.</summary>
    public partial class mpnContainerProductUses : List<mpnContainerProductUseRow>
    {
        public mpnContainerProductUseRow Add(Guid key, Guid productUseKey, Guid containerUseKey)
        {
            var row = new mpnContainerProductUseRow { Key = key, ProductUseKey = productUseKey, ContainerUseKey = containerUseKey };
            Add(row);
            return row;
        }
    }

    public class mpnContainerProductUseRow
    {
        public Guid Key { get; set; }
        public Guid ProductUseKey { get; set; }
        public Guid ContainerUseKey { get; set; }
    }

    public partial class mpnComponentUseRow : mpnOpRegionUse
    {
        /// <summary>The component use this one is part of (a section of an implement), or null.</summary>
        public mpnComponentUseRow Parent { get; set; }

        public IEnumerable<mpnComponentUseRow> GetChildComponentUses()
        {
            return OpRegion?.ComponentUses.Where(c => c.Parent == this).ToList() ?? new List<mpnComponentUseRow>();
        }

        public IEnumerable<mpnSensorUseRow> GetSensorUses()
        {
            return OpRegion?.SensorUses.Where(s => s.ComponentUse == this).ToList() ?? new List<mpnSensorUseRow>();
        }

        public string Name { get; set; }
        /// <summary>The card component this use is of.</summary>
        public object Resource { get; set; }
        /// <summary>Working width in meters.</summary>
        public double Width { get; set; }
        public object ResourceObject { get => Resource; set => Resource = value; }
        /// <summary>Meters to the right of the machine's center line: the component's.</summary>
        public double OffsetLateral => (Resource as TorraNor.LandeFen.CardManager.mpnCardComponent)?.LateralOffset ?? 0;
    }

    public class mpnProductUseRow : mpnOpRegionUse
    {
        public string Name { get; set; }
        /// <summary>The card product this use is of.</summary>
        public object Resource { get; set; }
        public object ResourceObject { get => Resource; set => Resource = value; }
        /// <summary>The product's form and type, as either SDK generation's enumeration spells them (TorraNor.UOM's, TorraNor.Utilities.Data's).</summary>
        public Enum ProductForm { get; set; }
        public Enum ProductType { get; set; }

        public IEnumerable<mpnContainerProductUseRow> GetContainerProductUses()
        {
            return OpRegion?.ContainerProductUses.Where(c => c.ProductUseKey == Key) ?? Enumerable.Empty<mpnContainerProductUseRow>();
        }
        /// <summary>The mix this product is an element of, or null.</summary>
        public Guid? MixKey { get; set; }
        public string SrcName { get; set; }
        public double Acres { get; set; }
        public double SrcQuantity { get; set; }
        public double SrcArea { get; set; }
        public string SrcAreaUnit { get; set; }
        public string SrcRateUnit { get; set; }
        public string SrcQuantityUnit { get; set; }
        /// <summary>The product lot used, or null.</summary>
        public Guid? ProductLotRef { get; set; }
        public double SrcRate { get; set; }
    }

    public class mpnContainerUseRow : mpnOpRegionUse
    {
        /// <summary>The container use this one is part of, or null.</summary>
        public mpnContainerUseRow Parent { get; set; }

        public IEnumerable<mpnContainerUseRow> GetChildContainerUses()
        {
            return OpRegion?.ContainerUses.Where(c => c.Parent == this).ToList() ?? new List<mpnContainerUseRow>();
        }

        public string Name { get; set; }
        public string SrcName { get; set; }
        /// <summary>The card container this use is of.</summary>
        public object Resource { get; set; }

        /// <summary>The sensor uses that fill this container.</summary>
        public IEnumerable<mpnSensorUseRow> GetSensorUses()
        {
            return OpRegion?.SensorUses.Where(s => s.ContainerUse == this || s.ContainerUseKey == Key).ToList() ?? new List<mpnSensorUseRow>();
        }
    }

    public partial class mpnSensorUseRow : mpnOpRegionUse
    {
        /// <summary>The unit of the sensor's values.</summary>
        public string Unit { get; set; }
        /// <summary>The component use the sensor is on.</summary>
        public mpnComponentUseRow ComponentUse { get; set; }

        /// <summary>The sensor uses whose master this one is.</summary>
        public IEnumerable<mpnSensorUseRow> GetSlaveSensors()
        {
            return OpRegion?.SensorUses.Where(s => s.MasterUse == this).ToList() ?? new List<mpnSensorUseRow>();
        }

        public List<mpnSensorValueRow> GetSensorValues(mpnSensorType type)
        {
            return SensorValues.Where(v => v.SensorType == type).ToList();
        }

        public string Name { get; set; }
        /// <summary>The card sensor this use is of.</summary>
        public object Resource { get; set; }
        public object ResourceObject { get => Resource; set => Resource = value; }
        /// <summary>What the sensor measures: its card sensor's classification unless set.</summary>
        public string Classification
        {
            get => _classification ?? (Resource as TorraNor.LandeFen.CardManager.mpnCardSensor)?.Classification;
            set => _classification = value;
        }
        public mpnSensorUseRow MasterUse { get; set; }
        public mpnContainerUseRow ContainerUse { get; set; }
        /// <summary>The key of a container use the sensor was moved to by key.</summary>
        public Guid? ContainerUseKey { get; set; }
        public mpnSensorValueRows SensorValues { get; } = new mpnSensorValueRows();
        private string _classification;
    }

    public class mpnSensorValueRows : List<mpnSensorValueRow>
    {
        /// <summary>The value at the position (declared here so that a literal 0 is a position, not a type).</summary>
        public new mpnSensorValueRow this[int index]
        {
            get { return base[index]; }
            set { base[index] = value; }
        }

        /// <summary>The value of that type, or null.</summary>
        public mpnSensorValueRow this[mpnSensorType type] => this.FirstOrDefault(v => v.SensorType == type);
    }

    public partial class mpnSensorValueRow
    {
        /// <summary>The card sensor value this row is of.</summary>
        public object Resource { get; set; }
        public string Name { get; set; }
        public mpnSensorType SensorType { get; set; }
        /// <summary>Index of this value's column in the op region's sites.</summary>
        public int FCDIndex { get; set; }
        public double Value { get; set; }
        public double SrcValue { get; set; }
    }

    public static class mpnTaskPropertyUseRows
    {
        /// <summary>The task property use of that name, or null.</summary>
        public static mpnTaskPropertyUseRow FindByName(this List<mpnTaskPropertyUseRow> uses, string name)
        {
            return uses.FirstOrDefault(u => u.Name == name);
        }
    }

    /// <summary>A mark set at a position, with its note.</summary>
    public class mpnMarkerRow
    {
        public double Longitude { get; set; }
        public double Latitude { get; set; }
        public string Note { get; set; }
    }

    public class mpnTaskPropertyUseRow
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public bool IsLoadProperty { get; set; }
    }
}

namespace TorraNor.FieldOps.Enumerations
{
    public enum mpnSourceModes
    {
        Constant,
        Active,
        Card,
        Parameter,
        Required,
        OnManual,
        /// <summary>As the monitor measured it: from the card.</summary>
        Measured = Card,
        Dynamic = Active,
        Static = Constant,
        HarvestStatus = Card,
        Specified = Constant,
        mpnSourceValue = Card,
    }

    public enum mpnFCD
    {
        Harvest,
        Harvesting = Harvest,
        Default,
        ActualApplied,
        Display,
        ADAPT,
        NONE,
        /// <summary>The field op's own data, as the monitor logged it.</summary>
        Official,
        Product = ActualApplied,
        Outcome = Official,
        Applied = ActualApplied,
        Field = Official,
        Unknown = NONE,
    }

    public enum mpnTaskState
    {
        Logging,
        Completed,
        Complete = Completed,
        InProgress,
        NONE,
        Applied = Completed,
        Fixed = Completed,
        Loaded = Completed,
        Done = Completed,
        NA = NONE,
    }

    public enum mpnTaskCategory
    {
        Primary,
        Actual,
        TargetRow,
        Nutrient,
        Planting,
        Harvest,
        Application,
        Field,
        NONE,
        Fertilizer = Nutrient,
        Grain = Harvest,
        CropCare = Application,
        None = NONE,
        Crop = Harvest,
        HarvestRApp = Harvest,
        Unknown = NONE,
        ApplyApp = Application,
    }

    public enum mpnTask
    {
        Harvest,
        HarvestCrop = Harvest,
        Harvesting = Harvest,
        Unknown,
        Planting,
        General,
        Tillage,
        Silage,
        Fertilizing,
        Spraying,
        CottonHarvest,
        NONE = Unknown,
        PLANTING = Planting,
        FERTILIZING = Fertilizing,
        SPRAYING = Spraying,
        TILLAGE = Tillage,
        GrainHarvest = Harvest,
        ForageHarvest = Silage,
        Other = General,
        Unspecified = Unknown,
        WheatHarvest = Harvest,
        HarvestCotton = CottonHarvest,
        Seeding = Planting,
        TillageTask = Tillage,
    }

    /// <summary>Why a site is not mappable; a site's Mappable is whether it is, so each of these is false.</summary>
    public static class mpnMappableStates
    {
        public const bool Unqualified = false;
        public const bool BadSpeed = false;
        public const bool BadXvwSpeed = false;
        public const bool Unmappable = false;
        /// <summary>Mappable.</summary>
        public const bool Good = true;
        public const bool LegacyClearMessage = false;
        public const bool DistanceLTEThreshold = false;
        public const bool IsMappableFalse = false;
    }
}

namespace TorraNor.FieldOps.FCD
{
    /// <summary>The logged sites of one op region.</summary>
    public class mpnFCDSites : List<mpnFCDSites.FCDSite>
    {
        public class FCDSite
        {
            private double?[] _values = new double?[0];

            internal mpnFCDSites Owner { get; set; }

            /// <summary>The component (section) uses working at this site.</summary>
            public HashSet<object> EngagedComponents { get; } = new HashSet<object>();

            public double Longitude { get; set; }
            public double Latitude { get; set; }
            /// <summary>Seconds since 1970-01-01 UTC.</summary>
            public double UTC { get; set; }
            /// <summary>Seconds.</summary>
            public double Duration { get; set; }
            public double Heading { get; set; }
            /// <summary>Centimeters.</summary>
            public double Width { get; set; }
            /// <summary>Centimeters.</summary>
            public double Distance { get; set; }
            public double Elevation { get; set; }
            public bool Engaged { get; set; }
            public bool Mappable { get; set; }
            public int Pass { get; set; }
            /// <summary>The site's number in its op region, from 0.</summary>
            public int FCDID { get; internal set; }

            /// <summary>The value of a sensor value column.</summary>
            public double? this[int index]
            {
                get { return index >= 0 && index < _values.Length ? _values[index] : null; }
                set
                {
                    if (index >= _values.Length)
                        Array.Resize(ref _values, index + 1);
                    _values[index] = value;
                }
            }
        }

        /// <summary>A new site, held in this list.</summary>
        public FCDSite NewSite()
        {
            var site = new FCDSite { Owner = this, FCDID = Count };
            base.Add(site);
            return site;
        }

        public FCDSite FindByFCDID(int fcdID)
        {
            return this.FirstOrDefault(site => site.FCDID == fcdID);
        }

        /// <summary>Holds the site; one made by <see cref="NewSite"/> is held already.</summary>
        public new void Add(FCDSite site)
        {
            if (site.Owner != this)
                base.Add(site);
        }

        public int RecordCount => Count;

        /// <summary>The values of a sensor value column, a site without one as 0.</summary>
        public double[] DoubleArray(int index)
        {
            return this.Select(site => site[index] ?? 0d).ToArray();
        }

        /// <summary>The sites' times (seconds since 1970-01-01 UTC).</summary>
        public double[] UTCArray()
        {
            return this.Select(site => site.UTC).ToArray();
        }

        /// <summary>Sites are held as they are made, so nothing stays pending.</summary>
        public void AcceptChanges()
        {
        }
    }
}

namespace TorraNor.FieldOps
{
    using TorraNor.FieldOps.FCD;

    /// <summary>Moves the grain flow logged at a site back to the site logged the delay (seconds) before it, where the grain was cut;
    /// a site keeps its own flow until a flow that late is added.</summary>
    public class mpnHarvestFlowDelay
    {
        private readonly double _delay;
        private readonly int _flowIndex;
        private readonly int _moistureIndex;
        private readonly bool _delayMoisture;
        private readonly List<mpnFCDSites.FCDSite> _pending = new List<mpnFCDSites.FCDSite>();

        /// <summary>The flow of the op region's sites, moisture not delayed.</summary>
        public mpnHarvestFlowDelay(double delaySeconds, int flowIndex, int moistureIndex, mpnFCDSites sites)
            : this(delaySeconds, flowIndex, moistureIndex, false)
        {
        }

        /// <summary>The sites logged within the delay of the last keep their own flow.</summary>
        public void Close()
        {
            _pending.Clear();
        }

        public mpnHarvestFlowDelay(double delaySeconds, int flowIndex, int moistureIndex, bool delayMoisture)
        {
            _delay = delaySeconds;
            _flowIndex = flowIndex;
            _moistureIndex = moistureIndex;
            _delayMoisture = delayMoisture;
        }

        public void Add(mpnFCDSites.FCDSite site)
        {
            while (_pending.Count > 0 && _pending[0].UTC + _delay <= site.UTC)
            {
                _pending[0][_flowIndex] = site[_flowIndex];
                if (_delayMoisture)
                    _pending[0][_moistureIndex] = site[_moistureIndex];
                _pending.RemoveAt(0);
            }
            _pending.Add(site);
        }
    }
}

namespace TorraNor.FieldOps.Editors
{
    public static class mpnHarvestFieldOpCleaner
    {
        /// <summary>Drops the harvest field ops that hold no op region.</summary>
        public static void FixHarvestFieldOps(mpnFieldOps fieldOps)
        {
            fieldOps.RemoveAll(fieldOp => fieldOp.OpRegions.Count == 0);
        }
    }
}
