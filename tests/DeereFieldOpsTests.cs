/*
 * Runs the Deere Field Ops API harvest and as-applied readers on a copied card. It checks which
 * shapefiles each reader lists, how features become sites and regions, and how archiving behaves.
 * Several tests build a changed card by rewriting a shapefile through Shapefile.Write and copying
 * its -Deere-Metadata.json beside it. The rewrites either reverse the features or edit their
 * attributes. Building an as-applied reader unzips Application.dfo, which tests rely on before
 * editing what is inside.
 */
using System;
using System.IO;
using System.Linq;
using Lanvolio.Shapefile.Net;
using TorraNor.FieldOps;
using TorraNor.FieldOps.FCD;
using TorraNor.LandeFen.CardManager;
using Xunit;

namespace TorraNor.LandeFen.Tests
{
    /// <summary>The Deere Field Ops API readers (008) on shapefiles written by 016 with their -Deere-Metadata.json.</summary>
    public class DeereFieldOpsTests
    {
        private const string Harvest = "Deere Field Ops API Harvest";
        private const string Applied = "Deere Field Ops API As-Applied";

        [Fact]
        public void HarvestListsOnlyHarvestWithSectionIdsAndReadsARegionPerVarietyWithFlowInKilogramsPerSecond()
        {
            mpnFieldOpsCardReader reader = Cards.Manager(Harvest).GetFieldOpsCardReader(Cards.Copy("DeereFieldOps"));

            // Only Harvest.shp is listed; the shapefile inside Application.dfo is left to the
            // as-applied reader.
            Assert.Equal("Harvest.shp", Assert.Single(reader.Files).Key);
            mpnFieldOpRow harvest = Assert.Single(Cards.Read(reader));
            // The regions hold three sites and then two, one region per variety, and the second
            // region's Load is P0589.
            Assert.Equal(new[] { 3, 2 }, harvest.OpRegions.Select(r => r.FCD.Count));
            Assert.Equal("P0589", harvest.OpRegions[1].TaskPropertyUses.Single(p => p.Name == "Load").Value);
            mpnFCDSites.FCDSite site = harvest.OpRegions[0].FCD[0];
            // Two 10 ft sections 4.92 ft long, 4.5 t/ac in one second.
            Assert.Equal((2 * 304.8, 4.92 * 30.48), (site.Width, site.Distance));
            // The first value is 4.5 t/ac turned into kilograms over the site's area. That area is
            // width × distance in cm², divided by the cm² in an acre and multiplied by 907.18474
            // kg per ton.
            Assert.Equal(2 * 4.5 * 907.18474 * 304.8 * 4.92 * 30.48 / 40468564.224, site[0].Value, 6);
            Assert.Equal(18.5, site[1]);
            Assert.Equal(42.03, site.Latitude, 6);
        }

        [Fact]
        public void HarvestGivesTheLastSiteItsPositionOnAShapefileWrittenNewestFirst()
        {
            string source = Cards.Copy("DeereFieldOps"), card = Directory.CreateTempSubdirectory().FullName;
            File.Copy(Path.Combine(source, "Harvest-Deere-Metadata.json"), Path.Combine(card, "Harvest-Deere-Metadata.json"));
            // The features are written in reverse order with their attributes and shapes kept, so
            // the newest comes first.
            using (var shapefile = new Shapefile(Path.Combine(source, "Harvest.shp")))
                Shapefile.Write(Path.Combine(card, "Harvest.shp"), shapefile.Reverse().Select((f, i) => Shapefile.Feature.Create(shapefile.Attributes, i, f.ToList(), f.Shape)).ToList(), shapefile.Attributes);
            mpnFCDSites.FCDSite last = Assert.Single(Cards.Read(Cards.Manager(Harvest).GetFieldOpsCardReader(card))).OpRegions.Last().FCD.Last();
            // The last site of the last region must still carry a position.
            Assert.Equal((42.03, -93.599918), (Math.Round(last.Latitude, 6), Math.Round(last.Longitude, 6)));
        }

        [Fact]
        public void AppliedUnzipsTheDfoAndGroupsSectionFeaturesIntoSitesOfOneMachine()
        {
            mpnFieldOpsCardReader reader = Cards.Manager(Applied).GetFieldOpsCardReader(Cards.Copy("DeereFieldOps"));

            // The key is the shapefile's path relative to the card, inside the folder unzipped
            // from the .dfo.
            Assert.Equal("Application.dfo/Application.shp", Assert.Single(reader.Files).Key);
            mpnOpRegionRow region = Assert.Single(Assert.Single(Cards.Read(reader)).OpRegions);
            // Section features are grouped into four sites, each three sections of 609.6 cm wide.
            Assert.Equal(4, region.FCD.Count);
            Assert.Equal(3 * 609.6, region.FCD[0].Width, 6);
            Assert.Equal(new[] { 1, 2, 3 }.Select(s => $"Fertilizer UAN 28, section {s}"), region.ComponentUses.Select(c => c.Name).Where(n => n.Contains("section")));
            // There are nine sensor values over the three sections, each read from the first site
            // at its FCDIndex.
            Assert.Equal(new double?[] { 141, 140, 141, 142, 140, 142, 143, 140, 143 }, region.SensorValues.Select(v => region.FCD[0][v.FCDIndex]));
            // The fourth site has no value for the seventh sensor, and it stays null.
            Assert.Null(region.FCD[3][region.SensorValues[6].FCDIndex]);
            Assert.Equal("UAN 28", region.ProductUses.Single().Name);
        }

