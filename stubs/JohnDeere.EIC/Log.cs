// Stand-in for Deere's proprietary EIC SDK: the RCD log model (log blocks, their config: setup, task region, operations,
// meters and their elements, sections, equipment) and the spatial layer of a task region, a cursor over its logged shapes.
using System;
using System.Collections.Generic;
using System.Linq;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.SpatialTools;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.RepresentationSystem;
using JohnDeere.UnitSystem;

namespace JohnDeere.EIC.Models.RCD.Log
{
    public interface ILogStream : IRcdStream
    {
        string Name { get; }
    }

    public interface ILogBlock
    {
        IConfigBlock ConfigBlock { get; }
    }

    public interface IConfigBlock
    {
        ISetup Setup { get; }
        ILogTaskRegion TaskRegion { get; }
        IList<IEquipmentConfiguration> EquipmentConfigurations { get; }
    }

    public interface INavigationReference
    {
        BaseNumber InlineOffset { get; }
    }

    public interface IEquipmentConfiguration
    {
        INavigationReference ActiveNavigationReference { get; }
        IList<ISection> Sections { get; }
    }

    public interface IOperator
    {
        Guid ID { get; }
        string Name { get; }
        string LicenseNumber { get; }
    }

    public interface ILoadDestination
    {
        string Name { get; }
    }

    public interface ILoad
    {
        string Name { get; }
        int Number { get; }
        ILoadDestination LoadDestination { get; }
    }

    public interface IProductInfoUse
    {
        IList<ISection> Sections { get; }
    }

    /// <summary>A section of an implement; its recording state is the one at the layer's current shape.</summary>
    public interface ISection
    {
        int ID { get; }
        BaseNumber Width { get; }
        BaseNumber LateralOffset { get; }
        RecordingState RecordingState { get; }
    }

    /// <summary>A measured, metered or target value of a meter: its representation and its logged column.</summary>
    public interface IEquipmentElement
    {
        Representation Representation { get; }
        /// <summary>The column of a number; null for a defined type.</summary>
        VariableRepresentationColumn VRColumn { get; }
        VariableRepresentationColumn VRSpatialColumn { get; }
    }

    public interface IMeasuredElement : IEquipmentElement
    {
        double Calibration { get; }
        /// <summary>Cotton turnout; null when none.</summary>
        BaseNumber Turnout { get; }
    }

    public interface IMeter
    {
        int ID { get; }
        /// <summary>Whether the meter's values were logged shape by shape.</summary>
        bool HasRates { get; }
        IMeasuredElement MeasuredElement { get; }
        IEquipmentElement MeteredElement { get; }
        IEquipmentElement TargetElement { get; }
        IList<ISection> Sections { get; }
    }

    public interface ITaskMeasurement
    {
        IMeter Meter { get; }
    }

    public interface ILogOperation
    {
        int ID { get; }
        /// <summary>"dtiHarvest", "dtiSeeding", "dtiSpraying", "dtiTillage", ...</summary>
        DefinedTypeValue OperationClass { get; }
        /// <summary>The kind within the class: a member of <see cref="dtiHarvest"/> or <see cref="OperationType"/>.</summary>
        EnumerationMember Type { get; }
        ICrop Crop { get; }
        ICropVariety CropVariety { get; }
        ILoad Load { get; }
        string ModuleID { get; }
        IProduct Product { get; }
        IProductMixUse ProductMixUse { get; }
        IProductInfoUse ProductInfoUse { get; }
        IList<IMeter> Meters { get; }
    }

    public interface ILogSpatialLayer
    {
        long ShapeCount { get; }
        ISpatialValueUomNumber DeltaDistance { get; }
        ISpatialValueUomNumber Elevation { get; }
        ISpatialValueUomNumber Heading { get; }
        /// <summary>The time of the current shape (UTC).</summary>
        DateTime Time { get; }
        DateTime UtcTime { get; }
        IShape CurrentShape { get; }
        void ResetShapeCursor();
        bool MoveToNextShape();
    }

