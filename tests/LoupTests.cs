/*
 * Reads Loup harvest logs through the RDSLoup card manager and checks the files listed, the sites,
 * rates and areas built from them, the archive pass and how a HarvestRecord gets its time. Every
 * reader comes from GetFieldOpsCardReader over a card folder, and Cards.Read turns it into
 * field-operation rows. Distances and widths are compared in centimetres, as the acre arithmetic
 * shows.
 */
using System;
using System.Linq;
using TorraNor.FieldOps;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManagers.Loup;
using Xunit;

namespace TorraNor.LandeFen.Tests
{
    public class LoupTests
    {
        private const string ManagerName = "RDSLoup Card Manager";

        [Fact]
        public void ReadListsTheLoupLogsAndReadsARegionPerZoneLine()
        {
            mpnFieldOpsCardReader reader = Cards.Manager(ManagerName).GetFieldOpsCardReader(Cards.Copy("Loup"));

            // Only HARVEST.X01 is listed, and the summary reports the same single file.
            Assert.Equal("HARVEST.X01", Assert.Single(reader.Files).Key);
            Assert.Contains("1 of 1 files selected", reader.GetSummary());

            mpnFieldOpRow harvest = Assert.Single(Cards.Read(reader));
            // One harvest row with two regions, of three and two sites.
            Assert.Equal(new[] { 3, 2 }, harvest.OpRegions.Select(r => r.FCD.Count));
            mpnOpRegionRow region = harvest.OpRegions[0];
            Assert.Equal(new DateTime(2024, 9, 15, 10, 15, 0), region.StartTime);
            Assert.Equal((42.0301, -93.62), (region.FCD[1].Latitude, region.FCD[1].Longitude));
            // 1111.95 cm is the length of 0.0001° of latitude on a sphere of radius 6371 km.
            Assert.Equal(1111.95, region.FCD[1].Distance, 2);
            Assert.Equal(600, region.FCD[1].Width);
            Assert.Equal(14.7, region.FCD[1][1].Value, 6);
            // Channel 0 is 0.62 over the site's area in hectares: 1111.95 cm × 600 cm × 1e-8 =
            // 0.0066717 ha, giving about 92.9, compared to one decimal.
            Assert.Equal(0.62 / (1111.95 * 600 * 1e-8), region.FCD[1][0].Value, 1);
            Assert.Equal(1.8, region.ProductUses[0].SrcQuantity, 6);
            Assert.Equal("Wheat", region.ProductUses[0].Name);
            // 40468564.224 cm² make one acre, so two sites of 1111.95 cm by 600 cm give about
            // 0.03297 acres.
            Assert.Equal(2 * 1111.95 * 600 / 40468564.224, region.Acres, 5);
            Assert.Equal("North40", region.TaskPropertyUses.Single(p => p.Name == "Field").Value);
        }

        [Fact]
        public void ArchiveCopiesEachLogAndOnlyNewDataCopiesNothingTwice()
        {
            mpnFieldOpsCardReader reader = Cards.Manager(ManagerName).GetFieldOpsCardReader(Cards.Copy("Loup"));

            // ArchiveTwice must give (1, 0): one file on the first pass and none on the repeat.
            Assert.Equal((1, 0), Cards.ArchiveTwice(reader, Cards.NewFolder()));
        }

        [Fact]
        public void ValuesCountOnlyAfterTheirDefinitionsAndWithAPosition()
        {
            // The first VN line comes before the DN definition and the second has 0 in its last
            // field, so only the last VN line should yield a site.
            string log = "CN Loup\nVN7@20240915@101500@42030000\nDNJob:7@00210080@00208060@00201090\nVN7@20240915@101500@0\nVN7@20240915@101504@42030100\n";
            mpnFieldOpsCardReader reader = Cards.Manager(ManagerName).GetFieldOpsCardReader(Cards.NewFolder(("A.X01", log)));

            mpnOpRegionRow region = Assert.Single(Assert.Single(Cards.Read(reader)).OpRegions);
            // That one site has the latitude 42.0301.
            Assert.Equal(42.0301, Assert.Single(region.FCD).Latitude);
        }

        [Fact]
        public void NoReaderForFilesThatDoNotBeginWithCN()
        {
            // A.X01 begins with DN rather than CN, and B.TXT, though it begins with "CN Loup",
            // still gives no reader.
            Assert.Null(Cards.Manager(ManagerName).GetFieldOpsCardReader(Cards.NewFolder(("A.X01", "DN@00201090\n"), ("B.TXT", "CN Loup\n"))));
        }

        [Fact]
        public void RecordTimeTakesTheLoggedDateAndTimeElseTheFileDate()
        {
            var fileDate = new DateTime(2023, 7, 1, 8, 30, 5);
            // With no logged stamps the record keeps the file date and time.
            Assert.Equal(fileDate, new HarvestRecord(fileDate).DateTimeStamp);
            // DateStamp 20240915 replaces only the date; the time of day still comes from the
            // file.
            Assert.Equal(new DateTime(2024, 9, 15, 8, 30, 5), new HarvestRecord(fileDate) { DateStamp = 20240915 }.DateTimeStamp);
            // TimeStamp 90507 is read as 09:05:07 and replaces the file's time as well.
            Assert.Equal(new DateTime(2024, 9, 15, 9, 5, 7), new HarvestRecord(fileDate) { DateStamp = 20240915, TimeStamp = 90507 }.DateTimeStamp);
        }
    }
}
