/*
 * Publishes the shared setup.json through the Precision Planting 20/20 setup and card writers, and
 * in one case the Climate setup writer, into fresh folders, then checks the files left there.
 * Write loads the setup, publishes it to a new folder, requires an empty diagnostic list and
 * returns the folder. The other tests build their own writer when they need a different manager or
 * an edited setup.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TorraNor.GIS.DataProviders.Shapefile;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Host;
using TorraNor.Utilities;
using Xunit;

namespace TorraNor.LandeFen.Tests
{
    /// <summary>The Precision Planting 20/20 setup writer on tests/data/Setup/setup.json: the SeedSense configuration, FieldView.json and a boundary shapefile per field; a field it leaves out is reported, as by the Climate setup writer.</summary>
    public class PPSetupTests
    {
        private static string Write()
        {
            Setup setup = Setup.Load(Path.Combine(AppContext.BaseDirectory, "data", "Setup", "setup.json"));
            string folder = Cards.NewFolder();
            // Publish returns the writer's diagnostics; any entry, even a warning, fails the test.
            Assert.Empty(setup.Publish(Cards.Manager("Precision Planting 20/20 Setup Card Manager").GetCardWriter(folder, setup.Resources, setup.Products, new mpnVRAWriterConfiguration())));
            return folder;
        }

        [Fact]
        public void WritesTheFieldsBoundariesAndFieldView()
        {
            string folder = Write();

            // Each boundary shapefile is named Business_Farm_Field, and its single feature carries
            // those three names as attributes.
            var boundary = mpnShapefileReader.ReadIntoGISVectorFeatureSet(Path.Combine(folder, "SendTo2020", "Jones_Home_North 40.shp")).Single();
            Assert.Equal(new object[] { "Jones", "Home", "North 40" }, new[] { boundary["Business"], boundary["Farm"], boundary["Field"] });
            Assert.True(File.Exists(Path.Combine(folder, "SendTo2020", "Smith_River_Bottom.shp")));
            var fields = (JArray)JObject.Parse(File.ReadAllText(Path.Combine(folder, "FieldView.json")))["fields"];
            Assert.Equal(new[] { "North 40", "Bottom" }, fields.Select(f => (string)f["name"]));
            // The boundary is stored as WKT text, longitude first.
            Assert.StartsWith("POLYGON ((-93.624 42.03", (string)fields[0]["boundary"]);
        }

        [Fact]
        public void AFieldLeftOutOfTheSetupFilesIsReported()
        {
            JObject json = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "Setup", "setup.json")));
            // The JSONPath finds Bottom's boundary value; removing its parent drops the whole
            // boundary property, leaving that field without one.
            json.SelectToken("$..fields[?(@.name == 'Bottom')].boundary").Parent.Remove();
            Setup setup = Setup.Load(Path.Combine(Cards.NewFolder(("setup.json", json.ToString())), "setup.json"));

            // Both setup writers must warn about the same field in the same words.
            foreach (string manager in new[] { "Precision Planting 20/20 Setup Card Manager", "Climate Setup Card Manager" })
            {
                var diagnostics = setup.Publish(Cards.Manager(manager).GetCardWriter(Cards.NewFolder(), setup.Resources, setup.Products, new mpnVRAWriterConfiguration()));
                Assert.Contains(diagnostics, d => d.Type == mpnDiagnosticType.Warning && d.Message.StartsWith("Field 'Bottom' was left out of the setup files"));
            }
        }

        [Fact]
        public void CardManagerWritesItsPrescriptionsToSendTo2020BesideTheSetup()
        {
            Setup setup = Setup.Load(Path.Combine(AppContext.BaseDirectory, "data", "Setup", "setup.json"));
            string folder = Cards.NewFolder();
            // This card manager is not the setup one, yet it also writes the SeedSense
            // configuration next to its prescription.
            setup.Publish(Cards.Manager("Precision Planting 20/20 Card Manager").GetCardWriter(folder, setup.Resources, setup.Products, new mpnVRAWriterConfiguration()));

            var zones = mpnShapefileReader.ReadIntoGISVectorFeatureSet(Path.Combine(folder, "SendTo2020", "Corn Seed.shp"));
            Assert.Equal(new[] { 30000d, 32000, 34000 }, zones.Select(z => Convert.ToDouble(z["Corn_Seed"])).OrderBy(r => r));
            Assert.True(File.Exists(Path.Combine(folder, "2020 SeedSense", "SeedSense_PlantCfg.cfg")));
        }

        [Fact]
        public void SeedSenseConfigurationHasTheClientFarmFieldCropAndSeedSections()
        {
            string[] lines = File.ReadAllLines(Path.Combine(Write(), "2020 SeedSense", "SeedSense_PlantCfg.cfg"));

            // Section skips to the named header, then skips that header and the line after it, and
            // takes lines until the next bracketed header or the end of the file.
            string[] Section(string name) => lines.SkipWhile(l => l != name).Skip(2).TakeWhile(l => !l.StartsWith("[")).ToArray();
            Assert.Equal("[20/20 SeedSense Configuration]", lines[0]);
            // Client lines end with a tab after the name; farm lines are farm, tab, client, tab.
            Assert.Equal(new[] { "Jones\t", "Smith\t" }, Section("[Client Configurations]"));
            Assert.Equal(new[] { "Home\tJones\t", "River\tSmith\t" }, Section("[Farm Configurations]"));
            Assert.Equal(new[] { "North 40", "Bottom" }, Section("[Field Configurations]").Select(l => l.Split('\t')[0]));
            // In a field line, the third and fourth tab-separated columns are the client and the
            // farm.
            Assert.Equal(new[] { "Jones", "Home" }, Section("[Field Configurations]")[0].Split('\t').Skip(2).Take(2));
            Assert.StartsWith("No\tCorn\t", Assert.Single(Section("[Crop Configurations]")));
            Assert.Equal("Corn\tCorn Seed\t\t\tLot# 1\t", Assert.Single(Section("[Seed Hybrid Configurations]")));
        }
    }
}
