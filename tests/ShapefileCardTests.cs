/*
 * Reads SST harvest and Trimble application shapefile cards through their managers, and Trimble
 * guidance swaths through the resources reader. SST tests check that only the .shp is listed, that
 * distances, widths and elevations come out in centimetres, and that each load makes a region;
 * others change the copied card first, by renaming a dbf column, breaking a metadata file or
 * deleting a sidecar before archiving. Trimble tests check the grower, farm, field and task taken
 * from the folder path, how features are merged and cut into sites, which implement width is used,
 * and which swaths become guidance patterns.
 */
using System.IO;
using System.Linq;
using System.Text;
using TorraNor.FieldOps;
using TorraNor.GIS.GuidancePatterns;
using TorraNor.LandeFen.CardManager;
using TorraNor.Resource.Data;
using Xunit;

namespace TorraNor.LandeFen.Tests
{
    /// <summary>The SST Harvest Shapefile (013) and Trimble FMD Application (014) readers on shapefile cards written by 016.</summary>
    public class ShapefileCardTests
    {
        private const string Sst = "SST Harvest Shapefile";
        private const string Trimble = "Trimble FMD Application";

        [Fact]
        public void SstListsOnlyTheShapefileWithItsMetadataAndEveryColumnAndReadsARegionPerLoad()
        {
            mpnFieldOpsCardReader reader = Cards.Manager(Sst).GetFieldOpsCardReader(Cards.Copy("SST"));

            // Only the .shp is listed; its sidecars are not separate entries.
            Assert.Equal("North40.shp", Assert.Single(reader.Files).Key);
            mpnFieldOpRow harvest = Assert.Single(Cards.Read(reader));
            Assert.Equal(new[] { 3, 2 }, harvest.OpRegions.Select(r => r.FCD.Count));
            mpnOpRegionRow load1 = harvest.OpRegions[0];
            Assert.Equal("Load 1", load1.TaskPropertyUses.Single(p => p.Name == "Load").Value);
            // Source values convert to centimetres: 40 in × 2.54 = 101.6 cm of distance, 360 in =
            // 914.4 cm of width, 1012.5 ft × 30.48 = 30861 cm of elevation.
            Assert.Equal((42.03, -93.61995), (load1.FCD[1].Latitude, load1.FCD[1].Longitude));
            Assert.Equal(40 * 2.54, load1.FCD[1].Distance, 6);
            Assert.Equal(360 * 2.54, load1.FCD[1].Width, 6);
            Assert.Equal(1012.5 * 30.48, load1.FCD[1].Elevation, 6);
            Assert.Equal((9.1, 18.0), (load1.FCD[1][0], load1.FCD[1][1]));
            // The quantity sums channel 0 over the load's three sites, of which 9.1 is the second.
            Assert.Equal(8.5 + 9.1 + 8.8, load1.ProductUses[0].SrcQuantity, 6);
        }

        [Fact]
        public void SstReadsAShapefileWithoutTheOptionalVarietyColumn()
        {
            string card = Cards.Copy("SST"), dbf = Path.Combine(card, "North40.dbf");
            // Latin1 maps each byte to one char, so the binary dbf survives the round trip; both
            // names have seven letters, so the header layout stays the same.
            File.WriteAllText(dbf, File.ReadAllText(dbf, Encoding.Latin1).Replace("Variety", "Remarks"), Encoding.Latin1);

            Assert.Equal(new[] { 3, 2 }, Assert.Single(Cards.Read(Cards.Manager(Sst).GetFieldOpsCardReader(card))).OpRegions.Select(r => r.FCD.Count));
        }

        [Fact]
        public void SstListsTheShapefilesAfterOneWithUnreadableMetadata()
        {
            string card = Cards.Copy("SST");
            // A metadata file that cannot be parsed; North40.shp must still be listed.
            File.WriteAllText(Path.Combine(card, "NoSwath-SST-Metadata.json"), "{");

            Assert.Equal("North40.shp", Assert.Single(Cards.Manager(Sst).GetFieldOpsCardReader(card).Files).Key);
        }

        [Fact]
        public void SstArchiveCopiesTheShapefileWithItsSidecarsOnce()
        {
            mpnFieldOpsCardReader reader = Cards.Manager(Sst).GetFieldOpsCardReader(Cards.Copy("SST"));
            Assert.Equal((4, 0), Cards.ArchiveTwice(reader, Directory.CreateTempSubdirectory().FullName));
        }

