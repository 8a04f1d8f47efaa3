/*
 * Holds one polygon-with-measures shape record, read lazily from raw bytes or built from a region
 * with its own bounding box, M range and M values. Rings, the region, the box, the M range and the
 * M values are each cached on first use. Each getter derives its value from whatever source is
 * already set: bytes, the region, or the ring lists. ExtendBounds takes the stored box or range
 * and computes one only when it is empty. Write works out part starts and point counts from the
 * region if one was given, otherwise from the rings. It then writes the base output, box, counts,
 * starts, points, M range and M values in that order.
 */
using TorraNor.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lanvolio.Shapefile.Net
{
    public class PolygonMRecord : ShapeRecord
    {
        /// <summary>
        /// These caches stay null until their getter or the value constructor fills them; coords is
        /// never set by a constructor.
        /// </summary>
        private BoundingBox boundingBox;
        private IList<IList<(double x, double y)>> coords;
        private mpnRegion polygon;
        private Range mRange;
        private IList<double> mValues;

        static PolygonMRecord()
        {
            RegisterSubclass(ShapeType.PolygonM, Read);
        }

        private static PolygonMRecord Read(int recordNumber, int length, byte[] data)
        {
            return new PolygonMRecord(recordNumber, length, data);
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
                        // Parsed records read their rings starting at offset 32, past the bounding
                        // box that BoundingBox reads from offset 0.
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
                    // The box comes from the bytes if there are any, else from the region's
                    // extent, else from all ring points flattened into one sequence.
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
                    // The coords field is checked rather than Coords, so building the region here
                    // never triggers reading rings. One ring gives a single polygon; several go to
                    // the list overload.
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

        public Range MRange
        {
            get
            {
                if(mRange == null)
                {
                    if(!data.IsNullOrEmpty())
                    {
                        // ShapeUtil reads the M range and the M values from the raw bytes.
                        mRange = ShapeUtil.ReadFirstRange(data);
                    }
                    else
                    {
                        mRange = ShapeUtil.NoRange;
                    }
                }
                return mRange;
            }
        }

        public IList<double> MValues
        {
            get
            {
                if(mValues == null)
                {
                    if(!data.IsNullOrEmpty())
                    {
                        mValues = ShapeUtil.ReadFirstValues(data).ToList();
                    }
                    else
                    {
                        // Without bytes, there is one -1.1e+39 per vertex of the region; for
                        // example, rings of 5 and 4 points give 9 entries.
                        mValues = Enumerable.Repeat(-1.1e+39, ShapeUtil.SumCount<(double, double)>(ShapeUtil.ToCoordLists(polygon)))
                                            .ToList();
                    }
                }
                return mValues;
            }
        }
        
        public override ShapeType ShapeType
        {
            get { return ShapeType.PolygonM; }
        }

        public override mpnGeometry Geometry
        {
            get { return Polygon; }
        }

        public PolygonMRecord(int recordNumber, int length, byte[] data)
            : base(recordNumber, length, data) { }

        /// <summary>
        /// Length is taken as given and is not checked against the region.
        /// </summary>
        public PolygonMRecord(int recordNumber, int length,
                              BoundingBox boundingBox, mpnRegion polygon,
                              Range mRange, IList<double> mValues)
            : base(recordNumber, length, ShapeUtil.NoData)
        {
            this.boundingBox = boundingBox;
            this.polygon = polygon;
            this.mRange = mRange;
            this.mValues = mValues;
        }

        protected override object GetCoords()
        {
            return Coords;
        }
        
        public override void ExtendBounds(BoundingBox boundingBox, Range zRange, Range mRange)
        {
            // The stored or read box is preferred, then the region extent, then a box computed
            // from the rings.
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

            // This holds when MRange is null or empty. In that case the range is built from the
            // individual M values instead.
            if(MRange?.IsEmpty != false)
            {
                if(!MValues.IsNullOrEmpty())
                {
                    foreach(var m in MValues)
                    {
                        // Entries equal to -1.1e+39 are skipped so they do not widen the range.
                        if(m != -1.1e+39)
                        {
                            mRange.Extend(m);
                        }
                    }
                }
            }
            else
            {
                mRange.Extend(MRange);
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
            // read falls through to the Coords branch.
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
                // For ring lists, each part length is simply the number of points in that list.
                starts = ShapeUtil.GetStartIndices(ShapeUtil.Counts<(double, double)>(Coords))
                                  .ToList();
                points = ShapeUtil.Flatten<(double, double)>(Coords);
                polygonBoundingBox = Lanvolio.Shapefile.Net.BoundingBox.Compute(points);
            }
            // The last entry from GetStartIndices serves as the total point count and is then
            // removed. For example, if it yields 0, 5, 9, then numPoints is 9 and the part starts
            // are 0 and 5.
            numPoints = starts[starts.Count - 1];
            starts.RemoveAt(starts.Count - 1);
            numParts = starts.Count;
            // The counts must be known before anything is written, because they precede the starts
            // and points in the output.
            base.Write(w);
            polygonBoundingBox.Write(w);
            StreamUtils.Write(w, numParts);
            StreamUtils.Write(w, numPoints);
            ShapeUtil.Write(starts, w);
            ShapeUtil.Write(points, w);
            // The M block follows the points and uses MRange and MValues, which may be read from
            // bytes or filled with defaults.
            MRange.Write(w);
            ShapeUtil.Write(MValues, w);
        }
    }
}
