// Stand-in for Deere's proprietary EIC SDK: RCDLogFile, a GreenStar 2/3 log (a .fdl header with its .fdd data). The SDK reads the
// binary .fdd; this stand-in reads the log from the .fdd written in the plain JSON form described in the README (the task, client,
// farm, field, machines and implements, and blocks, each a task region with its operations, meters, sections and records).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.ModelsImpl.DataModels;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.RepresentationSystem;
using JohnDeere.UnitSystem;
using TorraNor.Stubs;

namespace JohnDeere.EIC.ModelsImpl.DataModels.RCD.Displays.Common
{
    /// <summary>How the shapes of a harvest are aligned: the seconds the yield and the moisture reach their sensors after the crop is cut.
    /// The stand-in applies the override delays, and with <c>applyLoggedDelays</c> the delays the log holds.</summary>
    public class EquipmentDynamicsInfo
    {
        public EquipmentDynamicsInfo(bool applyLoggedDelays, bool isGrainHarvest)
        {
            ApplyLoggedDelays = applyLoggedDelays;
            IsGrainHarvest = isGrainHarvest;
        }

        public bool ApplyLoggedDelays { get; }
        public bool IsGrainHarvest { get; }
        public double? OverrideYieldDelay { get; set; }
        public double? OverrideMoistureDelay { get; set; }
    }

    public class RCDLogFile : ILogStream
    {
        private static readonly string[] YieldRepresentations = { "vrYieldWetMass", "vrYieldMass", "vrYieldWetMassForage", "vrYieldVolume" };
        private JsonObject _json;
        private RcdSetup _setup;

        public RCDLogFile(string fdlPath, string cardPath)
        {
            FilePath = fdlPath;
            CardPath = cardPath;
        }

        /// <summary>The .fdl file.</summary>
        public string FilePath { get; }
        public string CardPath { get; }
        public string Name => Path.GetFileNameWithoutExtension(FilePath);
        public DateTime CreatedDateTime => Json.Time("created") ?? File.GetLastWriteTimeUtc(FilePath);
        public ITask Task => Setup.Tasks.FirstOrDefault();
        public IField Field => Setup.Fields.FirstOrDefault();
        public IList<ILogBlock> LogBlocks { get; } = new List<ILogBlock>();

        private JsonObject Json
        {
            get
            {
                Import();
                return _json;
            }
        }

        private RcdSetup Setup => _setup ??= ReadSetup();

        /// <summary>Reads the log's data (the .fdd beside the .fdl).</summary>
        public void Import()
        {
            if (_json == null)
            {
                string data = Path.ChangeExtension(FilePath, ".fdd");
                _json = JsonNode.Parse(File.ReadAllText(data)) as JsonObject ?? throw new InvalidDataException($"{data} holds no log");
            }
        }

        public void ProcessSpatialLayers() => ProcessSpatialLayers(null);

        /// <summary>Makes the log blocks; the yield and moisture columns of a harvest are moved back by the delays.</summary>
        public void ProcessSpatialLayers(EquipmentDynamicsInfo equipmentDynamics)
        {
            LogBlocks.Clear();
            foreach (JsonObject block in Json.Array("blocks"))
                LogBlocks.Add(ReadBlock(block, equipmentDynamics));
        }

        /// <summary>Lets go of the data read.</summary>
        public void Release()
        {
            LogBlocks.Clear();
            _json = null;
            _setup = null;
        }