        [Fact]
        public void SstArchiveCopiesTheMetadataSoTheArchivedCardReadsBack()
        {
            string card = Cards.Copy("SST"), archiveFolder = Directory.CreateTempSubdirectory().FullName;
            // With North40.txt gone the count is still 4, and the archive's Raw folder then reads
            // back as a card with the same regions.
            File.Delete(Path.Combine(card, "North40.txt"));
            Assert.Equal((4, 0), Cards.ArchiveTwice(Cards.Manager(Sst).GetFieldOpsCardReader(card), archiveFolder));
            mpnFieldOpsCardReader archived = Cards.Manager(Sst).GetFieldOpsCardReader(Path.Combine(archiveFolder, "Raw"));
            Assert.Equal(new[] { 3, 2 }, Assert.Single(Cards.Read(archived)).OpRegions.Select(r => r.FCD.Count));
        }

        [Fact]
        public void TrimbleMergesFeaturesClosedTogetherAndCutsSlowSpansIntoSecondlySites()
        {
            mpnFieldOpsCardReader reader = Cards.Manager(Trimble).GetFieldOpsCardReader(Cards.Copy("Trimble"));

            mpnCardFile file = Assert.Single(reader.Files);
            // The key is the path within the card with forward slashes; the four folders below
            // AgGPS/Data give grower, farm, field and task.
            Assert.Equal("AgGPS/Data/Jones/Home/North 40/Planting/Coverage.shp", file.Key);
            Assert.Equal(("Jones", "Home", "North 40", "Planting"), (file.Grower, file.Farm, file.Field, file.Task));

            mpnOpRegionRow region = Assert.Single(Assert.Single(Cards.Read(reader)).OpRegions);
            // Five features, two closed at 10:00:02, make four spans; the last, at 0.7 m/s, lasts three seconds.
            Assert.Equal(6, region.FCD.Count);
            // The last span, at 34200, is cut into three sites.
            Assert.Equal(new double?[] { 34000, 34500, 33800, 34200, 34200, 34200 }, region.FCD.Select(s => s[0]));
            // 2.2 m at 0.7 m/s takes about 3.14 s, split over three sites, about 1.05 s each.
            Assert.Equal(2.2 / 0.7 / 3, region.FCD[5].Duration, 2);
            // Width is in centimetres: 1219 for 12.19 m.
            Assert.Equal(1219, region.FCD[0].Width, 6);
            Assert.Equal(98.5, region.FCD[0][region.SensorValues.Single(v => v.Name == "Singulation").FCDIndex]);
            Assert.Equal("Seeding", region.ComponentUses[0].Name);
        }

        [Fact]
        public void TrimbleTakesTheWidestOfTheImplements()
        {
            string card = Cards.Copy("Trimble");
            string xml = Path.Combine(card, "AgGPS", "Data", "Jones", "Home", "North 40", "Planting", "implement.xml");
            // Adds an 18.29 m Drill before </implements>, so the width read becomes 1829.
            File.WriteAllText(xml, File.ReadAllText(xml).Replace("</implements>", "<implement><item name=\"name\">Drill</item><item name=\"width\">18.29</item></implement></implements>"));

            mpnOpRegionRow region = Assert.Single(Assert.Single(Cards.Read(Cards.Manager(Trimble).GetFieldOpsCardReader(card))).OpRegions);
            Assert.Equal(1829, region.FCD[0].Width, 6);
        }

        [Fact]
        public void TrimbleArchiveCopiesTheFieldFolderOnce()
        {
            mpnFieldOpsCardReader reader = Cards.Manager(Trimble).GetFieldOpsCardReader(Cards.Copy("Trimble"));
            // Seven files on the first pass, none on the second.
            Assert.Equal((7, 0), Cards.ArchiveTwice(reader, Directory.CreateTempSubdirectory().FullName));
        }

        [Fact]
        public void TrimbleSwathsGiveAbLinesAndCurvesAndLeaveOutDeletedOnes()
        {
            mpnResourceDataSet resources = Cards.Manager(Trimble).GetResourcesCardReader(Cards.Copy("Trimble")).ReadSetup();

            Assert.Equal("North 40", Assert.Single(resources.Field).Name);
            // Deleted swaths are absent, and the rest keep this order.
            Assert.Equal(new[] { "AB North", "Curve East" }, resources.GuidancePattern.Select(g => g.Name));
            Assert.IsType<mpnABGuidancePattern>(resources.GuidancePattern[0].GuidancePattern);
            // The curve keeps its four points.
            Assert.Equal(4, Assert.IsType<mpnCurveGuidancePattern>(resources.GuidancePattern[1].GuidancePattern).Curve.Count);
        }
    }
}
