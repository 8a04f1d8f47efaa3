/*
 * Turns each prescription in the Export into binary TGT target files, one per prescription
 * attribute whose surface has features. Initialize readies the Export and creates OutputPath.
 * Execute walks Export.Prescriptions, turns each source feature set into a surface grid, reads a
 * rate for every cell and passes the grid to TGTWriter. An exception during this work stops the
 * remaining prescriptions and comes back as one fatal diagnostic instead of being thrown. A
 * counter kept for the exporter's lifetime gives clashing file names a numeric suffix.
 */
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.GIS.Data;
using TorraNor.Utilities;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UOM;
using System;
using System.Collections.Generic;
using System.IO;
using Rx = TorraNor.LandeFen.CardManager.Exporter.Rx;

namespace TorraNor.LandeFen.CardManagers.AgLeader
{
    public class TGTCardExporter : ICardExporter
    {
        /// <summary>
        /// Goes up by one each time a target path already exists and is inserted before the .tgt
        /// extension. It never resets, so the suffixes keep growing across every file this exporter
        /// writes: the first clash gets 1 and the next clash, on any name, gets 2.
        /// </summary>
        private int _duplicateFileIndex;

        public TGTCardExporter(string outputPath, Export export = null)
        {
            OutputPath = outputPath;
            // A null export is replaced by a new Export, so Initialize and Execute always have one
            // to use.
            Export = export ?? new Export();
        }

        public Export Export { get; private set; }
        public string OutputPath { get; private set; }

        /// <summary>
        /// Complete does no work and returns an empty diagnostics set.
        /// </summary>
        public mpnDiagnostics Complete() { return new mpnDiagnostics(); }

        public mpnDiagnostics Execute()
        {
            var diags = new mpnDiagnostics();

            try
            {
                // Prescriptions are handled in order. If one throws, the loop ends, files already
                // written stay on disk and the later prescriptions are skipped.
                foreach (var rx in Export.Prescriptions)
                    CreateRx(rx, rx.Field);
            }
            catch (Exception ex)
            {
                diags.Add(mpnDiagnosticType.Fatal, "Error Writing TGT File(s)", exception: ex);
            }

            return diags;
        }


        /// <summary>
        /// The flag goes to Export.Initialize unchanged. The output folder is created here and
        /// again for each file in AddRxProduct.
        /// </summary>
        public mpnDiagnostics Initialize(bool requestIsPrepopulated = true)
        {
            Export.Initialize(requestIsPrepopulated);
            Directory.CreateDirectory(OutputPath);
            return new mpnDiagnostics();
        }

        private void CreateRx(Rx rx, Field field)
        {
            // A prescription without a source feature set writes no file and adds no diagnostic.
            if (rx.SourceFeatureSet != null)
            {
                mpnGISFeatureSet surfaceFeatureSet = null;
                // make sure surface uses 30 ft cells
                if (!(rx.SourceFeatureSet is mpnGISSurfaceFeatureSet))
                {
                    // 30 ft cells in meters
                    const double meters = 9.144;

                    // A source that is not a surface is resampled: a cartesian grid is built over
                    // the field boundary and the source features are spatially merged into its
                    // cells.
                    var newSurface = new mpnGISCartesianSurfaceFeatureSet(rx.Field.BoundaryGeometry, meters);
                    var merger = new mpnGISSpatialMerger(newSurface.Constraint);
                    merger.Merge(newSurface, rx.SourceFeatureSet);

                    surfaceFeatureSet = newSurface;
                }
                else
                {
                    // A source that is already a surface keeps its own cell size and is not
                    // regridded.
                    surfaceFeatureSet = rx.SourceFeatureSet;
                }

                // The surface is recorded as the prescription's output before any file is written.
                rx.AddOutput(surfaceFeatureSet);

                var folderpaths = new List<string>();

                foreach (var rxAttribute in rx.Attributes)
                {
                    // create rx card

                    var folderpath = AddRxProduct(field, rxAttribute, surfaceFeatureSet);

                    if (folderpath != null)
                        folderpaths.Add(folderpath);
                }

            }
        }


