/*
 * Runs the Deere Apex harvest reader on a copied card. It checks which shapefiles are listed, how
 * sites, units and crop come from the companion .txt, and that archiving copies the card only
 * once. Tests that change units, crop or the heading rewrite North40.txt in their own copy before
 * building the reader.
 */
using System.IO;
using System.Linq;
using TorraNor.FieldOps;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using Xunit;

namespace TorraNor.LandeFen.Tests
{
    /// <summary>The Deere Apex Harvest Shapefile reader (008) on a card written by 016: North40 with its .txt of units, and Moisture, whose .txt names no Yield.</summary>
    public class ApexTests
    {
        private const string Apex = "Deere Apex Harvest Shapefile";

        [Fact]
        public void ListsOnlyTheShapefileWhoseTextNamesYieldAndReadsARegionPerLoad()
        {
            mpnFieldOpsCardReader reader = Cards.Manager(Apex).GetFieldOpsCardReader(Cards.Copy("Apex"));

            Assert.Equal("North40.shp", Assert.Single(reader.Files).Key);
            mpnFieldOpRow harvest = Assert.Single(Cards.Read(reader));
            // Six features: the first has no duration yet and one has no position.
            Assert.Equal(new[] { 2, 2 }, harvest.OpRegions.Select(r => r.FCD.Count));
            mpnOpRegionRow load1 = harvest.OpRegions[0];
            Assert.Equal("1", load1.TaskPropertyUses.Single(p => p.Name == "Load").Value);
            var site = load1.FCD[0];
            Assert.Equal((42.03, -93.59998), (site.Latitude, site.Longitude));
            // Distance, width and elevation come out in centimetres. For example, 52 in becomes 52
            // × 2.54, 1000 ft becomes 1000 × 30.48, and in the next test 1000 m becomes 1000 ×
            // 100.
            Assert.Equal(52 * 2.54, site.Distance, 6);
            Assert.Equal(360 * 2.54, site.Width, 6);
            Assert.Equal(1000 * 30.48, site.Elevation, 6);
            Assert.Equal((22d, 18.5), (site[0], site[1]));
            // The region's second sensor value is the mean of its two sites weighted by distance:
            // (18.5 × 52 + 17.5 × 48) / 100.
            Assert.Equal((18.5 * 52 + 17.5 * 48) / 100, load1.SensorValues[1].Value, 6);
            // The crop's quantity is the sum of the sites' first values, 22 + 19.
            Assert.Equal(("Corn", 22d + 19), (load1.ProductUses[0].Name, load1.ProductUses[0].SrcQuantity));
            // Acres are 100 in of travel times 360 in of width in square inches, taken to square
            // metres and then to acres.
            Assert.Equal(100 * 360 * 0.00064516 / 4046.8564224, load1.Acres, 9);
            // The second load begins with the site that has no position.
            Assert.False(harvest.OpRegions[1].FCD[0].Mappable);
        }

        [Fact]
        public void UnitsAndCropComeFromTheText()
        {
            string card = Cards.Copy("Apex");
            string text = Path.Combine(card, "North40.txt");
            // Both replacements edit only the .txt, so any change in the reading must come from
            // the text.
            File.WriteAllText(text, File.ReadAllText(text).Replace("Elevation in ft", "Elevation in m").Replace("Corn", "Soybeans"));

            mpnOpRegionRow load1 = Cards.Read(Cards.Manager(Apex).GetFieldOpsCardReader(card))[0].OpRegions[0];
            Assert.Equal(1000 * 100, load1.FCD[0].Elevation, 6);
            Assert.Equal("Soybeans", load1.ProductUses[0].Name);
        }

        [Fact]
        public void ListsTheShapefileWhoseTextBeginsWithApex()
        {
            string card = Cards.Copy("Apex");
            string text = Path.Combine(card, "North40.txt");
            File.WriteAllText(text, File.ReadAllText(text).Replace("John Deere Apex - Shapefile Descriptions and Units", "Apex Shapefile"));
            Assert.Equal("North40.shp", Assert.Single(Cards.Manager(Apex).GetFieldOpsCardReader(card).Files).Key);
        }

        [Fact]
        public void ArchiveCopiesTheShapefileWithItsSidecarsAndTextOnce()
        {
            mpnFieldOpsCardReader reader = Cards.Manager(Apex).GetFieldOpsCardReader(Cards.Copy("Apex"));
            // Four files are copied the first time; the second pass finds nothing new and copies
            // none.
            Assert.Equal((4, 0), Cards.ArchiveTwice(reader, Directory.CreateTempSubdirectory().FullName));
        }
    }
}
