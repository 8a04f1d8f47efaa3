/*
 * Checks the ISO TaskData application and harvest readers and the resources reader. Each test
 * reads a fresh copy of the ISO card whose TASKDATA.XML may be edited by string replacement. The
 * edits turn the sample into the case at hand: another manufacturer with VersionMajor 3, a task
 * renamed, a DDI swapped, extra guidance patterns, working widths added to a time log, or the
 * folder moved. Assertions cover which tasks each reader lists, the sensor columns and widths of
 * the sites, the archive counts and the patterns read.
 */
using System;
using System.IO;
using System.Linq;
using TorraNor.FieldOps;
using TorraNor.GIS.GuidancePatterns;
using TorraNor.LandeFen.CardManager;
using TorraNor.Resource.Data;
using Xunit;

namespace TorraNor.LandeFen.Tests
{
    /// <summary>The ISO TaskData Application and Harvest readers and the ISO resources reader (010) on the TaskData card tests/data/ISO.</summary>
    public class ISOTests
    {
        /// <summary>
        /// These two names serve both as the managers looked up and as theory data.
        /// </summary>
        private const string Application = "ISO TaskData Application";
        private const string Harvest = "ISO TaskData Harvest";

        /// <summary>A copy of the card with TASKDATA.XML edited.</summary>
        private static string Card(Func<string, string> edit = null)
        {
            string card = Cards.Copy("ISO");
            string path = Path.Combine(card, "TASKDATA", "TASKDATA.XML");
            // With no edit the file is rewritten unchanged, so callers may omit the edit.
            File.WriteAllText(path, (edit ?? (x => x))(File.ReadAllText(path)));
            return card;
        }

        [Fact]
        public void ApplicationReadsTheLoggedTaskWithItsRatesAsSensorValuesAndLeavesOutThePlannedTask()
        {
            mpnFieldOpsCardReader reader = Cards.Manager(Application).GetFieldOpsCardReader(Card());

            // TSK2 is the harvest; TSK3 is planned, with no time log.
            Assert.Equal("TASKDATA/TASKDATA.XML:TSK1", Assert.Single(reader.Files).Key);
            mpnOpRegionRow region = Assert.Single(Assert.Single(Cards.Read(reader)).OpRegions);
            // The application task logs ten sites.
            Assert.Equal(10, region.FCD.Count);
            Assert.Equal(new[] { "Boom", "Section 1", "Section 2" }, region.ComponentUses.Select(c => c.Name));
            Assert.Equal("UAN 28", region.ProductUses.Single().Name);
            // DDI 0002 (applied, l/ha) into the as-applied column, 0001 (target) into the RX column; the target is logged once.
            int applied = region.SensorValues.Single(v => v.Name == "Applied rate").FCDIndex;
            int target = region.SensorValues.Single(v => v.Name == "Applied rate target").FCDIndex;
            // The first three sites hold applied rates of 148, 150 and 151.
            Assert.Equal(new double?[] { 148, 150, 151 }, region.FCD.Take(3).Select(s => s[applied]));
            // The target is logged once but fills every site with 150.
            Assert.All(region.FCD, s => Assert.Equal(150, s[target]));
            // A site width of 1200 is the 12 m boom expressed in centimetres.
            Assert.Equal(1200, region.FCD[1].Width, 6);
            // Work state (008D) 0 from the ninth record: those sites are not mappable.
            Assert.Equal(8, region.FCD.Count(s => s.Mappable));
            // The region's acres equal its only product's acres.
            Assert.Equal(region.ProductUses[0].Acres, region.Acres, 6);
        }

        [Fact]
        public void HarvestReadsYieldAndMoistureWithTheFlowDelayed()
        {
            mpnFieldOpsCardReader reader = Cards.Manager(Harvest).GetFieldOpsCardReader(Card());

            Assert.Equal("TASKDATA/TASKDATA.XML:TSK2", Assert.Single(reader.Files).Key);
            mpnOpRegionRow region = Assert.Single(Assert.Single(Cards.Read(reader)).OpRegions);
            // The harvest task logs twenty sites.
            Assert.Equal(20, region.FCD.Count);
            int yield = region.SensorValues.Single(v => v.Name == "Yield").FCDIndex;
            int moisture = region.SensorValues.Single(v => v.Name == "Moisture").FCDIndex;
            // 0057 in kg/s as lb/s, moved back the 12 s yield delay: the first site takes the flow of the thirteenth (8.2 kg/s).
            Assert.Equal(8.2 / 0.45359237, region.FCD[0][yield].Value, 6);
            // Moisture is read as 18.5 on the first site.
            Assert.Equal(18.5, region.FCD[0][moisture].Value, 6);
            // The site width is 914.4 cm, while the component width just below is 9.144 m.
            Assert.Equal(914.4, region.FCD[1].Width, 6);
            Assert.Equal(9.144, region.ComponentUses[0].Width, 6);
            // The harvest product is the crop, Corn.
            Assert.Equal("Corn", region.ProductUses[0].Name);
        }

