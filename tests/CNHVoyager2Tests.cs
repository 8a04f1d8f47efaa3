/*
 * Checks the CNH Voyager 2 card managers, whose reading, writing and exporting all stop when the
 * SDK refuses its licence. The tests either count logged refusals through a log4net memory
 * appender, or expect a single error diagnostic and an empty folder. A nested subclass of
 * WDTWriter opens the protected prescription steps, so the JSON size limits, zone numbering, grid
 * indexing and culture handling are checked without the SDK. Zones are rectangles sized in metres
 * at latitude 42 and turned into degrees. Safe names are checked last, and crop ids through
 * reflection.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using CNHVoyager2;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Repository.Hierarchy;
using TorraNor.Geometry;
using TorraNor.GIS.Data;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManagers.CNHVoyager2;
using TorraNor.LandeFen.Host;
using TorraNor.Resource.Data;
using TorraNor.Utilities;
using Xunit;

namespace TorraNor.LandeFen.Tests
{
    /// <summary>CNH Voyager 2 (007): every job stops at the SDK's licence check (tests/data/CNHV2 holds a card's *.vy1); the Case IH / New Holland prescription JSON, safe names and crop lookup run without the SDK.</summary>
    public class CNHVoyager2Tests
    {
        private static Setup Load() => Setup.Load(Path.Combine(AppContext.BaseDirectory, "data", "Setup", "setup.json"));

        /// <summary>The errors the job logged from that logger that hold the SDK's refusal.</summary>
        private static int LoggedRefusals(string logger, Action job)
        {
            var memory = new MemoryAppender();
            // The appender goes on the root of the repository for WDTWriter's assembly, so it sees
            // every logger in that repository.
            var repository = (Hierarchy)LogManager.GetRepository(typeof(WDTWriter).Assembly);
            BasicConfigurator.Configure(repository, memory);
            try
            {
                job();
            }
            finally
            {
                // Removing the appender in finally means later tests no longer feed it, even when
                // the job throws.
                repository.Root.RemoveAppender(memory);
            }
            // Only error events from the named logger whose exception is a COMException with
            // HResult CLASS_E_NOTLICENSED are counted.
            return memory.GetEvents().Count(e => e.LoggerName == logger && e.Level == Level.Error
                && e.ExceptionObject is COMException c && c.HResult == CNHV2ClassFactory.CLASS_E_NOTLICENSED);
        }

        private static void AssertRefused(mpnDiagnostics diagnostics, string folder)
        {
            // A refusal yields exactly one diagnostic, an error, and leaves no file anywhere under
            // the folder.
            mpnDiagnostic refusal = Assert.Single(diagnostics);
            Assert.Equal(mpnDiagnosticType.Error, refusal.Type);
            Assert.Contains("licence key was refused", refusal.Message);
            Assert.Empty(Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void ReadingTheCardStopsAtTheRefusedLicenceAndFindsNoData()
        {
            string card = Cards.Copy("CNHV2");
            // The two managers share one reader logger and log one refusal each, hence 2, and
            // neither returns a reader.
            Assert.Equal(2, LoggedRefusals("CNHVoyager2.FieldOpsCardReader", () =>
            {
                Assert.Null(Cards.Manager("CNH Voyager2 Application").GetFieldOpsCardReader(card));
                Assert.Null(Cards.Manager("CNH Voyager2 Harvest").GetFieldOpsCardReader(card));
            }));
        }

        [Fact]
        public void ReadingTheCardsResourcesStopsAtTheRefusedLicence()
        {
            string card = Cards.Copy("CNHV2");
            // Unlike the field-ops reader, the resources reader is still returned, but it has no
            // data and an empty guidance pattern.
            Assert.Equal(1, LoggedRefusals("CNHVoyager2.ResourcesCardReader", () =>
            {
                mpnResourcesCardReader reader = Cards.Manager("CNH Voyager2 Harvest").GetResourcesCardReader(card);
                Assert.False(reader.HasData);
                Assert.Empty(reader.ReadSetup().GuidancePattern);
            }));
        }

        [Theory]
        [InlineData("CNH Voyager2 Application")]
        [InlineData("Case IH")]
        [InlineData("New Holland")]
        public void WritingStopsAtTheRefusedLicenceWithTheWritersDiagnostic(string manager)
        {
            Setup setup = Load();
            string folder = Directory.CreateDirectory(Cards.NewFolder()).FullName;
            AssertRefused(setup.Publish(Cards.Manager(manager).GetCardWriter(folder, setup.Resources, setup.Products, new mpnVRAWriterConfiguration())), folder);
        }

        [Fact]
        public void ExportingStopsAtTheRefusedLicenceWithTheExportersDiagnostic()
        {
            string folder = Directory.CreateDirectory(Cards.NewFolder()).FullName;
            AssertRefused(Setup.Run(Cards.Manager("CNH Voyager2 Application").CreateCardExporter(folder, Load().ToExport(), null)), folder);
        }

        /// <summary>Case IH's and New Holland's writer, its prescription steps open to the tests.</summary>
        private class Writer : WDTWriter
        {
            /// <summary>
            /// Product uses the same key as the data set row added in the constructor, so the
            /// prescribed product finds its UAN 28 row.
            /// </summary>
            private static readonly Guid ProductKey = Guid.NewGuid();

            /// <summary>
            /// The folder is left null by tests that write no file.
            /// </summary>
            public Writer(string folder = null)
                : base(Guid.NewGuid(), folder, null, null, new mpnProductDataSet(), null)
            {
                ProductDataSet.Products.Add(new mpnProductDataSet.ProductsRow { ProductKey = ProductKey, Name = "UAN 28" });
            }

            /// <summary>The prescription's product UAN 28 (rate column "UAN", default rate 10) on the field North 40.</summary>
            public static mpnVRAPrescribedProduct Product(mpnGISFeatureSet featureSet)
            {
                var item = new mpnVRAWorkItem { FieldName = "North 40" };
                var prescription = new mpnVRAPrescription { LayerName = "Rx", SrcFeatureSet = featureSet };
                item.Prescriptions.Add(prescription);
                var product = new mpnVRAPrescribedProduct { ProductKey = ProductKey, Name = "UAN 28", LayerAttribute = "UAN", DefaultRate = 10 };
                prescription.Products.Add(product);
                return product;
            }

            /// <summary>
            /// Returns the feature set that would be written, or throws FormatException when it is
            /// past a limit.
            /// </summary>
            public mpnGISFeatureSet Destination(mpnGISFeatureSet featureSet) => GetDestinationFeatureSetCore(Product(featureSet));

            /// <summary>Writes the prescription's JSON and gives it.</summary>
            public JsonElement Json(mpnGISFeatureSet featureSet)
            {
                ProcessRxProductCore(Product(featureSet), featureSet, "UAN", null, CNHV2ProductForm.PF_Liquid, TorraNor.UOM.mpnUnits.Unknown, TorraNor.UOM.mpnUnits.Unknown);
                // The file is named from the field and the product joined by an underscore, and
                // sits in OutputPath.
                return JsonDocument.Parse(File.ReadAllText(Path.Combine(OutputPath, "North 40_UAN 28.json"))).RootElement;
            }

            public static string SafeName(string name, mpnUniqueNameFactory factory) => GetSafeName(name, factory);
            public static string SafeName(string name) => GetSafeName(name);
        }

        /// <summary>A rectangle of that size in meters, its south-west corner at the point.</summary>
        private static mpnPolygon Rectangle(double west, double south, double width, double height)
        {
            // Metres become degrees by dividing by 111195.08, and eastward also by the cosine of
            // the southern latitude.
            double dy = height / 111195.08, dx = width / 111195.08 / Math.Cos(south * Math.PI / 180);
            return mpnGeometry.CreatePolygon(new[] { new mpnPoint(west, south), new mpnPoint(west + dx, south), new mpnPoint(west + dx, south + dy), new mpnPoint(west, south + dy) }, false);
        }

        /// <summary>Zones of the rates from west to east, each 40 m wide and 100 m long.</summary>
        private static mpnGISVectorFeatureSet Zones(params double[] rates)
        {
            var zones = new mpnGISVectorFeatureSet();
            zones.Attributes.Add("UAN", typeof(double), 12, 2, "gal/ac");
            // The same 40 m width in degrees at latitude 42, so each zone starts where the
            // previous one ends.
            double width = 40 / 111195.08 / Math.Cos(42 * Math.PI / 180);
            for (int i = 0; i < rates.Length; i++)
                zones.AddFeature(Rectangle(-93 + i * width, 42, 40, 100))["UAN"] = rates[i];
            return zones;
        }

        private static mpnGISSurfaceFeatureSet Surface(mpnGISFeatureSet zones, double cellSize)
        {
            // Builds a grid of square cells of that size over the zones' extent and fills it from
            // the zones by the merger.
            var surface = new mpnGISCartesianSurfaceFeatureSet(zones.Geometry, cellSize);
            new mpnGISSpatialMerger(surface.Constraint).Merge(surface, zones);
            return surface;
        }

        [Fact]
        public void ThePrescriptionJsonTakesAtMost100000CellsAtLeast25RowsAndColumnsAndAtMost1000Polygons()
        {
            var writer = new Writer();
            // Three 40 m zones span 120 m by 100 m. With 4 m cells that is 30 columns by 25 rows,
            // inside the limits, so the same set comes back.
            mpnGISSurfaceFeatureSet cells = Surface(Zones(12, 15, 18), 4);
            Assert.Same(cells, writer.Destination(cells));
            // With 5 m cells there are only 24 columns by 20 rows, fewer than 25.
            Assert.Throws<FormatException>(() => writer.Destination(Surface(Zones(12, 15, 18), 5)));

            var large = new mpnGISVectorFeatureSet();
            large.Attributes.Add("UAN", typeof(double), 12, 2);
            large.AddFeature(Rectangle(-93, 42, 2000, 2000))["UAN"] = 15d;
            // A 2000 m square in 6 m cells is about 333 by 333, over 110,000 cells.
            Assert.Throws<FormatException>(() => writer.Destination(Surface(large, 6)));

            mpnGISVectorFeatureSet zones = Zones(Enumerable.Repeat(12d, 1000).ToArray());
            // 1000 polygons is the most allowed; the 1001st added next makes it throw.
            Assert.Same(zones, writer.Destination(zones));
            zones.AddFeature(Rectangle(-92, 42, 10, 10))["UAN"] = 12d;
            Assert.Throws<FormatException>(() => writer.Destination(zones));
        }

        [Fact]
        public void ThePrescriptionJsonHasAZonePerRateAndTheZonesAsGeoJson()
        {
            string folder = Directory.CreateDirectory(Cards.NewFolder()).FullName;
            // The fourth zone repeats 12, to show that a repeated rate keeps its first zone
            // number.
            JsonElement json = new Writer(folder).Json(Zones(12, 15, 18, 12));

            Assert.Equal("Polygon", json.GetProperty("prescription type").GetString());
            Assert.Equal("North 40", json.GetProperty("field name").GetString());
            JsonElement rx = json.GetProperty("prescription");
            Assert.Equal("North 40_UAN 28", rx.GetProperty("name").GetString());
            Assert.Equal("Liquid", rx.GetProperty("product form").GetString());
            // A "default" zone holding the product's DefaultRate of 10 comes first, then the rates
            // numbered in the order they are first seen.
            Assert.Equal(new[] { ("default", 10d), ("1", 12d), ("2", 15d), ("3", 18d) },
                rx.GetProperty("zones").EnumerateObject().Select(z => (z.Name, z.Value.GetProperty("value").GetDouble())));
            // Each GeoJSON feature keeps its own polygon and names its rate's zone, so the fourth
            // feature reuses zone 1.
            Assert.Equal(new[] { "1", "2", "3", "1" },
                rx.GetProperty("geojson").GetProperty("features").EnumerateArray().Select(f => f.GetProperty("properties").GetProperty("zone").GetString()));
        }

        [Fact]
        public void ThePrescriptionJsonOfCellsGivesTheGridAndEachCellsIndexInItsZone()
        {
            string folder = Directory.CreateDirectory(Cards.NewFolder()).FullName;
            mpnGISSurfaceFeatureSet cells = Surface(Zones(12, 15, 18), 4);
            JsonElement rx = new Writer(folder).Json(cells).GetProperty("prescription");

            JsonElement grid = rx.GetProperty("grids");
            Assert.Equal(cells.NumXCells, grid.GetProperty("ncols").GetInt32());
            Assert.Equal(cells.NumYCells, grid.GetProperty("nrows").GetInt32());
            var zones = rx.GetProperty("zones").EnumerateObject().ToDictionary(z => z.Value.GetProperty("value").GetDouble(), z => z.Value.GetProperty("index").EnumerateArray().Select(i => i.GetInt32()).ToList());
            // Together the zones' index lists hold each cell number from 1 to ncols × nrows
            // exactly once.
            Assert.Equal(Enumerable.Range(1, cells.NumXCells * cells.NumYCells), zones.Values.SelectMany(i => i).OrderBy(i => i));
            Assert.All(new[] { 12d, 15d, 18d }, rate => Assert.Equal(cells.Count(c => (double)c["UAN"] == rate), zones[rate].Count));

            CultureInfo culture = CultureInfo.CurrentCulture;
            // German culture formats decimals with a comma. The JSON must still carry 12.5 as a
            // number and give the same column width as the invariant run.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                JsonElement german = new Writer(Directory.CreateDirectory(Cards.NewFolder()).FullName).Json(Surface(Zones(12.5, 15, 18), 4)).GetProperty("prescription");
                Assert.Contains(12.5, german.GetProperty("zones").EnumerateObject().Select(z => z.Value.GetProperty("value").GetDouble()));
                Assert.Equal(grid.GetProperty("colwidth").GetDouble(), german.GetProperty("grids").GetProperty("colwidth").GetDouble());
            }
            finally
            {
                // Restored in finally so a failed assertion does not leave German culture set for
                // later tests.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void SafeNamesAreCutTo18CharactersAndMadeUniqueByTheirFactory()
        {
            // The factory remembers the names it has given, and is limited to 18 characters.
            var factory = new mpnUniqueNameFactory(18);
            Assert.Equal("North 40 east of t", Writer.SafeName("North 40 east of the creek", factory));
            // A second name with the same 18-character prefix gets a suffix, cut further so "_2"
            // still fits within 18.
            Assert.Equal("North 40 east of_2", Writer.SafeName("North 40 east of the road", factory));
            // Without a factory only the cut is made, so the same prefix comes back unchanged.
            Assert.Equal("North 40 east of t", Writer.SafeName("North 40 east of the road"));
            Assert.Equal("Bottom", Writer.SafeName("Bottom", factory));
        }

        [Fact]
        public void CropNamesGiveCnhCropIdsAndTheIdsTheCnhCrops()
        {
            // FindCNHCropID is a non-public instance method of BaseCardWriter, called here through
            // reflection on a Writer.
            MethodInfo findCropId = typeof(BaseCardWriter).GetMethod("FindCNHCropID", BindingFlags.NonPublic | BindingFlags.Instance, new[] { typeof(string) });
            int CropId(string name) => (int)findCropId.Invoke(new Writer(), new object[] { name });

            Assert.Equal(0, CropId("Soybeans"));
            Assert.Equal(1, CropId("Corn"));
            // Quinoa gets 54, the id whose crop is named None; id 75 has no crop at all.
            Assert.Equal(54, CropId("Quinoa"));
            Assert.Equal("Beans-Soybeans", Globals.Instance.Crops[0].Name);
            Assert.Equal("Corn", Globals.Instance.Crops[1].Name);
            Assert.Equal("None", Globals.Instance.Crops[54].Name);
            Assert.Null(Globals.Instance.Crops[75]);
        }
    }
}
