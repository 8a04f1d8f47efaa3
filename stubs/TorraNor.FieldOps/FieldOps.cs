// Stand-in for the LandeFen host: TorraNor.FieldOps, the field operations a card reader fills.
using System;
using System.Collections.Generic;
using System.Linq;
using TorraNor.FieldOps.Enumerations;
using TorraNor.FieldOps.FCD;
using TorraNor.Utilities.Data;

namespace TorraNor.FieldOps
{
    public class mpnFieldOps : List<mpnFieldOpRow>
    {
        public IEnumerable<mpnOpRegionRow> GetAllOpRegions()
        {
            return this.SelectMany(fieldOp => fieldOp.OpRegions);
        }
    }

    public class mpnFieldOpTask
    {
        public mpnFieldOpTask(mpnFCD fcd, mpnTaskState state, mpnTaskCategory category, mpnTask task)
        {
            FCD = fcd;
            State = state;
            Category = category;
            Task = task;
        }

        public mpnFCD FCD { get; }
        public mpnTaskState State { get; }
        public mpnTaskCategory Category { get; }
        public mpnTask Task { get; }

        public override string ToString()
        {
            return $"{FCD}/{State}/{Category}/{Task}";
        }
    }

    public class mpnFieldOpRow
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
        public mpnFieldOpTask Task { get; set; }
        public mpnFieldOpTask FieldOpTask => Task;
        /// <summary>What the field op did, as told from its data.</summary>
        public mpnTask TaskType { get; set; }
        public List<mpnOpRegionRow> OpRegions { get; } = new List<mpnOpRegionRow>();
    }

    public static class mpnFieldOpTaskTypesFactory
    {
        /// <summary>What a field op did, told from the products its op regions used: seeding is planting, else its task.</summary>
        public static mpnTask FindFromFieldOpData(mpnFieldOpRow fieldOp)
        {
            var types = fieldOp.OpRegions.SelectMany(r => r.ProductUses).Select(u => u.Resource).OfType<TorraNor.LandeFen.CardManager.mpnCardProduct>().Select(p => p.Type).ToList();
            if (types.Contains(mpnProductType.Seed))
                return mpnTask.Planting;
            return types.Contains(mpnProductType.Tillage) ? mpnTask.Tillage : fieldOp.Task.Task;
        }
    }

    /// <summary>One logged region of a field op: its sites, its machine uses and its totals.</summary>
    public class mpnOpRegionRow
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
        public string SrcCropName { get; set; }
        public int SrcCropYear { get; set; }
        public string MonitorBrand { get; set; }
        public string MonitorModel { get; set; }
        public string MonitorVersion { get; set; }
        public Guid CardManagerRef { get; set; }
        public double Acres { get; set; }
        public DateTimeOffset DatePosted { get; set; }
        public DateTimeOffset DateCreated { get; set; }
        public DateTimeOffset? StartTime { get; set; }
        public DateTimeOffset? EndTime { get; set; }
        public DateTimeOffset SafeStartTime => StartTime ?? DateTimeOffset.MaxValue;
        public DateTimeOffset SafeEndTime => EndTime ?? DateTimeOffset.MinValue;
        public mpnFCDSites FCD { get; } = new mpnFCDSites();
        public List<mpnComponentUseRow> ComponentUses { get; } = new List<mpnComponentUseRow>();
        public List<mpnProductUseRow> ProductUses { get; } = new List<mpnProductUseRow>();
        public List<mpnSensorUseRow> SensorUses { get; } = new List<mpnSensorUseRow>();
        public List<mpnSensorValueRow> SensorValues { get; } = new List<mpnSensorValueRow>();
        public List<mpnTaskPropertyUseRow> TaskPropertyUses { get; } = new List<mpnTaskPropertyUseRow>();
    }

    public class mpnComponentUseRow
    {
        public string Name { get; set; }
        /// <summary>The card component this use is of.</summary>
        public object Resource { get; set; }
        /// <summary>Working width in meters.</summary>
        public double Width { get; set; }
    }

    public class mpnProductUseRow
    {
        public string Name { get; set; }
        /// <summary>The card product this use is of.</summary>
        public object Resource { get; set; }
        /// <summary>The mix this product is an element of, or null.</summary>
        public Guid? MixKey { get; set; }
        public string SrcName { get; set; }
        public double Acres { get; set; }
        public double SrcQuantity { get; set; }
        public double SrcArea { get; set; }
        public string SrcAreaUnit { get; set; }
        public double SrcRate { get; set; }
    }

    public class mpnContainerUseRow
    {
        public string Name { get; set; }
        /// <summary>The card container this use is of.</summary>
        public object Resource { get; set; }
    }

    public class mpnSensorUseRow
    {
        public string Name { get; set; }
        /// <summary>The card sensor this use is of.</summary>
        public object Resource { get; set; }
        public mpnSensorUseRow MasterUse { get; set; }
        public mpnContainerUseRow ContainerUse { get; set; }
        public List<mpnSensorValueRow> SensorValues { get; } = new List<mpnSensorValueRow>();
    }

    public class mpnSensorValueRow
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
    }

    public enum mpnFCD
    {
        Harvest,
        Harvesting = Harvest,
        Default,
        ActualApplied,
        Display,
        ADAPT,
    }

    public enum mpnTaskState
    {
        Logging,
        Completed,
        Complete = Completed,
        InProgress,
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
            var site = new FCDSite { Owner = this };
            base.Add(site);
            return site;
        }

        /// <summary>Holds the site; one made by <see cref="NewSite"/> is held already.</summary>
        public new void Add(FCDSite site)
        {
            if (site.Owner != this)
                base.Add(site);
        }

        /// <summary>Sites are held as they are made, so nothing stays pending.</summary>
        public void AcceptChanges()
        {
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