        [Fact]
        public void ArchiveCopiesTheTaskDataFolderOnce()
        {
            string card = Card();
            // Both managers read the same card and each archives its five files once, into
            // separate archives.
            Assert.Equal((5, 0), Cards.ArchiveTwice(Cards.Manager(Application).GetFieldOpsCardReader(card), Directory.CreateTempSubdirectory().FullName));
            Assert.Equal((5, 0), Cards.ArchiveTwice(Cards.Manager(Harvest).GetFieldOpsCardReader(card), Directory.CreateTempSubdirectory().FullName));
        }

        [Fact]
        public void ArchiveKeepsEachTaskDataFolderUnderItsOwnPath()
        {
            // 2024/TASKDATA and 2025/TASKDATA: both archived, each in its own folder (5 files each).
            string card = Card(), other = Card();
            // The first copy's TASKDATA is moved to card/2024.
            Directory.Move(Path.Combine(card, "TASKDATA"), Path.Combine(Directory.CreateDirectory(Path.Combine(card, "2024")).FullName, "TASKDATA"));
            // The second copy's TASKDATA is moved into the first card as 2025, so one card holds
            // two TASKDATA folders.
            Directory.Move(Path.Combine(other, "TASKDATA"), Path.Combine(Directory.CreateDirectory(Path.Combine(card, "2025")).FullName, "TASKDATA"));
            // Ten files are archived: five from each folder, and nothing on the second pass.
            Assert.Equal((10, 0), Cards.ArchiveTwice(Cards.Manager(Application).GetFieldOpsCardReader(card), Directory.CreateTempSubdirectory().FullName));
        }

