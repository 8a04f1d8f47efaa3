/*
 * Runs each ISO card manager's writer over the shared setup fixture and checks the TASKDATA.XML it
 * leaves, both through the TaskData model and as raw XML. Each test loads setup.json afresh
 * through Load, takes a writer from Cards.Manager(name).GetCardWriter and hands it to
 * Setup.Publish. Only then is TASKDATA/TASKDATA.XML read, so the file is looked for after Publish
 * returns. The second theory also checks the ISOCompatibility of each writer's exporter and of
 * each CreateCardExporter result, and the major version the written file declares.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.ISO;
using TorraNor.LandeFen.CardManager.ISO.TaskData;
using TorraNor.LandeFen.Host;
using Xunit;

namespace TorraNor.LandeFen.Tests
{
    /// <summary>The ISO card writers (010 Generic ISO, 009 AGCO, 007 CNH) on the setup file tests/data/Setup/setup.json, read back through the TaskData model.</summary>
    public class ISOWriterTests
    {
        /// <summary>
        /// The fixture is resolved under the test output folder, so data/Setup/setup.json must be
        /// present there; each call returns a freshly loaded Setup.
        /// </summary>
        private static Setup Load() => Setup.Load(Path.Combine(AppContext.BaseDirectory, "data", "Setup", "setup.json"));

        [Theory]
        [InlineData("ISO TaskData Application")]
        [InlineData("Agco AgControl (C1000)")]
        [InlineData("Agco Falcon VT (C2000)")]
        [InlineData("AGCO VarioDoc")]
        [InlineData("CNH Pro600-700/IntelliView3-4 ISO")]
        [InlineData("CNH Pro1200/IntelliView12 ISO")]
        public void WriteGivesTheSetupsCustomersFieldsAndZones(string manager)
        {
            Setup setup = Load();
            // Directory.CreateDirectory does nothing if the folder already exists, and its
            // FullName gives the writer an absolute path.
            string folder = Directory.CreateDirectory(Cards.NewFolder()).FullName;
            setup.Publish(Cards.Manager(manager).GetCardWriter(folder, setup.Resources, setup.Products, new mpnVRAWriterConfiguration()));

            string path = Path.Combine(folder, "TASKDATA", "TASKDATA.XML");
            TaskData data = TaskData.FromXml(path);
            // Assert.Equal compares sequences element by element, so customers, part fields and
            // tasks must come out in exactly this order.
            Assert.Equal(new[] { "Jones", "Smith" }, data.Customers.Select(c => c.CustomerDesignator));
            Assert.Equal(new[] { "North 40", "North 40 - Corn 2025", "Bottom" }, data.PartFields.Select(f => f.PartfieldDesignator));
            // Tasks point at "North 40 - Corn 2025" and "Bottom", never at the plain "North 40"
            // part field.
            Assert.Equal(new[] { "North 40 - Corn 2025", "Bottom" }, data.Tasks.Select(t => t.Field.PartfieldDesignator));
            // The planting's three zones: Corn Seed in seeds/m² × 1000 (000B), UAN 28 in l/ha × 100 (0001).
            var zones = XDocument.Load(path).Descendants("TSK").First().Elements("TZN").ToList();
            Assert.Equal(3, zones.Count);
            // A is the DDI and B the value; 7413 is 30000 seeds per acre ÷ 4046.8564224 m² × 1000,
            // rounded, and 11225 is 12 US gal/ac (× 3.785411784 L ÷ 0.40468564224 ha = 112.25
            // L/ha) × 100.
            Assert.Equal(new[] { "000B 7413", "0001 11225" }, zones[0].Elements("PDV").Select(v => $"{v.Attribute("A").Value} {v.Attribute("B").Value}"));
            // The last PDV of each zone is UAN 28; 14031 and 16837 follow the same way from 15 and
            // 18 gal/ac, the rates the Raven writer test reads from this setup.
            Assert.Equal(new[] { 11225, 14031, 16837 }, zones.Select(z => (int)z.Elements("PDV").Last().Attribute("B")));
        }

        [Theory]
        [InlineData("ISO TaskData Application", ISOCompatibility.Generic, null, 4)]
        [InlineData("Agco AgControl (C1000)", ISOCompatibility.CTECOTerra, ISOCompatibility.CTECOTerra, 3)]
        [InlineData("Agco Falcon VT (C2000)", ISOCompatibility.Falcon, ISOCompatibility.Falcon, 4)]
        [InlineData("AGCO VarioDoc", ISOCompatibility.VarioDoc, null, 4)]
        [InlineData("CNH Pro600-700/IntelliView3-4 ISO", ISOCompatibility.Version3, ISOCompatibility.Pro6IntelliView3, 3)]
        [InlineData("CNH Pro1200/IntelliView12 ISO", ISOCompatibility.Pro12IntelliView12, ISOCompatibility.Pro12IntelliView12, 4)]
        public void EachWriterAndExporterSetsItsCompatibility(string name, ISOCompatibility writer, ISOCompatibility? exporter, int versionMajor)
        {
            mpnCardManager manager = Cards.Manager(name);
            string folder = Cards.NewFolder();
            // GetCardWriter is called with nulls only to reach its Exporter; the cast throws if
            // that exporter is not an ISOCardExporter.
            Assert.Equal(writer, ((ISOCardExporter)manager.GetCardWriter(folder, null, null, null).Exporter).Compatibility);
            // The as-cast with ?. turns a non-ISO or null exporter into null, which the Generic
            // and VarioDoc rows expect; on the Pro600 row the exporter gives Pro6IntelliView3
            // while the writer gives Version3.
            Assert.Equal(exporter, (manager.CreateCardExporter(folder, Load().ToExport(), null) as ISOCardExporter)?.Compatibility);

            Setup setup = Load();
            setup.Publish(manager.GetCardWriter(folder, setup.Resources, setup.Products, null));
            // VersionMajor is 3 for the C1000 and Pro600 rows and 4 for the others.
            Assert.Equal(versionMajor, TaskData.FromXml(Path.Combine(folder, "TASKDATA", "TASKDATA.XML")).VersionMajor);
        }
    }
}
