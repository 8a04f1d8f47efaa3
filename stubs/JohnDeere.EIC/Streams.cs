// Stand-in for Deere's proprietary EIC SDK: the streams of a GreenStar 2/3 card (setup, field export with boundary, prescription
// layers and variety locator, field flags) and the spatial export model. The SDK writes Deere's binary files; this stand-in writes and
// reads back the plain JSON form described in the README: "setup.fds" and "global.ver" in the card's RCD folder (GS3: the profile's
// RCD/EIC folder), and "Fields/<field ID>.json" beside them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.ModelsImpl.DataModels.RCD.Displays.Common;
using JohnDeere.EIC.SpatialTools;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.RepresentationSystem;
using JohnDeere.UnitSystem;
using TorraNor.Stubs;

namespace JohnDeere.EIC.Models.RCD
{
    public interface IRcdStream
    {
    }

    /// <summary>The card's setup: validated, then exported; or imported from a card.</summary>
    public interface ISetupStream : IRcdStream
    {
        ISetup Setup { get; set; }
        bool IsValid { get; }
        void Validate(out ICollection<string> results);
        void Export();
        void Import();
    }

    /// <summary>What a card holds for one field: its boundary, prescription layers and variety locator.</summary>
    public interface IFieldExportStream : IRcdStream
    {
        Guid FieldID { get; }
        IBoundary Boundary { get; set; }
        IList<IPrescriptionLayer> PrescriptionLayers { get; }
        IVarietyLocatorLayer VarietyLocatorLayer { get; set; }
        void Export();
        void Import();
    }
}

namespace JohnDeere.EIC.Models.RCD.Spatial
{
    public static class Enums
    {
        public enum FlagType
        {
            FlagHighPriority,
        }
    }

    public interface IFlagSessionLayer
    {
        Guid FieldID { get; }
        Enums.FlagType FlagType { get; }
        IFlag NamedFlag { get; }
        ISpatialShapeLayer ShapeLayer { get; }
    }

    /// <summary>The flags set in a field; the plain form holds none, so a card has no field flag streams.</summary>
    public interface IFieldFlagStream : IRcdStream
    {
        IList<IFlagSessionLayer> FlagSessionLayers { get; }
        void Import();
    }

    /// <summary>The minimum bounding rectangle, in degrees.</summary>
    public interface IMBR
    {
        double North { get; }
        double South { get; }
        double East { get; }
        double West { get; }
    }

    public interface IBoundaryAttribute
    {
        int ID { get; set; }
        string Name { get; set; }
        bool IsPassable { get; set; }
        bool IsDrivenHeadland { get; set; }
    }

    public interface IBoundary
    {
        BoundaryType Type { get; }
        Guid DomainID { get; }
        IMBR MBR { get; }
        GeometryType GeometryType { get; set; }
        DefinedTypeValue SignalType { get; set; }
        IDictionary<BoundaryColumnType, ISpatialValueInt32> SpatialColumns { get; set; }
        DefShapeLayerBase ShapeLayer { get; set; }
        IList<IBoundaryAttribute> InteriorBoundaryAttributes { get; }
    }

    /// <summary>The rates of a prescription: <see cref="SpatialValue"/> indexes <see cref="RxRates"/>; 255 is no rate.</summary>
    public interface IPrescriptionData
    {
        string DataValue { get; }
        Guid ProductID { get; }
        PrescriptionType PrescriptionType { get; }
        string SourceUOM { get; set; }
        string TargetUOM { get; set; }
        string DataPlaneID { get; set; }
        VariableNumber OutOfFieldRxRate { get; set; }
        VariableNumber LossOfGpsRxRate { get; set; }
        ISpatialValueInt32 SpatialValue { get; set; }
        IList<double> RxRates { get; }
    }

    public interface IPrescriptionLayer
    {
        Guid ID { get; }
        string Name { get; }
        Guid FieldID { get; }
        GeometryType GeometryType { get; set; }
        string FileName { get; set; }
        IMBR MBR { get; set; }
        IPrescriptionData Data { get; set; }
        DefRasterGridLayer RasterLayer { get; set; }
    }