        [Fact]
        public void AppliedUnzipsOverWhatAnInterruptedUnzipLeft()
        {
            string card = Cards.Copy("DeereFieldOps");
            Directory.CreateDirectory(Path.Combine(card, "Application.dfo"));
            // A folder holding only an empty .shx stands for an unzip cut short; the reader must
            // still list the shapefile.
            File.WriteAllText(Path.Combine(card, "Application.dfo", "Application.shx"), "");
            Assert.Equal("Application.dfo/Application.shp", Assert.Single(Cards.Manager(Applied).GetFieldOpsCardReader(card).Files).Key);
        }

        [Fact]
        public void AppliedReadsAnOperationWhoseMetadataNamesNoAppliedRate()
        {
            string card = Cards.Copy("DeereFieldOps"), metadata = Path.Combine(card, "Application.dfo", "Application-Deere-Metadata.json");
            Cards.Manager(Applied).GetFieldOpsCardReader(card); // unzips Application.dfo
            // Removing the AppliedRate entry leaves the metadata naming no applied rate, yet the
            // rate is still read as 141.
            File.WriteAllText(metadata, File.ReadAllText(metadata).Replace("{ \"Name\": \"AppliedRate\", \"Unit\": \"l/ha\" },", ""));
            mpnOpRegionRow region = Assert.Single(Assert.Single(Cards.Read(Cards.Manager(Applied).GetFieldOpsCardReader(card))).OpRegions);
            Assert.Equal(141, (double)region.SensorValues.First(v => v.Name == "AppliedRate").Value, 6);
        }

        [Fact]
        public void AppliedCountsAMissingRateAsZeroInTheAverageOfAMachineBeforeTheLast()
        {
            string source = Cards.Copy("DeereFieldOps"), card = Directory.CreateTempSubdirectory().FullName, dfo = Path.Combine(source, "Application.dfo");
            Cards.Manager(Applied).GetFieldOpsCardReader(source); // unzips Application.dfo
            File.Copy(Path.Combine(dfo, "Application-Deere-Metadata.json"), Path.Combine(card, "Application-Deere-Metadata.json"));
            using (var shapefile = new Shapefile(Path.Combine(dfo, "Application.shp")))
                Shapefile.Write(Path.Combine(card, "Application.shp"), shapefile.Select((f, i) =>
                {
                    var feature = Shapefile.Feature.Create(shapefile.Attributes, i, f.ToList(), f.Shape);
                    if (i == 0) feature["AppliedRate"] = null; // section 1 of the first site logged no rate
                    if (i >= 9) feature["Machine"] = 2; // the last site is another machine's
                    return feature;
                }).ToList(), shapefile.Attributes);
            // Features 0 to 8 are machine 1's three sites of three sections each; feature 9 onward
            // is machine 2's last site.
            mpnOpRegionRow region = Assert.Single(Assert.Single(Cards.Read(Cards.Manager(Applied).GetFieldOpsCardReader(card))).OpRegions);
            // Section 1 of machine 1: its rate averaged with the site that logged none.
            Assert.Equal((0 + 141 + 141) / 3d, region.SensorValues.Where(v => v.Name == "AppliedRate").Min(v => (double)v.Value), 6);
        }

        [Fact]
        public void ArchiveCopiesEachOperationOnceIntoTheSameFilesWhetherTheCardFolderIsGivenInFullOrRelative()
        {
            // The same card is given once as a full path and once relative to the current
            // directory.
            string card = Cards.Copy("DeereFieldOps"), relative = Path.GetRelativePath(Environment.CurrentDirectory, card);
            foreach (string manager in new[] { Applied, Harvest })
            {
                string full = Directory.CreateTempSubdirectory().FullName, fromRelative = Directory.CreateTempSubdirectory().FullName;
                // The full-path archive must copy at least one file on its first pass.
                Assert.NotEqual(0, Cards.ArchiveTwice(Cards.Manager(manager).GetFieldOpsCardReader(card), full).First);
                Cards.ArchiveTwice(Cards.Manager(manager).GetFieldOpsCardReader(relative), fromRelative);
                // Both archives must hold the same files under their archive sets.
                Assert.Equal(SetFiles(full), SetFiles(fromRelative));
            }
        }

        /// <summary>The files archived, relative to their archive set's raw folder.</summary>
        private static string[] SetFiles(string archive)
        {
            // The first path segment under Raw is the archive set's own folder, so it is dropped
            // and two archives compare by file paths alone.
            return Directory.GetFiles(Path.Combine(archive, "Raw"), "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(Path.Combine(archive, "Raw"), f).Split(Path.DirectorySeparatorChar, 2)[1]).OrderBy(f => f).ToArray();
        }

        [Fact]
        public void ArchiveCopiesAShapefileAtTheRootAfterOneInASubfolder()
        {
            string card = Cards.Copy("DeereFieldOps"), archive = Directory.CreateTempSubdirectory().FullName;
            Cards.Manager(Applied).GetFieldOpsCardReader(card); // unzips Application.dfo
            foreach (string file in Directory.GetFiles(Path.Combine(card, "Application.dfo")))
                File.Copy(file, Path.Combine(card, Path.GetFileName(file).Replace("Application", "Strip")));
            Cards.ArchiveTwice(Cards.Manager(Applied).GetFieldOpsCardReader(card), archive);
            // All four Strip files reach the archive, although the root shapefile comes after the
            // one in the subfolder.
            Assert.Equal(4, Directory.GetFiles(archive, "Strip*", SearchOption.AllDirectories).Length);
        }
    }
}