        [Fact]
        public void ResourcesReadTheGuidanceGroupOfEachTypeIntoItsPattern()
        {
            // Added to the group: an A+ line, a pivot and a spiral.
            string card = Card(x => x.Replace("</GGP>", @"<GPN A=""GPN3"" B=""A+"" C=""2"" G=""90""><LSG A=""5""><PNT A=""6"" C=""42.03"" D=""-93.62""/></LSG></GPN>
                <GPN A=""GPN4"" B=""Pivot"" C=""4"" D=""3"" H=""400000""><LSG A=""5""><PNT A=""8"" C=""42.031"" D=""-93.617""/></LSG></GPN>
                <GPN A=""GPN5"" B=""Spiral"" C=""5""><LSG A=""5""><PNT A=""9"" C=""42.03"" D=""-93.62""/><PNT A=""9"" C=""42.031"" D=""-93.619""/></LSG></GPN></GGP>"));
            mpnResourcesCardReader reader = Cards.Manager(Application).GetResourcesCardReader(card);

            mpnResourceDataSet resources = reader.ReadSetup();
            // The card holds the one field, Home 40.
            Assert.Equal("Home 40", Assert.Single(resources.Field).Name);
            mpnGuidancePattern[] patterns = resources.GuidancePattern.Select(r => r.GuidancePattern).ToArray();
            // The patterns keep the group's order: the existing AB and curve first, then the three
            // added ones.
            Assert.Equal(new[] { mpnGuidancePatternType.AB, mpnGuidancePatternType.Curve, mpnGuidancePatternType.APlus, mpnGuidancePatternType.Pivot, mpnGuidancePatternType.Spiral },
                patterns.Select(p => p.GuidancePatternType));
            var ab = (mpnABGuidancePattern)patterns[0];
            // The AB line's A point takes D as X and C as Y: (-93.62, 42.03).
            Assert.Equal((-93.62, 42.03, -93.615), (ab.A.X, ab.A.Y, ab.B.X));
            Assert.Equal(5, ((mpnCurveGuidancePattern)patterns[1]).Curve.Count);
            // The pivot's H of 400000 is read as a radius of 400.
            Assert.Equal(400, ((mpnPivotGuidancePattern)patterns[3]).Radius);
        }

        [Theory]
        [InlineData(Application, "AGCO", "AgcoAppliedCardFile")]
        [InlineData(Application, "CNH Industrial", "CNHAppliedCardFile")]
        [InlineData(Application, "Acme", "AppliedCardFile")]
        [InlineData(Harvest, "Trimble", "TrimbleCardFile")]
        [InlineData(Harvest, "AGCO GmbH / Fendt", "FendtCardFile")]
        [InlineData(Harvest, "AGCO", "AgcoCardFile")]
        [InlineData(Harvest, "CCI", "KroneCardFile")]
        [InlineData(Harvest, "Claas", "ClaasCardFile")]
        [InlineData(Harvest, "Acme", "HarvestCardFile")]
        public void TheTaskControllerManufacturerChoosesTheCardFile(string manager, string manufacturer, string cardFile)
        {
            // Setting VersionMajor to 3 and swapping the manufacturer name makes the reader choose
            // a card-file class by manufacturer; an unknown name falls back to the generic class.
            string card = Card(x => x.Replace(@"VersionMajor=""4""", @"VersionMajor=""3""").Replace("CNH Industrial", manufacturer));
            // The class name of the single listed file shows which card file was chosen.
            Assert.Equal(cardFile, Assert.Single(Cards.Manager(manager).GetFieldOpsCardReader(card).Files).GetType().Name);
        }

        [Theory]
        [InlineData("CNH Industrial")]
        [InlineData("AGCO")]
        public void ApplicationAreaIsAsWideAsTheSectionsThatLogAWorkingWidth(string manufacturer)
        {
            // Sections 1 and 2 (offset -3 m and 3 m) log 0043 in the time log's header, the boom logs none.
            double Acres(string widths)
            {
                // Each call builds a fresh card, so the width elements added in one call never
                // carry over to another.
                string card = Card(x => x.Replace(@"VersionMajor=""4""", @"VersionMajor=""3""").Replace("CNH Industrial", manufacturer));
                string tlg = Path.Combine(card, "TASKDATA", "TLG00001.XML");
                // The DLV elements are inserted before the end of the time log header's TIM.
                File.WriteAllText(tlg, File.ReadAllText(tlg).Replace("</TIM>", widths + "</TIM>"));
                return Assert.Single(Assert.Single(Cards.Read(Cards.Manager(Application).GetFieldOpsCardReader(card))).OpRegions).Acres;
            }
            // Each element logs DDI 0043 as 6000 against one section's DET.
            string section1 = @"<DLV A=""0043"" B=""6000"" C=""DET3""/>", section2 = @"<DLV A=""0043"" B=""6000"" C=""DET4""/>";
            // Logging both sections doubles the area of logging one.
            Assert.Equal(2, Acres(section1 + section2) / Acres(section1), 6);
            // The two 6 m sections logged are as wide as the 12 m boom.
            Assert.Equal(Acres(""), Acres(section1 + section2), 6);
        }

        [Theory]
        [InlineData("Trimble")]
        [InlineData("AGCO GmbH / Fendt")]
        [InlineData("AGCO")]
        [InlineData("CCI")]
        [InlineData("Claas")]
        public void EachBrandsHarvestCardFileGivesTheWorkingWidthInCentimeters(string manufacturer)
        {
            // The same VersionMajor and manufacturer edit as above routes the file to that brand's
            // harvest card file.
            string card = Card(x => x.Replace(@"VersionMajor=""4""", @"VersionMajor=""3""").Replace("CNH Industrial", manufacturer));
            mpnOpRegionRow region = Assert.Single(Assert.Single(Cards.Read(Cards.Manager(Harvest).GetFieldOpsCardReader(card))).OpRegions);
            // 0043 is 9144 mm: 914.4 cm, as the plain HarvestCardFile gives.
            Assert.Equal(914.4, region.FCD[1].Width, 6);
        }

        [Fact]
        public void ATaskIsHarvestByItsDesignatorOrItsDevicesMoistureDdi()
        {
            // Not named harvest: the combine's 0063 makes it one.
            string combining = Card(x => x.Replace("Harvest Home 40", "Combining Home 40"));
            // The device's 0063 DDI still makes TSK2 a harvest task.
            Assert.Equal("TASKDATA/TASKDATA.XML:TSK2", Assert.Single(Cards.Manager(Harvest).GetFieldOpsCardReader(combining).Files).Key);

            // Neither: an application task.
            string neither = Card(x => x.Replace("Harvest Home 40", "Combining Home 40").Replace(@"B=""0063""", @"B=""0064"""));
            // With no harvest task the harvest manager returns no reader.
            Assert.Null(Cards.Manager(Harvest).GetFieldOpsCardReader(neither));
            // TSK2 is now listed by the application reader alongside TSK1.
            Assert.Equal(new[] { "TASKDATA/TASKDATA.XML:TSK1", "TASKDATA/TASKDATA.XML:TSK2" }, Cards.Manager(Application).GetFieldOpsCardReader(neither).Files.Select(f => f.Key));
        }
    }
}