    public interface ILogTaskRegion
    {
        int ID { get; }
        string Comment { get; }
        int CropSeason { get; }
        /// <summary>Milliseconds between logged shapes.</summary>
        BaseNumber LogInterval { get; }
        string GrowthStage { get; }
        IOperator Operator { get; }
        IList<ILogOperation> LogOperations { get; }
        IList<ITaskMeasurement> TaskMeasurements { get; }
        ILogSpatialLayer SpatialLayer { get; }
    }

    /// <summary>The harvest operation types.</summary>
    public static class dtiHarvest
    {
        public static readonly EnumerationMember dtiGrainHarvester = EnumerationMember.Get("dtiGrainHarvester");
        public static readonly EnumerationMember dtiForageHarvester = EnumerationMember.Get("dtiForageHarvester");
        public static readonly EnumerationMember dtiCottonPicker = EnumerationMember.Get("dtiCottonPicker");
    }

    /// <summary>The operation types of the other classes.</summary>
    public static class OperationType
    {
        public static readonly EnumerationMember SeedingOperation = EnumerationMember.Get("dtiSeedingOperation");
    }
}

namespace JohnDeere.EIC.ModelsImpl.DataModels.RCD.Displays.Common
{
    /// <summary>A logged shape of a task region: position, distance since the last, heading, elevation, the column values and the
    /// sections recording.</summary>
    public class LogRecord
    {
        public DateTime Time { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double? Distance { get; set; }
        public double? Heading { get; set; }
        public double? Elevation { get; set; }
        public Dictionary<string, double?> Values { get; } = new Dictionary<string, double?>();
        public HashSet<int> Recording { get; } = new HashSet<int>();
    }

    public class LogSpatialLayer : ILogSpatialLayer
    {
        private readonly IReadOnlyList<LogRecord> _records;
        private int _index = -1;

        public LogSpatialLayer(IReadOnlyList<LogRecord> records, UnitOfMeasure distanceUnit, UnitOfMeasure elevationUnit)
        {
            _records = records;
            DeltaDistance = new UomNumber(() => Current?.Distance, distanceUnit);
            Elevation = new UomNumber(() => Current?.Elevation, elevationUnit);
            Heading = new UomNumber(() => Current?.Heading, UnitSystemManager.Instance.UnitOfMeasures["arcdeg"]);
        }

        public LogRecord Current => _index >= 0 && _index < _records.Count ? _records[_index] : null;
        public IReadOnlyList<LogRecord> Records => _records;
        public long ShapeCount => _records.Count;
        public ISpatialValueUomNumber DeltaDistance { get; }
        public ISpatialValueUomNumber Elevation { get; }
        public ISpatialValueUomNumber Heading { get; }
        public DateTime Time => Current?.Time ?? DateTime.MinValue;
        public DateTime UtcTime => Time;
        public IShape CurrentShape => Current == null ? null : new PointShape(Current.Longitude, Current.Latitude);

        public void ResetShapeCursor() => _index = -1;

        public bool MoveToNextShape() => ++_index < _records.Count;

        /// <summary>The value of a column at the current shape; null when not logged there.</summary>
        public double? GetValue(string column) => Current != null && Current.Values.TryGetValue(column, out double? value) ? value : null;

        public bool IsRecording(int sectionID) => Current != null && Current.Recording.Contains(sectionID);

        private class UomNumber : ISpatialValueUomNumber
        {
            private readonly Func<double?> _value;

            public UomNumber(Func<double?> value, UnitOfMeasure unit)
            {
                _value = value;
                SourceUnitOfMeasure = unit;
            }

            public BaseNumber Number => _value() is double value ? new BaseNumber(value, SourceUnitOfMeasure) : null;
            public UnitOfMeasure SourceUnitOfMeasure { get; }

            public override string ToString() => Number?.ToString() ?? "";
        }
    }

    public class LogSection : ISection
    {
        private readonly Func<LogSpatialLayer> _layer;

