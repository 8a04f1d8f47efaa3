// Stand-in for the LandeFen host: TorraNor.GIS.DataProviders.Shapefile, the shapefile reader. It hands on to NetTopologySuite.IO.Esri.Shapefile.
using System.Linq;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using TorraNor.Geometry;
using TorraNor.GIS.Data;

namespace TorraNor.GIS.DataProviders.Shapefile
{
    public static class mpnShapefileReader
    {
        public class Options
        {
            /// <summary>Reads no more features than this; 0 reads them all.</summary>
            public int MaxRows { get; set; }
        }

        /// <summary>The features of a shapefile (.shp with its .shx and .dbf) with their attributes.</summary>
        public static mpnGISVectorFeatureSet ReadIntoGISVectorFeatureSet(string path, Options options = null)
        {
            var featureSet = new mpnGISVectorFeatureSet();
            using (var reader = NetTopologySuite.IO.Esri.Shapefile.OpenRead(path))
            {
                foreach (var field in reader.Fields)
                    featureSet.Attributes.Add(new mpnGISFeatureAttribute(field.Name, featureSet.Attributes.Count));
                while ((options == null || options.MaxRows <= 0 || featureSet.Count < options.MaxRows) && reader.Read(out bool deleted))
                {
                    if (!deleted)
                        featureSet.AddFeature(ToGeometry(reader.Geometry), reader.Fields.Select(f => f.Value).ToArray());
                }
            }
            return featureSet;
        }

        private static mpnGeometry ToGeometry(NetTopologySuite.Geometries.Geometry geometry)
        {
            switch (geometry)
            {
                case null:
                    return null;
                case Point p when p.IsEmpty:
                    return null;
                case Point p:
                    return mpnGeometry.CreatePoint(p.X, p.Y);
                case LinearRing ring:
                    return mpnGeometry.CreateLinearRing(ToPoints(ring));
                case LineString line:
                    return mpnGeometry.CreateLineString(ToPoints(line));
                case Polygon polygon:
                    return mpnGeometry.CreatePolygon(mpnGeometry.CreateLinearRing(ToPoints(polygon.Shell)), polygon.Holes.Select(h => mpnGeometry.CreateLinearRing(ToPoints(h))));
                case GeometryCollection single when single.NumGeometries == 1 && !(single is MultiPoint):
                    return ToGeometry(single.GetGeometryN(0));
                case MultiPoint points:
                    return mpnGeometry.CreateMultiPoint(points.Coordinates.Select(c => new mpnPoint(c.X, c.Y)));
                case MultiLineString lines:
                    return mpnGeometry.CreateMultiLineString(lines.Geometries.Select(g => (mpnCurve)ToGeometry(g)));
                case MultiPolygon polygons:
                    return mpnGeometry.CreateMultiPolygon(polygons.Geometries.Select(g => (mpnRegion)ToGeometry(g)));
                default:
                    return null;
            }
        }

        private static System.Collections.Generic.IEnumerable<mpnPoint> ToPoints(LineString line)
        {
            return line.Coordinates.Select(c => new mpnPoint(c.X, c.Y));
        }
    }
}
