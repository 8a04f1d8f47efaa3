/*
 * Tests for four card managers. Each copies a sample card, reads it through the manager's
 * field-ops reader and checks the sites, sensor columns, components and products it yields, and
 * that archiving copies the card once. The ISOXML tests first edit the copied task files to bring
 * out maker-specific handling, split per task and patched copies. Other tests edit the copied JSON
 * logs to cover records without a status, missing monitor values and logged data without records.
 * The writer and exporter tests publish a saved setup to a fresh folder and read back the setup,
 * boundary and prescription files.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using TorraNor.FieldOps;
using TorraNor.FieldOps.FCD;
using TorraNor.GIS.DataProviders.Shapefile;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Host;
using TorraNor.Utilities;
using Xunit;

namespace TorraNor.LandeFen.Tests
{
    /// <summary>The ADAPT card managers (001 ADM, 005 Climate, 010 ISOXML, 011 20|20 Gen 3) on the plain-form cards tests/data/ADM,
    /// Climate, ISOXML and PP2020, and their writers on the setup file.</summary>
    public class ADAPTTests
    {
        /// <summary>
        /// Display names that Cards.Manager looks the managers up by; the theories reuse them as
        /// inline data.
        /// </summary>
        private const string Adm = "ADAPT ADM Card Manager";
        private const string Climate = "Climate Card Manager";
        private const string IsoXml = "ISOXML Card Manager";
        private const string PP = "Precision Planting 20|20 Card Manager";

        /// <summary>
        /// Reads a fresh copy of the card and flattens every field operation's regions into one
        /// array. The test fails if any result carries errors, so a card that reads only in part
        /// cannot pass.
        /// </summary>
        private static mpnOpRegionRow[] Regions(string manager, string card)
        {
            mpnFieldOpsCardReader reader = Cards.Manager(manager).GetFieldOpsCardReader(Cards.Copy(card));
            var results = reader.Process(null).ToList();
            Assert.All(results, r => Assert.Empty(r.Errors));
            return results.SelectMany(r => r.FieldOps.GetAllOpRegions()).ToArray();
        }

        /// <summary>
        /// A sensor's value at each site, found through the column index the sensor use records.
        /// First throws when no sensor has that name, so a renamed sensor fails loudly rather than
        /// yielding nulls.
        /// </summary>
        private static double?[] Values(mpnOpRegionRow region, string sensor)
        {
            int column = region.SensorValues.First(v => v.Name == sensor).FCDIndex;
            return region.FCD.Select(s => s[column]).ToArray();
        }

        [Fact]
        public void AdmDerivesTheGrainFlowFromTheMassOfEachRecordAndLeavesOutLoggedDataWithoutOperations()
        {
            // The card lists exactly one file, keyed by this id rather than by a path.
            Assert.Equal("0d7a4c1e-5f62-4b8a-9c3d-2e1f0a9b8c7d", Assert.Single(Cards.Manager(Adm).GetFieldOpsCardReader(Cards.Copy("ADM")).Files).Key);
            mpnOpRegionRow region = Assert.Single(Regions(Adm, "ADM"));

            // The second half of the first assertion below is the last of these six records.
            Assert.Equal(6, region.FCD.Count);
            // The header is off at the last record: no values, and not mappable.
            Assert.Equal(new double?[] { 18.2, 18.4, 18.1, 17.9, 18.0, null }, Values(region, "vrHarvestMoisture"));
            Assert.False(region.FCD[5].Mappable);
            // No vrYieldWetMassFlow: the flow is the mass logged over the site's seconds, and it, not the mass, fills the crop's container.
            double?[] mass = Values(region, "vrYieldWetMass"), flow = Values(region, "DerivedGrainFlow");
            // Nullable division carries a null mass through to a null flow, so the check also
            // holds at the site with the header off. Each expected flow is the mass divided by
            // that site's own duration.
            Assert.All(region.FCD.Select((s, i) => (s, i)), p => Assert.Equal(mass[p.i] / p.s.Duration, flow[p.i]));
            Assert.Equal("GrainFlow", region.SensorUses.Single(u => u.IsProductSensor).Classification);
            Assert.Equal(new[] { "Commodity=Corn", "Variety=P1197AM" }, region.TaskPropertyUses.Where(p => p.Name == "Commodity" || p.Name == "Variety").Select(p => $"{p.Name}={p.Value}"));
            // Widths here are in centimetres: 1219.2 cm is 12.192 m.
            Assert.Equal(1219.2, region.FCD[1].Width, 6);
        }

        [Fact]
        public void IsoXmlReadsEachTaskWithTheSprayersBoomAndSectionsFromItsDeviceElements()
        {
            // One reader file per task, and the regions come back in that order: the first is the
            // spraying, the second the harvest.
            Assert.Equal(new[] { "TASKDATA:TSK1", "TASKDATA:TSK2" }, Cards.Manager(IsoXml).GetFieldOpsCardReader(Cards.Copy("ISOXML")).Files.Select(f => f.Key));
            mpnOpRegionRow[] regions = Regions(IsoXml, "ISOXML");

            mpnOpRegionRow spraying = regions[0];
            // The boom is 18.288 m, and its two sections are each half of it at 9.144 m; section
            // names add ":1:n" to the boom's name.
            Assert.Equal(new[] { ("Fertilizer_UAN 28", 18.288), ("Fertilizer_UAN 28:1:0", 9.144), ("Fertilizer_UAN 28:1:1", 9.144) }, spraying.ComponentUses.Select(c => (c.Name, c.Width)));
            Assert.Equal(new double?[] { 148, 150, 151, 149, 152, 150, 150, 147 }, Values(spraying, "vrAppRateVolumeActual"));
            // Section 2 is off at the sixth and seventh records: half the boom.
            Assert.Equal(new[] { 1828.8, 1828.8, 1828.8, 1828.8, 1828.8, 914.4, 914.4, 1828.8 }, spraying.FCD.Select(s => Math.Round(s.Width, 1)));
            // Compared to six decimal places.
            Assert.Equal(42.030015, spraying.FCD[1].Latitude, 6);
            Assert.Equal("UAN 28", spraying.ProductUses.Single().Name);

            mpnOpRegionRow harvest = regions[1];
            Assert.Equal(new double?[] { 8.1, 8.4, 8.9, 9.2, 8.8, 8.6 }, Values(harvest, "vrYieldWetMassFlow"));
            Assert.Equal("Corn", harvest.SrcCropName);
        }

        [Fact]
        public void ClimateSkipsThe2020ModelAndSpreadsTruncatedAndLateTimestamps()
        {
            // Two files are listed, although the archive theory below counts three copied files
            // for this card.
            Assert.Equal(2, Cards.Manager(Climate).GetFieldOpsCardReader(Cards.Copy("Climate")).Files.Count);
            mpnOpRegionRow[] regions = Regions(Climate, "Climate");

            // Planting: pairs of records share a time 2 s apart; spread, each is a site a second after the last.
            Assert.Equal(Enumerable.Range(0, 12).Select(i => (double)i), regions[0].FCD.Select(s => s.UTC - regions[0].FCD[0].UTC));
            Assert.Equal("Climate Corp", regions[0].MonitorBrand);
            // Spraying at 5 Hz: the record stamped 1.2 s for 1.0 s is moved back, so the second site starts on the second.
            Assert.Equal(new[] { 0d, 1, 2, 3 }, regions[1].FCD.Select(s => Math.Round(s.UTC - regions[1].FCD[0].UTC, 3)));
        }

        [Fact]
        public void ClimateFileWithoutAMonitorValueAfterThe2020ModelIsNotLabelledA2020()
        {
            string card = Cards.Copy("Climate");
            string planting = Path.Combine(card, "Drive", "planting.dat");
            // Removing the monitor's proprietary value from the planting log leaves the reader
            // nothing that marks the file as the later model.
            File.WriteAllText(planting, File.ReadAllText(planting).Replace(@"""proprietaryValues"": [{""key"": 0, ""value"": ""DRIVE""}],", ""));

            // First takes the planting region; the brand falls back to "Climate" and the model to
            // "Unknown".
            mpnOpRegionRow planted = Cards.Manager(Climate).GetFieldOpsCardReader(card).Process(null).SelectMany(r => r.FieldOps.GetAllOpRegions()).First();
            Assert.Equal(("Climate", "Unknown"), (planted.MonitorBrand, planted.MonitorModel));
        }

        [Fact]
        public void PPGen3ReadsThePlanterAndItsRowUnitsAndLeavesOutAFileThatIsNotAModel()
        {
            // A single listed file, so the other file in the 2020 folder is not read as a model.
            mpnCardFile file = Assert.Single(Cards.Manager(PP).GetFieldOpsCardReader(Cards.Copy("PP2020")).Files);
            Assert.Equal("planting.2020", Path.GetFileName(file.FullPath));
            mpnOpRegionRow region = Assert.Single(Regions(PP, "PP2020"));

            // The planter's row units are children of the planter component; the top component has
            // no parent.
            Assert.Equal(new[] { ("Seeding", (string)null), ("Seeding:1:0", "Seeding"), ("Seeding:1:1", "Seeding") }, region.ComponentUses.Select(c => (c.Name, c.Parent?.Name)));
            Assert.Equal(2, region.SensorUses.Count(u => u.IsProductSensor && u.Classification == "Seed"));
            Assert.Equal("P1197AM", region.ProductUses.Single().Name);
            Assert.Equal(6, region.FCD.Count);
        }

        [Fact]
        public void PPGen3ListsTheLoggedDataAfterOneWithoutAnIdOrARecord()
        {
            string card = Cards.Copy("PP2020"), file = Path.Combine(card, "2020", "planting.2020");
            JsonNode json = JsonNode.Parse(File.ReadAllText(file));
            // Puts at the front of loggedData an entry holding only an id, a field id and an
            // equipment array with the number 32. The reader must still list the file rather than
            // fail on it.
            json["loggedData"].AsArray().Insert(0, new JsonObject { ["id"] = 59, ["fieldId"] = 3, ["equipment"] = new JsonArray(32) });
            File.WriteAllText(file, json.ToJsonString());
            Assert.Equal("planting.2020", Path.GetFileName(Assert.Single(Cards.Manager(PP).GetFieldOpsCardReader(card).Files).FullPath));
        }

        [Fact]
        public void PPGen3SiteIsAsWideAsTheRowsOnThoughThePlanterLogsItselfOn()
        {
            mpnOpRegionRow region = Assert.Single(Regions(PP, "PP2020"));

            // Row 2 is off at the fourth record: one 0.762 m row of two.
            Assert.Equal(new[] { 152.4, 152.4, 152.4, 76.2, 152.4, 152.4 }, region.FCD.Select(s => Math.Round(s.Width, 1)));
            // The four full sites span 4 × 152.4 + 76.2 = 685.8 cm. Times 138.99 cm that is
            // 95319.342 cm², and over 40468564.224 cm² per acre that comes to about 0.002355
            // acres.
            Assert.Equal(138.99 * (4 * 152.4 + 76.2) / 40468564.224, region.Acres, 5);
        }

        [Fact]
        public void IsoCombineWithoutAStatusIsAsWideAsTheWorkingWidthItLogs()
        {
            // The ISOXML harvest with its recording status replaced by a working width of 6096 mm.
            string card = Cards.Copy("ISOXML"), file = Path.Combine(card, "TASKDATA", "TASKDATA.json");
            // In the copied harvest, the third data entry of the first device element use becomes
            // a working width in millimetres, and key "203" of every record's values is set to
            // 6096.
            JsonNode json = JsonNode.Parse(File.ReadAllText(file)), harvest = json["loggedData"][1]["operations"][0];
            harvest["deviceElementUses"][0]["data"][2]["code"] = "vrWorkingWidthActual";
            harvest["deviceElementUses"][0]["data"][2]["unit"] = "mm";
            foreach (JsonNode record in harvest["records"].AsArray())
                record["values"]["203"] = 6096;
            File.WriteAllText(file, json.ToJsonString());

            mpnOpRegionRow region = Cards.Manager(IsoXml).GetFieldOpsCardReader(card).Process(null).SelectMany(r => r.FieldOps.GetAllOpRegions()).Last();
            // 6096 mm is 6.096 m, or 609.6 cm at each site.
            Assert.All(region.FCD, s => Assert.Equal(609.6, s.Width, 6));
        }

        [Theory]
        [InlineData(Adm, "ADM", 1)]
        [InlineData(Climate, "Climate", 3)]
        [InlineData(IsoXml, "ISOXML", 6)]
        [InlineData(PP, "PP2020", 1)]
        public void ArchiveCopiesTheCardOnce(string manager, string card, int files)
        {
            // The first archive copies the given number of files and the second copies none.
            Assert.Equal((files, 0), Cards.ArchiveTwice(Cards.Manager(manager).GetFieldOpsCardReader(Cards.Copy(card)), Directory.CreateTempSubdirectory().FullName));
        }

        private static string[] Split(string card)
        {
            // Splits the card into a new folder. For each part folder it returns the names of its
            // TASKDATA log files that start with "TLG", sorted and joined by commas, so whole
            // parts compare as strings.
            string output = Cards.NewFolder();
            return Cards.Manager(IsoXml).GetFieldOpsCardReader(card).SplitData(card, output, 0)
                .Select(f => string.Join(",", Directory.GetFiles(Path.Combine(f, "TASKDATA")).Select(Path.GetFileName).Where(n => n.StartsWith("TLG")).OrderBy(n => n)))
                .ToArray();
        }

        /// <summary>The ISO card with the task controller of that maker, and the task files of a Kinze card: a task with times ending
        /// in "Z" whose product allocation names DET1 of DVC9, and DVC8 and DVC9 each with a DET1.</summary>
        private static string IsoCard(string manufacturer, string device = "Sprayer")
        {
            string card = Cards.Copy("ISOXML");
            string taskData = Path.Combine(card, "TASKDATA", "TASKDATA.XML");
            // Replaces the task controller's maker and the device name, and sets the Boom
            // element's C attribute from "2" to "7".
            File.WriteAllText(taskData, File.ReadAllText(taskData).Replace("Acme TC", manufacturer).Replace(@"B=""Sprayer"" C=""1.0""", $@"B=""{device}"" C=""1.0""").Replace(@"C=""2"" D=""Boom""", @"C=""7"" D=""Boom"""));
            File.WriteAllText(Path.Combine(card, "TASKDATA", "TSK00001.xml"), @"<XFC><TSK A=""TSK9""><DAN C=""DVC9""><ASP A=""2024-05-01T10:00:00""/></DAN>
                <PAN A=""PDT1"" E=""DET1""><ASP A=""2024-05-01T10:00:00Z"" B=""2024-05-01T11:00:00Z""/></PAN></TSK></XFC>");
            File.WriteAllText(Path.Combine(card, "TASKDATA", "DVC00001.xml"), @"<XFC><DVC A=""DVC8""><DET A=""DET1""/></DVC></XFC>");
            File.WriteAllText(Path.Combine(card, "TASKDATA", "DVC00002.xml"), @"<XFC><DVC A=""DVC9""><DET A=""DET1""/></DVC></XFC>");
            return card;
        }

        [Fact]
        public void IsoSplitMakesAFolderPerTaskButKeepsTheTasksOfAKinzeSessionTogether()
        {
            // A generic controller gets one part per task, each with its own log pair.
            Assert.Equal(new[] { "TLG00001.bin,TLG00001.xml", "TLG00002.bin,TLG00002.xml" }, Split(IsoCard("Acme TC")));
            // Both tasks are of field PFD1: one Kinze session.
            Assert.Equal(new[] { "TLG00001.bin,TLG00001.xml,TLG00002.bin,TLG00002.xml" }, Split(IsoCard("Kinze Manufacturing")));
        }

        [Fact]
        public void KinzeAndKronePatchesMendTheCopiesAndLeaveTheCardAsItIs()
        {
            string kinze = IsoCard("Kinze Manufacturing");
            // Single: the two Kinze tasks come out as one part.
            string part = Cards.Manager(IsoXml).GetFieldOpsCardReader(kinze).SplitData(kinze, Cards.NewFolder(), 0).Single();
            XDocument task = XDocument.Load(Path.Combine(part, "TASKDATA", "TSK00001.xml"));
            // The copied task's allocation times lose their trailing "Z".
            Assert.Equal(new[] { "2024-05-01T10:00:00", "2024-05-01T11:00:00" }, task.Descendants("PAN").Descendants("ASP").SelectMany(a => new[] { (string)a.Attribute("A"), (string)a.Attribute("B") }));
            // DVC9's DET1 repeats DVC8's: renamed, and the task's allocation to DVC9 follows it.
            Assert.Equal("DET12000", (string)XDocument.Load(Path.Combine(part, "TASKDATA", "DVC00002.xml")).Descendants("DET").Single().Attribute("A"));
            Assert.Equal("DET12000", (string)task.Descendants("PAN").Single().Attribute("E"));
            // The card's own task file still has the "Z" times, so only the copies are patched.
            Assert.Contains("10:00:00Z", File.ReadAllText(Path.Combine(kinze, "TASKDATA", "TSK00001.xml")));

            string krone = IsoCard("Acme TC", "KRONE Haecksler");
            string archiveFolder = Directory.CreateTempSubdirectory().FullName;
            // Archives the Krone card, then loads the first TASKDATA.XML found anywhere under the
            // archive folder.
            Cards.Manager(IsoXml).GetFieldOpsCardReader(krone).Archive(null, new Data.ArchiveDataSet(archiveFolder), false, "test", null);
            XElement device = XDocument.Load(Directory.GetFiles(archiveFolder, "TASKDATA.XML", SearchOption.AllDirectories).First()).Descendants("DVC").First();
            Assert.Equal(("A01200", "5"), (((string)device.Attribute("D")).Substring(0, 6), (string)device.Elements("DET").ElementAt(1).Attribute("C")));
            // The card's own TASKDATA.XML keeps its D value.
            Assert.Contains(@"D=""A00000", File.ReadAllText(Path.Combine(krone, "TASKDATA", "TASKDATA.XML")));
        }

        /// <summary>
        /// The setup saved with the tests, read from the build output's data folder.
        /// </summary>
        private static Setup LoadSetup() => Setup.Load(Path.Combine(AppContext.BaseDirectory, "data", "Setup", "setup.json"));

        [Theory]
        [InlineData(Climate, true)]
        [InlineData("Climate Setup Card Manager", false)]
        [InlineData(PP, true)]
        public void WritersWriteThe2020SetupAndThePrescriptions(string manager, bool prescriptions)
        {
            Setup setup = LoadSetup();
            string folder = Directory.CreateDirectory(Cards.NewFolder()).FullName;
            // Publishing returns the diagnostics, which are checked for a warning below.
            mpnDiagnostics diagnostics = setup.Publish(Cards.Manager(manager).GetCardWriter(folder, setup.Resources, setup.Products, new mpnVRAWriterConfiguration()));

            string config = File.ReadAllText(Path.Combine(folder, "2020 SeedSense", "SeedSense_PlantCfg.cfg"));
            Assert.Contains("Corn\tCorn Seed\t", config);
            Assert.Contains("North 40\t\tJones\tHome\t", config);
            Assert.Contains(@"""clientName"":""Jones""", File.ReadAllText(Path.Combine(folder, "FieldView.json")));
            Assert.True(File.Exists(Path.Combine(folder, "SendTo2020", "Jones_Home_North 40.shp")));
            // Only the managers with prescriptions write the UAN 28 shapefile; the Climate setup
            // manager writes the setup and boundary alone.
            Assert.Equal(prescriptions, File.Exists(Path.Combine(folder, "SendTo2020", "UAN 28.shp")));
            if (prescriptions)
            {
                // The rate field replaces the space in the product name with an underscore.
                Assert.Equal(new[] { 12d, 15, 18 }, mpnShapefileReader.ReadIntoGISVectorFeatureSet(Path.Combine(folder, "SendTo2020", "UAN 28.shp")).Select(f => (double)f["UAN_28"]));
                // A product without a rate unit yields a warning rather than an error.
                Assert.Contains(diagnostics, d => d.Type == mpnDiagnosticType.Warning && d.Message.Contains("'Starter' has no rate unit"));
            }
        }

        [Theory]
        [InlineData(Climate)]
        [InlineData(PP)]
        public void ExportersWriteEachPrescriptionInTheDataFolder(string manager)
        {
            string folder = Directory.CreateDirectory(Cards.NewFolder()).FullName;
            // The export must end with no diagnostics; its prescription is named after the field
            // and the operation.
            Assert.Empty(Setup.Run(Cards.Manager(manager).CreateCardExporter(folder, LoadSetup().ToExport(), null)));
            Assert.Equal(new[] { 12d, 15, 18 }, mpnShapefileReader.ReadIntoGISVectorFeatureSet(Path.Combine(folder, "SendTo2020", "North 40 planting.shp")).Select(f => (double)f["UAN_28"]));
        }
    }
}
