/*
 * Writes small shapefiles with Shapefile.Write and reads them back through the Shapefile class,
 * covering points with text, number, date and null values, polylines with several parts, and a
 * polygon with a hole. Write builds one feature per row against the shared Fields schema and
 * returns the .shp path in a new temp folder. The polygon file is also read with NetTopologySuite,
 * to check that a second reader sees the same geometry and attributes. The last test shows the
 * reader will not open a shapefile whose .dbf is gone.
 */
using System;
using System.IO;
using System.Linq;
using Lanvolio.Shapefile.Net;
using TorraNor.Geometry;
using Xunit;

namespace TorraNor.LandeFen.Tests
{
    /// <summary>Part 016 writes shapefiles and reads them back through its Shapefile class.</summary>
    public class ShapefileNetTests
    {
        /// <summary>
        /// dBase column types C, N and D: text, number and date.
        /// </summary>
        private static readonly Dbf.Field[] Fields = { new Dbf.Field(0, "Name", 'C', 0, 10, 0), new Dbf.Field(1, "Rate", 'N', 0, 8, 2), new Dbf.Field(2, "Day", 'D', 0, 8, 0) };
        private static readonly DateTime Day = new DateTime(2024, 9, 15);

        private static string Write(params (mpnGeometry Geometry, object[] Values)[] rows)
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "t.shp");
            // Each row's values line up with Fields by position, and i is passed as the feature's
            // index.
            Shapefile.Write(path, rows.Select((r, i) => Shapefile.Feature.Create(Fields, i, r.Values, ShapeRecord.FromGeometry(r.Geometry))), Fields);
            return path;
        }

        private static mpnPoint P(double x, double y) => new mpnPoint(x, y);

        [Fact]
        public void PointsReadBackWithTheirTextNumberAndDate()
        {
            string path = Write((P(-93.6, 42.03), new object[] { "North", 12.5, Day }), (P(-93.7, 42.04), new object[] { "South", null, null }));
            // CaseInsensitive lets "name", "RATE" and "day" find Name, Rate and Day.
            using (var shapefile = new Shapefile(path, options: new Shapefile.Options { CaseInsensitive = true }))
            {
                Assert.Equal(2, shapefile.Count);
                var second = (mpnPoint)shapefile[1].Geometry;
                Assert.Equal((-93.7, 42.04), (second.X, second.Y));
                // 12.5 reads back as a double and the date as a DateTime.
                Assert.Equal(new object[] { "North", 12.5, Day }, new[] { shapefile[0]["name"], shapefile[0]["RATE"], shapefile[0]["day"] });
                // A feature enumerates its values, and the nulls written for Rate and Day read
                // back as null.
                Assert.Equal(new object[] { "South", null, null }, shapefile[1].Take(3));
            }
        }

        [Fact]
        public void PolylinesKeepTheirParts()
        {
            var line = mpnGeometry.CreateLineString(new[] { P(0, 0), P(1, 1), P(2, 0) });
            var twoParts = mpnGeometry.CreateMultiLineString(new[] { mpnGeometry.CreateLineString(new[] { P(0, 0), P(1, 0) }), mpnGeometry.CreateLineString(new[] { P(5, 5), P(6, 6), P(7, 5) }) });
            // No options here, so "Rate" is matched only by its exact name.
            using (var shapefile = new Shapefile(Write((line, new object[] { "L", 1, Day }), (twoParts, new object[] { "M", 2, Day }))))
            {
                Assert.Equal(new[] { (0d, 0d), (1d, 1d), (2d, 0d) }, ((mpnLineString)shapefile[0].Geometry).Select(p => (p.X, p.Y)));
                var parts = ((mpnMultiLineString)shapefile[1].Geometry).GetLineStrings().ToList();
                Assert.Equal(new[] { 2, 3 }, parts.Select(l => l.Count));
                Assert.Equal((7d, 5d), (parts[1].EndPoint.X, parts[1].EndPoint.Y));
                // The int 2 written to the numeric column reads back as the double 2.
                Assert.Equal(2d, shapefile[1]["Rate"]);
            }
        }

        [Fact]
        public void APolygonWithAHoleReadsBackHereAndInNetTopologySuite()
        {
            // The shell runs clockwise and the hole counter-clockwise, the ring orders the
            // shapefile format uses for outer rings and holes.
            var shell = mpnGeometry.CreateLinearRing(new[] { P(0, 0), P(0, 1), P(1, 1), P(1, 0), P(0, 0) });
            var hole = mpnGeometry.CreateLinearRing(new[] { P(0.4, 0.4), P(0.6, 0.4), P(0.6, 0.6), P(0.4, 0.6), P(0.4, 0.4) });
            string path = Write((mpnGeometry.CreatePolygon(shell, new[] { hole }), new object[] { "Field", 3.25, Day }));
            using (var shapefile = new Shapefile(path))
            {
                var polygon = (mpnPolygon)shapefile[0].Geometry;
                Assert.Equal(5, polygon.Shell.Count);
                Assert.Equal((0.6, 0.4), (Assert.Single(polygon.Holes)[1].X, polygon.Holes[0][1].Y));
                Assert.Equal(3.25, shapefile[0]["Rate"]);
            }

            var feature = Assert.Single(NetTopologySuite.IO.Esri.Shapefile.ReadAllFeatures(path));
            // 1 − 0.2 × 0.2 = 0.96.
            Assert.Equal(0.96, feature.Geometry.Area, 10);
            Assert.Equal(new object[] { "Field", Day }, new[] { feature.Attributes["Name"], feature.Attributes["Day"] });
        }

        [Fact]
        public void WithoutItsDbfAShapefileDoesNotOpen()
        {
            string path = Write((P(1, 2), new object[] { "A", 1, Day }));
            File.Delete(Path.ChangeExtension(path, ".dbf"));
            // The constructor throws FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => new Shapefile(path));
        }
    }
}
