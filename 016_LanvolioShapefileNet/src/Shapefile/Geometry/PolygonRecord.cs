/*
 * Holds one polygon shape record, read lazily from raw bytes or built from a region. Its static
 * constructor registers a byte reader and a geometry factory for Polygon and MultiPolygon geometry
 * types. Rings, region and bounding box are each cached and derived from whichever source is
 * present: bytes, the region, or the ring lists. Write derives part start indices and the point
 * count from the region if one was given, otherwise from the rings. It then writes the base
 * output, box, counts, starts and points.
 */
using TorraNor.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lanvolio.Shapefile.Net
{
    public class PolygonRecord : ShapeRecord
    {
        private BoundingBox boundingBox;
        private IList<IList<(double x, double y)>> coords;
        private mpnRegion polygon;

        static PolygonRecord()
        {
            // Besides the byte reader, this registers FromGeometry for both Polygon and
            // MultiPolygon geography types.
            RegisterSubclass(ShapeType.Polygon,
                             Read,
                             new[] { mpnGeographyType.Polygon,
                                     mpnGeographyType.MultiPolygon },
                             FromGeometry);
        }

        private static int GetPolygonLength(mpnRegion r,
                                            int numParts = -1,
                                            int numPoints = -1)
        {
            // If either count is negative, both are taken from the region through
            // ShapeUtil.GetCounts.
            if(numParts < 0 || numPoints < 0)
            {
                (numParts, numPoints) = ShapeUtil.GetCounts(r);
            }

            // For example, one part of 4 points gives 26 + 2·1 + 8·4 = 60.
            return 26 + 2 * numParts + (8 * numPoints);
        }

        private static PolygonRecord Read(int recordNumber, int length, byte[] data)
        {
            return new PolygonRecord(recordNumber, length, data);
        }

        private static PolygonRecord FromGeometry(mpnGeometry g)
        {
            if(g is mpnRegion r)
            {
                // Built with record number 0 and a null box, so the BoundingBox getter fills the
                // box later.
                return new PolygonRecord(0, GetPolygonLength(r), null, r);
            }
            // Any geometry that is not a region ends here with an exception.
            throw new InvalidOperationException(
                "Only regions can be used to create Polygon records.");
        }

        public IList<IList<(double x, double y)>> Coords
        {
            get
            {
                if(coords == null)
                {
                    if(polygon != null)
                    {
                        coords = ShapeUtil.ToCoordLists(polygon).ToList();
                    }
                    else
                    {
                        // Rings are read from offset 32, after the box stored at offset 0.
                        coords =
                            ShapeUtil.ReadPolylineCoords(data, 32, -1, -1)
                                     .ToList();
                    }
                }
                return coords;
            }
        }

        public BoundingBox BoundingBox
        {
            get
            {
                if(boundingBox == null)
                {
                    // The box comes from the bytes if there are any, else from the region extent,
                    // else from the rings.
                    if(!data.IsNullOrEmpty())
                    {
                        boundingBox = BoundingBox.Read(data, 0);
                    }
                    else if(polygon != null)
                    {
                        boundingBox = new BoundingBox(polygon.Extent);
                    }
                    else
                    {
                        boundingBox = BoundingBox.Compute(ShapeUtil.Flatten<(double, double)>(Coords));
                    }
                }
                return boundingBox;
            }
        }

        public mpnRegion Polygon
        {
            get
            {
                if(polygon == null)
                {
                    // The field is tested so region construction never reads rings from bytes. One
                    // ring becomes a single polygon, and several use the list overload.
                    if(coords != null)
                    {
                        if(coords.Count == 1)
                        {
                            polygon = ShapeUtil.ToPolygon(coords[0]);
                        }
                        else
                        {
                            polygon = ShapeUtil.ToPolygon(coords);
                        }
                    }
                    else
                    {
                        polygon = ShapeUtil.ReadPolygon(data, 32, -1, -1);
                    }
                }
                return polygon;
            }
        }
        
        public override ShapeType ShapeType
        {
            get { return ShapeType.Polygon; }
        }

        public override mpnGeometry Geometry
        {
            get { return Polygon; }
        }

        public PolygonRecord(int recordNumber, int length, byte[] data)
            : base(recordNumber, length, data) { }

        /// <summary>
        /// Length and box are taken as given; neither is checked against the region.
        /// </summary>
        public PolygonRecord(int recordNumber, int length,
                             BoundingBox boundingBox, mpnRegion polygon)
            : base(recordNumber, length, ShapeUtil.NoData)
        {
            this.boundingBox = boundingBox;
            this.polygon = polygon;
        }

        protected override object GetCoords()
        {
            return Coords;
        }

        public override void ExtendBounds(BoundingBox boundingBox, Range zRange, Range mRange)
        {
            // An empty box falls back to the region extent, then to a box computed from the
            // flattened rings.
            if(!BoundingBox.IsEmpty)
            {
                boundingBox.Extend(BoundingBox);
            }
            else if(polygon != null)
            {
                boundingBox.Extend(polygon.Extent);
            }
            else
            {
                boundingBox.Extend(
                    Lanvolio.Shapefile.Net.BoundingBox.Compute(
                        ShapeUtil.Flatten<(double, double)>(Coords)));
            }
        }

        public override void Write(Stream w)
        {
            IList<int> starts;
            IEnumerable<(double x, double y)> points;
            int numParts;
            int numPoints;
            BoundingBox polygonBoundingBox;
            // The polygon field is tested directly, so a parsed record whose Polygon was never
            // read uses the Coords branch.
            if(polygon is mpnPolygon p)
            {
                starts = ShapeUtil.GetStartIndices(ShapeUtil.GetPolygonPartLengths(p))
                                  .ToList();
                points = ShapeUtil.ToCoords(p);
                polygonBoundingBox = new BoundingBox(p.Extent);
            }
            else if(polygon is mpnMultiPolygon mp)
            {
                starts = ShapeUtil.GetStartIndices(
                                mp.GetPolygons().SelectMany(ShapeUtil.GetPolygonPartLengths))
                                  .ToList();
                points = ShapeUtil.ToCoords(mp);
                polygonBoundingBox = new BoundingBox(mp.Extent);
            }
            else
            {
                starts = ShapeUtil.GetStartIndices(ShapeUtil.Counts<(double, double)>(Coords))
                                  .ToList();
                points = ShapeUtil.Flatten<(double, double)>(Coords);
                // In this branch the written box is computed from the points, not taken from the
                // cached BoundingBox.
                polygonBoundingBox = Lanvolio.Shapefile.Net.BoundingBox.Compute(points);
            }
            // The final value from GetStartIndices is taken as the total and removed. If it yields
            // 0, 3, 7, numPoints is 7 and the starts are 0 and 3.
            numPoints = starts[starts.Count - 1];
            starts.RemoveAt(starts.Count - 1);
            numParts = starts.Count;
            // Counts are settled first because they are written before the starts and points.
            base.Write(w);
            polygonBoundingBox.Write(w);
            StreamUtils.Write(w, numParts);
            StreamUtils.Write(w, numPoints);
            ShapeUtil.Write(starts, w);
            ShapeUtil.Write(points, w);
        }
    }
}
