// Stand-in for the LandeFen host: TorraNor.GIS.DataProviders.Shapefile, the shapefile writer. It hands on to NetTopologySuite.IO.Esri.Shapefile (.shp, .shx, .dbf and a WGS 84 .prj).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Dbf.Fields;
using NetTopologySuite.IO.Esri.Shapefiles.Writers;
using TorraNor.Geometry;
using TorraNor.GIS.Data;

namespace TorraNor.GIS.DataProviders.Shapefile
{
    public static class mpnShapefileWriter
    {
        private const string Wgs84 = "GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]";

        /// <summary>Writes the features with their attributes; the shape type is that of the first geometry (polygon when there is none).</summary>
        public static bool Write(string path, mpnGISFeatureSet featureSet)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            mpnGISFeature[] features = featureSet.ToArray();
            Type[] types = featureSet.Attributes.Select(a => a.Type ?? features.Select(f => f.GetRawValue(a)).FirstOrDefault(v => v != null)?.GetType()).ToArray();
            DbfField[] fields = featureSet.Attributes.Select((a, i) => ToField(a, types[i])).ToArray();
            var options = new ShapefileWriterOptions(GetShapeType(features.Select(f => f.Geometry).FirstOrDefault(g => g != null)), fields) { Projection = Wgs84 };
            using (ShapefileWriter writer = NetTopologySuite.IO.Esri.Shapefile.OpenWrite(path, options))
            {
                foreach (mpnGISFeature feature in features)
                {
                    writer.Geometry = feature.Geometry?.Nts ?? NetTopologySuite.Geometries.Polygon.Empty;
                    for (int i = 0; i < fields.Length; i++)
                        writer.Fields[i].Value = ToValue(feature.GetRawValue(featureSet.Attributes[i]), fields[i]);
                    writer.Write();
                }
            }
            return true;
        }

        private static DbfField ToField(mpnGISFeatureAttribute attribute, Type type)
        {
            if (type == typeof(DateTime))
                return DbfField.Create(attribute.Name, typeof(DateTime));
            if (type != null && type != typeof(string) && type != typeof(bool) && typeof(IConvertible).IsAssignableFrom(type))
                return new DbfNumericDoubleField(attribute.Name, attribute.MaxLength > 0 ? attribute.MaxLength : 18, attribute.Decimals);
            return new DbfCharacterField(attribute.Name, attribute.MaxLength > 0 ? attribute.MaxLength : 254);
        }

        private static object ToValue(object value, DbfField field)
        {
            if (value == null)
                return null;
            if (field is DbfNumericDoubleField)
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            if (field.FieldType == NetTopologySuite.IO.Esri.Dbf.DbfType.Date)
                return value is DateTime ? value : DateTime.Parse(value.ToString());
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static ShapeType GetShapeType(mpnGeometry geometry)
        {
            switch (geometry)
            {
                case mpnPoint _:
                    return ShapeType.Point;
                case mpnMultiPoint _:
                    return ShapeType.MultiPoint;
                case mpnCurve _:
                case mpnLineSegment _:
                    return ShapeType.PolyLine;
                default:
                    return ShapeType.Polygon;
            }
        }
    }
}