    /// <summary>The varieties of a variety locator: <see cref="SpatialValue"/> is the index of a variety; 255 is none.</summary>
    public interface IVarietyData
    {
        string DataPlaneID { get; set; }
        IDictionary<Guid, byte> Varieties { get; }
        ISpatialValueInt32 SpatialValue { get; set; }
    }

    public interface IVarietyLocatorLayer
    {
        IMBR MBR { get; }
        IVarietyData Data { get; }
        string FileName { get; set; }
        GeometryType GeometryType { get; set; }
        DefRasterGridLayer RasterLayer { get; set; }
        DateTime LastModified { get; set; }
    }
}

namespace JohnDeere.EIC.ModelsImpl.DataModels
{
    public class RcdMBR : IMBR
    {
        public RcdMBR(double north, double south, double east, double west)
        {
            North = north;
            South = south;
            East = east;
            West = west;
        }

        public double North { get; }
        public double South { get; }
        public double East { get; }
        public double West { get; }

        internal JsonObject ToJson() => new JsonObject { ["north"] = North, ["south"] = South, ["east"] = East, ["west"] = West };

        internal static RcdMBR FromJson(JsonObject json) => json == null ? null : new RcdMBR(json.Number("north") ?? 0, json.Number("south") ?? 0, json.Number("east") ?? 0, json.Number("west") ?? 0);
    }

