// Stand-in for the LandeFen host: TorraNor.GIS.DataProviders.GeoJSON, the GeoJSON text of a vector feature set: a FeatureCollection of its polygons (longitude, latitude) with the attributes as properties.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using TorraNor.Geometry;
using TorraNor.GIS.Data;

namespace TorraNor.GIS.DataProviders.GeoJSON
{
    public class mpnGeoJSONSettings
    {
        /// <summary>Indented text.</summary>
        public bool Indented { get; set; }
    }

    public static class mpnGeoJSONFactory
    {
        public static string GenerateGeoJSON(mpnGISVectorFeatureSet featureSet, mpnGeoJSONSettings settings)
        {
            using var stream = new MemoryStream();
            using (var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = settings?.Indented ?? false }))
            {
                json.WriteStartObject();
                json.WriteString("type", "FeatureCollection");
                json.WriteStartArray("features");
                foreach (mpnGISFeature feature in featureSet)
                {
                    json.WriteStartObject();
                    json.WriteString("type", "Feature");
                    json.WritePropertyName("geometry");
                    WriteGeometry(json, feature.Geometry);
                    json.WriteStartObject("properties");
                    foreach (mpnGISFeatureAttribute attribute in featureSet.Attributes)
                    {
                        json.WritePropertyName(attribute.Name);
                        JsonSerializer.Serialize(json, feature.GetRawValue(attribute));
                    }
                    json.WriteEndObject();
                    json.WriteEndObject();
                }
                json.WriteEndArray();
                json.WriteEndObject();
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        private static void WriteGeometry(Utf8JsonWriter json, mpnGeometry geometry)
        {
            if (!(geometry is mpnRegion region))
            {
                if (geometry == null)
                {
                    json.WriteNullValue();
                    return;
                }
                throw new NotSupportedException($"GeoJSON of a {geometry.Type}");
            }
            List<mpnPolygon> polygons = region.GetPolygons().ToList();
            json.WriteStartObject();
            json.WriteString("type", region is mpnPolygon ? "Polygon" : "MultiPolygon");
            json.WriteStartArray("coordinates");
            foreach (mpnPolygon polygon in polygons)
            {
                if (!(region is mpnPolygon))
                    json.WriteStartArray();
                foreach (mpnLinearRing ring in polygon.Rings)
                {
                    json.WriteStartArray();
                    foreach (mpnPoint point in ring)
                    {
                        json.WriteStartArray();
                        json.WriteNumberValue(point.X);
                        json.WriteNumberValue(point.Y);
                        json.WriteEndArray();
                    }
                    json.WriteEndArray();
                }
                if (!(region is mpnPolygon))
                    json.WriteEndArray();
            }
            json.WriteEndArray();
            json.WriteEndObject();
        }
    }
}
