// Stand-in for the LandeFen host: TorraNor.GIS.DataProviders.Shapefile, the shapefile reader. It hands on to NetTopologySuite.IO.Esri.Shapefile.
using System;
using System.Linq;
using NetTopologySuite.Geometries;
using TorraNor.Geometry;
using TorraNor.GIS.Data;

namespace TorraNor.GIS.DataProviders.Shapefile
{
    public class mpnShapefileReader : IDisposable
    {
        /// <summary>Reads the features of the shapefile, as <see cref="ReadIntoGISVectorFeatureSet"/> does.</summary>
        public mpnShapefileReader(string path, Options options = null)
        {
            FeatureSet = ReadIntoGISVectorFeatureSet(path, options);
        }

        public mpnGISVectorFeatureSet FeatureSet { get; }

        /// <summary>The file is closed once read, so nothing stays open.</summary>
        public void Dispose()
        {
        }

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

        /// <summary>The geometry; a shape of one part comes as that part (a line string, a polygon).</summary>
        private static mpnGeometry ToGeometry(NetTopologySuite.Geometries.Geometry geometry)
        {
            if (geometry is GeometryCollection single && single.NumGeometries == 1 && !(single is MultiPoint))
                geometry = single.GetGeometryN(0);
            return mpnGeometry.FromNts(geometry);
        }
    }
}
