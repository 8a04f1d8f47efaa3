/*
 * Checks the GreenStar card managers by reading sample cards and asserting on the regions, sites,
 * rates and properties each manager produces. The private helpers chain Cards.Manager,
 * GetFieldOpsCardReader, Cards.Copy and Cards.Read, so each test names only a manager and a sample
 * card. Several tests first edit the copied .fdl, .fdd or .gsd files, through JSON nodes or plain
 * string replacement, to create a case the sample card lacks. Writer and exporter tests publish a
 * setup into a new folder and read it back through the GS2 or GS3 model factory. Archive and split
 * tests count the files written to temporary folders.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using JohnDeere.CommonDataFramework.Plugins.Protobuf.GS4_4600Plugin;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.ModelsImpl.Factories;
using TorraNor.FieldOps;
using TorraNor.GIS.DataProviders.Shapefile;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManagers.Deere;
using TorraNor.LandeFen.Data;
using TorraNor.LandeFen.Host;
using TorraNor.Utilities;
using TorraNor.Utilities.UOM;
using Xunit;

namespace TorraNor.LandeFen.Tests
{
    /// <summary>The Deere GreenStar managers (008): GS2 and GS3 logs (.fdl headers with plain-form .fdd data), GreenStar 1 GSD files
    /// with their clnt5_0.gsx, the GS2/GS3 writers and exporters, and GS4 behind its plugin's licence.</summary>
    public class DeereGreenStarTests
    {
        /// <summary>
        /// Builds the field-ops reader of the named manager over the card returned by Cards.Copy; a
        /// manager that finds nothing of its kind on the card gives null here.
        /// </summary>
        private static mpnFieldOpsCardReader Reader(string manager, string card) => Cards.Manager(manager).GetFieldOpsCardReader(Cards.Copy(card));

        /// <summary>
        /// Flattens every field op read from the card into one array of regions, in read order, so
        /// tests can index or take the single one.
        /// </summary>
        private static mpnOpRegionRow[] Regions(string manager, string card) => Cards.Read(Reader(manager, card)).SelectMany(f => f.OpRegions).ToArray();

        /// <summary>
        /// Value of the first task property with this exact name; First throws if the region has no
        /// such property, which fails the test rather than comparing against null.
        /// </summary>
        private static string Property(mpnOpRegionRow region, string name) => region.TaskPropertyUses.First(p => p.Name == name).Value;

        /// <summary>
        /// Setup files live under data/Setup beside the test binaries, so the path does not depend
        /// on the working directory.
        /// </summary>
        private static Setup Load(string file) => Setup.Load(Path.Combine(AppContext.BaseDirectory, "data", "Setup", file));

        [Fact]
        public void GS2ReadsTheSprayerTheTwoLoadsAndTheCotton()
        {
            mpnOpRegionRow spray = Assert.Single(Regions("Deere GS2 Application", "DeereGS2"));
            // Twelve sites are read, and ten of them are mappable.
            Assert.Equal((12, 10), (spray.FCD.Count, spray.FCD.Count(s => s.Mappable)));
            // The expected acreage is eight sites 18 wide plus two 12 wide, times a distance of
            // 2.2, converted at 4046.8564224 per acre: 168 × 2.2 = 369.6, giving about 0.0913
            // acres.
            Assert.Equal((8 * 18 + 2 * 12) * 2.2 / 4046.8564224, spray.Acres, 6);
            // The expected atrazine rate is 2532 / 168, about 15.0714.
            Assert.Equal(2532.0 / 168, spray.ProductUses.Single(p => p.Name == "Atrazine 4L").SrcRate, 6);
            Assert.Equal("NorthWest", Property(spray, "Wind Direction"));

            mpnOpRegionRow[] loads = Regions("Deere GS2 Grain Harvest", "DeereGS2");
            Assert.Equal(new[] { "Load 1", "Load 2" }, loads.Select(r => Property(r, "Load")));
            // Both loads share a rate of 183.7, although the first site of the first load logs
            // 182, so the rate is not taken from a single site.
            Assert.All(loads, r => Assert.Equal(183.7, r.ProductUses[0].SrcRate, 6));
            // The first site of the first load has width 914.4, distance 200 and first value 182.
            Assert.Equal((914.4, 200d, 182d), (loads[0].FCD[0].Width, loads[0].FCD[0].Distance, loads[0].FCD[0][0].Value));

            mpnOpRegionRow cotton = Assert.Single(Regions("Deere GS2 Cotton Harvest", "DeereGS2"));
            // The count is compared as text so that both expectations fit in one string tuple:
            // eight sites and a turnout of 36.
            Assert.Equal(("8", "36"), (cotton.FCD.Count.ToString(), Property(cotton, "Turnout")));
        }

        [Fact]
        public void GS3ReadsThePlantingTheDelayedYieldAndACottonRegionPerModule()
        {
            mpnOpRegionRow planting = Assert.Single(Regions("Deere GS3 Application", "DeereGS3"));
            // The single product is P1197, and the log's profile is kept as the Profile property.
            Assert.Equal(("P1197", "Default"), (planting.ProductUses.Single().Name, Property(planting, "Profile")));
            // Seven sites 6.096 wide and one 3.048 wide, each 2.5 long: (42.672 + 3.048) × 2.5 =
            // 114.3, converted to acres.
            Assert.Equal((7 * 6.096 + 3.048) * 2.5 / 4046.8564224, planting.Acres, 6);

            mpnOpRegionRow grain = Assert.Single(Regions("Deere GS3 Grain Harvest", "DeereGS3"));
            // Yield and moisture reach their sensors 14 s after the crop is cut.
            Assert.Equal((193d, 16.7), (grain.FCD[0][0].Value, grain.FCD[0][1].Value));

            mpnOpRegionRow[] modules = Regions("Deere GS3 Cotton Harvest", "DeereGS3");
            // One region is read per module, in module order, each tagged with its ModuleID
            // property.
            Assert.Equal(new[] { "M001", "M002", "M003" }, modules.Select(r => Property(r, "ModuleID")));
            // The modules hold 8, 7 and 5 sites.
            Assert.Equal(new[] { 8, 7, 5 }, modules.Select(r => r.FCD.Count));
        }

        [Theory]
        [InlineData("Deere GS2 Application", "Spraying_North40")]
        [InlineData("Deere GS2 Grain Harvest", "Harvest_Bottom")]
        public void ALogWhoseSetupHasNoClientIsStillRead(string manager, string log)
        {
            // The edit is made on the copied card, and the reader is then built over that same
            // folder so it sees the edited log.
            string card = Cards.Copy("DeereGS2");
            string fdd = Path.Combine(card, "RCD", log + ".fdd");
            JsonObject json = JsonNode.Parse(File.ReadAllText(fdd)).AsObject();
            // Without the client key the log still yields at least one region.
            json.Remove("client");
            File.WriteAllText(fdd, json.ToJsonString());
            Assert.NotEmpty(Cards.Read(Cards.Manager(manager).GetFieldOpsCardReader(card)).SelectMany(f => f.OpRegions));
        }

        [Fact]
        public void GS2ReadsATillageWithTwoRatedMeters()
        {
            string card = Cards.Copy("DeereGS2");
            string log = Path.Combine(card, "RCD", "Spraying_North40.fdd");
            JsonNode fdd = JsonNode.Parse(File.ReadAllText(log));
            // Only the first operation of the first block is turned into a tillage.
            JsonNode operation = fdd["blocks"][0]["operations"][0];
            operation["class"] = "dtiTillage";
            // The extra meter is a copy of the first with id 2. ToJsonString writes compact JSON
            // with no space after the colon, which is why the replaced text is "\"id\":1".
            operation["meters"].AsArray().Add(JsonNode.Parse(operation["meters"][0].ToJsonString().Replace("\"id\":1", "\"id\":2")));
            File.WriteAllText(log, fdd.ToJsonString());
            // Two rated meters on the tillage still give exactly one region.
            Assert.Single(Cards.Read(Cards.Manager("Deere GS2 Application").GetFieldOpsCardReader(card)).SelectMany(f => f.OpRegions));
        }

        [Fact]
        public void ForageMoistureAndLengthOfCutKeepTheirOwnColumns()
        {
            // The grain log of Bottom as a forage harvester's (its machine type) with a length of cut of 0.019 m beside the moisture.
            string card = Cards.Copy("DeereGS2");
            // Both halves of the log pair share this base path, with .fdl and .fdd added.
            string log = Path.Combine(card, "RCD", "Harvest_Bottom");
            // The machine-type identifier in the .fdl header is swapped, so the GS2 Forage Harvest
            // manager picks up this log instead of the grain manager.
            File.WriteAllText(log + ".fdl", File.ReadAllText(log + ".fdl").Replace("D8DCE5B0-CC8D-4C34-AFAC-27D93793BD86", "99EDF0E0-4ABB-42D3-9798-327439A39C38"));
            JsonNode fdd = JsonNode.Parse(File.ReadAllText(log + ".fdd"));
            foreach (JsonNode block in fdd["blocks"].AsArray())
            {
                // Every block gets a third meter on section 1 that writes length of cut to the new
                // "cut" column, and every record of that block gets 0.019 in it.
                block["operations"][0]["meters"].AsArray().Add(JsonNode.Parse("{ \"id\": 3, \"sections\": [1], \"measured\": { \"representation\": \"vrLengthOfCut\", \"unit\": \"m\", \"column\": \"cut\" } }"));
                foreach (JsonNode record in block["records"].AsArray())
                    record["values"]["cut"] = 0.019;
            }
            File.WriteAllText(log + ".fdd", fdd.ToJsonString());

            // Only the first region is checked.
            mpnOpRegionRow load = Cards.Read(Cards.Manager("Deere GS2 Forage Harvest").GetFieldOpsCardReader(card)).SelectMany(f => f.OpRegions).First();
            mpnSensorValueRow moisture = load.SensorValues.Single(v => v.Name == "Moisture");
            mpnSensorValueRow lengthOfCut = load.SensorValues.Single(v => v.Name == "LengthOfCut");
            // The logged 0.019 m length of cut is read as 1.9, so it is stored in centimetres.
            // Moisture keeps its own 17.5 in a separate column.
            Assert.Equal((17.5, 1.9), (load.FCD[0][moisture.FCDIndex], load.FCD[0][lengthOfCut.FCDIndex]));
            // The region-level moisture (17.81) differs from the first site's 17.5, while length
            // of cut is a constant 1.9 everywhere.
            Assert.Equal((17.81, 1.9), (Math.Round(moisture.Value, 6), Math.Round(lengthOfCut.Value, 6)));
        }

        [Fact]
        public void GSDReadsThePlantingAndTheHarvestOfEachClientFolder()
        {
            mpnFieldOpsCardReader applied = Reader("Deere GSD Application", "DeereGSD");
            // The one GSD application file takes its SubFolder property from the client folder it
            // was found in.
            Assert.Equal("Jones", Assert.Single(applied.Files).Properties["SubFolder"]);
            mpnOpRegionRow planting = Assert.Single(Assert.Single(Cards.Read(applied)).OpRegions);
            // The two region sensor values, rounded to 6 places, are 31943.75 and 32000.
            Assert.Equal(new[] { 31943.75, 32000 }, planting.SensorValues.Select(v => Math.Round(v.Value, 6)));
            // Eight sites, 2.4 by 9.144 each: 175.5648, converted to acres.
            Assert.Equal(8 * 2.4 * 9.144 / 4046.8564224, planting.Acres, 6);

            mpnOpRegionRow harvest = Assert.Single(Regions("Deere GSD Grain Harvest", "DeereGSD"));
            // Twelve mappable sites, with the first 914.4 wide and 200 long.
            Assert.Equal((12, 914.4, 200d), (harvest.FCD.Count(s => s.Mappable), harvest.FCD[0].Width, harvest.FCD[0].Distance));
            // The GSD harvest rate is 161.5, against 183.7 for the GS2 harvest of the same field
            // name.
            Assert.Equal(161.5, harvest.ProductUses[0].SrcRate, 6);
        }

        [Fact]
        public void GSDReadsAPlantingOfTwoSowingOperations()
        {
            string card = Cards.Copy("DeereGSD");
            string gsd = Path.Combine(card, "Jones", "pfdata", "North40_2009.gsd");
            // Each product operation in the 2009 log is relabelled as sowing, and the file must
            // still read as a single region.
            File.WriteAllText(gsd, File.ReadAllText(gsd).Replace("\"type\": \"Product\"", "\"type\": \"Sowing\""));
            Assert.Single(Cards.Read(Cards.Manager("Deere GSD Application").GetFieldOpsCardReader(card)).SelectMany(f => f.OpRegions));
        }

        [Theory]
        [InlineData("Deere GS2 Grain Harvest", "DeereGS2", 183.7)]
        [InlineData("Deere GSD Grain Harvest", "DeereGSD", 161.5)]
        public void HarvestQuantityIsInTheYieldsUnitSoThatPerAcreItIsTheAverageYield(string manager, string card, double yield)
        {
            // Only the first product of the first region is checked.
            mpnProductUseRow product = Regions(manager, card)[0].ProductUses[0];
            // Quantity divided by the product's acres equals the average yield exactly, which
            // holds only if SrcQuantity is in the yield's unit and not in a mass or volume unit.
            Assert.Equal(yield, product.SrcQuantity / product.Acres, 6);
        }

        [Fact]
        public void GSHarvestHeaderWidthIsInMeters()
        {
            // The header width is 9.144 on every component use, while the sites report 914.4. The
            // component is in metres and the sites in centimetres.
            Assert.All(Regions("Deere GS2 Grain Harvest", "DeereGS2"), r => Assert.Equal(9.144, r.ComponentUses[0].Width, 6));
        }

        [Theory]
        [InlineData("Deere GS2 Application", "DeereGS2")]
        [InlineData("Deere GS3 Cotton Harvest", "DeereGS3")]
        [InlineData("Deere GSD Grain Harvest", "DeereGSD")]
        public void ArchiveCopiesEachLogOnce(string manager, string card)
        {
            // A fresh temporary folder ensures nothing from another run is already archived.
            string archive = Directory.CreateTempSubdirectory().FullName;
            // The second archiving pass copies nothing, because every log was copied by the first.
            Assert.Equal(0, Cards.ArchiveTwice(Reader(manager, card), archive).Second);
            // GSD archives carry the client index clnt5_0.gsx, and the GS2 and GS3 archives carry
            // global.ver.
            Assert.NotEmpty(Directory.GetFiles(archive, manager.Contains("GSD") ? "clnt5_0.gsx" : "global.ver", SearchOption.AllDirectories));
        }

        [Fact]
        public void GSDArchiveCopiesTheClientFilesIntoTheSetOfEachSeason()
        {
            string card = Cards.Copy("DeereGSD");
            string pfdata = Path.Combine(card, "Jones", "pfdata");
            // A second season is made by copying the 2009 log as 2010 and rewriting every "2009-"
            // date prefix.
            File.WriteAllText(Path.Combine(pfdata, "North40_2010.gsd"), File.ReadAllText(Path.Combine(pfdata, "North40_2009.gsd")).Replace("2009-", "2010-"));
            var archive = new ArchiveDataSet(Directory.CreateTempSubdirectory().FullName);
            // Two seasons give two archive sets.
            Assert.Equal(2, Cards.Manager("Deere GSD Application").GetFieldOpsCardReader(card).Archive(null, archive, false, "test", null).ArchiveSets.Count);
            // Each set gets its own copy of the client index, so there are two copies in total.
            Assert.Equal(2, Directory.GetFiles(archive.Folder, "clnt5_0.gsx", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public void SplitPutsTheLogPairsIntoFoldersOf10MBWithTheCommonFiles()
        {
            string card = Cards.Copy("DeereGS3");
            mpnFieldOpsCardReader reader = Cards.Manager("Deere GS3 Grain Harvest").GetFieldOpsCardReader(card);
            // With the default size limit the whole card fits in one part.
            Assert.Single(reader.SplitData(card, Cards.NewFolder()));
            // A limit of 0.004 forces the log pairs apart into three parts.
            string[] parts = reader.SplitData(card, Cards.NewFolder(), 0.004).ToArray();
            Assert.Equal(3, parts.Length);
            // Each part holds five files: its log pair plus the files common to all parts.
            Assert.All(parts, p => Assert.Equal(5, Directory.GetFiles(p, "*", SearchOption.AllDirectories).Length));
        }

        [Theory]
        [InlineData("Deere GS2 Application", "DeereGS2", "RCD/Spraying_North40.fdd")]
        [InlineData("Deere GS2 Grain Harvest", "DeereGS2", "RCD/Harvest_Bottom.fdd")] // by the grain harvester's machine type
        [InlineData("Deere GS2 Cotton Harvest", "DeereGS2", "RCD/Picking_Bottom.fdd")] // no machine type: by vrYieldMass in the .fdl
        [InlineData("Deere GS3 Grain Harvest", "DeereGS3", "GS3_2630/Profiles/Default/RCD/EIC/Data/Harvest_Bottom.fdd")] // by the log's operation
        [InlineData("Deere GS3 Cotton Harvest", "DeereGS3", "GS3_2630/Profiles/Default/RCD/EIC/Data/CottonPicking_Bottom.fdd")] // by the task name
        public void EachReaderListsOnlyTheLogsOfItsTaskTypeByTheFdlHeader(string manager, string card, string file)
        {
            // The key is the path relative to the card, with forward slashes. Only the one log of
            // the manager's task type is listed.
            Assert.Equal(file, Assert.Single(Reader(manager, card).Files).Key);
        }

        [Theory]
        [InlineData("Deere GS2 Grain Harvest", "DeereGS3")]
        [InlineData("Deere GS3 Grain Harvest", "DeereGS2")]
        [InlineData("Deere GS3 Cotton Harvest", "DeereGS2")]
        public void GS2ReadsOnlyRCDFoldersOutsideGS3_2630AndGS3OnlyGS3_2630ProfileEIC(string manager, string card)
        {
            // A card of the other generation yields no reader at all (null), not a reader with no
            // files.
            Assert.Null(Reader(manager, card));
        }

        [Fact]
        public void ClientsComeFromTheIndexOfClnt5_0Gsx()
        {
            // Clients come in index order, formatted as tag, name and subfolder.
            Assert.Equal(new[] { "1 Smith Smith", "2 Jones Jones" }, new GSDClients(Cards.Copy("DeereGSD")).Select(c => $"{c.Tag} {c.Name} {c.SubFolder}"));
            // An empty folder with no index still yields one client, named Unknown.
            Assert.Equal("Unknown", Assert.Single(new GSDClients(Cards.NewFolder())).Name);
        }

        [Fact]
        public void CropsUnitsAndTheirDeereCodes()
        {
            var crops = new GSCrops();
            // Corn has tag 6 and GS2 ID 173.
            Assert.Equal((6, 173), (crops.TextToGSCrop("Corn").Tag, crops.TextToGSCrop("Corn").GS2ID));
            // The lookup ignores case ("soybean") and gives 174.
            Assert.Equal(174, crops.TextToGSCrop("soybean").GS2ID);
            // "Grain Sorghum" resolves to the crop named Sorghum.
            Assert.Equal("Sorghum", crops.TextToGSCrop("Grain Sorghum").Name);
            // An unknown crop name returns null rather than throwing.
            Assert.Null(crops.TextToGSCrop("Kale chips"));
            Assert.Equal(new[] { "gal1ac-1", "seeds1ac-1", "kg1ha-1", "lb" }, new[] { mpnUnits.GallonsPerAcre, mpnUnits.KernelsPerAcre, mpnUnits.KilogramsPerHectare, mpnUnits.Pounds }.Select(u => u.GetDeereUnitString()));
            // A custom unit has no code and throws NotSupportedException.
            Assert.Throws<NotSupportedException>(() => mpnUnits.Custom.GetDeereUnitString());
        }

        [Theory]
        [InlineData("Deere GS2 Application")]
        [InlineData("Deere GS3 Application")]
        public void WriterWritesTheSetupAndTheCropZonesPrescriptionsThatTheSDKReadsBack(string manager)
        {
            Setup setup = Load("setup.json");
            string folder = Directory.CreateDirectory(Cards.NewFolder()).FullName;
            // Publish returns diagnostics that are checked at the end, once the written files have
            // been read back.
            mpnDiagnostics diagnostics = setup.Publish(Cards.Manager(manager).GetCardWriter(folder, setup.Resources, setup.Products, new TorraNor.LandeFen.CardManager.mpnVRAWriterConfiguration()));

            // GS2 and GS3 cards are read back through different factories over the same output
            // folder; the GS3 one takes two extra flags.
            RcdModelFactory factory = manager.Contains("GS2") ? GS2ModelFactory.Create(folder, Guid.Empty) : GS3ModelFactory.Create(folder, Guid.Empty, true, false);
            ISetupStream stream = factory.CreateSetupStream();
            stream.Import();
            // The SDK lists the clients as Jones then Smith, and the fields include the crop zone
            // "North 40 - Corn 2025".
            Assert.Equal(new[] { "Jones", "Smith" }, stream.Setup.Clients.Select(c => c.Name));
            Assert.Equal(new[] { "North 40", "North 40 - Corn 2025", "Bottom" }, stream.Setup.Fields.Select(f => f.Name));
            // Crop 173 (corn) carries exactly one variety, Corn Seed.
            Assert.Equal("Corn Seed", Assert.Single(Assert.Single(stream.Setup.Crops, c => c.ID == 173).Varieties).Name);

            // Prescriptions are looked up by the key of the setup's single crop zone.
            IFieldExportStream field = factory.CreateFieldExportStream(setup.Resources.CropZone.Single().Key);
            field.Import();
            // The UAN layer is the one in gallons per acre.
            IPrescriptionLayer uan = field.PrescriptionLayers.Single(l => l.Data.SourceUOM == "gal1ac-1");
            // Rates are rounded to 6 places before comparing: 14.625, 12, 15 and 18.
            Assert.Equal(new[] { 14.625, 12, 15, 18 }, uan.Data.RxRates.Select(r => Math.Round(r, 6)));
            uan.RasterLayer.SetCurrentCell(0, 0);
            // The top-left raster cell holds value 1.
            Assert.Equal(1, uan.Data.SpatialValue.Value);
            // A warning is raised about the field Bottom.
            Assert.Contains(diagnostics, d => d.Type == mpnDiagnosticType.Warning && d.Context == "Bottom");
        }

        [Fact]
        public void ExporterWritesTheFieldsPrescriptionsOfTheVersionAsked()
        {
            Setup setup = Load("setup.json");
            string folder = Directory.CreateDirectory(Cards.NewFolder()).FullName;
            // Version 3 is asked for, and the result is read with the GS3 factory.
            Setup.Run(Cards.Manager("Deere GS3 Grain Harvest").CreateCardExporter(folder, setup.ToExport(), 3));

            IFieldExportStream field = GS3ModelFactory.Create(folder, Guid.Empty, true, false).CreateFieldExportStream(setup.Resources.Field.Single(f => f.Name == "North 40").Key);
            field.Import();
            // Layer names have their spaces replaced by underscores: Corn_Seed and UAN_28.
            Assert.Equal(new[] { "Corn_Seed", "UAN_28" }, field.PrescriptionLayers.Select(l => l.Name));
            // Passing a null version throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => Cards.Manager("Deere GS2 Grain Harvest").CreateCardExporter(folder, setup.ToExport(), null));
        }

        [Fact]
        public void GS4ReadingStopsAtTheRefusedLicenceButItsWriterWritesRxAndVarietyLocatorShapefiles()
        {
            mpnFieldOpsCardReader reader = Reader("Deere GS4 4600", "DeereGS4");
            // The reader exists but lists no files, because the plugin refuses the licence.
            Assert.Empty(reader.Files);
            var plugin = new AdaptPlugin();
            plugin.Initialize("PLUGIN_LICENSE_KEY");
            // The refusal is an UnauthorizedAccessException whose message quotes the key it was
            // given.
            Assert.Contains("'PLUGIN_LICENSE_KEY' was refused", Assert.Throws<UnauthorizedAccessException>(() => plugin.Import(Cards.Copy("DeereGS4"))).Message);

            Setup setup = Load("varieties.json");
            string folder = Directory.CreateDirectory(Cards.NewFolder()).FullName;
            // ExportVarietyLayers is what makes the writer add the variety shapefiles under
            // ProductLayers.
            setup.Publish(Cards.Manager("Deere GS4 4600").GetCardWriter(folder, setup.Resources, setup.Products, new TorraNor.LandeFen.CardManager.mpnVRAWriterConfiguration { ExportVarietyLayers = true }));
            // Prescriptions go to Rx as shapefiles named after the product.
            Assert.True(File.Exists(Path.Combine(folder, "Rx", "UAN 28.shp")));
            var varieties = mpnShapefileReader.ReadIntoGISVectorFeatureSet(Path.Combine(folder, "ProductLayers", "Jones_Home_North 40.shp"));
            // The variety layer's PRDCT_NAME attribute lists P1197 and Corn Seed in that order.
            Assert.Equal(new[] { "P1197", "Corn Seed" }, varieties.Select(f => (string)f["PRDCT_NAME"]));
            // The GS4 writer also writes a GS3-style setup.fds under the default profile.
            Assert.True(File.Exists(Path.Combine(folder, "GS3_2630", "Profiles", "Default", "RCD", "EIC", "setup.fds")));
        }
    }
}
