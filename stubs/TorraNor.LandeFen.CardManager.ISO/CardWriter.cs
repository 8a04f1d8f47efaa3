// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager.ISO card writer and exporter: the writer puts the growers, farms, fields
// and products, and each work item's prescriptions, into the exporter's export; the exporter writes them to TASKDATA/TASKDATA.XML
// (CTR, FRM, PFD with its boundary (a crop zone without one: its field's), PDT, and a TSK per prescription with a treatment zone per zone or cell).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TorraNor.Geometry;
using TorraNor.GIS.Data;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.Resource.Data;
using TorraNor.Resource.Interfaces.Domains;
using TorraNor.Utilities;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManager.ISO
{
    /// <summary>The task controllers an ISO card is written for; version 3 controllers get VersionMajor 3.</summary>
    public enum ISOCompatibility
    {
        Generic,
        Version3,
        CTECOTerra,
        Falcon,
        VarioDoc,
        Pro6IntelliView3,
        Pro12IntelliView12,
    }

    public abstract class CardWriter : mpnCardWriter
    {
        protected CardWriter(Guid key, ICardExporter exporter, string outputPath, mpnVRAWriterConfiguration configuration, mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet, mpnCardManager manager)
            : base(key, exporter, outputPath, configuration, resourceDataSet, productDataSet, manager)
        {
        }

        protected override mpnDiagnostics BeginPublishCore() => Exporter.Initialize(false);

        /// <summary>Every field with its farm and grower, and every product.</summary>
        protected override mpnDiagnostics PublishResourcesCore()
        {
            foreach (mpnResourceDataSet.FieldRow field in ResourceDataSet.Field)
                AddField(field, field.Name, field.Boundary?.Geometry);
            foreach (mpnProductDataSet.ProductsRow product in ProductDataSet.Products)
                Exporter.Export.AddProduct(new Product(product));
            return new mpnDiagnostics();
        }

        /// <summary>The work item's field (or crop zone) and a prescription for each of its prescriptions.</summary>
        protected override mpnDiagnostics PublishWorkItemCore(mpnVRAWorkItem item)
        {
            var diagnostics = new mpnDiagnostics();
            ImpnDomainRow domain = ResourceDataSet.FindDomainRow(item.DomainKey);
            var cropZone = domain as mpnResourceDataSet.CropZoneRow;
            mpnResourceDataSet.FieldRow fieldRow = cropZone?.FieldRow ?? domain as mpnResourceDataSet.FieldRow;
            if (fieldRow == null)
            {
                diagnostics.Add(mpnDiagnosticType.Error, "The work item is of no field or crop zone", GetDiagnosticContextFromWorkItem(item));
                return diagnostics;
            }
            Field field = cropZone == null ? AddField(fieldRow, fieldRow.Name, fieldRow.Boundary?.Geometry)
                : AddField(cropZone, BuildFieldName(FieldNameRule.Product, fieldRow.Name, cropZone.Name), cropZone.Boundary?.Geometry ?? fieldRow.Boundary?.Geometry, fieldRow);
            foreach (mpnVRAPrescription prescription in item.Prescriptions)
            {
                var rx = new Rx { Name = string.Join(", ", prescription.Products.Select(p => p.Name)), SourceFeatureSet = prescription.SrcFeatureSet, FieldKey = field.Key, TaskKey = item.WorkOrder.TaskKey };
                foreach (mpnVRAPrescribedProduct prescribed in prescription.Products)
                {
                    mpnProductDataSet.ProductsRow row = GetProductsRowFromPrescribedProduct(prescribed) ?? new mpnProductDataSet.ProductsRow { ProductKey = prescribed.ProductKey, Name = prescribed.Name };
                    var product = new Product(row);
                    Exporter.Export.AddProduct(product);
                    rx.Attributes.Add(new RxAttribute(prescribed, product, row.AppRateUnit));
                }
                prescription.DstFeatureSet = prescription.SrcFeatureSet;
                Exporter.Export.Prescriptions.Add(rx);
            }
            return diagnostics;
        }

        protected override mpnDiagnostics EndPublishCore()
        {
            mpnDiagnostics diagnostics = Exporter.Execute();
            diagnostics.Add(Exporter.Complete());
            return diagnostics;
        }

        private Field AddField(ImpnDomainRow row, string name, mpnRegion boundary, mpnResourceDataSet.FieldRow fieldRow = null)
        {
            mpnResourceDataSet.FarmRow farm = (fieldRow ?? (mpnResourceDataSet.FieldRow)row).FarmRow;
            return Exporter.Export.GetOrAddField(new Field(row, name, boundary), new Farm(farm), new Grower(farm.BusinessRow));
        }
    }

    /// <summary>Writes an export to &lt;output&gt;/TASKDATA/TASKDATA.XML.</summary>
    public class ISOCardExporter : ICardExporter
    {
        public ISOCardExporter(string outputPath, Export export)
        {
            OutputPath = outputPath;
            Export = export ?? new Export();
        }

        public string OutputPath { get; }
        public ISOCompatibility Compatibility { get; set; }
        public Export Export { get; }

        public mpnDiagnostics Initialize(bool requestIsPrepopulated = true)
        {
            Export.Initialize(requestIsPrepopulated);
            return new mpnDiagnostics();
        }

        public mpnDiagnostics Execute()
        {
            var diagnostics = new mpnDiagnostics();
            bool version3 = Compatibility == ISOCompatibility.Version3 || Compatibility == ISOCompatibility.Pro6IntelliView3 || Compatibility == ISOCompatibility.CTECOTerra;
            var root = new XElement("ISO11783_TaskData", new XAttribute("VersionMajor", version3 ? 3 : 4), new XAttribute("VersionMinor", version3 ? 3 : 1),
                new XAttribute("ManagementSoftwareManufacturer", "LandeFen"), new XAttribute("ManagementSoftwareVersion", Compatibility), new XAttribute("DataTransferOrigin", 1));
            var ids = new Dictionary<Guid, string>();
            string Id(string prefix, Guid key) => ids.TryGetValue(key, out string id) ? id : ids[key] = prefix + (ids.Count(i => i.Value.StartsWith(prefix)) + 1);

            foreach (Grower grower in Export.ResourceCatalog.Growers)
                root.Add(new XElement("CTR", new XAttribute("A", Id("CTR", grower.Key)), new XAttribute("B", grower.Name)));
            foreach (Grower grower in Export.ResourceCatalog.Growers)
                foreach (Farm farm in grower.Farms)
                    root.Add(new XElement("FRM", new XAttribute("A", Id("FRM", farm.Key)), new XAttribute("B", farm.Name), new XAttribute("I", Id("CTR", grower.Key))));
            var fieldFarms = new Dictionary<Guid, (Grower Grower, Farm Farm)>();
            foreach (Grower grower in Export.ResourceCatalog.Growers)
                foreach (Farm farm in grower.Farms)
                    foreach (Field field in farm.Fields)
                    {
                        fieldFarms[field.Key] = (grower, farm);
                        double area = field.BoundaryGeometry == null ? 0 : mpnGeometry.SquareMeters(field.BoundaryGeometry.Nts);
                        root.Add(new XElement("PFD", new XAttribute("A", Id("PFD", field.Key)), new XAttribute("C", field.Name), new XAttribute("D", (long)Math.Round(area)),
                            new XAttribute("E", Id("CTR", grower.Key)), new XAttribute("F", Id("FRM", farm.Key)), Polygons(field.BoundaryGeometry, 1)));
                    }
            foreach (Product product in Export.ResourceCatalog.Products)
                root.Add(new XElement("PDT", new XAttribute("A", Id("PDT", product.Key)), new XAttribute("B", product.Name)));

            int task = 0;
            foreach (Rx rx in Export.Prescriptions)
            {
                var tsk = new XElement("TSK", new XAttribute("A", "TSK" + ++task), new XAttribute("B", rx.Name ?? "Prescription " + task));
                if (fieldFarms.TryGetValue(rx.FieldKey, out var owner))
                    tsk.Add(new XAttribute("C", Id("CTR", owner.Grower.Key)), new XAttribute("D", Id("FRM", owner.Farm.Key)), new XAttribute("E", Id("PFD", rx.FieldKey)));
                tsk.Add(new XAttribute("G", 1));
                int zone = 0;
                foreach (mpnGISFeature feature in rx.SourceFeatureSet ?? Enumerable.Empty<mpnGISFeature>())
                {
                    var tzn = new XElement("TZN", new XAttribute("A", ++zone), new XAttribute("B", "Zone " + zone));
                    foreach (RxAttribute attribute in rx.Attributes)
                    {
                        object value = string.IsNullOrEmpty(attribute.AttributeId) ? null : feature[attribute.AttributeId];
                        double rate = value is IConvertible && !(value is string) ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : 0;
                        (string ddi, long isoRate) = ToIsoRate(rate, attribute.RateUnit);
                        tzn.Add(new XElement("PDV", new XAttribute("A", ddi), new XAttribute("B", isoRate), new XAttribute("C", Id("PDT", attribute.Product.Key))));
                    }
                    tzn.Add(Polygons(feature.Geometry as mpnRegion, 2));
                    tsk.Add(tzn);
                }
                rx.AddOutput(rx.SourceFeatureSet);
                root.Add(tsk);
            }

            string folder = Path.Combine(OutputPath, "TASKDATA");
            Directory.CreateDirectory(folder);
            new XDocument(new XDeclaration("1.0", "UTF-8", null), root).Save(Path.Combine(folder, "TASKDATA.XML"));
            diagnostics.Add(mpnDiagnosticType.Information, $"Wrote {Export.ResourceCatalog.Growers.Count} customers and {task} tasks", Path.Combine(folder, "TASKDATA.XML"));
            return diagnostics;
        }

        public mpnDiagnostics Complete()
        {
            return new mpnDiagnostics();
        }

        /// <summary>A rate in the DDI of its kind: 0006 (mg/m²) for a mass per area, 000B (0.001/m²) for a count (seeds, kernels, plants) per area, else 0001 (mm³/m²) for a volume per area (l/ha as given when the unit is not one).</summary>
        private static (string Ddi, long Value) ToIsoRate(double rate, string unit)
        {
            mpnUnits units = mpnUOM.GetUnit(unit);
            if (mpnUOM.GetUOM(units).Domain == mpnDomains.Mass)
                return ("0006", (long)Math.Round(mpnUOMConverter.ConvertUnits(rate, units, mpnUnits.KilogramsPerHectare) * 100));
            try
            {
                string[] parts = (unit ?? "").Split('/');
                if (parts.Length == 2 && (mpnUOM.GetUnit(parts[0].Trim()) == mpnUnits.Kernel || CountUnits.Contains(parts[0].Trim(), StringComparer.OrdinalIgnoreCase)))
                    return ("000B", (long)Math.Round(rate / mpnUOMConverter.ConvertUnits(1.0, parts[1].Trim(), mpnUnits.SquareMeters) * 1000));
                return ("0001", (long)Math.Round(mpnUOMConverter.ConvertUnits(rate, units, mpnUnits.LitersPerHectare) * 100));
            }
            catch (InvalidOperationException)
            {
                return ("0001", (long)Math.Round(rate * 100));
            }
        }

        private static readonly string[] CountUnits = { "seed", "seeds", "kernels", "plant", "plants" };

        /// <summary>A PLN of the type (1 boundary, 2 treatment zone) for each polygon, its rings as LSGs (1 exterior, 2 interior) of PNTs.</summary>
        private static IEnumerable<XElement> Polygons(mpnRegion region, int type)
        {
            if (region == null)
                yield break;
            foreach (mpnPolygon polygon in region.GetPolygons())
                yield return new XElement("PLN", new XAttribute("A", type),
                    polygon.Rings.Select((ring, i) => new XElement("LSG", new XAttribute("A", i == 0 ? 1 : 2),
                        ring.Select(p => new XElement("PNT", new XAttribute("A", 2), new XAttribute("C", p.Y.ToString("0.#########", CultureInfo.InvariantCulture)), new XAttribute("D", p.X.ToString("0.#########", CultureInfo.InvariantCulture)))))));
        }
    }
}
