/*
 * Reads a JSON setup file into resource and product data sets and builds one VRA work item per
 * prescription, with every key made from names. Load deserializes into the private entry classes,
 * then Fill adds crops, operators, growers with farms, fields and their contents, then products,
 * and last the prescriptions, because CreateWorkItem looks fields, crop zones and products up by
 * name in the rows added before it. A loaded Setup feeds a card writer through Publish, or an
 * exporter through ToExport followed by Run. Both runners stop when beginning reports an error,
 * and otherwise go through to their ending step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorraNor.Geometry;
using TorraNor.GIS.Data;
using TorraNor.GIS.GuidancePatterns;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.Resource.Data;
using TorraNor.Utilities;
using TorraNor.Utilities.Data;

namespace TorraNor.LandeFen.Host
{
    /// <summary>A small JSON setup file (see the README) read into the program's data sets, a work item per prescription, and an export.</summary>
    public class Setup
    {
        /// <summary>
        /// Filled by Fill; Program hands this and Products to the card writer.
        /// </summary>
        public mpnResourceDataSet Resources { get; } = new mpnResourceDataSet();
        public mpnProductDataSet Products { get; } = new mpnProductDataSet();
        /// <summary>
        /// One work item per prescription entry, in file order, each holding a single prescription.
        /// </summary>
        public List<mpnVRAWorkItem> WorkItems { get; } = new List<mpnVRAWorkItem>();

        public static Setup Load(string path)
        {
            // Property names match case-insensitively, so "growers" fills Growers; a list missing
            // from the JSON keeps its empty default.
            var file = JsonSerializer.Deserialize<SetupFile>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            var setup = new Setup();
            setup.Fill(file);
            return setup;
        }

        /// <summary>Begins, publishes the resources when the writer writes a setup card, each work item when it writes prescriptions, and ends.</summary>
        public mpnDiagnostics Publish(mpnCardWriter writer)
        {
            // BeginPublish runs first, and its diagnostics become the list every later step's
            // diagnostics are added to.
            mpnDiagnostics diagnostics = writer.BeginPublish();
            // Any diagnostic at Error or above stops publishing; warnings do not.
            if (diagnostics.Any(d => d.Type >= mpnDiagnosticType.Error))
                return diagnostics; // the writer could not begin its card: nothing is published into it
            if (writer.Capabilities.SupportsSetupCard)
                diagnostics.Add(writer.PublishResources());
            // The capability is tested for each item, so all work items are published when
            // prescription cards are supported and none otherwise.
            foreach (mpnVRAWorkItem item in WorkItems.Where(_ => writer.Capabilities.SupportsRxCard))
                diagnostics.Add(writer.PublishWorkItem(item));
            // EndPublish runs even when publishing resources or work items reported errors; only a
            // failed begin skips it.
            diagnostics.Add(writer.EndPublish());
            return diagnostics;
        }

        /// <summary>Runs an exporter made with <see cref="ToExport"/>: Initialize, Execute and Complete.</summary>
        public static mpnDiagnostics Run(ICardExporter exporter)
        {
            // Errors from Initialize stop here, before Execute, and are returned alone.
            mpnDiagnostics diagnostics = exporter.Initialize(true);
            if (diagnostics.Any(d => d.Type >= mpnDiagnosticType.Error))
                return diagnostics; // the exporter could not begin its card: it is not run
            diagnostics.Add(exporter.Execute());
            // Complete runs even when Execute reported errors.
            diagnostics.Add(exporter.Complete());
            return diagnostics;
        }

        /// <summary>Keys are made from names, so a card written twice has the same IDs.</summary>
        private static Guid KeyOf(string kind, string name) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(kind + "/" + name)));

        /// <summary>
        /// Order matters: prescriptions come last because CreateWorkItem needs the fields, crop
        /// zones and products added before them.
        /// </summary>
        private void Fill(SetupFile file)
        {
            foreach (string crop in file.Crops)
                Resources.Crop.Add(new mpnResourceDataSet.CropRow { CropKey = KeyOf("crop", crop), Name = crop });
            foreach (string name in file.Operators)
            {
                var person = new mpnResourceDataSet.EntityRow { EntityKey = KeyOf("operator", name), Name = name };
                // Each operator becomes an entity attached through an actor row with the operator
                // role.
                Resources.EntityRoleActor.Add(new mpnResourceDataSet.EntityRoleActorRow { RoleKey = mpnResourceDataSet.RoleKeys.Operator, EntityRow = person });
            }
            foreach (GrowerEntry grower in file.Growers)
            {
                var business = new mpnResourceDataSet.BusinessRow { Key = KeyOf("grower", grower.Name), Name = grower.Name };
                Resources.Business.Add(business);
                foreach (FarmEntry farmEntry in grower.Farms)
                {
                    // The farm key includes the grower name, so the same farm name under two
                    // growers gets two keys ("farm/A/North" and "farm/B/North").
                    var farm = new mpnResourceDataSet.FarmRow { Key = KeyOf("farm", grower.Name + "/" + farmEntry.Name), Name = farmEntry.Name, BusinessKey = business.Key };
                    Resources.Farm.Add(farm);
                    foreach (FieldEntry fieldEntry in farmEntry.Fields)
                        AddField(fieldEntry, farm);
                }
            }
            foreach (ProductEntry product in file.Products)
            {
                Products.Products.Add(new mpnProductDataSet.ProductsRow
                {
                    ProductKey = KeyOf("product", product.Name),
                    Name = product.Name,
                    AppRateUnit = product.RateUnit,
                    ProductForm = Enum.Parse<mpnProductForm>(product.Form ?? "Unspecified"),
                    ProductType = Enum.Parse<mpnProductType>(product.Type ?? "Unspecified"),
                    CropKey = product.Crop == null ? Guid.Empty : KeyOf("crop", product.Crop),
                });
            }
            foreach (PrescriptionEntry prescription in file.Prescriptions)
                WorkItems.Add(CreateWorkItem(prescription));
        }

        private void AddField(FieldEntry entry, mpnResourceDataSet.FarmRow farm)
        {
            // The field key depends on the field name alone, so fields named alike in different
            // farms share one key, and ToExport's ToDictionary throws on that; CreateWorkItem also
            // finds fields by name with Single.
            var field = new mpnResourceDataSet.FieldRow { Key = KeyOf("field", entry.Name), Name = entry.Name, FarmKey = farm.Key, Boundary = Boundary(entry.Boundary) };
            Resources.Field.Add(field);
            foreach (CropZoneEntry cropZone in entry.CropZones)
            {
                Resources.CropZone.Add(new mpnResourceDataSet.CropZoneRow
                {
                    Key = KeyOf("crop zone", entry.Name + "/" + cropZone.Name),
                    Name = cropZone.Name,
                    FieldKey = field.Key,
                    CropKey = cropZone.Crop == null ? null : KeyOf("crop", cropZone.Crop),
                    Boundary = Boundary(cropZone.Boundary),
                });
            }
            foreach (GuidanceEntry guidance in entry.Guidance)
            {
                // The cast throws when the WKT is not a line string.
                var line = (mpnLineString)FromWkt(guidance.Line);
                // A line of exactly two points becomes an AB pattern, any other a curve;
                // "LINESTRING (10 50, 10.01 50)" gives an AB pattern.
                mpnGuidancePattern pattern = line.Count == 2 ? new mpnABGuidancePattern(line[0], line[1]) : new mpnCurveGuidancePattern { Curve = line };
                pattern.Name = guidance.Name;
                mpnResourceDataSet.GuidancePatternRow row = Resources.GuidancePattern.AddGuidancePatternRow(KeyOf("guidance", entry.Name + "/" + guidance.Name), guidance.Name);
                // Both keys point at the field; Program's resources listing finds the field
                // through RelatedDomainKey.
                row.OwnerDomainKey = row.RelatedDomainKey = field.Key;
                row.GuidancePattern = pattern;
            }
            // A layer is only added for fields with varieties, and Program.Write turns variety
            // layers on from the layer count.
            if (entry.Varieties.Count > 0)
            {
                var varieties = new mpnGISVectorFeatureSet();
                varieties.Attributes.AddGroupAttribute("Variety", 40);
                foreach (VarietyEntry variety in entry.Varieties)
                    varieties.AddFeature(FromWkt(variety.Polygon))["Variety"] = variety.Variety;
                Resources.Layer.Add(new mpnResourceDataSet.LayerRow { DomainKey = field.Key, Name = entry.Name + " varieties", GISFeatureSet = varieties });
            }
        }

        /// <summary>The prescription's zones with a rate column per product (named as a dBase column, in the product's rate unit) on the field or crop zone.</summary>
        private mpnVRAWorkItem CreateWorkItem(PrescriptionEntry entry)
        {
            // Single throws when no field, or more than one, has this name.
            mpnResourceDataSet.FieldRow field = Resources.Field.Single(f => f.Name == entry.Field);
            mpnResourceDataSet.CropZoneRow cropZone = entry.CropZone == null ? null : Resources.CropZone.Single(c => c.FieldKey == field.Key && c.Name == entry.CropZone);
            // The crop comes only from a crop zone; a prescription on the whole field has no crop,
            // and a crop zone without a crop fails the pattern.
            mpnResourceDataSet.CropRow crop = cropZone?.CropKey is Guid cropKey ? Resources.Crop.FindByCropKey(cropKey) : null;
            mpnResourceDataSet.TaskRow task = null;
            // A task is created the first time its name appears and reused by name after that.
            if (entry.Task != null && (task = Resources.Task.FirstOrDefault(t => t.Name == entry.Task)) == null)
                Resources.Task.Add(task = new mpnResourceDataSet.TaskRow { TaskKey = KeyOf("task", entry.Task), Name = entry.Task });

            // Product names from all zones' rates, distinct in first-seen order, each matched to
            // exactly one product; zones {A:1, B:2} and {B:3} give [A, B].
            List<mpnProductDataSet.ProductsRow> products = entry.Zones.SelectMany(z => z.Rates.Keys).Distinct().Select(n => Products.Products.Single(p => p.Name == n)).ToList();
            var zones = new mpnGISVectorFeatureSet();
            // Column names go through the same GetValidAttributeName as the zone values and
            // LayerAttribute below, so all three agree.
            foreach (mpnProductDataSet.ProductsRow product in products)
                zones.Attributes.Add(mpnGISFeatureAttribute.GetValidAttributeName(product.Name), typeof(double), 12, 2, product.AppRateUnit);
            foreach (ZoneEntry zoneEntry in entry.Zones)
            {
                mpnGISVectorFeature zone = zones.AddFeature(FromWkt(zoneEntry.Polygon));
                foreach (KeyValuePair<string, double> rate in zoneEntry.Rates)
                    zone[mpnGISFeatureAttribute.GetValidAttributeName(rate.Key)] = rate.Value;
            }

            var prescription = new mpnVRAPrescription { Key = KeyOf("prescription", entry.Name), LayerName = entry.Name, SrcFeatureSet = zones };
            foreach (mpnProductDataSet.ProductsRow product in products)
            {
                prescription.Products.Add(new mpnVRAPrescribedProduct
                {
                    ProductKey = product.ProductKey,
                    Name = product.Name,
                    LayerAttribute = mpnGISFeatureAttribute.GetValidAttributeName(product.Name),
                    GrowerName = field.FarmRow.BusinessRow.Name,
                    FarmName = field.FarmRow.Name,
                    FieldName = field.Name,
                });
            }
            // The crop zone's key when there is one, otherwise the field's; ToExport maps this
            // back to the field.
            var item = new mpnVRAWorkItem { DomainKey = cropZone?.Key ?? field.Key, CropName = crop?.Name, CropKey = crop?.CropKey, WorkOrder = { TaskKey = task?.TaskKey } };
            item.Prescriptions.Add(prescription);
            return item;
        }

        /// <summary>The growers, farms, fields, crops, products, tasks and a prescription (on the field) for each work item's prescription.</summary>
        public Export ToExport()
        {
            var export = new Export();
            // Each field is added with its farm and grower and indexed by field key for the
            // prescriptions below.
            var fields = Resources.Field.ToDictionary(f => f.Key, f => export.GetOrAddField(new Field(f, f.Name, f.Boundary?.Geometry), new Farm(f.FarmRow), new Grower(f.FarmRow.BusinessRow)));
            Resources.Crop.ForEach(c => export.AddCrop(new Crop(c)));
            Resources.Task.ForEach(t => export.AddTask(new FieldTask(t)));
            foreach (mpnProductDataSet.ProductsRow product in Products.Products)
                export.AddProduct(new Product(product, export.ResourceCatalog.Crops.FirstOrDefault(c => c.Key == product.CropKey)));
            foreach (mpnVRAWorkItem item in WorkItems)
            {
                // A crop zone key is turned into its field key; otherwise the domain key already
                // is the field key, so every exported prescription is on a field.
                Guid fieldKey = Resources.CropZone.FindByCropZoneKey(item.DomainKey)?.FieldKey ?? item.DomainKey;
                foreach (mpnVRAPrescription prescription in item.Prescriptions)
                {
                    var rx = new Rx
                    {
                        Name = prescription.LayerName,
                        Field = fields[fieldKey],
                        FieldKey = fieldKey,
                        SourceFeatureSet = prescription.SrcFeatureSet,
                        TaskKey = item.WorkOrder.TaskKey,
                        Task = export.ResourceCatalog.Tasks.FirstOrDefault(t => t.Key == item.WorkOrder.TaskKey),
                    };
                    foreach (mpnVRAPrescribedProduct product in prescription.Products)
                        rx.Attributes.Add(new RxAttribute(product, export.ResourceCatalog.Products.Single(p => p.Key == product.ProductKey), Products.Products.FindByProductKey(product.ProductKey).AppRateUnit));
                    export.Prescriptions.Add(rx);
                }
            }
            return export;
        }

        private static mpnResourceDataSet.BoundaryRow Boundary(string wkt)
        {
            // No WKT gives no boundary; otherwise the geometry must be a region or the cast
            // throws.
            return wkt == null ? null : new mpnResourceDataSet.BoundaryRow { Geometry = (mpnRegion)FromWkt(wkt) };
        }

        /// <summary>A polygon, multi polygon or line string from its WKT (longitude latitude).</summary>
        private static mpnGeometry FromWkt(string wkt)
        {
            return mpnGeometry.FromWkt(wkt);
        }

        #region The file

        /// <summary>
        /// The JSON file's shape; each list defaults to empty, so sections left out of the file add
        /// nothing.
        /// </summary>
        private class SetupFile
        {
            public List<GrowerEntry> Growers { get; set; } = new List<GrowerEntry>();
            public List<string> Crops { get; set; } = new List<string>();
            public List<ProductEntry> Products { get; set; } = new List<ProductEntry>();
            public List<string> Operators { get; set; } = new List<string>();
            public List<PrescriptionEntry> Prescriptions { get; set; } = new List<PrescriptionEntry>();
        }

        private class GrowerEntry
        {
            public string Name { get; set; }
            public List<FarmEntry> Farms { get; set; } = new List<FarmEntry>();
        }

        private class FarmEntry
        {
            public string Name { get; set; }
            public List<FieldEntry> Fields { get; set; } = new List<FieldEntry>();
        }

        private class FieldEntry
        {
            public string Name { get; set; }
            public string Boundary { get; set; }
            public List<CropZoneEntry> CropZones { get; set; } = new List<CropZoneEntry>();
            public List<GuidanceEntry> Guidance { get; set; } = new List<GuidanceEntry>();
            public List<VarietyEntry> Varieties { get; set; } = new List<VarietyEntry>();
        }

        /// <summary>A zone of a field planted with a variety (a seed product's name).</summary>
        private class VarietyEntry
        {
            public string Polygon { get; set; }
            public string Variety { get; set; }
        }

        private class CropZoneEntry
        {
            public string Name { get; set; }
            public string Crop { get; set; }
            public string Boundary { get; set; }
        }

        private class GuidanceEntry
        {
            public string Name { get; set; }
            public string Line { get; set; }
        }

        private class ProductEntry
        {
            public string Name { get; set; }
            public string Form { get; set; }
            public string Type { get; set; }
            public string RateUnit { get; set; }
            public string Crop { get; set; }
        }

        private class PrescriptionEntry
        {
            public string Name { get; set; }
            public string Field { get; set; }
            public string CropZone { get; set; }
            public string Task { get; set; }
            public List<ZoneEntry> Zones { get; set; } = new List<ZoneEntry>();
        }

        private class ZoneEntry
        {
            public string Polygon { get; set; }
            /// <summary>
            /// Keys are product names and values are rates in that product's rate unit.
            /// </summary>
            public Dictionary<string, double> Rates { get; set; } = new Dictionary<string, double>();
        }

        #endregion
    }
}
