/*
 * Tests the AgLeader Versa card manager in both directions: reading logs from .agdata files,
 * archiving them and reading guidance patterns from a setup card, and writing or exporting setup
 * cards, which are read back with AgLVFileReader to check what landed in them. Write and the
 * export tests create an absolute folder, produce the card there and fail on any warning or error;
 * ReadCard then opens the card file the exporter names and asserts the SDK read it. Names lists
 * the names of one object type in card order, so the assertions also pin that order. The last
 * tests cover the Firmware Version property, operator name length and the unit conversion of
 * logged values.
 */
using System;
using System.IO;
using System.Linq;
using AgLeader.VersaComponent;
using AgLeader.VersaComponent.BaseTypes;
using TorraNor.FieldOps;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManagers.AgLeaderVersatile;
using TorraNor.LandeFen.Data;
using TorraNor.LandeFen.Host;
using TorraNor.Resource.Data;
using Xunit;

namespace TorraNor.LandeFen.Tests
{
    /// <summary>AgLeader Versa (004) on tests/data/Versa, in the stand-in SDK's plain form: a harvest log (its values listed moisture first),
    /// an application log of UAN 28 and Potash, a setup card with an AB line and a pivot, and Logs/Damaged.agdata, which the SDK cannot read.</summary>
    public class VersaTests
    {
        private const string ManagerName = "AgLeader Versa";

        private static Setup LoadSetup() => Setup.Load(Path.Combine(AppContext.BaseDirectory, "data", "Setup", "setup.json"));

        private static AgLVFileReader ReadCard(string folder)
        {
            using FileStream stream = File.OpenRead(Path.Combine(folder, VersaCardExporter.CardFileName));
            var reader = new AgLVFileReader(stream);
            reader.ReadFile(default, null);
            Assert.True(reader.ReadSuccessful);
            return reader;
        }

        private static string[] Names(AgLVFileReader card, AgLVObjectType type) => card.FindListOfObjects(type).Select(o => o.Name).ToArray();

        private static string Write(Setup setup, string firmware = null)
        {
            var configuration = new mpnVRAWriterConfiguration();
            // Firmware Version is added only when given, so the null case shows the writer's
            // default compatibility.
            if (firmware != null)
                configuration.Properties.Add(new mpnCardWriterProperty { Name = "Firmware Version", Value = firmware });
            string folder = Directory.CreateDirectory(Cards.NewFolder()).FullName;
            // Diagnostics at Warning level or above fail the test; lower levels are tolerated.
            Assert.DoesNotContain(setup.Publish(Cards.Manager(ManagerName).GetCardWriter(folder, setup.Resources, setup.Products, configuration)), d => d.Type >= TorraNor.Utilities.mpnDiagnosticType.Warning);
            return folder;
        }

        [Fact]
        public void ReadListsTheLogsOfTheFilesTheSdkReadsAndReadsHarvestAndApplication()
        {
            mpnFieldOpsCardReader reader = Cards.Manager(ManagerName).GetFieldOpsCardReader(Cards.Copy("Versa"));

            // Only the two logs the SDK reads are listed, each named by its operation;
            // Damaged.agdata contributes no entry.
            Assert.Equal(new[] { "Harvest", "Application" }, reader.Files.Select(f => f.Name));
            Assert.Contains("2 of 2 files selected", reader.GetSummary());
            var results = reader.Process(null).ToList();
            Assert.All(results, r => Assert.Empty(r.Errors));
            mpnOpRegionRow harvest = results.SelectMany(r => r.FieldOps).Single(f => f.Name == "Harvest").OpRegions.Single();
            // The harvest region has eight sites, a Load property of Bin 1 and one marker noted
            // Rock.
            Assert.Equal((8, "Bin 1", "Rock"), (harvest.FCD.Count, harvest.TaskPropertyUses.FindByName("Load").Value, harvest.Markers.Single().Note));
            Assert.Equal(65.3, harvest.ProductUses.Single().SrcQuantity, 6);
            Assert.Equal(0.0398, harvest.ProductUses.Single().Acres, 4);
            mpnFieldOpRow application = results.SelectMany(r => r.FieldOps).Single(f => f.Name == "Application");
            Assert.Equal(new[] { "UAN 28", "Potash" }, application.OpRegions.Select(r => r.ProductUses.Single().Name));
            // Each applied product becomes its own op region; rates are rounded before being
            // compared.
            Assert.Equal(new[] { 15d, 100d }, application.OpRegions.Select(r => Math.Round(r.ProductUses.Single().SrcRate)));
            // The rates are gal/ac and lb/ac: the quantity is the rate times the acres, not the hectares.
            Assert.All(application.OpRegions.Select(r => r.ProductUses.Single()), p => Assert.Equal(p.SrcRate * p.Acres, p.SrcQuantity, 9));
            // Components are listed implement first, then its Left and Right sections.
            Assert.Equal(new[] { "Implement", "Left", "Right" }, application.OpRegions[0].ComponentUses.Select(c => c.Name));
            // Five of the first region's sites are mappable.
            Assert.Equal(5, application.OpRegions[0].FCD.Count(s => s.Mappable));
        }

