// Stand-in for Deere's proprietary EIC SDK: the GreenStar 1 (GSD) model. The SDK imports the binary *.gsd files; this stand-in
// reads a *.gsd written in the plain JSON form described in the README: machine types with machines, and clients > farms > fields >
// seasons > crops > tasks > task regions, each with its operations, their section rates, and its records.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using JohnDeere.EIC.Models.GSx.Enums;
using JohnDeere.EIC.Models.GSx.Import;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.ModelsImpl.DataModels.GSY16;
using JohnDeere.EIC.ModelsImpl.DataModels.RCD.Displays.Common;
using JohnDeere.EIC.SpatialTools;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.RepresentationSystem;
using JohnDeere.UnitSystem;
using TorraNor.Stubs;

namespace JohnDeere.EIC.Models.GSx.Import
{
    /// <summary>An item of the GSD tree; <see cref="Parent"/> is the item holding it.</summary>
    public abstract class GsxNode
    {
        public GsxNode Parent { get; internal set; }
    }

    public class Machine : GsxNode
    {
        public string Name { get; set; }
        public int Tag { get; set; }
        public string MappingProcessorSerialNumber { get; set; }
    }

    public class MachineType : GsxNode
    {
        public string Name { get; set; }
        public List<Machine> Machine { get; } = new List<Machine>();
    }

    public class Client : GsxNode
    {
        public string Name { get; set; }
        public List<Farm> Farm { get; } = new List<Farm>();
    }

    public class Farm : GsxNode
    {
        public string Name { get; set; }
        public List<Field> Field { get; } = new List<Field>();
    }

    public class Field : GsxNode
    {
        public string Name { get; set; }
        public List<ProcSeason> ProcSeason { get; } = new List<ProcSeason>();
    }

    public class ProcSeason : GsxNode
    {
        public DateTime Date { get; set; }
        public List<Crop> Crop { get; } = new List<Crop>();
    }

    public class Crop : GsxNode
    {
        /// <summary>The legacy crop number.</summary>
        public int CropId { get; set; }
        /// <summary>Blank when the card names the crop by number only.</summary>
        public string CropName { get; set; }
        public List<Task> Task { get; } = new List<Task>();
    }

    public class Task : GsxNode
    {
        public string Name { get; set; }
        public List<TaskRegion> TaskRegion { get; } = new List<TaskRegion>();
    }

    public class Load
    {
        public int LoadNumber { get; set; }
    }

    public class Product
    {
        public int ProductId { get; set; }
    }

    public class TaskRegion : GsxNode
    {
        public int ID { get; set; }
        public DateTime StartTime { get; set; }
        public BaseNumber Width { get; set; }
        public Machine Machine { get; set; }
        public Load Load { get; set; }
        public BaseNumber AirTemp { get; set; }
        public BaseNumber WindSpeed { get; set; }
        public BaseNumber SoilTemp { get; set; }
        public DefinedTypeValue WindDir { get; set; }
        public DefinedTypeValue Sky { get; set; }
        public List<Operation> Operation { get; } = new List<Operation>();
        public GsxSpatialLayer SpatialLayer { get; set; }
    }

    public class Operation : GsxNode
    {
        public int ID { get; set; }
        public OperType OperType { get; set; }
        public Product Product { get; set; }
        public List<SectionRate> SectionRate { get; } = new List<SectionRate>();
        /// <summary>dtiRecordingStatusOn where the operation was recording at the current shape, else dtiRecordingStatusOff.</summary>
        public DefinedTypeValue Status => new DefinedTypeValue(((TaskRegion)Parent).SpatialLayer.IsRecording(ID) ? "dtiRecordingStatusOn" : "dtiRecordingStatusOff");
    }

    public class SectionRate : GsxNode
    {
        public int RateId { get; set; }
        public int MeterID { get; set; }
        public Representation Representation { get; set; }
        public UnitOfMeasure TargetUnitOfMeasure { get; set; }
        public bool CalibrationSpecified { get; set; }
        public double Calibration { get; set; }
        public BaseNumber Turnout { get; set; }
        /// <summary>The rate at the current shape; null when none was logged.</summary>
        public BaseNumber LogRate => ((TaskRegion)Parent.Parent).SpatialLayer.GetRate(RateId) is double rate ? new BaseNumber(rate, TargetUnitOfMeasure) : null;
    }