        private RcdSetup ReadSetup()
        {
            var setup = new RcdSetup();
            JsonObject client = Json.Object("client"), farm = Json.Object("farm"), field = Json.Object("field"), task = Json.Object("task");
            RcdClient rcdClient = client == null ? null : new RcdClient(client.Id(), client.Text("name"));
            RcdFarm rcdFarm = farm == null ? null : new RcdFarm(farm.Id(), farm.Text("name"), rcdClient);
            if (rcdClient != null)
                setup.Clients.Add(rcdClient);
            if (rcdFarm != null)
                setup.Farms.Add(rcdFarm);
            if (field != null)
                setup.Fields.Add(new RcdField(field.Id(), field.Text("name"), rcdFarm, field.Number("area") is double area ? new VariableNumber("vrReportedFieldArea", new BaseNumber(area, PlainForm.Unit("ac"))) : null));
            if (task != null)
                setup.Tasks.Add(new RcdTask(task.Id(), task.Text("name")));
            foreach (JsonObject machine in Json.Array("machines"))
                setup.Machines.Add(ReadMachine(machine, false));
            foreach (JsonObject implement in Json.Array("implements"))
                setup.Implements.Add(ReadMachine(implement, true));
            return setup;
        }

        private static RcdMachine ReadMachine(JsonObject machine, bool isImplement)
        {
            JsonObject model = machine.Object("model");
            RcdEquipmentModel equipmentModel = null;
            if (model != null)
            {
                var type = model.Text("type") is string typeName ? new RcdEquipmentType(PlainForm.IdOf(typeName), typeName) : null;
                equipmentModel = new RcdEquipmentModel { ModelID = model.Id(), Name = model.Text("name"), MachineType = isImplement ? null : type, ImplementType = isImplement ? type : null };
            }
            return new RcdMachine(machine.Id(), machine.Text("name"), machine.Text("serialNumber"), equipmentModel);
        }

        private LogBlock ReadBlock(JsonObject json, EquipmentDynamicsInfo dynamics)
        {
            LogSpatialLayer layer = null;
            var block = new LogBlock { Setup = Setup };
            UnitOfMeasure sectionUnit = PlainForm.Unit(json.Text("sectionUnit") ?? "m");
            var sections = new Dictionary<int, ISection>();
            var equipment = new LogEquipmentConfiguration { InlineOffset = json.Number("navigationInlineOffset") is double inline ? new BaseNumber(inline, sectionUnit) : null };
            foreach (JsonObject section in json.Array("sections"))
            {
                var logSection = new LogSection(section.Int("id"), new BaseNumber(section.Number("width") ?? 0, sectionUnit), new BaseNumber(section.Number("offset") ?? 0, sectionUnit), () => layer);
                sections[logSection.ID] = logSection;
                equipment.Sections.Add(logSection);
            }
            block.EquipmentConfigurations.Add(equipment);

            var region = new LogTaskRegion
            {
                ID = json.Int("id"),
                Comment = json.Text("comment"),
                CropSeason = json.Int("cropSeason"),
                LogInterval = new BaseNumber(json.Number("logInterval") ?? 1000, PlainForm.Unit("ms")),
                GrowthStage = json.Text("growthStage") ?? string.Empty,
            };
            if (json.Object("operator") is JsonObject op)
                region.Operator = new LogOperator { ID = op.Id(), Name = op.Text("name"), LicenseNumber = op.Text("license") };

            var delays = new Dictionary<string, double>();
            foreach (JsonObject operation in json.Array("operations"))
                region.LogOperations.Add(ReadOperation(operation, sections, () => layer, dynamics, delays));
            foreach (JsonObject measurement in json.Array("measurements"))
                region.TaskMeasurements.Add(new LogMeter { ID = 0, MeasuredElement = ReadElement(measurement, () => layer) });

            List<LogRecord> records = json.Array("records").Select(ReadRecord).OrderBy(r => r.Time).ToList();
            foreach (KeyValuePair<string, double> delay in delays.Where(d => d.Value > 0))
                Delay(records, delay.Key, delay.Value);
            layer = new LogSpatialLayer(records, PlainForm.Unit(json.Text("distanceUnit") ?? "m"), PlainForm.Unit(json.Text("elevationUnit") ?? "m"));
            region.SpatialLayer = layer;
            block.TaskRegion = region;
            return block;
        }