        [Fact]
        public void ReadListsTheLogsOfTheOtherFilesWhenAnAgdataFileCannotBeOpened()
        {
            string card = Cards.Copy("Versa");

            // Opening Harvest.agdata with FileShare.None keeps the reader from opening it until
            // the using block ends, so only the application log is listed.
            using (File.Open(Path.Combine(card, "Harvest.agdata"), FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.Equal(new[] { "Application" }, Cards.Manager(ManagerName).GetFieldOpsCardReader(card).Files.Select(f => f.Name));
        }

        [Fact]
        public void HarvestTakesTheFlowFromDdi87AndTheMoistureFromDdi99()
        {
            mpnFieldOpsCardReader reader = Cards.Manager(ManagerName).GetFieldOpsCardReader(Cards.Copy("Versa"));

            mpnOpRegionRow harvest = reader.Process(null).SelectMany(r => r.FieldOps).Single(f => f.Name == "Harvest").OpRegions.Single();
            // 8.1625 × 8 gives 65.3, the harvest quantity asserted in the first read test.
            Assert.Equal(new[] { ("Mass Flow", 8.1625), ("Crop Moisture", 17.3125) }, harvest.SensorValues.Select(v => (v.Name, Math.Round(v.Value, 4))));
            // The last site holds flow at index 0 and moisture at index 1, the reverse of the
            // log's listing.
            Assert.Equal((7.9, 17.4), (harvest.FCD[7][0], harvest.FCD[7][1]));
        }

        [Fact]
        public void ArchiveCopiesEachAgdataFileAndOnlyNewDataCopiesNothingTwice()
        {
            string card = Cards.Copy("Versa");
            mpnFieldOpsCardReader reader = Cards.Manager(ManagerName).GetFieldOpsCardReader(card);

            // Expects both readable logs copied on the first archive and nothing on the second.
            Assert.Equal((2, 0), Cards.ArchiveTwice(reader, Cards.NewFolder()));

            // files of the same name in two folders are both kept
            File.Move(Path.Combine(card, "Harvest.agdata"), Path.Combine(card, "Application.agdata"));
            string archiveFolder = Cards.NewFolder();
            Cards.Manager(ManagerName).GetFieldOpsCardReader(card).Archive(null, new ArchiveDataSet(archiveFolder), false, "test", null);
            Assert.Equal(2, Directory.GetFiles(archiveFolder, "*.agdata", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public void ResourcesReadsTheGuidancePatternsOfTheSetupCardWithTheirFields()
        {
            mpnResourcesCardReader reader = Cards.Manager(ManagerName).GetResourcesCardReader(Cards.Copy("Versa"));

            mpnResourceDataSet resources = reader.ReadSetup();
            ((IDisposable)reader).Dispose(); // its temporary repository folders
            Assert.Equal(new[] { "AB North", "Pivot East" }, resources.GuidancePattern.Select(p => p.Name));
            // The second pattern must come back as a pivot, with its radius of 41.3.
            Assert.Equal(41.3, Assert.IsType<TorraNor.GIS.GuidancePatterns.mpnPivotGuidancePattern>(resources.GuidancePattern[1].GuidancePattern).Radius);
            // Both patterns point at North 40 through RelatedDomainKey, looked up among the same
            // data set's fields.
            Assert.All(resources.GuidancePattern, p => Assert.Equal("North 40", resources.Field.FindByFieldKey(p.RelatedDomainKey).Name));
        }

        [Fact]
        public void WriteWritesASetupCardOfTheResourcesAndPrescriptionsThatReadsBack()
        {
            string folder = Write(LoadSetup());

            AgLVFileReader card = ReadCard(folder);
            Assert.Equal(new[] { "Jones", "Smith" }, Names(card, AgLVObjectType.Business));
            // The third field, Corn 2025, is the one the prescription's reference data is attached
            // to, as the lookup below relies on.
            Assert.Equal(new[] { "North 40", "Bottom", "Corn 2025" }, Names(card, AgLVObjectType.Field));
            Assert.Equal(new[] { "Pat Jones" }, Names(card, AgLVObjectType.MgmtPerson));
            Assert.Equal(new[] { "Corn Seed" }, Names(card, AgLVObjectType.MgmtProductPlanted));
            var rx = (AgLVSetupReferenceDataRx)card.ReferenceFileList.First(r => r.Field.Name == "Corn 2025").ReferenceData;
            // Rates are taken from the gal/ac column; the cast to double? and OfType<double> drop
            // empty cells before the distinct values 12, 15 and 18 are compared.
            Assert.Equal(new[] { 12d, 15, 18 }, rx.Rates[rx.RateUnits.IndexOf("gal/ac")].Cast<double?>().OfType<double>().Distinct().OrderBy(r => r));
            // Reading the written card back as a resources card gives three patterns, with the
            // name AB 1 appearing twice; the using declaration disposes the reader at the end of
            // the test.
            using var patterns = (ResourcesCardReader)Cards.Manager(ManagerName).GetResourcesCardReader(folder);
            Assert.Equal(new[] { "AB 1", "Bend", "AB 1" }, patterns.ReadSetup().GuidancePattern.Select(p => p.Name));
        }

        [Fact]
        public void ExportWritesTheGrowersFieldsProductsAndPrescriptions()
        {
            string folder = Directory.CreateDirectory(Cards.NewFolder()).FullName;
            // Setup.Run returns the exporter's diagnostics, which must be empty.
            Assert.Empty(Setup.Run(Cards.Manager(ManagerName).CreateCardExporter(folder, LoadSetup().ToExport(), null)));

            AgLVFileReader card = ReadCard(folder);
            Assert.Equal(new[] { "North 40", "Bottom" }, Names(card, AgLVObjectType.Field));
            Assert.Equal(new[] { "UAN 28", "Starter" }, Names(card, AgLVObjectType.MgmtProductApplied));
            // Each prescription becomes a reference file carrying its description.
            Assert.Equal(new[] { "North 40 planting", "Bottom starter" }, card.ReferenceFileList.Select(r => r.Description));
        }

        [Fact]
        public void ExportFindsTheFieldOfAPrescriptionGivenOnlyByItsKey()
        {
            var export = LoadSetup().ToExport();
            // With every prescription's Field cleared, the exporter must resolve the field from
            // the key alone and produce the same reference files.
            export.Prescriptions.ForEach(rx => rx.Field = null);
            string folder = Directory.CreateDirectory(Cards.NewFolder()).FullName;
            Assert.Empty(Setup.Run(Cards.Manager(ManagerName).CreateCardExporter(folder, export, null)));

            Assert.Equal(new[] { "North 40 planting", "Bottom starter" }, ReadCard(folder).ReferenceFileList.Select(r => r.Description));
        }

        [Theory]
        [InlineData(null, AgLVMonitorCompatibilityType._10_1)]
        [InlineData("Integra_V4", AgLVMonitorCompatibilityType._10_4)]
        [InlineData("InCommand_V2", AgLVMonitorCompatibilityType._20_2)]
        public void TheFirmwareVersionPropertySetsTheMonitorCompatibility(string firmware, AgLVMonitorCompatibilityType expected)
        {
            // A null firmware means no property at all, which gives the 10_1 compatibility.
            Assert.Equal(expected, ReadCard(Write(LoadSetup(), firmware)).MonitorCompatibility);
        }

        [Fact]
        public void OperatorNamesAreCutTo20Characters()
        {
            Setup setup = LoadSetup();
            setup.Resources.EntityRoleActor.Add(new mpnResourceDataSet.EntityRoleActorRow { RoleKey = mpnResourceDataSet.RoleKeys.Operator, EntityRow = new mpnResourceDataSet.EntityRow { Name = "Alexandra Montgomery-Smith" } });

            // "Alexandra Montgomery-Smith" keeps its first 20 characters: nine letters, a space
            // and ten letters.
            Assert.Equal(new[] { "Pat Jones", "Alexandra Montgomery" }, Names(ReadCard(Write(setup)), AgLVObjectType.MgmtPerson));
        }

        [Theory]
        [InlineData(AgLVMessageIDType.Act, 2, 0.0140, 14.967)]        // L/m² to gal/ac
        [InlineData(AgLVMessageIDType.Act, 7, 0.0112, 99.9245)]       // kg/m² to lb/ac
        [InlineData(AgLVMessageIDType.Tgt, 87, 3.6e6, 7.9366)]        // mg/s to lb/s
        [InlineData(AgLVMessageIDType.Act, 99, 17.5, 17.5)]           // % stays %
        public void MessageIDConverterScalesByTheDdiAndGivesUSUnits(AgLVMessageIDType type, int ddi, double value, double expected)
        {
            // Worked example: 0.0140 L/m² × 4046.856 m²/ac ÷ 3.785 L/gal ≈ 14.967 gal/ac, and
            // 3.6e6 mg/s = 3.6 kg/s ÷ 0.4536 kg/lb ≈ 7.9366 lb/s; values are compared to four
            // decimal places.
            Assert.Equal(expected, MessageIDConverter.GetValue(new AgLVMessageID { MessageType = type, DDIValue = ddi }, value), 4);
        }
    }
}
