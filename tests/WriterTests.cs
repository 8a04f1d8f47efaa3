/*
 * Runs the card writers and exporters of several managers on setup.json and checks the files they
 * leave: per-product or combined shapefiles, KML files for Kinze, and the Trimble folder tree.
 * Write loads the setup unless one is passed, lets a test change the writer configuration first,
 * and returns the new folder with the publish diagnostics. Export does the same for an exporter
 * fed the setup's export form. Rates and KmlRates turn a shapefile column or a KML's TargetRate
 * values into plain arrays for comparison.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using TorraNor.Geometry;
using TorraNor.GIS.Data;
using TorraNor.GIS.DataProviders.Shapefile;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.LandeFen.Host;
using TorraNor.Utilities;
using Xunit;

namespace TorraNor.LandeFen.Tests
{
    /// <summary>The card writers and exporters on the setup file tests/data/Setup/setup.json: its prescription of three zones on the crop zone of North 40 (Corn Seed 30000/32000/34000 seeds/ac, UAN 28 12/15/18 gal/ac) and its fault, Starter without a rate unit on Bottom.</summary>
    public class WriterTests
    {
        /// <summary>
        /// The UAN 28 rates in gal/ac, in the order the three North 40 zones are written. Tests
        /// compare against them exactly, except the unit-conversion test, which scales them.
        /// </summary>
        private static readonly double[] UanRates = { 12, 15, 18 };

        private static Setup Load() => Setup.Load(Path.Combine(AppContext.BaseDirectory, "data", "Setup", "setup.json"));

        /// <summary>
        /// setup ??= Load() gives each call a freshly loaded setup unless the test passes one it
        /// has changed. configure runs before GetCardWriter, so its changes reach the writer.
        /// </summary>
        private static (string Folder, mpnDiagnostics Diagnostics) Write(string manager, Setup setup = null, Action<mpnVRAWriterConfiguration> configure = null)
        {
            setup ??= Load();
            var configuration = new mpnVRAWriterConfiguration();
            configure?.Invoke(configuration);
            string folder = Directory.CreateDirectory(Cards.NewFolder()).FullName;
            return (folder, setup.Publish(Cards.Manager(manager).GetCardWriter(folder, setup.Resources, setup.Products, configuration)));
        }

        private static (string Folder, mpnDiagnostics Diagnostics) Export(string manager, Export export = null)
        {
            string folder = Directory.CreateDirectory(Cards.NewFolder()).FullName;
            // Without an export argument, each call builds its export from a freshly loaded setup.
            return (folder, Setup.Run(Cards.Manager(manager).CreateCardExporter(folder, export ?? Load().ToExport(), null)));
        }

        /// <summary>
        /// Reads every feature of the shapefile in feature order and casts the named column's value
        /// to double.
        /// </summary>
        private static double[] Rates(string shapefile, string column)
        {
            return mpnShapefileReader.ReadIntoGISVectorFeatureSet(shapefile).Select(f => (double)f[column]).ToArray();
        }

        private static double[] KmlRates(string kml)
        {
            // Takes the SimpleData elements named TargetRate in document order. Parsing with the
            // invariant culture means a comma-decimal current culture cannot change the values
            // read.
            return XDocument.Load(kml).Descendants("SimpleData").Where(d => (string)d.Attribute("name") == "TargetRate").Select(d => double.Parse(d.Value, CultureInfo.InvariantCulture)).ToArray();
        }

        [Theory]
        [InlineData("Shapefile", "")]
        [InlineData("AgLeader Shapefile", "")]
        [InlineData("CNH Shapefile", "Shapefile")]
        [InlineData("Deere Shapefile", "Rx")]
        public void ShapefileWritersWriteAFilePerProductWithTheZonesAndRatesAndWarnOfTheProductWithoutRateUnit(string manager, string subfolder)
        {
            Setup setup = Load();
            var (folder, diagnostics) = Write(manager, setup);

            // An empty subfolder makes Path.Combine return the card folder itself, so those
            // managers write at the card's top level.
            string rx = Path.Combine(folder, subfolder);
            var zones = mpnShapefileReader.ReadIntoGISVectorFeatureSet(Path.Combine(rx, "UAN 28.shp"));
            Assert.Equal(UanRates, zones.Select(f => (double)f["UAN_28"]));
            Assert.Equal(new[] { 30000d, 32000, 34000 }, Rates(Path.Combine(rx, "Corn Seed.shp"), "Corn_Seed"));
            // Starter is still written, with its single zone at rate 5, even though it lacks a
            // rate unit; the warning below reports it.
            Assert.Equal(new[] { 5d }, Rates(Path.Combine(rx, "Starter.shp"), "Starter"));
            // Zone acres summed to six decimals equal the boundary acres of the first field, so
            // the zones cover it exactly once.
            Assert.Equal(setup.Resources.Field[0].Boundary.Geometry.Acres, zones.Sum(f => f.Geometry.Acres), 6);
            // The boundary file joins the field and crop-zone names, "North 40 - Corn 2025", and
            // carries the grower in a Grower column.
            Assert.Equal("Jones", mpnShapefileReader.ReadIntoGISVectorFeatureSet(Path.Combine(rx, "North 40 - Corn 2025_Boundary.shp")).Single()["Grower"]);
            Assert.Contains(diagnostics, d => d.Type == mpnDiagnosticType.Warning && d.Message.Contains("'Starter' has no rate unit"));
        }

        [Fact]
        public void ShapefileWritersWriteEachFieldsBoundaryOnceWhateverItsPrescriptions()
        {
            // setup.json with a second prescription on Bottom: a work item more on the field.
            JsonNode json = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "Setup", "setup.json")));
            // Cloning the second prescription and adding it under another name gives Bottom two
            // prescriptions.
            JsonNode second = json["prescriptions"][1].DeepClone();
            second["name"] = "Bottom starter 2";
            json["prescriptions"].AsArray().Add(second);
            // The changed JSON goes into its own new folder and is loaded from there.
            string file = Path.Combine(Directory.CreateDirectory(Cards.NewFolder()).FullName, "setup.json");
            File.WriteAllText(file, json.ToJsonString());
            var (folder, _) = Write("AgLeader Shapefile", Setup.Load(file));

            // Order() sorts the names so the check does not depend on the file system's listing
            // order. Two boundary files are expected, one per field, although Bottom has two
            // prescriptions.
            Assert.Equal(new[] { "Bottom_Boundary.shp", "North 40 - Corn 2025_Boundary.shp" }, Directory.GetFiles(folder, "*_Boundary*.shp").Select(Path.GetFileName).Order());
        }

        [Theory]
        [InlineData("AgLeader Shapefile", "")]
        [InlineData("CNH Shapefile", "Shapefile")]
        [InlineData("Deere Shapefile", "Rx")]
        public void ShapefileExportersWriteEachPrescriptionWithAColumnPerProduct(string manager, string subfolder)
        {
            var (folder, diagnostics) = Export(manager);

            // Exporters report nothing here, whereas the writers warn about Starter.
            Assert.Empty(diagnostics);
            // Exporter files are named by prescription, "North 40 planting" and "Bottom starter",
            // not by product.
            Assert.Equal(UanRates, Rates(Path.Combine(folder, subfolder, "North 40 planting.shp"), "UAN_28"));
            Assert.Equal(new[] { 5d }, Rates(Path.Combine(folder, subfolder, "Bottom starter.shp"), "Starter"));
            Assert.True(File.Exists(Path.Combine(folder, subfolder, "Bottom_Boundary.shp")));
        }

        [Fact]
        public void KinzeWritesAKmlPerProductInGallonsPerAcreAndReportsTheSeedAndTheProductWithoutRateUnit()
        {
            var (folder, diagnostics) = Write("Kinze Blue Vantage");

            // Kinze leaves only UAN 28.kml in the folder. Corn Seed is reported as unsupported,
            // and the second work item, the one with Starter, is reported as an error.
            string kml = Assert.Single(Directory.GetFiles(folder));
            Assert.Equal("UAN 28.kml", Path.GetFileName(kml));
            Assert.Equal(UanRates, KmlRates(kml));
            // The first SchemaData holds, in order: grower, farm, field, product, an empty value,
            // the prescription type, the first rate 12 and its unit.
            Assert.Equal(new[] { "Jones", "Home", "North 40", "UAN 28", "", "Fertilizing Prescription", "12", "gal/ac" }, XDocument.Load(kml).Descendants("SchemaData").First().Elements().Select(e => e.Value));
            // Three polygons, one per zone.
            Assert.Equal(3, XDocument.Load(kml).Descendants("Polygon").Count());
            Assert.Contains(diagnostics, d => d.Message == "Unsupported product prescribed. Corn Seed");
            // The error's Context is built from the second work item's DomainKey.
            Assert.Contains(diagnostics, d => d.Type == mpnDiagnosticType.Error && d.Context == "work item of domain " + Load().WorkItems[1].DomainKey);

            // The Kinze exporter's KML for UAN 28 carries the same three rates as the writer's.
            Assert.Equal(UanRates, KmlRates(Path.Combine(Export("Kinze Blue Vantage").Folder, "UAN 28.kml")));
        }

        [Fact]
        public void KinzeWritesPointDecimalsOnAMachineWithCommaDecimals()
        {
            // The current culture is saved and restored in finally, so the German culture, which
            // writes commas for decimals, does not leak into later tests on the same thread.
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            try
            {
                string kml = Path.Combine(Write("Kinze Blue Vantage").Folder, "UAN 28.kml");

                // The first point must read "-93.624,42.03,0" with point decimals; the commas here
                // are KML's separators between longitude, latitude and altitude.
                Assert.StartsWith("-93.624,42.03,0 ", XDocument.Load(kml).Descendants("coordinates").First().Value.Trim());
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void TrimbleExportsProductsBoundariesAndEachPrescriptionAsItIs()
        {
            // The Trimble exporter lists all three products, Starter included, and writes Bottom's
            // boundary under Smith/River/Bottom without any diagnostic.
            var (folder, diagnostics) = Export("Trimble FMD Application");

            Assert.Empty(diagnostics);
            Assert.Equal(new[] { "[Material]", "Corn Seed", "UAN 28", "Starter" }, File.ReadAllLines(Path.Combine(folder, "Data Dictionary", "Products.txt")));
            Assert.True(File.Exists(Path.Combine(folder, "AgGPS", "Data", "Smith", "River", "Bottom", "Boundary.shp")));
            // The exporter names each prescription file by its prescription, while the writer
            // joins the product names into one file name.
            Assert.Equal(UanRates, Rates(Path.Combine(folder, "AgGPS", "Prescriptions", "North 40 planting.shp"), "UAN_28"));
        }

        [Fact]
        public void TrimbleWritesThePrescriptionOfAWorkItemWithoutTask()
        {
            Setup setup = Load();
            // Nulling TaskKey leaves the first work item without a task; its prescription file is
            // still expected.
            setup.WorkItems[0].WorkOrder.TaskKey = null;

            string folder = Write("Trimble FMD Application", setup).Folder;

            Assert.Equal(UanRates, Rates(Path.Combine(folder, "AgGPS", "Prescriptions", "Corn Seed_UAN 28.shp"), "UAN_28"));
        }

        [Fact]
        public void FileNamesFollowTheConfiguredTemplate()
        {
            // Each placeholder is filled per file: Home, North 40 and UAN 28 give "Home_North
            // 40_UAN 28.shp".
            string folder = Write("Shapefile", configure: c => c.FileNameTemplate = "%FarmName%_%FieldName%_%ProductName%").Folder;

            Assert.Equal(UanRates, Rates(Path.Combine(folder, "Home_North 40_UAN 28.shp"), "UAN_28"));
            // Bottom's Starter file follows the same template, giving River_Bottom_Starter.shp.
            Assert.True(File.Exists(Path.Combine(folder, "River_Bottom_Starter.shp")));
        }

        [Fact]
        public void AllProductsInOneFileWhenConfigured()
        {
            // With "All products on one file", the Deere writer joins Corn Seed and UAN 28 into
            // one shapefile with a column each, and leaves no per-product UAN 28.shp.
            string folder = Write("Deere Shapefile", configure: c => c.Properties.Add(new mpnCardWriterProperty { Name = "RX Files", Value = "All products on one file" })).Folder;

            string file = Path.Combine(folder, "Rx", "Corn Seed_UAN 28.shp");
            Assert.Equal(UanRates, Rates(file, "UAN_28"));
            Assert.Equal(new[] { 30000d, 32000, 34000 }, Rates(file, "Corn_Seed"));
            Assert.False(File.Exists(Path.Combine(folder, "Rx", "UAN 28.shp")));
        }

        [Fact]
        public void KinzeCoarsensACheckerboardSurfaceToAtMost1500Polygons()
        {
            // metersPerDegree is the arc length of one degree on a sphere of radius 6371008.8 m,
            // about 111195 m.
            const double cellSize = 10, metersPerDegree = 6371008.8 * Math.PI / 180;
            Export export = Load().ToExport();
            Rx rx = export.Prescriptions[0];
            mpnRegion boundary = rx.Field.BoundaryGeometry;
            var surface = new mpnGISCartesianSurfaceFeatureSet(boundary, cellSize);
            surface.Attributes.Add("UAN_28", typeof(double), 12, 2, "gal/ac");
            // dy is 10 m expressed in degrees of latitude, about 0.0000899. Dividing by the cosine
            // of latitude 42.032 widens it to about 0.0001211 degrees, so each cell is also about
            // 10 m wide.
            double dy = cellSize / metersPerDegree, dx = dy / Math.Cos(42.032 * Math.PI / 180);
            // The loops cover 0.004° of latitude and 0.008° of longitude from -93.624, 42.030.
            // That gives rows 0 to 44 and columns 0 to 66, so 45 × 67 = 3015 cells, well above the
            // 1500 asserted below.
            for (int row = 0; row * dy < 0.004; row++)
            {
                for (int column = 0; column * dx < 0.008; column++)
                {
                    double x = -93.624 + column * dx, y = 42.030 + row * dy;
                    // (row + column) % 2 alternates 10 and 20 gal/ac in a checkerboard, so cells
                    // that share an edge never share a rate.
                    surface.AddFeature(mpnGeometry.CreatePolygon(new[] { new mpnPoint(x, y), new mpnPoint(x + dx, y), new mpnPoint(x + dx, y + dy), new mpnPoint(x, y + dy) }, false))["UAN_28"] = (row + column) % 2 == 0 ? 10d : 20d;
                }
            }
            Assert.True(surface.Count > 1500);
            rx.SourceFeatureSet = surface;
            // Removing every attribute other than UAN 28 leaves a single product for Kinze to
            // write.
            rx.Attributes.RemoveAll(a => a.Product.Name != "UAN 28");

            string kml = Path.Combine(Export("Kinze Blue Vantage", export).Folder, "UAN 28.kml");

            int polygons = XDocument.Load(kml).Descendants("Polygon").Count();
            // The polygon count must fall between 2 and 1500. At least 2 are needed because both
            // rates have to survive the coarsening, as the next line checks.
            Assert.InRange(polygons, 2, 1500);
            Assert.Equal(new[] { 10d, 20d }, KmlRates(kml).Distinct().OrderBy(r => r));
        }

        [Fact]
        public void RatesAreConvertedToTheControllerUnitAndKinzeUnits()
        {
            const double galPerAcre = 0.10690732; // 1 l/ha
            // Worked: 12, 15 and 18 taken as l/ha become about 1.2829, 1.6036 and 1.9243 gal/ac.
            double[] converted = UanRates.Select(r => r * galPerAcre).ToArray();

            // Zones in l/ha, the product's controller in gal/ac.
            Setup setup = Load();
            // The source column's unit becomes l/ha while the product stays in gal/ac, so the
            // Deere writer must convert each zone value. The comparison allows a difference of
            // 1e-4.
            setup.WorkItems[0].Prescriptions[0].SrcFeatureSet.Attributes["UAN_28"].Unit = "l/ha";
            Assert.Equal(converted, Rates(Path.Combine(Write("Deere Shapefile", setup).Folder, "Rx", "UAN 28.shp"), "UAN_28"), (a, b) => Math.Abs(a - b) < 1e-4);

            // Kinze writes liquids in gal/ac.
            setup = Load();
            // Here the product's AppRateUnit becomes l/ha instead, and the Kinze export is
            // expected to give the same converted gal/ac values.
            setup.Products.Products.Single(p => p.Name == "UAN 28").AppRateUnit = "l/ha";
            Assert.Equal(converted, KmlRates(Path.Combine(Export("Kinze Blue Vantage", setup.ToExport()).Folder, "UAN 28.kml")), (a, b) => Math.Abs(a - b) < 1e-4);
        }
    }
}