    /// <summary>The shapes of a task region: time since its start (ms), position, distance, heading, elevation, the logged rates by rate ID
    /// and the operations recording.</summary>
    public class GsxSpatialLayer
    {
        private readonly List<JsonObject> _records;
        private readonly UnitOfMeasure _distanceUnit;
        private readonly UnitOfMeasure _elevationUnit;
        private int _index = -1;

        internal GsxSpatialLayer(IEnumerable<JsonObject> records, UnitOfMeasure distanceUnit, UnitOfMeasure elevationUnit)
        {
            _records = records.OrderBy(r => r.Number("t") ?? 0).ToList();
            _distanceUnit = distanceUnit;
            _elevationUnit = elevationUnit;
        }

        private JsonObject Current => _index >= 0 && _index < _records.Count ? _records[_index] : null;

        public long ShapeCount => _records.Count;
        public BaseNumber DeltaTime => new BaseNumber(Current.Number("t") ?? 0, PlainForm.Unit("ms"));
        public BaseNumber Distance => new BaseNumber(Current.Number("distance") ?? 0, _distanceUnit);
        public BaseNumber Heading => new BaseNumber(Current.Number("heading") ?? 0, PlainForm.Unit("arcdeg"));
        public BaseNumber Elevation => new BaseNumber(Current.Number("elevation") ?? 0, _elevationUnit);
        public IShape CurrentShape => new PointShape(Current.Number("lon") ?? 0, Current.Number("lat") ?? 0);

        public void ResetShapeCursor() => _index = -1;

        public bool MoveToNextShape() => ++_index < _records.Count;

        internal double? GetRate(int rateId) => Current?.Object("rates").Number(rateId.ToString());

        internal bool IsRecording(int operationId) => Current != null && Current.Array("recording", nodes: true).Any(n => n.GetValue<int>() == operationId);
    }
}

namespace JohnDeere.EIC.ModelsImpl.DataModels.GSY16
{
    /// <summary>What a GSD stream holds.</summary>
    public class GsxModel
    {
        public List<MachineType> MachineType { get; } = new List<MachineType>();
        public List<Client> Client { get; } = new List<Client>();
    }
}

namespace JohnDeere.EIC.ModelsImpl.DataModels.GSD4.GSD
{
    /// <summary>A GSD file.</summary>
    public class GSDStream : IRcdStream
    {
        public GSDStream(string filePath) => FilePath = filePath;

        public string FilePath { get; }
        public bool CanImport => File.Exists(FilePath);
        public GsxModel Model { get; private set; }

        public void Import()
        {
            var json = (JsonObject)JsonNode.Parse(File.ReadAllText(FilePath));
            var model = new GsxModel();
            foreach (JsonObject type in json.Array("machineTypes"))
            {
                var machineType = new MachineType { Name = type.Text("name") };
                foreach (JsonObject machine in type.Array("machines"))
                    machineType.Machine.Add(new Machine { Name = machine.Text("name"), Tag = machine.Int("tag"), MappingProcessorSerialNumber = machine.Text("serialNumber"), Parent = machineType });
                model.MachineType.Add(machineType);
            }
            List<Machine> machines = model.MachineType.SelectMany(t => t.Machine).ToList();
            foreach (JsonObject c in json.Array("clients"))
            {
                var client = new Client { Name = c.Text("name") };
                model.Client.Add(client);
                foreach (JsonObject f in c.Array("farms"))
                {
                    var farm = new Farm { Name = f.Text("name"), Parent = client };
                    client.Farm.Add(farm);
                    foreach (JsonObject fi in f.Array("fields"))
                    {
                        var field = new Field { Name = fi.Text("name"), Parent = farm };
                        farm.Field.Add(field);
                        foreach (JsonObject s in fi.Array("seasons"))
                        {
                            var season = new ProcSeason { Date = s.Time("date") ?? default, Parent = field };
                            field.ProcSeason.Add(season);
                            foreach (JsonObject cr in s.Array("crops"))
                            {
                                var crop = new Crop { CropId = cr.Int("cropId"), CropName = cr.Text("cropName") ?? string.Empty, Parent = season };
                                season.Crop.Add(crop);
                                foreach (JsonObject t in cr.Array("tasks"))
                                {
                                    var task = new Task { Name = t.Text("name"), Parent = crop };
                                    crop.Task.Add(task);
                                    foreach (JsonObject r in t.Array("regions"))
                                        task.TaskRegion.Add(ReadRegion(r, task, machines));
                                }
                            }
                        }
                    }
                }
            }
            Model = model;
        }

