// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager.Exporter.ShapefileExporter, the exporter of the shapefile card writers: it writes an export's prescriptions and field boundaries as shapefiles (through mpnShapefileWriter).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorraNor.GIS.Data;
using TorraNor.GIS.DataProviders.Shapefile;
using TorraNor.Utilities;

namespace TorraNor.LandeFen.CardManager.Exporter
{
    /// <summary>Writes each prescription to "&lt;file name&gt;.shp" in the output folder with a rate column per product, named by the product, and each field's boundary to "&lt;field&gt;_Boundary.shp".</summary>
    public class ShapefileExporter : ICardExporter
    {
        private readonly mpnUniqueNameFactory _fileNames = new mpnUniqueNameFactory(int.MaxValue);
        /// <summary>The fields whose boundary was written: each once, however many work items are executed.</summary>
        private readonly HashSet<Guid> _boundariesWritten = new HashSet<Guid>();

        public ShapefileExporter(string outputPath, Export export = null)
        {
            OutputPath = outputPath;
            Export = export ?? new Export();
        }

        public Export Export { get; }
        public string OutputPath { get; }
        /// <summary>Where prescriptions go: the output folder unless a writer names another.</summary>
        public string RxOutputPath { get; set; }

        public mpnDiagnostics Initialize(bool requestIsPrepopulated = true)
        {
            Export.Initialize(requestIsPrepopulated);
            Directory.CreateDirectory(OutputPath);
            return new mpnDiagnostics();
        }

        public mpnDiagnostics Execute()
        {
            var diagnostics = new mpnDiagnostics();
            foreach (Grower grower in Export.ResourceCatalog.Growers)
            {
                foreach (Farm farm in grower.Farms)
                {
                    foreach (Field field in farm.Fields.Where(f => f.BoundaryGeometry != null && _boundariesWritten.Add(f.Key)))
                        WriteBoundary(grower, farm, field);
                }
            }
            foreach (Rx rx in Export.Prescriptions.Where(r => r.SourceFeatureSet != null))
            {
                try
                {
                    WritePrescription(rx);
                }
                catch (Exception exc)
                {
                    diagnostics.Add(mpnDiagnosticType.Error, $"The prescription was not written: {exc.Message}", rx.Name, nameof(Execute), exc);
                }
            }
            return diagnostics;
        }

        public mpnDiagnostics Complete() => new mpnDiagnostics();

        private void WriteBoundary(Grower grower, Farm farm, Field field)
        {
            var boundary = new mpnGISVectorFeatureSet();
            boundary.Attributes.AddGroupAttribute("Grower", 64);
            boundary.Attributes.AddGroupAttribute("Farm", 64);
            boundary.Attributes.AddGroupAttribute("Field", 64);
            mpnGISVectorFeature feature = boundary.AddFeature(field.BoundaryGeometry);
            feature["Grower"] = grower.Name;
            feature["Farm"] = farm.Name;
            feature["Field"] = field.Name;
            mpnShapefileWriter.Write(Path.Combine(OutputPath, _fileNames.GetUniqueName((field.Name + "_Boundary").AsValidFilename(true)) + ".shp"), boundary);
        }

        /// <summary>The zones with the rate columns of the prescription's attributes; the file name is the desired one, else the prescription's, else its products'.</summary>
        private void WritePrescription(Rx rx)
        {
            var rates = new mpnGISVectorFeatureSet();
            var columns = rx.Attributes
                .Select(a => (Attribute: a, Source: rx.SourceFeatureSet.Attributes[a.AttributeId ?? ""]))
                .Where(c => c.Source != null)
                .Select(c => (c.Attribute, c.Source, Target: rates.Attributes.Import(c.Source)))
                .ToList();
            columns.ForEach(c => c.Target.Name = mpnGISFeatureAttribute.GetValidAttributeName(c.Attribute.Product.Name));
            foreach (mpnGISFeature zone in rx.SourceFeatureSet)
            {
                mpnGISVectorFeature feature = rates.AddFeature(zone.Geometry);
                columns.ForEach(c => feature[c.Target] = zone.GetRawValue(c.Source));
            }

            string name = rx.DesiredFileName ?? rx.Name ?? string.Join("_", rx.Attributes.Select(a => a.Product.Name));
            Directory.CreateDirectory(RxOutputPath ?? OutputPath);
            string path = Path.Combine(RxOutputPath ?? OutputPath, _fileNames.GetUniqueName(name.AsValidFilename(true)) + ".shp");
            mpnShapefileWriter.Write(path, rates);
            rx.AddOutput(rates);
            foreach (var column in columns)
            {
                column.Attribute.AddOutput(rates);
                column.Attribute.AttributeOutput.FinalPath = path;
            }
        }
    }
}
