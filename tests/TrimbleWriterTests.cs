/*
 * Builds a small resource and product set by hand: one grower, farm and field with a square
 * boundary, an AB line on that field, two products and a two-zone prescription. It then drives the
 * Trimble FMD card writer through BeginPublish, PublishResources, PublishWorkItem and EndPublish,
 * in that order. The checks read back the product list, the field's boundary and swath shapefiles
 * under a Grower/Farm/Field folder path, one .pos file, and a single prescription shapefile with a
 * rate column per product.
 */
using System;
using System.IO;
using System.Linq;
using TorraNor.Geometry;
using TorraNor.GIS.Data;
using TorraNor.GIS.DataProviders.Shapefile;
using TorraNor.GIS.GuidancePatterns;
using TorraNor.LandeFen.CardManager;
using TorraNor.Resource.Data;
using Xunit;

namespace TorraNor.LandeFen.Tests
{
    public class TrimbleWriterTests
    {
        [Fact]
        public void WriterWritesProductsBoundarySwathsAndOnePrescriptionFromTheDataSets()
        {
            var resources = new mpnResourceDataSet();
            var business = new mpnResourceDataSet.BusinessRow { Key = Guid.NewGuid(), Name = "Grower A" };
            var farm = new mpnResourceDataSet.FarmRow { Key = Guid.NewGuid(), Name = "Home", BusinessKey = business.Key };
            var field = new mpnResourceDataSet.FieldRow { Key = Guid.NewGuid(), Name = "North", FarmKey = farm.Key, Boundary = new mpnResourceDataSet.BoundaryRow { Geometry = Square(-93.624, -93.616) } };
            var task = new mpnResourceDataSet.TaskRow { TaskKey = Guid.NewGuid(), Name = "Planting" };
            resources.Business.Add(business);
            resources.Farm.Add(farm);
            resources.Field.Add(field);
            resources.Task.Add(task);
            var line = resources.GuidancePattern.AddGuidancePatternRow(Guid.NewGuid(), "AB 1");
            line.RelatedDomainKey = field.Key;
            // The AB line runs due north along the field's west edge, longitude -93.624, from
            // 42.030 to 42.034. RelatedDomainKey ties it to the field, and the line is expected in
            // that field's Swaths.shp.
            line.GuidancePattern = new mpnABGuidancePattern(new mpnPoint(-93.624, 42.030), new mpnPoint(-93.624, 42.034));

            var products = new mpnProductDataSet();
            var seed = new mpnProductDataSet.ProductsRow { ProductKey = Guid.NewGuid(), Name = "Corn Seed", AppRateUnit = "kg/ha" };
            var uan = new mpnProductDataSet.ProductsRow { ProductKey = Guid.NewGuid(), Name = "UAN 28", AppRateUnit = "gal/ac" };
            products.Products.AddRange(new[] { seed, uan });

            var zones = new mpnGISVectorFeatureSet();
            zones.Attributes.Add("Seed", typeof(double), 10, 2, "kg/ha");
            zones.Attributes.Add("UAN", typeof(double), 10, 2, "gal/ac");
            // The two zones split the field square at longitude -93.620 into halves that neither
            // overlap nor leave a gap. Their acres therefore add up to the boundary's acres, which
            // the last assertion relies on.
            Zone(zones, Square(-93.624, -93.620), 100d, 5d);
            Zone(zones, Square(-93.620, -93.616), 150d, 7d);
            var rx = new mpnVRAPrescription { Key = Guid.NewGuid(), SrcFeatureSet = zones };
            rx.Products.Add(new mpnVRAPrescribedProduct { ProductKey = seed.ProductKey, Name = seed.Name, LayerAttribute = "Seed" });
            rx.Products.Add(new mpnVRAPrescribedProduct { ProductKey = uan.ProductKey, Name = uan.Name, LayerAttribute = "UAN" });
            var item = new mpnVRAWorkItem { DomainKey = field.Key, WorkOrder = { TaskKey = task.TaskKey } };
            item.Prescriptions.Add(rx);

            string card = Cards.NewFolder();
            mpnCardWriter writer = Cards.Manager("Trimble FMD Application").GetCardWriter(card, resources, products, new mpnVRAWriterConfiguration());
            writer.BeginPublish();
            writer.PublishResources();
            writer.PublishWorkItem(item);
            writer.EndPublish();

            // The product lines follow the order seed, then UAN, in which they were added to the
            // product set.
            Assert.Equal(new[] { "[Material]", "Corn Seed", "UAN 28" }, File.ReadAllLines(Path.Combine(card, "Data Dictionary", "Products.txt")));
            string fieldFolder = Path.Combine(card, "AgGPS", "Data", "Grower A", "Home", "North");
            mpnGISFeature boundary = Assert.Single(mpnShapefileReader.ReadIntoGISVectorFeatureSet(Path.Combine(fieldFolder, "Boundary.shp")));
            Assert.Equal(("Grower A", "North"), (boundary["Business"], boundary["Field"]));
            Assert.Equal(field.Boundary.Geometry.Acres, (double)boundary["Area"], 2);
            // The wildcard only checks that exactly one such .pos file lies in the field folder;
            // the rest of its name is not pinned.
            Assert.Single(Directory.GetFiles(fieldFolder, "*E*N0H.pos"));
            Assert.Equal("AB 1", Assert.Single(mpnShapefileReader.ReadIntoGISVectorFeatureSet(Path.Combine(fieldFolder, "Swaths.shp")))["Name"]);

            // All products in one file named by the first template (%ShortName%); mass rates (kg/ha) are written times 0.001.
            var written = mpnShapefileReader.ReadIntoGISVectorFeatureSet(Path.Combine(card, "AgGPS", "Prescriptions", "Corn Seed_UAN 28.shp"));
            // Worked: 100 kg/ha × 0.001 = 0.1 and 150 kg/ha × 0.001 = 0.15. The column name is the
            // product name with its space turned into an underscore.
            Assert.Equal(new[] { 0.1, 0.15 }, written.Select(f => (double)f["Corn_Seed"]));
            Assert.Equal(new[] { 5d, 7d }, written.Select(f => (double)f["UAN_28"]));
            Assert.Equal(field.Boundary.Geometry.Acres, written.Sum(f => f.Geometry.Acres), 4);
        }

        /// <summary>
        /// Makes a rectangle between latitudes 42.030 and 42.034 from the given west and east
        /// longitudes, listed counter-clockwise from the south-west corner.
        /// </summary>
        private static mpnPolygon Square(double west, double east)
        {
            return mpnGeometry.CreatePolygon(new[] { new mpnPoint(west, 42.030), new mpnPoint(east, 42.030), new mpnPoint(east, 42.034), new mpnPoint(west, 42.034) }, false);
        }

        private static void Zone(mpnGISVectorFeatureSet zones, mpnPolygon polygon, double seed, double uan)
        {
            mpnGISVectorFeature zone = zones.AddFeature(polygon);
            zone["Seed"] = seed;
            zone["UAN"] = uan;
        }
    }
}