    public class RcdBoundaryAttribute : IBoundaryAttribute
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public bool IsPassable { get; set; }
        public bool IsDrivenHeadland { get; set; }
    }

    public class RcdBoundary : IBoundary
    {
        public RcdBoundary(BoundaryType type, Guid domainID, IMBR mbr)
        {
            Type = type;
            DomainID = domainID;
            MBR = mbr;
        }

        public BoundaryType Type { get; }
        public Guid DomainID { get; }
        public IMBR MBR { get; }
        public GeometryType GeometryType { get; set; }
        public DefinedTypeValue SignalType { get; set; }
        public IDictionary<BoundaryColumnType, ISpatialValueInt32> SpatialColumns { get; set; }
        public DefShapeLayerBase ShapeLayer { get; set; }
        public IList<IBoundaryAttribute> InteriorBoundaryAttributes { get; } = new List<IBoundaryAttribute>();
    }

    public class RcdPrescriptionData : IPrescriptionData
    {
        public RcdPrescriptionData(string dataValue, Guid productID, PrescriptionType type)
        {
            DataValue = dataValue;
            ProductID = productID;
            PrescriptionType = type;
        }

        public string DataValue { get; }
        public Guid ProductID { get; }
        public PrescriptionType PrescriptionType { get; }
        public string SourceUOM { get; set; }
        public string TargetUOM { get; set; }
        public string DataPlaneID { get; set; }
        public VariableNumber OutOfFieldRxRate { get; set; }
        public VariableNumber LossOfGpsRxRate { get; set; }
        public ISpatialValueInt32 SpatialValue { get; set; }
        public IList<double> RxRates { get; } = new List<double>();
    }

    public class RcdPrescriptionLayer : IPrescriptionLayer
    {
        public RcdPrescriptionLayer(Guid id, string name, Guid fieldID, IMBR mbr)
        {
            ID = id;
            Name = name;
            FieldID = fieldID;
            MBR = mbr;
        }

        public Guid ID { get; }
        public string Name { get; }
        public Guid FieldID { get; }
        public GeometryType GeometryType { get; set; }
        public string FileName { get; set; }
        public IMBR MBR { get; set; }
        public IPrescriptionData Data { get; set; }
        public DefRasterGridLayer RasterLayer { get; set; }
    }

    public class RcdVarietyData : IVarietyData
    {
        public RcdVarietyData(IDictionary<Guid, byte> varieties) => Varieties = new Dictionary<Guid, byte>(varieties);
        public string DataPlaneID { get; set; }
        public IDictionary<Guid, byte> Varieties { get; }
        public ISpatialValueInt32 SpatialValue { get; set; }
    }

    public class RcdVarietyLocatorLayer : IVarietyLocatorLayer
    {
        public RcdVarietyLocatorLayer(IMBR mbr, IVarietyData data)
        {
            MBR = mbr;
            Data = data;
        }

        public IMBR MBR { get; }
        public IVarietyData Data { get; }
        public string FileName { get; set; }
        public GeometryType GeometryType { get; set; }
        public DefRasterGridLayer RasterLayer { get; set; }
        public DateTime LastModified { get; set; }
    }

    /// <summary>The setup of a card folder: "setup.fds" (and "global.ver") in it.</summary>
    public class RcdSetupStream : ISetupStream
    {
        private readonly string _folder;
        private readonly Guid _sourceNode;
        private ICollection<string> _results;

        public RcdSetupStream(string folder, Guid sourceNode)
        {
            _folder = folder;
            _sourceNode = sourceNode;
        }

        public ISetup Setup { get; set; }
        public string FilePath => Path.Combine(_folder, "setup.fds");

        public bool IsValid
        {
            get
            {
                if (_results == null)
                    Validate(out _results);
                return _results.Count == 0;
            }
        }

        /// <summary>Names and IDs are unique in each list, every item has a name, and farms and fields belong to ones on the card.</summary>
        public void Validate(out ICollection<string> results)
        {
            var errors = new List<string>();
            void Check(string kind, IEnumerable<ISetupItem> items)
            {
                foreach (var group in items.GroupBy(i => i.ID).Where(g => g.Count() > 1))
                    errors.Add($"{kind} '{group.First().Name}': duplicate key sequence {group.Key}");
                foreach (var group in items.Where(i => !string.IsNullOrEmpty(i.Name)).GroupBy(i => i.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                    errors.Add($"{kind} '{group.Key}': duplicate key sequence (name)");
                foreach (ISetupItem item in items.Where(i => string.IsNullOrWhiteSpace(i.Name)))
                    errors.Add($"{kind} {item.ID} has no name");
            }
            ISetup setup = Setup ?? new RcdSetup();
            Check("Client", setup.Clients);
            Check("Farm", setup.Farms);
            Check("Field", setup.Fields);
            Check("Product", setup.Products.Concat(setup.Fertilizers).Concat(setup.Chemicals).Concat(setup.ProductMixes));
            Check("Task", setup.Tasks);
            Check("Flag", setup.Flags);
            Check("Brand", setup.Brands);
            foreach (IFarm farm in setup.Farms.Where(f => !setup.Clients.Contains(f.Client)))
                errors.Add($"Farm '{farm.Name}' belongs to no client on the card");
            foreach (IField field in setup.Fields.Where(f => !setup.Farms.Contains(f.Farm)))
                errors.Add($"Field '{field.Name}' belongs to no farm on the card");
            foreach (var group in setup.Crops.GroupBy(c => c.ID).Where(g => g.Count() > 1))
                errors.Add($"Crop '{group.First().Name}': duplicate key sequence {group.Key}");
            results = _results = errors;
        }

        /// <summary>Writes setup.fds and global.ver.</summary>
        public void Export()
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(FilePath, SetupJson.Write(Setup).ToJsonString(PlainJson.Indented));
            File.WriteAllText(Path.Combine(_folder, "global.ver"), new JsonObject { ["version"] = "3.0", ["sourceNode"] = _sourceNode.ToString() }.ToJsonString());
        }

        public void Import()
        {
            Setup = SetupJson.Read((JsonObject)JsonNode.Parse(File.ReadAllText(FilePath)));
        }
    }

    /// <summary>A field's file: "Fields/&lt;field ID&gt;.json"; each export adds to what the file holds.</summary>
    public class RcdFieldExportStream : IFieldExportStream
    {
        private readonly string _folder;

        public RcdFieldExportStream(string folder, Guid fieldID)
        {
            _folder = folder;
            FieldID = fieldID;
        }

        public Guid FieldID { get; }
        public IBoundary Boundary { get; set; }
        public IList<IPrescriptionLayer> PrescriptionLayers { get; } = new List<IPrescriptionLayer>();
        public IVarietyLocatorLayer VarietyLocatorLayer { get; set; }
        public string FilePath => Path.Combine(_folder, "Fields", FieldID + ".json");

        public void Export()
        {
            JsonObject json = File.Exists(FilePath) ? (JsonObject)JsonNode.Parse(File.ReadAllText(FilePath)) : new JsonObject { ["fieldId"] = FieldID.ToString(), ["prescriptions"] = new JsonArray() };
            if (Boundary != null)
                json["boundary"] = WriteBoundary(Boundary);
            var prescriptions = (JsonArray)json["prescriptions"];
            foreach (IPrescriptionLayer layer in PrescriptionLayers)
            {
                JsonNode same = prescriptions.FirstOrDefault(p => p["id"]?.ToString() == layer.ID.ToString());
                if (same != null)
                    prescriptions.Remove(same);
                prescriptions.Add(WritePrescription(layer));
            }
            if (VarietyLocatorLayer is IVarietyLocatorLayer locator)
            {
                json["varietyLocator"] = new JsonObject
                {
                    ["fileName"] = locator.FileName,
                    ["geometryType"] = locator.GeometryType.ToString(),
                    ["mbr"] = ((RcdMBR)locator.MBR).ToJson(),
                    ["dataPlaneId"] = locator.Data.DataPlaneID,
                    ["varieties"] = new JsonObject(locator.Data.Varieties.Select(v => new KeyValuePair<string, JsonNode>(v.Key.ToString(), v.Value))),
                    ["raster"] = locator.RasterLayer?.ToJson(),
                    ["lastModified"] = locator.LastModified,
                };
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, json.ToJsonString(PlainJson.Indented));
        }

        /// <summary>Reads the field's file back: boundary, prescription layers (rates and raster) and variety locator.</summary>
        public void Import()
        {
            var json = (JsonObject)JsonNode.Parse(File.ReadAllText(FilePath));
            if (json.Object("boundary") is JsonObject boundary)
            {
                Boundary = new RcdBoundary(Enum.Parse<BoundaryType>(boundary.Text("type")), boundary.Id("domainId"), RcdMBR.FromJson(boundary.Object("mbr")))
                {
                    GeometryType = Enum.Parse<GeometryType>(boundary.Text("geometryType")),
                    SignalType = boundary.Text("signalType") is string signal ? new DefinedTypeValue(signal) : null,
                };
            }
            PrescriptionLayers.Clear();
            foreach (JsonObject layer in json.Array("prescriptions"))
            {
                JsonObject data = layer.Object("data");
                var rxData = new RcdPrescriptionData(data.Text("dataValue"), data.Id("productId"), Enum.Parse<PrescriptionType>(data.Text("type")))
                {
                    SourceUOM = data.Text("sourceUom"),
                    TargetUOM = data.Text("targetUom"),
                    DataPlaneID = data.Text("dataPlaneId"),
                    OutOfFieldRxRate = PlainForm.ReadVariableNumber(data.Object("outOfFieldRate")),
                    LossOfGpsRxRate = PlainForm.ReadVariableNumber(data.Object("lossOfGpsRate")),
                };
                foreach (JsonNode rate in data.Array("rates", nodes: true))
                    rxData.RxRates.Add(rate.GetValue<double>());
                DefRasterGridLayer raster = ReadRaster(layer.Object("raster"), out ISpatialValueInt32 value);
                rxData.SpatialValue = value;
                PrescriptionLayers.Add(new RcdPrescriptionLayer(layer.Id(), layer.Text("name"), FieldID, RcdMBR.FromJson(layer.Object("mbr")))
                {
                    GeometryType = Enum.Parse<GeometryType>(layer.Text("geometryType")),
                    FileName = layer.Text("fileName"),
                    Data = rxData,
                    RasterLayer = raster,
                });
            }
            if (json.Object("varietyLocator") is JsonObject locator)
            {
                var varieties = ((JsonObject)locator["varieties"]).ToDictionary(v => Guid.Parse(v.Key), v => v.Value.GetValue<byte>());
                var data = new RcdVarietyData(varieties) { DataPlaneID = locator.Text("dataPlaneId") };
                DefRasterGridLayer raster = ReadRaster(locator.Object("raster"), out ISpatialValueInt32 value);
                data.SpatialValue = value;
                VarietyLocatorLayer = new RcdVarietyLocatorLayer(RcdMBR.FromJson(locator.Object("mbr")), data)
                {
                    FileName = locator.Text("fileName"),
                    GeometryType = Enum.Parse<GeometryType>(locator.Text("geometryType")),
                    RasterLayer = raster,
                };
            }
        }

        private static JsonObject WriteBoundary(IBoundary boundary)
        {
            return new JsonObject
            {
                ["type"] = boundary.Type.ToString(),
                ["domainId"] = boundary.DomainID.ToString(),
                ["mbr"] = ((RcdMBR)boundary.MBR).ToJson(),
                ["geometryType"] = boundary.GeometryType.ToString(),
                ["signalType"] = boundary.SignalType?.ToString(),
                ["columns"] = new JsonArray((boundary.SpatialColumns ?? new Dictionary<BoundaryColumnType, ISpatialValueInt32>()).Keys.Select(k => (JsonNode)k.ToString()).ToArray()),
                ["shapes"] = boundary.ShapeLayer?.ToJson(),
                ["interiorAttributes"] = new JsonArray(boundary.InteriorBoundaryAttributes.Select(a => (JsonNode)new JsonObject
                {
                    ["id"] = a.ID, ["name"] = a.Name, ["isPassable"] = a.IsPassable, ["isDrivenHeadland"] = a.IsDrivenHeadland,
                }).ToArray()),
            };
        }

        private static JsonObject WritePrescription(IPrescriptionLayer layer)
        {
            IPrescriptionData data = layer.Data;
            return new JsonObject
            {
                ["id"] = layer.ID.ToString(),
                ["name"] = layer.Name,
                ["fileName"] = layer.FileName,
                ["geometryType"] = layer.GeometryType.ToString(),
                ["mbr"] = ((RcdMBR)layer.MBR).ToJson(),
                ["data"] = new JsonObject
                {
                    ["dataValue"] = data.DataValue,
                    ["productId"] = data.ProductID.ToString(),
                    ["type"] = data.PrescriptionType.ToString(),
                    ["sourceUom"] = data.SourceUOM,
                    ["targetUom"] = data.TargetUOM,
                    ["dataPlaneId"] = data.DataPlaneID,
                    ["outOfFieldRate"] = PlainForm.Write(data.OutOfFieldRxRate),
                    ["lossOfGpsRate"] = PlainForm.Write(data.LossOfGpsRxRate),
                    ["rates"] = new JsonArray(data.RxRates.Select(r => (JsonNode)r).ToArray()),
                },
                ["raster"] = layer.RasterLayer?.ToJson(),
            };
        }

        private static DefRasterGridLayer ReadRaster(JsonObject json, out ISpatialValueInt32 value)
        {
            value = null;
            if (json == null)
                return null;
            UnitOfMeasure degrees = PlainForm.Unit("arcdeg");
            var extent = new DefSpatialExtent
            {
                South = new BaseNumber(json.Number("south") ?? 0, degrees),
                West = new BaseNumber(json.Number("west") ?? 0, degrees),
                North = new BaseNumber(json.Number("north") ?? 0, degrees),
                East = new BaseNumber(json.Number("east") ?? 0, degrees),
            };
            var raster = new DefRasterGridLayer(extent, json.Int("columns"), json.Int("rows"));
            foreach (JsonArray column in json.Array("values", nodes: true).OfType<JsonArray>())
            {
                ISpatialValueInt32 spatialValue = raster.AddSpatialValueInt32();
                value ??= spatialValue;
                for (int i = 0; i < column.Count; i++)
                {
                    raster.SetCurrentCell(i % raster.NumXCells, i / raster.NumXCells);
                    spatialValue.Value = column[i].GetValue<int>();
                }
            }
            return raster;
        }
    }

    /// <summary>The plain JSON form of a setup: each list of items with their IDs and names, references by ID.</summary>
    internal static class SetupJson
    {
        private static JsonObject Item(ISetupItem item, params (string Name, JsonNode Value)[] more)
        {
            var json = new JsonObject { ["id"] = item.ID.ToString(), ["name"] = item.Name, ["active"] = item.Active, ["lastModified"] = item.LastModified };
            foreach (var (name, value) in more)
                json[name] = value;
            return json;
        }

        private static JsonArray List<T>(IEnumerable<T> items, Func<T, JsonObject> write) => new JsonArray(items.Select(i => (JsonNode)write(i)).ToArray());

        private static JsonObject Product(IProduct product, params (string Name, JsonNode Value)[] more) =>
            Item(product, more.Concat(new (string, JsonNode)[] { ("material", product.MaterialClassification.ToString()), ("brandId", product.Brand?.ID.ToString()) }).ToArray());

        public static JsonObject Write(ISetup setup)
        {
            return new JsonObject
            {
                ["clients"] = List(setup.Clients, c => Item(c)),
                ["farms"] = List(setup.Farms, f => Item(f, ("clientId", f.Client?.ID.ToString()))),
                ["fields"] = List(setup.Fields, f => Item(f, ("farmId", f.Farm?.ID.ToString()), ("area", PlainForm.Write(f.Area)))),
                ["crops"] = List(setup.Crops, c => new JsonObject
                {
                    ["number"] = c.ID, ["name"] = c.Name, ["legacyTag"] = c.LegacyTag, ["active"] = c.Active,
                    ["weight"] = PlainForm.Write(c.Weight), ["standardPayableMoisture"] = PlainForm.Write(c.StandardPayableMoisture),
                    ["varieties"] = List(c.Varieties, v => Product(v)),
                }),
                ["products"] = List(setup.Products, p => Product(p, ("kind", ((RcdSetupItem)p).Kind))),
                ["fertilizers"] = List(setup.Fertilizers, f => Product(f, ("typeId", f.FertilizerType?.ID.ToString()))),
                ["chemicals"] = List(setup.Chemicals, c => Product(c, ("typeId", c.ChemicalType?.ID.ToString()))),
                ["productMixes"] = List(setup.ProductMixes, m => Product(m, ("totalRate", PlainForm.Write(m.TotalRate)), ("carrierId", m.MixCarrier?.Product.ID.ToString()), ("locked", m.Locked),
                    ("components", List(m.Components, c => new JsonObject { ["productId"] = c.Product.ID.ToString(), ["rate"] = PlainForm.Write(c.SolutionRate) })))),
                ["tasks"] = List(setup.Tasks, t => Item(t)),
                ["flags"] = List(setup.Flags, f => Item(f)),
                ["brands"] = List(setup.Brands, b => Item(b)),
                ["chemicalTypes"] = List(setup.ChemicalTypes, t => Item(t)),
                ["fertilizerTypes"] = List(setup.FertilizerTypes, t => Item(t)),
                ["userDefinedTypes"] = List(setup.UserDefinedTypes, t => Item(t)),
                ["implementTypes"] = List(setup.ImplementTypes, t => Item(t)),
                ["machineTypes"] = List(setup.MachineTypes, t => Item(t)),
            };
        }

        public static RcdSetup Read(JsonObject json)
        {
            var setup = new RcdSetup();
            T Set<T>(T item, JsonObject source) where T : RcdSetupItem
            {
                item.Active = source.Bool("active", true);
                item.LastModified = source.Time("lastModified") ?? default;
                return item;
            }
            T Of<T>(IEnumerable<T> items, JsonObject source, string name) where T : ISetupItem => items.FirstOrDefault(i => source.Text(name) == i.ID.ToString());
            foreach (JsonObject j in json.Array("brands")) setup.Brands.Add(Set(new RcdBrand(j.Id(), j.Text("name")), j));
            foreach (JsonObject j in json.Array("chemicalTypes")) setup.ChemicalTypes.Add(Set(new RcdProductType(j.Id(), j.Text("name")), j));
            foreach (JsonObject j in json.Array("fertilizerTypes")) setup.FertilizerTypes.Add(Set(new RcdProductType(j.Id(), j.Text("name")), j));
            foreach (JsonObject j in json.Array("userDefinedTypes")) setup.UserDefinedTypes.Add(Set(new RcdUserDefinedType(j.Id(), j.Text("name")), j));
            foreach (JsonObject j in json.Array("implementTypes")) setup.ImplementTypes.Add(Set(new RcdEquipmentType(j.Id(), j.Text("name")), j));
            foreach (JsonObject j in json.Array("machineTypes")) setup.MachineTypes.Add(Set(new RcdEquipmentType(j.Id(), j.Text("name")), j));
            foreach (JsonObject j in json.Array("clients")) setup.Clients.Add(Set(new RcdClient(j.Id(), j.Text("name")), j));
            foreach (JsonObject j in json.Array("farms")) setup.Farms.Add(Set(new RcdFarm(j.Id(), j.Text("name"), Of(setup.Clients, j, "clientId")), j));
            foreach (JsonObject j in json.Array("fields")) setup.Fields.Add(Set(new RcdField(j.Id(), j.Text("name"), Of(setup.Farms, j, "farmId"), PlainForm.ReadVariableNumber(j.Object("area"))), j));
            foreach (JsonObject j in json.Array("tasks")) setup.Tasks.Add(Set(new RcdTask(j.Id(), j.Text("name")), j));
            foreach (JsonObject j in json.Array("flags")) setup.Flags.Add(Set(new RcdFlag(j.Id(), j.Text("name")), j));
            T Product<T>(T product, JsonObject j) where T : RcdProduct
            {
                product.MaterialClassification = Enum.Parse<MaterialClassification>(j.Text("material"));
                product.Brand = Of(setup.Brands, j, "brandId");
                return Set(product, j);
            }
            foreach (JsonObject j in json.Array("crops"))
            {
                var crop = new RcdCrop(j.Int("number"), j.Text("name"))
                {
                    LegacyTag = j.Int("legacyTag"),
                    Active = j.Bool("active", true),
                    Weight = PlainForm.ReadVariableNumber(j.Object("weight")),
                    StandardPayableMoisture = PlainForm.ReadVariableNumber(j.Object("standardPayableMoisture")),
                };
                foreach (JsonObject v in j.Array("varieties"))
                    crop.Varieties.Add(Product(new RcdCropVariety(v.Id(), v.Text("name")) { Crop = crop }, v));
                setup.Crops.Add(crop);
            }
            foreach (JsonObject j in json.Array("fertilizers")) setup.Fertilizers.Add(Product(new RcdFertilizer(j.Id(), j.Text("name"), Of(setup.FertilizerTypes, j, "typeId")), j));
            foreach (JsonObject j in json.Array("chemicals")) setup.Chemicals.Add(Product(new RcdChemical(j.Id(), j.Text("name"), Of(setup.ChemicalTypes, j, "typeId")), j));
            foreach (JsonObject j in json.Array("products"))
                setup.Products.Add(j.Text("kind") == "variety" ? setup.FindCropVariety(j.Id()) ?? Product(new RcdCropVariety(j.Id(), j.Text("name")), j) : Product(new RcdProduct(j.Id(), j.Text("name")), j));
            foreach (JsonObject j in json.Array("productMixes"))
            {
                var components = j.Array("components").Select(c => (IProductMixComponent)new RcdProductMixComponent(setup.FindProduct(c.Id("productId")), PlainForm.ReadVariableNumber(c.Object("rate"))));
                var mix = Product(new RcdProductMix(j.Id(), j.Text("name"), PlainForm.ReadVariableNumber(j.Object("totalRate")), components.ToList()), j);
                mix.Locked = j.Bool("locked", false);
                if (j.Text("carrierId") is string carrier)
                    mix.MixCarrier = new RcdProductMixCarrier(setup.FindProduct(Guid.Parse(carrier)));
                setup.ProductMixes.Add(mix);
            }
            return setup;
        }
    }
}