        public LogSection(int id, BaseNumber width, BaseNumber lateralOffset, Func<LogSpatialLayer> layer)
        {
            ID = id;
            Width = width;
            LateralOffset = lateralOffset;
            _layer = layer;
        }

        public int ID { get; }
        public BaseNumber Width { get; }
        public BaseNumber LateralOffset { get; }
        public RecordingState RecordingState => _layer()?.IsRecording(ID) == true ? RecordingState.Record : RecordingState.NotRecording;
    }

    /// <summary>An element whose column is a number (a variable representation) or a member of a defined type.</summary>
    public class LogEquipmentElement : IMeasuredElement
    {
        public Representation Representation { get; set; }
        public VariableRepresentationColumn VRColumn { get; set; }
        public VariableRepresentationColumn VRSpatialColumn { get; set; }
        public double Calibration { get; set; }
        public BaseNumber Turnout { get; set; }
    }

    public class RepresentationNumberValue : ISpatialValueRepresentationNumber
    {
        public VariableNumber Value { get; set; }

        public override string ToString() => Value?.ToString() ?? "";
    }

    public class DefinedTypeSpatialValue : ISpatialValueDefinedType
    {
        public EnumerationMember Value { get; set; }
    }

    public class LogMeter : IMeter, ITaskMeasurement
    {
        public int ID { get; set; }
        public IMeasuredElement MeasuredElement { get; set; }
        public IEquipmentElement MeteredElement { get; set; }
        public IEquipmentElement TargetElement { get; set; }
        public IList<ISection> Sections { get; } = new List<ISection>();
        public bool HasRates => new IEquipmentElement[] { MeasuredElement, MeteredElement, TargetElement }.Any(e => e?.VRSpatialColumn != null);
        public IMeter Meter => this;
    }

    public class LogOperator : IOperator
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
        public string LicenseNumber { get; set; }
    }

    public class LogLoad : ILoad, ILoadDestination
    {
        public string Name { get; set; }
        public int Number { get; set; }
        public string DestinationName { get; set; }
        public ILoadDestination LoadDestination => DestinationName == null ? null : new LogLoad { Name = DestinationName };
    }

    public class LogSections : IProductInfoUse
    {
        public IList<ISection> Sections { get; } = new List<ISection>();
    }

    public class LogOperation : ILogOperation
    {
        public int ID { get; set; }
        public DefinedTypeValue OperationClass { get; set; }
        public EnumerationMember Type { get; set; }
        public ICrop Crop { get; set; }
        public ICropVariety CropVariety { get; set; }
        public ILoad Load { get; set; }
        public string ModuleID { get; set; }
        public IProduct Product { get; set; }
        public IProductMixUse ProductMixUse { get; set; }
        public IProductInfoUse ProductInfoUse { get; set; }
        public IList<IMeter> Meters { get; } = new List<IMeter>();
    }

    public class LogTaskRegion : ILogTaskRegion
    {
        public int ID { get; set; }
        public string Comment { get; set; }
        public int CropSeason { get; set; }
        public BaseNumber LogInterval { get; set; }
        public string GrowthStage { get; set; }
        public IOperator Operator { get; set; }
        public IList<ILogOperation> LogOperations { get; } = new List<ILogOperation>();
        public IList<ITaskMeasurement> TaskMeasurements { get; } = new List<ITaskMeasurement>();
        public ILogSpatialLayer SpatialLayer { get; set; }
    }

    public class LogEquipmentConfiguration : IEquipmentConfiguration, INavigationReference
    {
        public BaseNumber InlineOffset { get; set; }
        public INavigationReference ActiveNavigationReference => InlineOffset == null ? null : this;
        public IList<ISection> Sections { get; } = new List<ISection>();
    }

    public class LogBlock : ILogBlock, IConfigBlock
    {
        public IConfigBlock ConfigBlock => this;
        public ISetup Setup { get; set; }
        public ILogTaskRegion TaskRegion { get; set; }
        public IList<IEquipmentConfiguration> EquipmentConfigurations { get; } = new List<IEquipmentConfiguration>();
    }
}