        /// <summary>
        /// Writes one TGT file for one attribute and returns its full path, or null when the
        /// surface has no features. The cast needs a surface feature set; if it fails, the
        /// exception reaches Execute, which reports it as fatal.
        /// </summary>
        private string AddRxProduct(Field field, RxAttribute rxAttribute, mpnGISFeatureSet featureSet)
        {
            var surfaceFeatureSet = (mpnGISSurfaceFeatureSet)featureSet;

            var attributeId = rxAttribute.AttributeId;

            if (surfaceFeatureSet.Count > 0)
            {
                // unit
                var numerator = mpnUOM.GetUOM(surfaceFeatureSet.Attributes[attributeId].Unit).Numerator;

                int unit;

                // Maps the numerator of the attribute's unit to the code TGTWriter stores, and any
                // numerator not listed gives 0. The code also sets the writer's Scale, so billion
                // seeds (code 1) is scaled by 1000.
                if (numerator == mpnUnits.USBushel)
                    unit = 3;
                else if (numerator == mpnUnits.USGallon)
                    unit = 4;
                else if (numerator == mpnUnits.USOunce)
                    unit = 5;
                else if (numerator == mpnUnits.USPound)
                    unit = 6;
                else if (numerator == mpnUnits.USQuart)
                    unit = 6;
                else if (numerator == mpnUnits.USPint)
                    unit = 2;
                else if (numerator == mpnUnits.USTon)
                    unit = 7;
                else if (numerator == mpnUnits.USBillionSeeds)
                    unit = 1;
                else
                    unit = 0;

                // cell size and origin (lower left corner of the surface extent)
                var deltaLongitude = Math.Round(surfaceFeatureSet.Extent.XSpan / surfaceFeatureSet.NumXCells, 6);
                // Cell size is the extent span divided by the cell count, rounded to six decimals
                // to match the 1e-06 resolution TGTWriter writes. For example, an XSpan of 0.01
                // over 40 cells gives 0.00025.
                var deltaLatitude = Math.Round(surfaceFeatureSet.Extent.YSpan / surfaceFeatureSet.NumYCells, 6);

                var latitude = surfaceFeatureSet.Extent.MinY;
                var longitude = surfaceFeatureSet.Extent.MinX;
                var defaultRate = 0d;
                var stats = surfaceFeatureSet.Attributes[attributeId].GetStats();
                // An explicit default rate is used when given. Otherwise the attribute's weighted
                // average from its statistics is used.
                if (rxAttribute.DefaultRate.HasValue)
                    defaultRate = rxAttribute.DefaultRate.Value;
                else
                    defaultRate = stats.WeightedAverage;

                // NaN marks cells outside the field. TGTWriter writes NaN as byte 0, so without an
                // explicit out-of-field rate those cells become 0.
                var outOfFieldRate = double.NaN;
                if (rxAttribute.OutOfFieldRate.HasValue)
                    outOfFieldRate = rxAttribute.OutOfFieldRate.Value;

                var rates = new double[surfaceFeatureSet.NumYCells * surfaceFeatureSet.NumXCells];

                // Rates are stored row by row, with j as the row and i as the column, at index j *
                // NumXCells + i. On a 10-column grid, cell i=3, j=2 lands at 23. Missing or
                // out-of-field cells take the out-of-field rate, and in-field cells with no value
                // take the default.
                for (var j = 0; j < surfaceFeatureSet.NumYCells; j++)
                {
                    for (var i = 0; i < surfaceFeatureSet.NumXCells; i++)
                    {
                        var feature = surfaceFeatureSet[i, j];

                        var rate = defaultRate;
                        if (feature == null || feature.CellType == mpnSurfaceCellType.OutOfField)
                        {
                            rate = outOfFieldRate;
                        }
                        else
                        {
                            // get rate
                            if (feature[attributeId] == null)
                                rate = defaultRate;
                            else
                                rate = (double)feature[attributeId];
                        }

                        rates[j * surfaceFeatureSet.NumXCells + i] = rate;
                    }

                }

                var farm = Export.ResourceCatalog.GetFarmByField(field);
                var grower = Export.ResourceCatalog.GetGrowerByField(field);

                // A desired file name replaces the grower-farm-field-product name. Either may
                // include folder parts under OutputPath, so the parent folder is created next.
                var name = rxAttribute.DesiredFileName ?? string.Concat(grower.Name, "-", farm.Name, "-", field.Name, "-", rxAttribute.Product.Name);
                var fullpath = Path.Combine(OutputPath, name) + ".tgt";

                Directory.CreateDirectory(Path.GetDirectoryName(fullpath));

                // On a clash the counter goes before the extension, so Rx.tgt becomes Rx1.tgt.
                if (File.Exists(fullpath))
                    fullpath = Path.GetFullPath(fullpath).Replace(".tgt", ++_duplicateFileIndex + ".tgt");

                // The field name is cut to 8 characters and the attribute id, not the product
                // name, to 11. TGTWriter then applies its own limits of 9 and 12.
                var fieldNameForTgtExport = field.Name.Left(8);
                var productNameForTgtExport = rxAttribute.AttributeId.Length <= 11 ? rxAttribute.AttributeId : rxAttribute.AttributeId.Substring(0, 11);
                // writer
                var writer = new TGTWriter(unit, stats.Min, stats.Max, defaultRate)
                {
                    FieldName = fieldNameForTgtExport, ProductName = productNameForTgtExport, Longitude = longitude, Latitude = latitude, DeltaLongitude = deltaLongitude, DeltaLatitude = deltaLatitude,
                    NumXCells = surfaceFeatureSet.NumXCells, NumYCells = surfaceFeatureSet.NumYCells, Rates = rates
                };
                // TGTWriter builds its scale from the attribute's min and max statistics. A
                // default or out-of-field rate outside that range is clamped when encoded, and
                // only NaN becomes 0.
                writer.Write(fullpath);

                return fullpath;
            }

            return null;
        }
    }
}