        private static TaskRegion ReadRegion(JsonObject json, Task task, List<Machine> machines)
        {
            BaseNumber Number(string name, string unit) => json.Number(name) is double value ? new BaseNumber(value, PlainForm.Unit(unit)) : null;
            var region = new TaskRegion
            {
                ID = json.Int("id"),
                StartTime = json.Time("startTime") ?? default,
                Width = Number("width", json.Text("widthUnit") ?? "m"),
                Machine = machines.FirstOrDefault(m => m.Tag == json.Int("machineTag")),
                Load = json.Number("loadNumber") is double load ? new Load { LoadNumber = (int)load } : null,
                AirTemp = Number("airTemp", "C"),
                WindSpeed = Number("windSpeed", "km1hr-1"),
                SoilTemp = Number("soilTemp", "C"),
                WindDir = json.Text("windDir") is string wind ? new DefinedTypeValue(wind) : null,
                Sky = json.Text("sky") is string sky ? new DefinedTypeValue(sky) : null,
                SpatialLayer = new GsxSpatialLayer(json.Array("records"), PlainForm.Unit(json.Text("distanceUnit") ?? "m"), PlainForm.Unit(json.Text("elevationUnit") ?? "m")),
                Parent = task,
            };
            foreach (JsonObject o in json.Array("operations"))
            {
                var operation = new Operation
                {
                    ID = o.Int("id"),
                    OperType = Enum.Parse<OperType>(o.Text("type")),
                    Product = o.Number("productId") is double product ? new Product { ProductId = (int)product } : null,
                    Parent = region,
                };
                foreach (JsonObject r in o.Array("rates"))
                {
                    operation.SectionRate.Add(new SectionRate
                    {
                        RateId = r.Int("id"),
                        MeterID = r.Int("meter"),
                        Representation = new Representation(r.Text("representation")),
                        TargetUnitOfMeasure = PlainForm.Unit(r.Text("unit")),
                        CalibrationSpecified = r.Number("calibration").HasValue,
                        Calibration = r.Number("calibration") ?? 0,
                        Turnout = r.Number("turnout") is double turnout ? new BaseNumber(turnout, PlainForm.Unit("prcnt")) : null,
                        Parent = operation,
                    });
                }
                region.Operation.Add(operation);
            }
            return region;
        }

        /// <summary>Sets the shape cursors of the stream's task regions before their first shape.</summary>
        public void SetSpatialReferences(GSDStream stream)
        {
            foreach (TaskRegion region in stream.Model.Client.SelectMany(c => c.Farm).SelectMany(f => f.Field).SelectMany(f => f.ProcSeason).SelectMany(s => s.Crop).SelectMany(c => c.Task).SelectMany(t => t.TaskRegion))
                region.SpatialLayer.ResetShapeCursor();
        }

        public void Release() => Model = null;
    }
}

namespace JohnDeere.EIC.ModelsImpl.DataModels.GSD4.GSY
{
    /// <summary>The legacy (GreenStar 1) crop numbers the SDK knows.</summary>
    public class LegacyCropMap
    {
        public static LegacyCropMap Instance { get; } = new LegacyCropMap();

        private readonly Dictionary<int, LegacyCrop> _crops = new[]
        {
            new LegacyCrop(1, "Alfalfa"), new LegacyCrop(2, "Barley"), new LegacyCrop(5, "Canola"), new LegacyCrop(6, "Corn"), new LegacyCrop(12, "Oats"),
            new LegacyCrop(20, "Rye"), new LegacyCrop(22, "Sorghum"), new LegacyCrop(23, "Soybeans"), new LegacyCrop(24, "Sunflower"), new LegacyCrop(30, "Wheat"), new LegacyCrop(48, "Cotton"),
        }.ToDictionary(c => c.LegacyTag);

        /// <summary>The crop of that number, or null.</summary>
        public LegacyCrop FindByLegacyTag(int tag) => _crops.TryGetValue(tag, out LegacyCrop crop) ? crop : null;
    }

    public class LegacyCrop
    {
        public LegacyCrop(int legacyTag, string cropName)
        {
            LegacyTag = legacyTag;
            CropName = cropName;
        }

        public int LegacyTag { get; }
        public string CropName { get; }
    }
}
