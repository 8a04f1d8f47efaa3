// Stand-in for the AgGateway ADAPT plugins' readers (not served here): the one plain JSON form of the ApplicationDataModel
// that the plugin stand-ins (Plugins.cs) read from a card. The form is described in the README ("The ADAPT plain form").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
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
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(file));
                return document.RootElement.ValueKind == JsonValueKind.Object
                       && (document.RootElement.TryGetProperty("catalog", out _) || document.RootElement.TryGetProperty("loggedData", out _));
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static Model Read(string file)
        {
            JsonElement root;
            using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(file)))
                root = document.RootElement.Clone();

            var model = new Model();
            foreach (JsonElement value in Array(root, "proprietaryValues"))
                model.ProprietaryValues.Add(new ProprietaryValue { Key = Int(value, "key") ?? 0, Value = Text(value, "value") });

            JsonElement catalogElement = root.TryGetProperty("catalog", out JsonElement c) ? c : default;
            Catalog catalog = model.Catalog;
            foreach (JsonElement e in Array(catalogElement, "growers"))
                catalog.Growers.Add(new Grower { Id = Id(e), Name = Text(e, "name") });
            foreach (JsonElement e in Array(catalogElement, "farms"))
                catalog.Farms.Add(new Farm { Id = Id(e), Description = Text(e, "name"), GrowerId = Int(e, "growerId") });
            foreach (JsonElement e in Array(catalogElement, "fields"))
                catalog.Fields.Add(new Field { Id = Id(e), Description = Text(e, "name"), FarmId = Int(e, "farmId") });
            foreach (JsonElement e in Array(catalogElement, "cropZones"))
                catalog.CropZones.Add(new CropZone { Id = Id(e), Description = Text(e, "name"), FieldId = Int(e, "fieldId") ?? 0 });
            foreach (JsonElement e in Array(catalogElement, "crops"))
                catalog.Crops.Add(new Crop { Id = Id(e), Name = Text(e, "name") });
            foreach (JsonElement e in Array(catalogElement, "products"))
                catalog.Products.Add(ReadProduct(e));
            foreach (JsonElement e in Array(catalogElement, "persons"))
                catalog.Persons.Add(new Person { Id = Id(e), CombinedName = Text(e, "name") });
            foreach (JsonElement e in Array(catalogElement, "manufacturers"))
                catalog.Manufacturers.Add(new Manufacturer { Id = Id(e), Description = Text(e, "name") });
            foreach (JsonElement e in Array(catalogElement, "deviceModels"))
                catalog.DeviceModels.Add(new DeviceModel { Id = Id(e), Description = Text(e, "name") });
            foreach (JsonElement e in Array(catalogElement, "deviceElements"))
            {
                catalog.DeviceElements.Add(new DeviceElement
                {
                    Id = Id(e),
                    Description = Text(e, "name"),
                    SerialNumber = Text(e, "serialNumber"),
                    DeviceModelId = Int(e, "modelId") ?? 0,
                    ManufacturerId = Int(e, "manufacturerId") ?? 0,
                    ParentDeviceId = Int(e, "parentId") ?? 0,
                    DeviceElementType = Enum.Parse<DeviceElementTypeEnum>(Text(e, "type") ?? "Machine", true),
                });
            }
            foreach (JsonElement e in Array(catalogElement, "configurations"))
                catalog.DeviceElementConfigurations.Add(ReadConfiguration(e));

            var loggedData = new List<LoggedData>();
            foreach (JsonElement e in Array(root, "loggedData"))
                loggedData.Add(ReadLoggedData(e, catalog));
            model.Documents.LoggedData = loggedData;

            var summaries = new List<Summary>();
            foreach (JsonElement e in Array(root, "summaries"))
            {
                var data = new StampedMeteredValues();
                foreach (JsonElement v in Array(e, "values"))
                    data.Values.Add(new MeteredValue { Value = Numeric(Text(v, "code"), v) });
                summaries.Add(new Summary { Id = Id(e), SummaryData = { data } });
            }
            model.Documents.Summaries = summaries;
            return model;
        }

        private static Product ReadProduct(JsonElement e)
        {
            Product product;
            switch ((Text(e, "kind") ?? "generic").ToLowerInvariant())
            {
                case "variety":
                    product = new CropVarietyProduct { CropId = Int(e, "cropId") ?? 0 };
                    break;
                case "commodity":
                    product = new HarvestedCommodityProduct { CropId = Int(e, "cropId") ?? 0 };
                    break;
                case "mix":
                    product = new MixProduct { TotalQuantity = e.TryGetProperty("totalQuantity", out JsonElement total) ? Numeric(null, total) : null };
                    break;
                default:
                    product = new GenericProduct();
                    break;
            }
            product.Id = Id(e);
            product.Description = Text(e, "name");
            if (Text(e, "type") is string type)
                product.ProductType = Enum.Parse<ProductTypeEnum>(type, true);
            if (Text(e, "category") is string category)
                product.Category = Enum.Parse<CategoryEnum>(category, true);
            if (Text(e, "form") is string form)
                product.Form = Enum.Parse<ProductFormEnum>(form, true);
            if (e.TryGetProperty("context", out JsonElement context))
            {
                foreach (JsonProperty item in context.EnumerateObject())
                    product.ContextItems.Add(new ContextItem { Code = item.Name, Value = item.Value.ToString() });
            }
            foreach (JsonElement component in Array(e, "components"))
            {
                product.ProductComponents.Add(new ProductComponent
                {
                    IngredientId = Int(component, "productId") ?? 0,
                    IsCarrier = component.TryGetProperty("carrier", out JsonElement carrier) && carrier.GetBoolean(),
                    Quantity = component.TryGetProperty("quantity", out JsonElement quantity) ? Numeric(null, quantity) : null,
                });
            }
            return product;
        }

        private static DeviceElementConfiguration ReadConfiguration(JsonElement e)
        {
            DeviceElementConfiguration configuration;
            switch ((Text(e, "kind") ?? "machine").ToLowerInvariant())
            {
                case "implement":
                    var implement = new ImplementConfiguration
                    {
                        Width = Value(e, "width", "vrEquipmentWidth"),
                        PhysicalWidth = Value(e, "physicalWidth", "vrEquipmentWidth"),
                    };
                    if (e.TryGetProperty("controlPoint", out JsonElement point))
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
            configuration.DeviceElementId = Int(e, "deviceElementId") ?? 0;
            configuration.Description = Text(e, "name");
            return configuration;
        }

        private static LoggedData ReadLoggedData(JsonElement e, Catalog catalog)
        {
            var loggedData = new LoggedData
            {
                Id = Id(e),
                Description = Text(e, "description"),
                GrowerId = Int(e, "growerId"),
                FarmId = Int(e, "farmId"),
                FieldId = Int(e, "fieldId"),
                CropZoneId = Int(e, "cropZoneId"),
                SummaryId = Int(e, "summaryId"),
            };
            if (Date(e, "season") is DateTime season)
                loggedData.TimeScopes.Add(new TimeScope { DateContext = DateContextEnum.Season, TimeStamp1 = season });
            if (Date(e, "transferred") is DateTime transferred)
                loggedData.TimeScopes.Add(new TimeScope { DateContext = DateContextEnum.DataTransfer, TimeStamp1 = transferred });
            if (Int(e, "personId") is int personId)
            {
                var role = new PersonRole { PersonId = personId };
                catalog.PersonRoles.Add(role);
                loggedData.PersonRoleIds.Add(role.Id.ReferenceId);
            }
            foreach (JsonElement note in Array(e, "notes"))
                loggedData.Notes.Add(new Note { Description = Text(note, "description"), Value = new EnumeratedValue { Value = new EnumerationMember { Value = Text(note, "value") } } });

            // Each configuration of the equipment is the root of an equipment configuration, through a connector.
            var equipment = new List<int>();
            foreach (JsonElement id in Array(e, "equipment"))
            {
                var connector = new Connector { DeviceElementConfigurationId = id.GetInt32() };
                var configuration = new EquipmentConfiguration { Connector1Id = connector.Id.ReferenceId };
                catalog.Connectors.Add(connector);
                catalog.EquipmentConfigurations.Add(configuration);
                loggedData.EquipmentConfigurationGroup.EquipmentConfigurations.Add(configuration);
                equipment.Add(configuration.Id.ReferenceId);
            }

            var operations = new List<OperationData>();
            foreach (JsonElement o in Array(e, "operations"))
                operations.Add(ReadOperation(o, equipment));
            loggedData.OperationData = operations;
            return loggedData;
        }

        private static OperationData ReadOperation(JsonElement o, List<int> equipment)
        {
            var operation = new OperationData
            {
                Id = Id(o),
                OperationType = Enum.Parse<OperationTypeEnum>(Text(o, "type") ?? "Unknown", true),
                LoadId = Int(o, "loadId"),
                EquipmentConfigurationIds = equipment.ToList(),
            };
            operation.ProductIds.AddRange(Array(o, "productIds").Select(p => p.GetInt32()));
            operation.CoincidentOperationDataIds.AddRange(Array(o, "coincidentIds").Select(p => p.GetInt32()));

            var uses = new List<DeviceElementUse>();
            var workingData = new Dictionary<string, WorkingData>();
            foreach (JsonElement u in Array(o, "deviceElementUses"))
            {
                var use = new DeviceElementUse
                {
                    Id = Id(u),
                    Depth = Int(u, "depth") ?? 0,
                    Order = Int(u, "order") ?? 0,
                    DeviceConfigurationId = Int(u, "configurationId") ?? 0,
                };
                var data = new List<WorkingData>();
                foreach (JsonElement w in Array(u, "data"))
                {
                    var representation = new Representation { Code = Text(w, "code"), Description = Text(w, "description") ?? Text(w, "code") };
                    WorkingData item = Text(w, "unit") is string unit
                        ? new NumericWorkingData { UnitOfMeasure = new UnitOfMeasure { Code = unit } }
                        : new EnumeratedWorkingData();
                    item.Id = Id(w);
                    item.Representation = representation;
                    item.DeviceElementUseId = use.Id.ReferenceId;
                    data.Add(item);
                    workingData[item.Id.ReferenceId.ToString(CultureInfo.InvariantCulture)] = item;
                }
                use.GetWorkingDatas = () => data;
                uses.Add(use);
            }
            operation.MaxDepth = uses.Count == 0 ? 0 : uses.Max(u => u.Depth);
            operation.GetDeviceElementUses = depth => uses.Where(u => u.Depth == depth).ToList();

            // Records are made each time they are asked for (deferred), so a reader that changes them changes its own copy.
            JsonElement records = o.TryGetProperty("records", out JsonElement r) ? r.Clone() : default;
            operation.GetSpatialRecords = () => ReadRecords(records, workingData);
            return operation;
        }

        private static IEnumerable<SpatialRecord> ReadRecords(JsonElement records, Dictionary<string, WorkingData> workingData)
        {
            if (records.ValueKind != JsonValueKind.Array)
                yield break;
            foreach (JsonElement r in records.EnumerateArray())
            {
                var record = new SpatialRecord
                {
                    Timestamp = DateTime.Parse(Text(r, "time"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
                    Geometry = new Point { Y = Number(r, "lat") ?? 0, X = Number(r, "lon") ?? 0, Z = Number(r, "elevation") },
                };
                if (r.TryGetProperty("values", out JsonElement values))
                {
                    foreach (JsonProperty value in values.EnumerateObject())
                    {
                        if (!workingData.TryGetValue(value.Name, out WorkingData data))
                            throw new InvalidDataException($"A record has a value of working data {value.Name}, which no device element use logs.");
                        if (data is NumericWorkingData numeric)
                        {
                            record.SetMeterValue(data, new NumericRepresentationValue
                            {
                                Representation = data.Representation,
                                Value = new NumericValue(numeric.UnitOfMeasure, value.Value.GetDouble()),
                            });
                        }
                        else
                        {
                            record.SetMeterValue(data, new EnumeratedValue { Representation = data.Representation, Value = new EnumerationMember { Value = value.Value.GetString() } });
                        }
                    }
                }
                yield return record;
            }
        }

        /// <summary>The reference id ("id") and the outside ids ("ids": text, or objects of "id" and "source") of an object.</summary>
        private static CompoundIdentifier Id(JsonElement e)
        {
            var id = new CompoundIdentifier();
            if (Int(e, "id") is int referenceId)
                id.ReferenceId = referenceId;
            foreach (JsonElement u in Array(e, "ids"))
            {
                string text = u.ValueKind == JsonValueKind.String ? u.GetString() : Text(u, "id");
                id.UniqueIds.Add(new UniqueId
                {
                    Id = text,
                    Source = u.ValueKind == JsonValueKind.Object ? Text(u, "source") : null,
                    IdType = Guid.TryParse(text, out _) ? IdTypeEnum.UUID : long.TryParse(text, out _) ? IdTypeEnum.LongInt : IdTypeEnum.String,
                });
            }
            return id;
        }

        /// <summary>A value of the form {"value": 9.144, "unit": "m"}, or null.</summary>
        private static NumericRepresentationValue Value(JsonElement e, string name, string representation)
        {
            return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v) ? Numeric(representation, v) : null;
        }

        private static NumericRepresentationValue Numeric(string representation, JsonElement v)
        {
            return new NumericRepresentationValue
            {
                Representation = new Representation { Code = representation ?? Text(v, "code"), Description = representation ?? Text(v, "code") },
                Value = new NumericValue(new UnitOfMeasure { Code = Text(v, "unit") }, Number(v, "value") ?? 0),
            };
        }

        private static IEnumerable<JsonElement> Array(JsonElement e, string name)
        {
            return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement a) && a.ValueKind == JsonValueKind.Array
                ? a.EnumerateArray().ToList()
                : Enumerable.Empty<JsonElement>();
        }

        private static string Text(JsonElement e, string name)
        {
            return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v) && v.ValueKind != JsonValueKind.Null ? v.ToString() : null;
        }

        private static int? Int(JsonElement e, string name)
        {
            return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;
        }

        private static double? Number(JsonElement e, string name)
        {
            return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
        }

        private static DateTime? Date(JsonElement e, string name)
        {
            return Text(e, name) is string text ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal) : null;
        }
    }
}
