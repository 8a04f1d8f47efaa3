/*
 * Reads Raven cards, where a job folder holds an advanced.xml that names a tab-separated data
 * file, through the Raven Application and Raven Grain Harvest managers. Application cards give one
 * region per segment, with widths from the engaged sections and a single product use; grain cards
 * give flow, moisture and section-driven widths. Three tests rewrite Harvest1.tab on a copied card
 * before reading it, to check how row times turn into durations and distances, and one runs under
 * de-DE to check decimal parsing. The last test drives AvpFile directly to check how advanced.xml
 * maps implements, segments, sections and tab columns.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using TorraNor.FieldOps;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManagers.Raven;
using Xunit;

namespace TorraNor.LandeFen.Tests
{
    /// <summary>The Raven advanced readers (012): advanced.xml beside the tab-separated data file it names.</summary>
    public class RavenTests
    {
        private const string Applied = "Raven Application";
        private const string Grain = "Raven Grain Harvest";

        [Fact]
        public void AppliedReadsARegionPerSegmentWithTheSectionsAndProductOfAdvancedXml()
        {
            mpnFieldOpsCardReader reader = Cards.Manager(Applied).GetFieldOpsCardReader(Cards.Copy("RavenApplied"));

            // Job2/advanced.xml names a data file that is not on the card.
            Assert.Equal("Job1/Job1.tab", Assert.Single(reader.Files).Key);
            mpnFieldOpRow fieldOp = Assert.Single(Cards.Read(reader));
            // Four and three sites; the second region's three rows are counted again through
            // GetSitesForRegion at the end of this class.
            Assert.Equal(new[] { 4, 3 }, fieldOp.OpRegions.Select(r => r.FCD.Count));
            mpnOpRegionRow region = fieldOp.OpRegions[0];
            // The product's component comes first, then one per section.
            Assert.Equal(new[] { "Chemical_Glyphosate", "Chemical_Glyphosate_0|1_1", "Chemical_Glyphosate_0|1_2" }, region.ComponentUses.Select(c => c.Name));
            // Two 6 m sections, 2.5 m/s; the second section is off in the third row, both in the fourth.
            Assert.Equal(new double[] { 1200, 1200, 600, 0 }, region.FCD.Select(s => Math.Round(s.Width, 6)));
            // Each sensor's FCDIndex points into a site's values: 9800 and 10000 in the first
            // site.
            Assert.Equal(new double?[] { 9800, 10000 }, region.SensorValues.Select(v => region.FCD[0][v.FCDIndex]));
            // The 75 m² in the comment below matches one second per row at 2.5 m/s: 2.5 × 12 + 2.5
            // × 12 + 2.5 × 6 + 0 = 75 m², which is 0.0075 ha.
            mpnProductUseRow product = Assert.Single(region.ProductUses);
            // D2 is mm³/m²: 10000 on average is 100 L/ha, over 75 m².
            Assert.Equal(("Glyphosate", 100, 0.0075), (product.Name, Math.Round(product.SrcRate, 6), Math.Round(product.SrcArea, 9)));
        }

        [Fact]
        public void GrainReadsFlowMoistureAndEngagedSectionsIntoSites()
        {
            string card = Cards.Copy("RavenGrain");
            // The application manager gives no reader for the grain card, so the two managers do
            // not both claim it.
            Assert.Null(Cards.Manager(Applied).GetFieldOpsCardReader(card));
            mpnOpRegionRow region = Assert.Single(Assert.Single(Cards.Read(Cards.Manager(Grain).GetFieldOpsCardReader(card))).OpRegions);

            mpnSensorValueRow flow = region.SensorValues.Single(v => v.Name == "GrainFlow");
            mpnSensorValueRow moisture = region.SensorValues.Single(v => v.Name == "GrainMoisture");
            Assert.Equal(new double?[] { 20.5, 21, 19.8, 10.2, 0 }, region.FCD.Select(s => s[flow.FCDIndex]));
            Assert.Equal(17.5, region.FCD[0][moisture.FCDIndex]);
            // 914.4 cm is 30 ft; the fourth row has half that width, and the fifth has none and is
            // not engaged.
            Assert.Equal(new[] { 914.4, 914.4, 914.4, 457.2, 0 }, region.FCD.Select(s => Math.Round(s.Width, 6)));
            Assert.Equal(new[] { true, true, true, true, false }, region.FCD.Select(s => s.Engaged));
        }

        [Fact]
        public void GrainRowsLoggedEvery2sLast2s()
        {
            string card = Cards.Copy("RavenGrain");
            string tab = Path.Combine(card, "Harvest1", "Harvest1.tab");
            // Keeps three rows and moves row i from 14:30:0i to 14:30:0(2i), so the times become
            // 00, 02 and 04.
            File.WriteAllLines(tab, File.ReadAllLines(tab).Take(3).Select((row, i) => row.Replace($"14:30:0{i}", $"14:30:0{2 * i}")));
            mpnOpRegionRow region = Assert.Single(Assert.Single(Cards.Read(Cards.Manager(Grain).GetFieldOpsCardReader(card))).OpRegions);

            // At 2 m/s: the first row has no row before it and keeps 1 s.
            Assert.Equal(new double[] { 1, 2, 2 }, region.FCD.Select(s => s.Duration));
            // Distance is speed times duration in centimetres: 2 m/s × 1 s = 200 and × 2 s = 400.
            Assert.Equal(new double[] { 200, 400, 400 }, region.FCD.Select(s => s.Distance));
            // Full width times total distance: 914.4 cm × 1000 cm ÷ 1e4 = 91.44 m², ÷ 4046.8564224
            // ≈ 0.022596 acres.
            Assert.Equal(914.4 * 1000 / 1e4 / 4046.8564224, region.Acres, 6);
        }

        [Fact]
        public void GrainRowLoggedTwiceKeepsTheDurationsOfTheRowsAfterIt()
        {
            string card = Cards.Copy("RavenGrain");
            string tab = Path.Combine(card, "Harvest1", "Harvest1.tab");
            string[] rows = File.ReadAllLines(tab);
            // Row 1 is written twice and row 2 moves from 14:30:02 to 14:30:03.
            File.WriteAllLines(tab, new[] { rows[0], rows[1], rows[1], rows[2].Replace("14:30:02", "14:30:03") });
            mpnOpRegionRow region = Assert.Single(Assert.Single(Cards.Read(Cards.Manager(Grain).GetFieldOpsCardReader(card))).OpRegions);

            // The second row's repeat adds to its site; the third row comes 2 s after it.
            Assert.Equal(new double[] { 1, 1, 2 }, region.FCD.Select(s => s.Duration));
            Assert.Equal(new double[] { 200, 200, 400 }, region.FCD.Select(s => s.Distance));
        }

        [Fact]
        public void GrainReadsPointDecimalsOnAMachineWithCommaDecimals()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE uses a comma for decimals, so reading the card's point decimals with the
            // current culture would treat the point as a group separator.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            try
            {
                mpnOpRegionRow region = Assert.Single(Assert.Single(Cards.Read(Cards.Manager(Grain).GetFieldOpsCardReader(Cards.Copy("RavenGrain")))).OpRegions);

                Assert.Equal((44.510018, -96.71), (region.FCD[1].Latitude, region.FCD[1].Longitude));
                Assert.Equal(21, region.FCD[1][region.SensorValues.Single(v => v.Name == "GrainFlow").FCDIndex]);
            }
            finally
            {
                // Restored in finally, so a failing assertion does not leave de-DE in force for
                // later tests on this thread.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ArchiveCopiesEachDataFileWithItsAdvancedXmlOnce()
        {
            // Each card must give (2, 0): the data file with its advanced.xml on the first pass,
            // nothing on the second.
            Assert.Equal((2, 0), Cards.ArchiveTwice(Cards.Manager(Applied).GetFieldOpsCardReader(Cards.Copy("RavenApplied")), Directory.CreateTempSubdirectory().FullName));
            Assert.Equal((2, 0), Cards.ArchiveTwice(Cards.Manager(Grain).GetFieldOpsCardReader(Cards.Copy("RavenGrain")), Directory.CreateTempSubdirectory().FullName));
        }

        [Fact]
        public void AdvancedXmlGivesTheImplementAndSectionColumnsAndTheTabRowsOfEachRegion()
        {
            AvpFile avp = AvpFile.ReadAvpFile(Path.Combine(Cards.Copy("RavenApplied"), "Job1", "advanced.xml"));

            Implement implement = Assert.Single(avp.Implements);
            Assert.Equal(ImplementType.Sprayer, implement.ImplementType);
            // Regions are keyed by SegmentID.
            Assert.Equal(new[] { "1", "2" }, avp.Regions.Select(r => r.SegmentID));
            ImplementSegment segment = Assert.Single(avp.Regions["2"].ImplementSegments);
            // Row columns: region, time, latitude, longitude, elevation, heading, speed, then the DDIs from 7 on.
            Assert.Equal(new[] { ("D1", 7), ("D2", 8) }, segment.Columns.Select(c => (c.Key, c.TabIndex)));
            // Section 2 has its own columns, after the implement's.
            Assert.Equal(new[] { ("R13", 11), ("R22", 12) }, segment.Sections["2"].Columns.Select(c => (c.Key, c.TabIndex)));
            Assert.Equal(new[] { "P1" }, segment.Sections["2"].ProductIDs);
            // The row indexer gives the raw column text, here "15000" at column 7.
            TabFileRow row = implement.GetSitesForRegion("2").First();
            Assert.Equal((44.5001, -96.699907, 3.0, "15000"), (row.Latitude, row.Longitude, row.Speed, row[7]));
            // Region 2 has three rows, like the second region read by the application test.
            Assert.Equal(3, implement.GetSitesForRegion("2").Count());
        }
    }
}
