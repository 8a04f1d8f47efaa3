/*
 * Checks the AgLeader TGT and Insight writers on the shared setup. Most tests load setup.json,
 * publish it through a card manager chosen by name into a fresh folder, and read back what was
 * written. TGT output is checked byte by byte: header text, checksum and cell codes. Insight
 * output is checked through its AgLeader.msf XML and the per-product .irx JSON. The encoding test
 * drives TGTWriter directly, and the last test builds an export with 400 zones to push one Insight
 * layer past its index limit.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using TorraNor.Geometry;
using TorraNor.GIS.Data;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.LandeFen.CardManagers.AgLeader;
using TorraNor.LandeFen.Host;
using TorraNor.Utilities;
using Xunit;

namespace TorraNor.LandeFen.Tests
{
    /// <summary>The AgLeader TGT and Insight writers (002) on tests/data/Setup/setup.json: UAN 28 at 12/15/18 gal/ac and Corn Seed at 30000/32000/34000 seeds/ac on North 40, Starter (no rate unit) on Bottom.</summary>
    public class AgLeaderWriterTests
    {
        private static Setup Load() => Setup.Load(Path.Combine(AppContext.BaseDirectory, "data", "Setup", "setup.json"));

        /// <summary>
        /// Returns the output folder together with the diagnostics that Setup.Publish collected.
        /// Each call loads its own Setup and writes into a new folder from Cards.NewFolder.
        /// </summary>
        private static (string Folder, mpnDiagnostics Diagnostics) Write(string manager)
        {
            Setup setup = Load();
            string folder = Directory.CreateDirectory(Cards.NewFolder()).FullName;
            return (folder, setup.Publish(Cards.Manager(manager).GetCardWriter(folder, setup.Resources, setup.Products, new mpnVRAWriterConfiguration())));
        }

        /// <summary>
        /// Gives the first entry of the file's Layers array, which is the only layer these tests
        /// inspect.
        /// </summary>
        private static JsonElement Layer(string irx) => JsonDocument.Parse(File.ReadAllText(irx)).RootElement.GetProperty("Layers")[0];

        [Fact]
        public void TgtWritesARasterPerProductWithHeaderChecksumAndEncodedRates()
        {
            var (folder, diagnostics) = Write("AgLeader TGT");

            Assert.Equal(new[] { "Jones-Home-North 40 - Corn 2025-Corn Seed.tgt", "Jones-Home-North 40 - Corn 2025-UAN 28.tgt", "Smith-River-Bottom-Starter.tgt" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
            string file = Path.Combine(folder, "Jones-Home-North 40 - Corn 2025-UAN 28.tgt");
            byte[] bytes = File.ReadAllBytes(file);
            // The first 144 bytes are the header text, read as one char per byte.
            string header = new string(bytes.Take(144).Select(b => (char)b).ToArray());
            Assert.StartsWith("AG LEADER TECHNOLOGY", header);
            Assert.Contains("PF3000 TARGET RASTER", header);
            // The ushort at offset 144 must equal the sum of every byte from offset 146 on, cast
            // to ushort so the sum wraps modulo 65536.
            Assert.Equal(BitConverter.ToUInt16(bytes, 144), (ushort)bytes.Skip(146).Sum(b => b));

            var tgt = new TGTWriter(file);
            // Unit 4 is the code the gal/ac UAN product gets, matching the gallons writer in the
            // encoding test.
            Assert.Equal(4, tgt.Unit);
            Assert.Equal((42.03, -93.624), (Math.Round(tgt.Latitude, 6), Math.Round(tgt.Longitude, 6)));
            // The file is 146 bytes, then 126 more, then one byte per cell, so the cells start at
            // offset 272.
            Assert.Equal(146 + 126 + tgt.NumXCells * tgt.NumYCells, bytes.Length);
            byte[] cells = bytes.Skip(272).ToArray();
            Assert.Equal(new byte[] { 0, 1, 128, 255 }, cells.Distinct().OrderBy(c => c));
            // a code decodes to code × slope + offset: 12, 15 and 18 gal/ac
            Assert.Equal(new[] { 12d, 15, 18 }, new[] { 1, 128, 255 }.Select(c => Math.Round((c * tgt.EncodedSlope + tgt.EncodedOffset) * 1e-4)));
            // Starter still gets a .tgt file here, because TGT reports its missing rate unit only
            // as a warning.
            Assert.Contains(diagnostics, d => d.Type == mpnDiagnosticType.Warning && d.Message.Contains("'Starter' has no rate unit"));

            // a prescription of the same name as one written is written beside it, not over it
            Setup twice = Load();
            // Repeating the first work item makes its file names a second time. The count of 5 is
            // the three files plus two more, one for each of that item's two products.
            twice.WorkItems.Add(twice.WorkItems[0]);
            string again = Directory.CreateDirectory(Cards.NewFolder()).FullName;
            twice.Publish(Cards.Manager("AgLeader TGT").GetCardWriter(again, twice.Resources, twice.Products, new mpnVRAWriterConfiguration()));
            Assert.Equal(5, Directory.GetFiles(again).Length);
        }

        [Fact]
        public void InsightWritesBoundariesPrescriptionsAndTheSetupFile()
        {
            var (folder, diagnostics) = Write("AgLeader Insight Application");

            XDocument msf = XDocument.Load(Path.Combine(folder, "AgLeader.msf"));
            Assert.Equal(new[] { "Jones", "Smith" }, msf.Root.Elements("Grower").Select(g => (string)g.Attribute("Name")));
            Assert.Equal(new[] { "North_40", "North_40_-_Corn_2025", "Bottom" }, msf.Descendants("Field").Select(f => (string)f.Attribute("Name")));
            // Each FileItem's filePath is relative to the card folder and must name a written
            // file.
            Assert.All(msf.Descendants("FileItem"), f => Assert.True(File.Exists(Path.Combine(folder, (string)f.Attribute("filePath")))));
            Assert.Equal(new[] { "Corn Seed", "UAN 28", "Starter" }, msf.Root.Elements("Product").Select(p => (string)p.Attribute("Name")));

            JsonElement uan = Layer(Path.Combine(folder, "UAN 28.irx"));
            Assert.Equal("ALDimension_Volume", uan.GetProperty("Dimension").GetString());
            double[] rates = uan.GetProperty("IndexedRates").EnumerateObject().Select(r => r.Value.GetDouble()).ToArray();
            // A cell value i names the i-th entry of IndexedRates, hence rates[i - 1]. Values 0
            // and 1 are left out, and the remaining cells must give exactly the three UAN rates.
            Assert.Equal(new[] { 12d, 15, 18 }, uan.GetProperty("Cells").EnumerateArray().SelectMany(r => r.EnumerateArray()).Select(i => i.GetInt32()).Where(i => i > 1).Distinct().Select(i => rates[i - 1]).OrderBy(r => r));
            Assert.True(File.Exists(Path.Combine(folder, "Corn Seed.irx")));
            // Insight reports the unitless Starter as an error, where TGT only warns, yet Starter
            // is still listed among the msf products.
            Assert.Contains(diagnostics, d => d.Type == mpnDiagnosticType.Error && d.Message.Contains("'Starter' has no rate unit"));
        }

        [Fact]
        public void TgtRatesAreEncodedFrom1To255BetweenTheLeastAndGreatestRate()
        {
            var gallons = new TGTWriter(4, 12, 18, 15);
            // The least rate maps to 1 and the greatest to 255, linearly, with values outside
            // clamped. For example, 15 is halfway between 12 and 18, so it encodes as 1 + 0.5 ×
            // 254 = 128; 0 clamps to 1 and 100 clamps to 255.
            Assert.Equal(new byte[] { 1, 1, 128, 255, 255 }, new[] { 0d, 12, 15, 18, 100 }.Select(gallons.Encode));

            // seeds are encoded in thousands
            var seeds = new TGTWriter(1, 30000, 34000, 32000);
            Assert.Equal(new byte[] { 1, 128, 255 }, new[] { 30000d, 32000, 34000 }.Select(seeds.Encode));
            // When the least and greatest rates are equal there is no span to scale over, and the
            // code is 1.
            Assert.Equal(1, new TGTWriter(0, 5, 5, 5).Encode(5));
        }

        [Fact]
        public void AnInsightPrescriptionIndexesAtMost253RatesAndGivesOthersTheNearest()
        {
            // 400 zones on North 40, each rate 3 % above the last
            Export export = Load().ToExport();
            Rx rx = export.Prescriptions[0];
            // Only UAN 28 is kept on the first prescription, and its source becomes a 20 by 20
            // grid of rectangles, each 0.0004° by 0.0002°.
            rx.Attributes.RemoveAll(a => a.Product.Name != "UAN 28");
            var zones = new mpnGISVectorFeatureSet();
            zones.Attributes.Add("UAN_28", typeof(double), 12, 2, "gal/ac");
            for (int i = 0; i < 400; i++)
            {
                double x = -93.624 + i % 20 * 0.0004, y = 42.030 + i / 20 * 0.0002;
                // Zone i gets 10 × 1.03^i, so all 400 rates differ, well past the 253 the index
                // can hold.
                zones.AddFeature(mpnGeometry.CreatePolygon(new[] { new mpnPoint(x, y), new mpnPoint(x + 0.0004, y), new mpnPoint(x + 0.0004, y + 0.0002), new mpnPoint(x, y + 0.0002) }, false))["UAN_28"] = 10 * Math.Pow(1.03, i);
            }
            rx.SourceFeatureSet = zones;
            string folder = Directory.CreateDirectory(Cards.NewFolder()).FullName;
            Setup.Run(Cards.Manager("AgLeader Insight Application").CreateCardExporter(folder, export, null));

            JsonElement layer = Layer(Path.Combine(folder, "UAN 28.irx"));
            int[] indexes = layer.GetProperty("IndexedRates").EnumerateObject().Select(r => int.Parse(r.Name)).ToArray();
            // The keys run from 1 to 253 with no gap, even though 400 distinct rates were given.
            Assert.Equal(Enumerable.Range(1, 253), indexes);
            double[] rates = layer.GetProperty("IndexedRates").EnumerateObject().Select(r => r.Value.GetDouble()).ToArray();
            Assert.Equal(rates.OrderBy(r => r), rates);
            // the greatest zones' rates are past the index: their cells get its greatest rate
            int[][] cells = layer.GetProperty("Cells").EnumerateArray().Select(r => r.EnumerateArray().Select(i => i.GetInt32()).ToArray()).ToArray();
            // The cell in the second-to-last row and third-to-last column lies in a zone whose
            // rate is past the index, and it maps to 253, the last index.
            Assert.Equal(253, cells[cells.Length - 2][cells[0].Length - 3]);
        }
    }
}