        private LogOperation ReadOperation(JsonObject json, Dictionary<int, ISection> sections, Func<LogSpatialLayer> layer, EquipmentDynamicsInfo dynamics, Dictionary<string, double> delays)
        {
            var operation = new LogOperation
            {
                ID = json.Int("id"),
                OperationClass = new DefinedTypeValue(json.Text("class") ?? "dtiUnknown"),
                Type = json.Text("type") is string type ? EnumerationMember.Get(type) : null,
                ModuleID = json.Text("moduleId"),
                Product = json.Object("product") is JsonObject product ? PlainForm.ReadProduct(product) : null,
            };
            if (json.Object("crop") is JsonObject crop)
                operation.Crop = new RcdCrop(crop.Int("number"), crop.Text("name")) { HostID = crop.Id("hostId"), LegacyTag = crop.Int("legacyTag") };
            if (json.Object("variety") is JsonObject variety)
                operation.CropVariety = new RcdCropVariety(variety.Id(), variety.Text("name")) { Crop = operation.Crop };
            if (json.Object("load") is JsonObject load)
                operation.Load = new LogLoad { Name = load.Text("name") ?? string.Empty, Number = load.Int("number"), DestinationName = load.Text("destination") };
            if (json.Object("mix") is JsonObject mix)
            {
                var components = mix.Array("components").Select(c => (IProductMixComponent)new RcdProductMixComponent(PlainForm.ReadProduct(c.Object("product")), PlainForm.ReadVariableNumber(c.Object("rate"))));
                IProduct carrier = PlainForm.ReadProduct(mix.Object("carrier"));
                operation.ProductMixUse = new RcdProductMix(PlainForm.IdOf("mix:" + carrier.Name), "Mix", PlainForm.ReadVariableNumber(mix.Object("rate")), components) { MixCarrier = new RcdProductMixCarrier(carrier) };
            }
            if (json["productSections"] is JsonArray productSections)
            {
                var use = new LogSections();
                foreach (JsonNode id in productSections)
                    use.Sections.Add(sections[id.GetValue<int>()]);
                operation.ProductInfoUse = use;
            }
            foreach (JsonObject meter in json.Array("meters"))
            {
                var logMeter = new LogMeter
                {
                    ID = meter.Int("id"),
                    MeasuredElement = meter.Object("measured") is JsonObject measured ? ReadElement(measured, layer) : null,
                    MeteredElement = meter.Object("metered") is JsonObject metered ? ReadElement(metered, layer) : null,
                    TargetElement = meter.Object("target") is JsonObject target ? ReadElement(target, layer) : null,
                };
                foreach (JsonNode id in meter.Array("sections", nodes: true))
                    logMeter.Sections.Add(sections[id.GetValue<int>()]);
                operation.Meters.Add(logMeter);

                string column = meter.Object("measured")?.Text("column");
                string representation = logMeter.MeasuredElement?.Representation.DomainID;
                if (column != null && YieldRepresentations.Contains(representation))
                    delays[column] = dynamics?.OverrideYieldDelay ?? (dynamics?.ApplyLoggedDelays == true ? Json.Number("yieldDelay") ?? 0 : 0);
                else if (column != null && representation == "vrHarvestMoisture")
                    delays[column] = dynamics?.OverrideMoistureDelay ?? (dynamics?.ApplyLoggedDelays == true ? Json.Number("moistureDelay") ?? 0 : 0);
            }
            return operation;
        }

        /// <summary>An element logged in a column of the records, or of one value over the task region ("value", or "member" of a defined type).</summary>
        private static LogEquipmentElement ReadElement(JsonObject json, Func<LogSpatialLayer> layer)
        {
            string representation = json.Text("representation");
            string unit = json.Text("unit");
            var element = new LogEquipmentElement
            {
                Representation = new Representation(representation, 0, json.Text("name")),
                Calibration = json.Number("calibration") ?? 0,
                Turnout = json.Number("turnout") is double turnout ? new BaseNumber(turnout, PlainForm.Unit("prcnt")) : null,
            };
            if (json.Text("member") is string member)
            {
                var value = new DefinedTypeSpatialValue { Value = EnumerationMember.Get(member) };
                element.VRSpatialColumn = new VariableRepresentationColumn(representation, null, () => value);
            }
            else if (json.Text("column") is string column)
            {
                UnitOfMeasure uom = PlainForm.Unit(unit);
                element.VRColumn = element.VRSpatialColumn = new VariableRepresentationColumn(representation, unit, () =>
                    new RepresentationNumberValue { Value = layer()?.GetValue(column) is double v ? new VariableNumber(representation, new BaseNumber(v, uom)) : null });
            }
            else if (json.Number("value") is double constant)
            {
                var value = new RepresentationNumberValue { Value = new VariableNumber(representation, new BaseNumber(constant, PlainForm.Unit(unit))) };
                element.VRColumn = element.VRSpatialColumn = new VariableRepresentationColumn(representation, unit, () => value);
            }
            return element;
        }

