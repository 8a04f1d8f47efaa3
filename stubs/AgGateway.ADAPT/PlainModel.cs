// Stand-in for the AgGateway ADAPT plugins' readers (not served here): the one plain JSON form of the ApplicationDataModel
// that the plugin stand-ins (Plugins.cs) read from a card, read with the JSON reading the plain forms share (stubs/PlainJson.cs).
// The form is described in the README ("The ADAPT card framework and plain form").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.Common;
using AgGateway.ADAPT.ApplicationDataModel.Documents;
using AgGateway.ADAPT.ApplicationDataModel.Equipment;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using AgGateway.ADAPT.ApplicationDataModel.Logistics;
using AgGateway.ADAPT.ApplicationDataModel.Notes;
using AgGateway.ADAPT.ApplicationDataModel.Products;
using AgGateway.ADAPT.ApplicationDataModel.Representations;
using AgGateway.ADAPT.ApplicationDataModel.Shapes;
using TorraNor.Stubs;
using Model = AgGateway.ADAPT.ApplicationDataModel.ADM.ApplicationDataModel;

namespace AgGateway.ADAPT.PlainForm
{
    /// <summary>Reads a file of the plain form into a model. Ids in the file are the model's reference ids.</summary>
    public static class PlainModel
    {
        /// <summary>Whether the file holds the plain form: a JSON object with a "catalog" or "loggedData".</summary>
        public static bool IsPlainModel(string file)
        {
            try
            {
                return JsonNode.Parse(File.ReadAllText(file)) is JsonObject root && (root.ContainsKey("catalog") || root.ContainsKey("loggedData"));
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static Model Read(string file)
        {
            var root = (JsonObject)JsonNode.Parse(File.ReadAllText(file));

            var model = new Model();
            foreach (JsonObject value in root.Array("proprietaryValues"))
                model.ProprietaryValues.Add(new ProprietaryValue { Key = value.Int("key"), Value = value.Text("value") });

            JsonObject catalogElement = root.Object("catalog");
            Catalog catalog = model.Catalog;
            foreach (JsonObject e in catalogElement.Array("growers"))
                catalog.Growers.Add(new Grower { Id = Id(e), Name = e.Text("name") });
            foreach (JsonObject e in catalogElement.Array("farms"))
                catalog.Farms.Add(new Farm { Id = Id(e), Description = e.Text("name"), GrowerId = Ref(e, "growerId") });
            foreach (JsonObject e in catalogElement.Array("fields"))
                catalog.Fields.Add(new Field { Id = Id(e), Description = e.Text("name"), FarmId = Ref(e, "farmId") });
            foreach (JsonObject e in catalogElement.Array("cropZones"))
                catalog.CropZones.Add(new CropZone { Id = Id(e), Description = e.Text("name"), FieldId = e.Int("fieldId") });
            foreach (JsonObject e in catalogElement.Array("crops"))
                catalog.Crops.Add(new Crop { Id = Id(e), Name = e.Text("name") });
            foreach (JsonObject e in catalogElement.Array("products"))
                catalog.Products.Add(ReadProduct(e));
            foreach (JsonObject e in catalogElement.Array("persons"))
                catalog.Persons.Add(new Person { Id = Id(e), CombinedName = e.Text("name") });
            foreach (JsonObject e in catalogElement.Array("manufacturers"))
                catalog.Manufacturers.Add(new Manufacturer { Id = Id(e), Description = e.Text("name") });
            foreach (JsonObject e in catalogElement.Array("deviceModels"))
                catalog.DeviceModels.Add(new DeviceModel { Id = Id(e), Description = e.Text("name") });
            foreach (JsonObject e in catalogElement.Array("deviceElements"))
            {
                catalog.DeviceElements.Add(new DeviceElement
                {
                    Id = Id(e),
                    Description = e.Text("name"),
                    SerialNumber = e.Text("serialNumber"),
                    DeviceModelId = e.Int("modelId"),
                    ManufacturerId = e.Int("manufacturerId"),
                    ParentDeviceId = e.Int("parentId"),
                    DeviceElementType = Enum.Parse<DeviceElementTypeEnum>(e.Text("type") ?? "Machine", true),
                });
            }
            foreach (JsonObject e in catalogElement.Array("configurations"))
                catalog.DeviceElementConfigurations.Add(ReadConfiguration(e));

            var loggedData = new List<LoggedData>();
            foreach (JsonObject e in root.Array("loggedData"))
                loggedData.Add(ReadLoggedData(e, catalog));
            model.Documents.LoggedData = loggedData;

            var summaries = new List<Summary>();
            foreach (JsonObject e in root.Array("summaries"))
            {
                var data = new StampedMeteredValues();
                foreach (JsonObject v in e.Array("values"))
                    data.Values.Add(new MeteredValue { Value = Numeric(v.Text("code"), v) });
                summaries.Add(new Summary { Id = Id(e), SummaryData = { data } });
            }
            model.Documents.Summaries = summaries;
            return model;
        }

        private static Product ReadProduct(JsonObject e)
        {
            Product product;
            switch ((e.Text("kind") ?? "generic").ToLowerInvariant())
            {
                case "variety":
                    product = new CropVarietyProduct { CropId = e.Int("cropId") };
                    break;
                case "commodity":
                    product = new HarvestedCommodityProduct { CropId = e.Int("cropId") };
                    break;
                case "mix":
                    product = new MixProduct { TotalQuantity = Value(e, "totalQuantity", null) };
                    break;
                default:
                    product = new GenericProduct();
                    break;
            }
            product.Id = Id(e);
            product.Description = e.Text("name");
            if (e.Text("type") is string type)
                product.ProductType = Enum.Parse<ProductTypeEnum>(type, true);
            if (e.Text("category") is string category)
                product.Category = Enum.Parse<CategoryEnum>(category, true);
            if (e.Text("form") is string form)
                product.Form = Enum.Parse<ProductFormEnum>(form, true);
            foreach (KeyValuePair<string, JsonNode> item in e.Object("context") ?? new JsonObject())
                product.ContextItems.Add(new ContextItem { Code = item.Key, Value = item.Value?.ToString() });
            foreach (JsonObject component in e.Array("components"))
            {
                product.ProductComponents.Add(new ProductComponent
                {
                    IngredientId = component.Int("productId"),
                    IsCarrier = component.Bool("carrier", false),
                    Quantity = Value(component, "quantity", null),
                });
            }
            return product;
        }

        private static DeviceElementConfiguration ReadConfiguration(JsonObject e)
        {
            DeviceElementConfiguration configuration;
            switch ((e.Text("kind") ?? "machine").ToLowerInvariant())
            {
                case "implement":
                    var implement = new ImplementConfiguration
                    {
                        Width = Value(e, "width", "vrEquipmentWidth"),
                        PhysicalWidth = Value(e, "physicalWidth", "vrEquipmentWidth"),
                    };
                    if (e.Object("controlPoint") is JsonObject point)
                        implement.ControlPoint = new Offset { XOffset = Value(point, "x", "vrInlineOffset"), YOffset = Value(point, "y", "vrLateralOffset") };
                    if (Value(e, "inlineOffset", "vrInlineOffset") is NumericRepresentationValue inline)
                        implement.Offsets.Add(inline);
                    if (Value(e, "lateralOffset", "vrLateralOffset") is NumericRepresentationValue lateral)
                        implement.Offsets.Add(lateral);
                    configuration = implement;
                    break;
                case "section":
                    configuration = new SectionConfiguration
                    {
                        SectionWidth = Value(e, "width", "vrSectionWidth"),
                        InlineOffset = Value(e, "inlineOffset", "vrInlineOffset"),
                        LateralOffset = Value(e, "lateralOffset", "vrLateralOffset"),
                    };
                    break;
                default:
                    configuration = new MachineConfiguration { GpsReceiverXOffset = Value(e, "gpsReceiverXOffset", "vrGPSReceiverXOffset") };
                    break;
            }
            configuration.Id = Id(e);
            configuration.DeviceElementId = e.Int("deviceElementId");
            configuration.Description = e.Text("name");
            return configuration;
        }

        private static LoggedData ReadLoggedData(JsonObject e, Catalog catalog)
        {
            var loggedData = new LoggedData
            {
                Id = Id(e),
                Description = e.Text("description"),
                GrowerId = Ref(e, "growerId"),
                FarmId = Ref(e, "farmId"),
                FieldId = Ref(e, "fieldId"),
                CropZoneId = Ref(e, "cropZoneId"),
                SummaryId = Ref(e, "summaryId"),
            };
            if (e.Time("season") is DateTime season)
                loggedData.TimeScopes.Add(new TimeScope { DateContext = DateContextEnum.Season, TimeStamp1 = season });
            if (e.Time("transferred") is DateTime transferred)
                loggedData.TimeScopes.Add(new TimeScope { DateContext = DateContextEnum.DataTransfer, TimeStamp1 = transferred });
            if (Ref(e, "personId") is int personId)
            {
                var role = new PersonRole { PersonId = personId };
                catalog.PersonRoles.Add(role);
                loggedData.PersonRoleIds.Add(role.Id.ReferenceId);
            }
            foreach (JsonObject note in e.Array("notes"))
                loggedData.Notes.Add(new Note { Description = note.Text("description"), Value = new EnumeratedValue { Value = new EnumerationMember { Value = note.Text("value") } } });

            // Each configuration of the equipment is the root of an equipment configuration, through a connector.
            var equipment = new List<int>();
            foreach (JsonNode id in e.Array("equipment", nodes: true))
            {
                var connector = new Connector { DeviceElementConfigurationId = id.GetValue<int>() };
                var configuration = new EquipmentConfiguration { Connector1Id = connector.Id.ReferenceId };
                catalog.Connectors.Add(connector);
                catalog.EquipmentConfigurations.Add(configuration);
                loggedData.EquipmentConfigurationGroup.EquipmentConfigurations.Add(configuration);
                equipment.Add(configuration.Id.ReferenceId);
            }

            var operations = new List<OperationData>();
            foreach (JsonObject o in e.Array("operations"))
                operations.Add(ReadOperation(o, equipment));
            loggedData.OperationData = operations;
            return loggedData;
        }

        private static OperationData ReadOperation(JsonObject o, List<int> equipment)
        {
            var operation = new OperationData
            {
                Id = Id(o),
                OperationType = Enum.Parse<OperationTypeEnum>(o.Text("type") ?? "Unknown", true),
                LoadId = Ref(o, "loadId"),
                EquipmentConfigurationIds = equipment.ToList(),
            };
            operation.ProductIds.AddRange(o.Array("productIds", nodes: true).Select(p => p.GetValue<int>()));
            operation.CoincidentOperationDataIds.AddRange(o.Array("coincidentIds", nodes: true).Select(p => p.GetValue<int>()));

            var uses = new List<DeviceElementUse>();
            var workingData = new Dictionary<string, WorkingData>();
            foreach (JsonObject u in o.Array("deviceElementUses"))
            {
                var use = new DeviceElementUse
                {
                    Id = Id(u),
                    Depth = u.Int("depth"),
                    Order = u.Int("order"),
                    DeviceConfigurationId = u.Int("configurationId"),
                };
                var data = new List<WorkingData>();
                foreach (JsonObject w in u.Array("data"))
                {
                    var representation = new Representation { Code = w.Text("code"), Description = w.Text("description") ?? w.Text("code") };
                    WorkingData item = w.Text("unit") is string unit
                        ? new NumericWorkingData { UnitOfMeasure = new UnitOfMeasure { Code = unit } }
                        : new EnumeratedWorkingData();
                    item.Id = Id(w);
                    item.Representation = representation;
                    data.Add(item);
                    workingData[item.Id.ReferenceId.ToString(CultureInfo.InvariantCulture)] = item;
                }
                use.GetWorkingDatas = () => data;
                uses.Add(use);
            }
            operation.MaxDepth = uses.Count == 0 ? 0 : uses.Max(u => u.Depth);
            operation.GetDeviceElementUses = depth => uses.Where(u => u.Depth == depth).ToList();

            // Records are made each time they are asked for (deferred), so a reader that changes them changes its own copy.
            List<JsonObject> records = o.Array("records").ToList();
            operation.GetSpatialRecords = () => ReadRecords(records, workingData);
            return operation;
        }

        private static IEnumerable<SpatialRecord> ReadRecords(List<JsonObject> records, Dictionary<string, WorkingData> workingData)
        {
            foreach (JsonObject r in records)
            {
                var record = new SpatialRecord
                {
                    Timestamp = r.Time("time") ?? throw new InvalidDataException("A record has no time."),
                    Geometry = new Point { Y = r.Number("lat") ?? 0, X = r.Number("lon") ?? 0, Z = r.Number("elevation") },
                };
                foreach (KeyValuePair<string, JsonNode> value in r.Object("values") ?? new JsonObject())
                {
                    if (!workingData.TryGetValue(value.Key, out WorkingData data))
                        throw new InvalidDataException($"A record has a value of working data {value.Key}, which no device element use logs.");
                    if (data is NumericWorkingData numeric)
                    {
                        record.SetMeterValue(data, new NumericRepresentationValue
                        {
                            Representation = data.Representation,
                            Value = new NumericValue(numeric.UnitOfMeasure, value.Value.GetValue<double>()),
                        });
                    }
                    else
                    {
                        record.SetMeterValue(data, new EnumeratedValue { Representation = data.Representation, Value = new EnumerationMember { Value = value.Value.GetValue<string>() } });
                    }
                }
                yield return record;
            }
        }

        /// <summary>The reference id ("id") and the outside ids ("ids": text, or objects of "id" and "source") of an object.</summary>
        private static CompoundIdentifier Id(JsonObject e)
        {
            var id = new CompoundIdentifier();
            if (Ref(e, "id") is int referenceId)
                id.ReferenceId = referenceId;
            foreach (JsonNode u in e.Array("ids", nodes: true))
            {
                string text = u is JsonObject uo ? uo.Text("id") : u.GetValue<string>();
                id.UniqueIds.Add(new UniqueId
                {
                    Id = text,
                    Source = (u as JsonObject)?.Text("source"),
                    IdType = Guid.TryParse(text, out _) ? IdTypeEnum.UUID : long.TryParse(text, out _) ? IdTypeEnum.LongInt : IdTypeEnum.String,
                });
            }
            return id;
        }

        /// <summary>A value of the form {"value": 9.144, "unit": "m"}, or null.</summary>
        private static NumericRepresentationValue Value(JsonObject e, string name, string representation)
        {
            return e.Object(name) is JsonObject v ? Numeric(representation, v) : null;
        }

        private static NumericRepresentationValue Numeric(string representation, JsonObject v)
        {
            return new NumericRepresentationValue
            {
                Representation = new Representation { Code = representation ?? v.Text("code"), Description = representation ?? v.Text("code") },
                Value = new NumericValue(new UnitOfMeasure { Code = v.Text("unit") }, v.Number("value") ?? 0),
            };
        }

        /// <summary>A number that is a reference id, or null.</summary>
        private static int? Ref(JsonObject e, string name)
        {
            return (int?)e.Number(name);
        }
    }
}
