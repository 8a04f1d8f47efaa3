/*
 * Exercises the AgLeader Advanced ASCII card manager end to end: finding comma-separated yield
 * files on a card, grouping their rows into loads, archiving them, and the row and header parsers
 * underneath. Reader tests start from a copy of the AgLeaderAscii test data or from a throwaway
 * folder of inline rows built by Cards.NewFolder, so the shared data is never altered. Row15 is a
 * plain fifteen-column row; Row17 is the same row with GPS status 2 and PDOP 1 inserted before the
 * elevation.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using TorraNor.FieldOps;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManagers.AgLeaderAscii;
using TorraNor.LandeFen.Data;
using Xunit;

namespace TorraNor.LandeFen.Tests
{
    public class AgLeaderAsciiTests
    {
        private const string ManagerName = "AgLeader Advanced ASCII";
        private const string Row15 = "-93.62,42.03,12.5,1337195380,1,1.5,9.0907,15.2,1,1,\"SN123\",\"26\",\"Load 1\",\"Corn\",1580.0";
        private const string Row17 = "-93.62,42.03,12.5,1337195380,1,1.5,9.0907,15.2,1,1,\"SN123\",\"26\",\"Load 1\",\"Corn\",2,1,1580.0";

        [Fact]
        public void ReadListsTheDataFilesAndReadsEachLoad()
        {
            mpnFieldOpsCardReader reader = Cards.Manager(ManagerName).GetFieldOpsCardReader(Cards.Copy("AgLeaderAscii"));

            // File keys are paths relative to the card, so the file in the Load2 subfolder keeps
            // its folder in the key.
            Assert.Equal(new[] { "Field26.txt", "Load2/Field27.txt" }, reader.Files.Select(f => f.Key));
            Assert.Contains("2 of 2 files selected", reader.GetSummary());

            // Both files collapse into a single field operation with one op region per load ID, in
            // the order the loads appear.
            mpnFieldOpRow harvest = Assert.Single(Cards.Read(reader));
            Assert.Equal(new[] { "Load 1", "Load 2" }, harvest.OpRegions.Select(r => r.Name));
            mpnOpRegionRow load = harvest.OpRegions[0];
            Assert.Equal(3, load.FCD.Count);
            Assert.Equal(42.030014, load.FCD[1].Latitude);
            // Width and distance come out as the row's swath and distance times 100: 9.0907 gives
            // 909.07, and the second site's 1.6 gives 160.
            Assert.Equal(909.07, load.FCD[0].Width, 6);
            Assert.Equal(160, load.FCD[1].Distance, 6);
            Assert.Equal(15.6, load.FCD[1][1].Value, 6);
            // This third site is not mappable, yet it still counts toward the quantity and the
            // area asserted below.
            Assert.False(load.FCD[2].Mappable);
            Assert.Equal("Corn", load.ProductUses[0].Name);
            // The quantity sums the flow column over all three sites, including the unmappable
            // site's 600.
            Assert.Equal(12.5 + 13.1 + 600, load.ProductUses[0].SrcQuantity, 6);
            // Area is each site's distance times the swath, summed: (1.5 + 1.6 + 1.5) × 9.0907 =
            // 41.81722 m², rounded to nine places to drop floating-point noise.
            Assert.Equal(((1.5 + 1.6 + 1.5) * 9.0907, "m2"), (Math.Round(load.ProductUses[0].SrcArea, 9), load.ProductUses[0].SrcAreaUnit));
            // Acres divide that area by 4046.8564224 m² per acre, about 0.010333.
            Assert.Equal((1.5 + 1.6 + 1.5) * 9.0907 / 4046.8564224, load.Acres, 9);

            // a file of two loads: the first load's site without a position is not mappable either
            string twoLoads = Row15.Replace("-93.62,42.03", "0,0") + "\n" + Row15.Replace("1337195380", "1337195381").Replace("Load 1", "Load 2");
            // The second row's time is one later and its load ID differs, so the file holds two
            // loads, yet a single field operation still comes back.
            mpnFieldOpRow both = Assert.Single(Cards.Read(Cards.Manager(ManagerName).GetFieldOpsCardReader(Cards.NewFolder(("yield.txt", twoLoads)))));
            Assert.False(both.OpRegions[0].FCD[0].Mappable);
        }

        [Fact]
        public void ArchiveCopiesEachFileAndOnlyNewDataCopiesNothingTwice()
        {
            mpnFieldOpsCardReader reader = Cards.Manager(ManagerName).GetFieldOpsCardReader(Cards.Copy("AgLeaderAscii"));

            // Expects two files copied on the first archive and none on the second, as the test's
            // name says.
            Assert.Equal((2, 0), Cards.ArchiveTwice(reader, Cards.NewFolder()));

            // files of the same name in two folders are both kept
            string card = Cards.NewFolder(("yield.txt", Row15), ("Load2/yield.txt", Row15.Replace("Load 1", "Load 2")));
            string archiveFolder = Cards.NewFolder();
            Cards.Manager(ManagerName).GetFieldOpsCardReader(card).Archive(null, new ArchiveDataSet(archiveFolder), false, "test", null);
            // Both yield.txt copies are counted, searching the archive's subfolders too.
            Assert.Equal(2, Directory.GetFiles(archiveFolder, "*.txt", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public void RowsOfFifteenOrSeventeenColumnsParseAndOthersDoNot()
        {
            Assert.Equal(1580.0, AsciiSite.CreateAsciiSite(Row15).Elevation);
            AsciiSite verbose = AsciiSite.CreateAsciiSite(Row17);
            Assert.Equal((2, 1, 1580.0, "Load 1"), (verbose.GPSStatus, verbose.PDOP, verbose.Elevation, verbose.LoadID));

            // dotted decimals read the same where the decimal separator is a comma
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German culture writes decimals with a comma; the try/finally restores the culture so
            // later tests on the same thread are not affected.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { AsciiSite comma = AsciiSite.CreateAsciiSite(Row15); Assert.Equal((-93.62, 9.0907), (comma.Longitude, comma.Swath)); }
            finally { CultureInfo.CurrentCulture = culture; }

            // A sixteenth column makes the row unparseable, as do a leading non-numeric character,
            // an empty serial field in an otherwise fifteen-column row, and an empty line.
            Assert.Null(AsciiSite.CreateAsciiSite(Row15 + ",0"));
            Assert.Null(AsciiSite.CreateAsciiSite("x" + Row15));
            Assert.Null(AsciiSite.CreateAsciiSite(Row15.Replace("\"SN123\"", "")));
            Assert.Null(AsciiSite.CreateAsciiSite(""));
        }

        [Fact]
        public void HeaderIsTheColumnNamesInOrderQuotedOrNot()
        {
            // Lower-case names pass, so the match ignores case; swapping Longitude and Latitude
            // below fails, so the order matters.
            Assert.True(AsciiSite.IsHeader("longitude,latitude,flow,time,cycles,distance,swath,moisture,header,pass,serial,fieldid,loadid,grain,elevation"));
            Assert.True(AsciiSite.IsHeader(File.ReadLines(Path.Combine("data", "AgLeaderAscii", "Field26.txt")).First()));
            Assert.False(AsciiSite.IsHeader("Latitude,Longitude,Flow,Time,Cycles,Distance,Swath,Moisture,Header,Pass,Serial,FieldID,LoadID,Grain,Elevation"));
            Assert.False(AsciiSite.IsHeader(Row17));
        }

        [Fact]
        public void NoReaderWithoutADataRowOrInSkippedFolders()
        {
            mpnCardManager manager = Cards.Manager(ManagerName);

            // A text file without a data row and one holding only header names are not enough to
            // produce a reader.
            Assert.Null(manager.GetFieldOpsCardReader(Cards.NewFolder(("readme.txt", "notes"), ("header.txt", "Longitude,Latitude"))));
            // A TASKDATA folder is skipped, while other subfolders such as deep are searched.
            Assert.Null(manager.GetFieldOpsCardReader(Cards.NewFolder(("TASKDATA/yield.txt", Row15))));
            Assert.NotNull(manager.GetFieldOpsCardReader(Cards.NewFolder(("deep/yield.txt", Row15))));
        }
    }
}