        private static LogRecord ReadRecord(JsonObject json)
        {
            var record = new LogRecord
            {
                Time = json.Time("time") ?? throw new InvalidDataException("A record has no time"),
                Latitude = json.Number("lat") ?? 0,
                Longitude = json.Number("lon") ?? 0,
                Distance = json.Number("distance"),
                Heading = json.Number("heading"),
                Elevation = json.Number("elevation"),
            };
            if (json["values"] is JsonObject values)
            {
                foreach (KeyValuePair<string, JsonNode> value in values)
                    record.Values[value.Key] = value.Value?.GetValue<double>();
            }
            foreach (JsonNode id in json.Array("recording", nodes: true))
                record.Recording.Add(id.GetValue<int>());
            return record;
        }

        /// <summary>Each record takes the column's value of the first record logged the delay (seconds) after it or later; the last ones keep their own.</summary>
        private static void Delay(List<LogRecord> records, string column, double delay)
        {
            var logged = records.Select(r => r.Values.TryGetValue(column, out double? v) ? v : null).ToList();
            for (int i = 0, j = 0; i < records.Count; i++)
            {
                while (j < records.Count && records[j].Time < records[i].Time.AddSeconds(delay))
                    j++;
                if (j < records.Count)
                    records[i].Values[column] = logged[j];
            }
        }
    }

    /// <summary>Reading the EIC's plain JSON form (beside the JSON reading all plain forms share, TorraNor.Stubs.PlainJson).</summary>
    internal static class PlainForm
    {
        /// <summary>The "id" (or other) GUID; one made from the name when there is none.</summary>
        public static Guid Id(this JsonObject json, string name = "id") => json.Text(name) is string id ? Guid.Parse(id) : IdOf(json.Text("name") ?? "");

        /// <summary>A GUID made from a text, the same each time.</summary>
        public static Guid IdOf(string text) => new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(text)));

        public static UnitOfMeasure Unit(string domainID) => UnitSystemManager.Instance.UnitOfMeasures[domainID];

        public static VariableNumber ReadVariableNumber(JsonObject json) =>
            json == null ? null : new VariableNumber(json.Text("representation") ?? "vrSolutionRate", new BaseNumber(json.Number("value") ?? 0, Unit(json.Text("unit"))));

        public static JsonObject Write(VariableNumber number) =>
            number == null ? null : new JsonObject { ["representation"] = number.Representation.DomainID, ["value"] = number.SourceValue, ["unit"] = number.SourceUnitOfMeasure.DomainID };

        /// <summary>A product of its "kind": chemical (with its "type"), fertilizer or product, in its "material".</summary>
        public static RcdProduct ReadProduct(JsonObject json)
        {
            if (json == null)
                return null;
            Guid id = json.Id();
            string name = json.Text("name");
            var type = json.Text("type") is string typeName ? new RcdProductType(IdOf(typeName), typeName) : null;
            RcdProduct product = json.Text("kind") switch
            {
                "chemical" => new RcdChemical(id, name, type),
                "fertilizer" => new RcdFertilizer(id, name, type),
                _ => new RcdProduct(id, name),
            };
            product.MaterialClassification = Enum.TryParse(json.Text("material"), out MaterialClassification material) ? material : MaterialClassification.Unknown;
            return product;
        }
    }
}
