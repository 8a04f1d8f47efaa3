/*
 * Checks the FODM Summary manager: its reader lists only the XML files that are FODM and groups
 * the files of one task into a single field op. It drops regions without sites, reports every file
 * that fails to import and archives each file once. Each test reads either a copied sample card or
 * a folder built by Cards.NewFolder.
 */
using System.IO;
using System.Linq;
using TorraNor.FieldOps;
using TorraNor.LandeFen.CardManager;
using Xunit;

namespace TorraNor.LandeFen.Tests
{
    /// <summary>The FODM Summary reader (019) on FODM tables in the importer's plain XML form.</summary>
    public class FODMSummaryTests
    {
        /// <summary>
        /// This manager name is resolved through Cards.Manager in every test.
        /// </summary>
        private const string ManagerName = "FODM Summary Card Manager";

        [Fact]
        public void ReadSkipsXmlThatIsNotFodmAndNamesEachFieldOpByWhatItsProductsDid()
        {
            mpnFieldOpsCardReader reader = Cards.Manager(ManagerName).GetFieldOpsCardReader(Cards.Copy("FODM"));

            // Only the two FODM files are listed; any other XML on the card is skipped. The keys
            // are sorted because listing order is not asserted.
            Assert.Equal(new[] { "Harvest.xml", "Planting.xml" }, reader.Files.Select(f => f.Key).OrderBy(k => k));
            mpnFieldOps fieldOps = Cards.Read(reader);
            Assert.Equal(new[] { "Harvest", "Planting" }, fieldOps.Select(f => f.Name).OrderBy(n => n));
            mpnOpRegionRow load = fieldOps.Single(f => f.Name == "Harvest").OpRegions.Single();
            // The second site holds 9.1 and 18.0 in its first two columns.
            Assert.Equal(new double?[] { 9.1, 18.0 }, new[] { load.FCD[1][0], load.FCD[1][1] });
            // The first summary value weights the third reading by half: (8.5 + 9.1 + 4.4) / 2.5 =
            // 8.8.
            Assert.Equal((8.5 + 9.1 + 8.8 / 2) / 2.5, load.SensorValues[0].Value, 6);
            // Every region is stamped with the key of the manager that read it.
            Assert.Equal(load.CardManagerRef, Cards.Manager(ManagerName).Key);
        }

        [Fact]
        public void ReadDropsTheOpRegionsWithoutSitesOfEveryFile()
        {
            string card = Cards.Copy("FODM");
            foreach (string name in new[] { "Harvest.xml", "Planting.xml" })
                File.WriteAllText(Path.Combine(card, name), File.ReadAllText(Path.Combine(card, name)).Replace("</FODM>", @"<OpRegion Name=""Empty"" /></FODM>"));

            mpnFieldOps fieldOps = Cards.Read(Cards.Manager(ManagerName).GetFieldOpsCardReader(card));
            // Only the two regions that have sites survive, one from each file.
            Assert.Equal(new[] { "Corn P1197", "Load 1" }, fieldOps.SelectMany(f => f.OpRegions).Select(r => r.Name).OrderBy(n => n));
        }

        [Fact]
        public void ReadPutsTheFilesOfOneTaskInOneFieldOp()
        {
            string card = Cards.Copy("FODM");
            // The duplicate file carries the same task.
            File.Copy(Path.Combine(card, "Harvest.xml"), Path.Combine(card, "Harvest2.xml"));

            mpnFieldOps fieldOps = Cards.Read(Cards.Manager(ManagerName).GetFieldOpsCardReader(card));
            // The duplicate's region joins the Harvest field op instead of forming a second one.
            Assert.Equal(2, fieldOps.Single(f => f.Name == "Harvest").OpRegions.Count);
        }

        [Fact]
        public void ReadReportsEveryFileThatFailsToImport()
        {
            // Both files open the FODM element but never close it.
            string card = Cards.NewFolder(("A.xml", "<FODM version=\"1\">"), ("B.xml", "<FODM version=\"1\">"));

            // Processing yields one result, which gathers both failures.
            mpnFieldOpsCardFileReadResult result = Assert.Single(Cards.Manager(ManagerName).GetFieldOpsCardReader(card).Process(null));
            Assert.Equal(2, result.Errors.Count);
        }

        [Fact]
        public void ArchiveCopiesEachFileOnce()
        {
            mpnFieldOpsCardReader reader = Cards.Manager(ManagerName).GetFieldOpsCardReader(Cards.Copy("FODM"));
            // The first archiving pass copies two files and the second pass copies none.
            Assert.Equal((2, 0), Cards.ArchiveTwice(reader, Directory.CreateTempSubdirectory().FullName));
        }
    }
}
