// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager.mpnShapefileCardWriter, the base of the brand shapefile writers: it hands each work item's prescriptions, in the products' controller units where the writer supports them, to its ShapefileExporter.
using System;
using System.Collections.Generic;
using System.Linq;
using TorraNor.GIS.Data;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.Resource.Data;
using TorraNor.Utilities;

namespace TorraNor.LandeFen.CardManager
{
    /// <summary>Writes prescriptions as shapefiles: one file per product, or all products in one ("RX Files"), each named by the file-name template.</summary>
    public abstract class mpnShapefileCardWriter : mpnCardWriter
    {
        private const string RxFilesProperty = "RX Files";
        private const string OneFile = "All products on one file";

        protected mpnShapefileCardWriter(Guid key, ShapefileExporter exporter, string outputPath, mpnVRAWriterConfiguration configuration, mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet, mpnCardManager manager)
            : base(key, exporter, outputPath, configuration, resourceDataSet, productDataSet, manager)
        {
        }

        /// <summary>A writer whose prescriptions and boundaries go to the output folder.</summary>
        protected mpnShapefileCardWriter(Guid key, string outputPath, mpnVRAWriterConfiguration configuration, mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet, mpnCardManager manager)
            : this(key, new ShapefileExporter(outputPath), outputPath, configuration, resourceDataSet, productDataSet, manager)
        {
        }

        /// <summary>The folder the prescriptions go to, where it is not the output folder.</summary>
        protected string RxOutputPathOverride
        {
            get { return ((ShapefileExporter)Exporter).RxOutputPath; }
            set { ((ShapefileExporter)Exporter).RxOutputPath = value; }
        }

        protected override mpnDiagnostics BeginPublishCore() => Exporter.Initialize();

        protected override mpnDiagnostics EndPublishCore() => Exporter.Complete();

        protected override mpnDiagnostics PublishWorkItemCore(mpnVRAWorkItem item)
        {
            var diagnostics = new mpnDiagnostics();
            var domain = ResourceDataSet.FindDomainRow(item.DomainKey);
            var cropZone = domain as mpnResourceDataSet.CropZoneRow;
            mpnResourceDataSet.FieldRow field = cropZone?.FieldRow ?? domain as mpnResourceDataSet.FieldRow;
            if (field == null)
            {
                diagnostics.Add(mpnDiagnosticType.Error, "The field of the work item could not be found; it was not written", GetDiagnosticContextFromWorkItem(item), nameof(PublishWorkItemCore));
                return diagnostics;
            }
            mpnResourceDataSet.FarmRow farm = field.FarmRow;
            mpnResourceDataSet.TaskRow task = item.WorkOrder.TaskKey is Guid taskKey ? ResourceDataSet.Task.FindByTaskKey(taskKey) : null;
            string fieldName = cropZone == null ? field.Name : BuildFieldName(FieldNameRule.ProductName, field.Name, cropZone.Name);

            Exporter.Initialize(false);
            Field exportField = Exporter.Export.GetOrAddField(new Field(domain, fieldName, cropZone?.Boundary?.Geometry ?? field.Boundary?.Geometry), new Farm(farm), new Grower(farm.BusinessRow));
            bool oneFile = Configuration.Properties[RxFilesProperty]?.Value == OneFile;
            var written = new List<(mpnVRAPrescribedProduct Product, RxAttribute Attribute)>();
            foreach (mpnVRAPrescription prescription in item.Prescriptions.Where(p => p.SrcFeatureSet != null))
            {
                var rates = (mpnGISEditableFeatureSet)mpnGISFeatureSetFactory.Copy(prescription.SrcFeatureSet);
                List<mpnVRAPrescribedProduct> products = prescription.Products
                    .Where(p => rates.Attributes.Contains(p.LayerAttribute ?? "") && GetProductsRowFromPrescribedProduct(p) != null)
                    .ToList();
                foreach (mpnVRAPrescribedProduct product in products)
                {
                    GetControllerUnitData(rates, product, product.LayerAttribute, diagnostics, out _, out _, out double factor);
                    if (!Capabilities.SupportsControllerUnits || factor == 1.0)
                        continue;
                    foreach (mpnGISEditableFeature zone in rates)
                    {
                        if (zone[product.LayerAttribute] is double rate)
                            zone[product.LayerAttribute] = rate * factor;
                    }
                    mpnGISFeatureAttribute column = rates.Attributes[product.LayerAttribute];
                    column.Unit = GetProductsRowFromPrescribedProduct(product).AppRateUnit;
                    column.Decimals = Math.Max(column.Decimals, 4);
                }

                foreach (List<mpnVRAPrescribedProduct> group in oneFile ? new[] { products } : products.Select(p => new List<mpnVRAPrescribedProduct> { p }))
                {
                    var rx = new Rx
                    {
                        Name = prescription.LayerName,
                        Field = exportField,
                        FieldKey = exportField.Key,
                        TaskKey = task?.TaskKey,
                        SourceFeatureSet = rates,
                        DesiredFileName = BuildRxFilename(ResourceDataSet, group, farm.BusinessRow, farm, field, cropZone, task),
                    };
                    foreach (mpnVRAPrescribedProduct product in group)
                    {
                        mpnProductDataSet.ProductsRow row = GetProductsRowFromPrescribedProduct(product);
                        var attribute = new RxAttribute(product, new Product(row), row.AppRateUnit);
                        rx.Attributes.Add(attribute);
                        written.Add((product, attribute));
                    }
                    Exporter.Export.Prescriptions.Add(rx);
                }
            }

            diagnostics.Add(Exporter.Execute());
            foreach (var (product, attribute) in written)
                product.WriterStats = new mpnVRAWriterStats(1.0, attribute.AttributeOutput?.OutputFeatureSet, mpnGISFeatureAttribute.GetValidAttributeName(product.Name));
            return diagnostics;
        }
    }
}
