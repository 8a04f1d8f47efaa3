/*
 * Represents one shapefile PolylineZ record that either wraps raw record bytes or is built from an
 * in-memory curve with separate Z and M values. Each public property computes its value on first
 * access and caches it in a field. Whether the byte buffer is empty decides if a value is parsed
 * from the bytes or derived from the in-memory fields. Write recomputes the part starts, point
 * count, XY box and Z extent from Coords, writes them after the base header, then writes the M
 * range and values as stored.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorraNor.Geometry;
using static Lanvolio.Shapefile.Net.ShapeUtil;

namespace Lanvolio.Shapefile.Net {

    public class PolylineZRecord : ShapeRecord {

        /// <summary>
        /// Runs once before the type is first used, registering Read as the factory for PolylineZ
        /// records.
        /// </summary>
        static PolylineZRecord ()
        {
            RegisterSubclass(ShapeType.PolylineZ, Read);
        }

        private static PolylineZRecord Read(int recordNumber, int length, byte[] data)
        {
            return new PolylineZRecord(recordNumber, length, data);
        }

        private BoundingBox boundingBox;
        /// <summary>
        /// Cached parts, each a list of XYZ points; the same shape Write walks to build part
        /// starts.
        /// </summary>
        private IList<IList<(double X, double Y, double Z)>> coords;
        private mpnCurve lineString;
        private Range zRange;
        private Range mRange;
        private IList<double> mValues;

        public IList<IList<(double X, double Y, double Z)>> Coords  {
            get  {
                if (coords == null) {
                    if (data.IsNullOrEmpty()) {
                        // The curve carries only XY, so every point gets Z 0.0 on this path.
                        coords = lineString.GetLineStrings().Select<mpnLineString, IList<(double X, double Y, double Z)>>(ls => ls.Select(pt => (pt.X, pt.Y, 0.0)).ToList()).ToList();
                    } else {
                        coords = ShapeUtil.ReadPolylineZCoords(this.data, 32).ToList();
                    }
                }
                return coords;
            }
        }

        public BoundingBox BoundingBox  {
            get  {
                // Three sources are tried in turn: the curve's extent, then an XY box computed
                // from Coords, and otherwise the box stored in the bytes.
                if (boundingBox == null) {
                    if (data.IsNullOrEmpty()) {
                        if (lineString != null) {
                            boundingBox = new BoundingBox(lineString.Extent);
                        } else {
                            boundingBox = BoundingBox.Compute(ShapeUtil.To2D(ShapeUtil.Flatten(Coords)));
                        }
                    } else {
                        boundingBox = BoundingBox.Read(data, 0);
                    }
                }
                return boundingBox;
            }
        }

        public mpnCurve LineString  {
            get  {
                if (lineString == null) {
                    if (coords != null) {
                        // One part becomes a plain line string; any other count, including zero or
                        // two parts, goes through ToMultiLineString.
                        if (coords.Count == 1) {
                            lineString = ShapeUtil.ToLineString(coords[0]);
                        } else {
                            lineString = ShapeUtil.ToMultiLineString(coords);
                        }
                    } else {
                        lineString = ShapeUtil.ReadPolyline(this.data, 32);
                    }
                }
                return lineString;
            }
        }

        public Range ZRange  {
            get  {
                if (zRange == null) {
                    if (this.data.IsNullOrEmpty()) {
                        var zs = Coords.SelectMany(part => part).Select(pt => pt.Z).ToList();
                        // With no points at all the range falls back to 0..0 instead of calling
                        // Min and Max on an empty list.
                        zRange = zs.Count == 0 ? new Range(0, 0) : new Range(zs.Min(), zs.Max());
                    } else {
                        zRange = ShapeUtil.ReadFirstRange(this.data);
                    }
                }
                return zRange;
            }
        }

        public Range MRange  {
            get  {
                if (mRange == null) {
                    if (this.data.IsNullOrEmpty()) {
                        mRange = NoRange;
                    } else {
                        mRange = ShapeUtil.ReadSecondRange(this.data);
                    }
                }
                return mRange;
            }
        }

        public IList<double> MValues  {
            get  {
                if (mValues == null) {
                    if (this.data.IsNullOrEmpty()) {
                        // One filler value is produced per point across all parts, so parts of 3
                        // and 2 points give 5 entries. ExtendBounds skips this same value when
                        // folding measures.
                        mValues = Enumerable.Repeat(-1.1e+39, lineString == null ? ShapeUtil.SumCount(Coords) : ShapeUtil.SumCount(lineString.GetLineStrings())).ToList();
                    } else {
                        mValues = ShapeUtil.ReadSecondValues(this.data).ToList();
                    }
                }
                return mValues;
            }
        }

        public override ShapeType ShapeType  {
            get  {
                return ShapeType.PolylineZ;
            }
        }

        public override mpnGeometry Geometry  {
            get  {
                return LineString;
            }
        }

        /// <summary>
        /// Constructs a PolylineZRecord from binary data.
        /// </summary>
        /// <param name="recordNumber">The record number.</param>
        /// <param name="length">The content length, not including the header.</param>
        /// <param name="data">The binary data.</param>
        public PolylineZRecord(int recordNumber, int length, byte[] data) : base(recordNumber, length, data) {}

        /// <summary>
        /// Constructs a PolylineZRecord. mRange and mValues are informational only.
        /// </summary>
        /// <param name="recordNumber">The record number.</param>
        /// <param name="length">The content length, not including the header.</param>
        /// <param name="boundingBox">The XY extent of the polylineZ.</param>
        /// <param name="lineString">The xy coordinates of the polylineZ.</param>
        /// <param name="zRange">The Z extent of the polylineZ. May be null if zValues is provided.</param>
        /// <param name="zValues">The Z coordinates of the polylineZ. May be null if zRange is provided.</param>
        /// <param name="mRange">The measure extent of the polylineZ.</param>
        /// <param name="mValues">The measures of the polylineZ.</param>
        public PolylineZRecord(int recordNumber, int length, BoundingBox boundingBox, mpnCurve lineString, Range zRange, IList<double> zValues, Range mRange, IList<double> mValues) : base(recordNumber, length, NoData) {
            this.boundingBox = boundingBox;
            this.lineString = lineString;
            this.zRange = zRange;
            this.mRange = mRange;
            this.mValues = mValues;
            // nextZ runs across all parts in order, so Z values are consumed continuously rather
            // than restarting per part.
            int nextZ = 0;
            // Parts of 2 and 2 points with zValues [5,6,7] get Z 5,6 and 7,0: a short or null list
            // pads with 0.
            this.coords = lineString.GetLineStrings().Select<mpnLineString, IList<(double X, double Y, double Z)>>(ls => ls.Select(pt => (pt.X, pt.Y, zValues == null ? 0 : (nextZ < zValues.Count ? zValues[nextZ++] : 0))).ToList()).ToList();
        }

        protected override object GetCoords()
        {
            return Coords;
        }

        /// <summary>
        /// Widens the caller's accumulators in place with this record's XY, Z and M extents,
        /// leaving this record's own fields untouched.
        /// </summary>
        public override void ExtendBounds (BoundingBox boundingBox, Range zRange, Range mRange) 
        {
            // With no usable box and no curve, the only source of extents is the points
            // themselves, so each one is fed in individually.
            if (this.BoundingBox.IsEmpty && this.lineString == null) {
                foreach (var part in Coords) {
                    foreach (var pt in part) {
                        boundingBox.Extend(pt.X, pt.Y);
                        zRange.Extend(pt.Z);
                    }
                }
            } else {
                if (!this.BoundingBox.IsEmpty) {
                    boundingBox.Extend(this.BoundingBox);
                } else {
                    boundingBox.Extend(lineString.Extent);
                }
                // An empty stored Z range falls back to scanning every point's Z.
                if (!this.ZRange.IsEmpty) {
                    zRange.Extend(this.ZRange);
                } else {
                    foreach (var part in Coords) {
                        foreach (var pt in part) {
                            zRange.Extend(pt.Z);
                        }
                    }
                }
            }
            // A non-empty M range is preferred; otherwise individual measures are folded in,
            // skipping the filler value.
            if (MRange != null && !MRange.IsEmpty) {
                mRange.Extend(MRange);
            } else if (!MValues.IsNullOrEmpty()) {
                foreach (var m in MValues) {
                    if (m != -1.1e+39) {
                        mRange.Extend(m);
                    }
                }
            }
        }

        public override void Write(Stream w)
        {
            // The code treats the last start index as the total point count. If starts come back
            // as [0,3,5] for parts of 3 and 2 points, numPoints is 5 and [0,3] is written as the
            // part starts.
            var partStarts = ShapeUtil.GetStartIndices(ShapeUtil.Counts(Coords)).ToList();
            var points = ShapeUtil.Flatten(Coords);
            int numParts = Coords.Count;
            int numPoints = partStarts[partStarts.Count - 1];
            partStarts.RemoveAt(partStarts.Count - 1);
            // The box is recomputed from the points being written rather than taken from the
            // BoundingBox property, so it always matches the written coordinates.
            BoundingBox boundingBox = BoundingBox.Compute(ShapeUtil.To2D(points));
            var zValues = new List<double>();
            // Output order is the header, then the XY box, part and point counts, part starts, XY
            // pairs, Z min and max, Z values, M range and M values.
            base.Write(w);
            boundingBox.Write(w);
            StreamUtils.Write(w, numParts);
            StreamUtils.Write(w, numPoints);
            ShapeUtil.Write(partStarts, w);
            foreach (var (X, Y, Z) in points) {
                StreamUtils.Write(w, X);
                StreamUtils.Write(w, Y);
                // Z values are collected during the XY pass because they are written as a separate
                // block after all XY pairs.
                zValues.Add(Z);
            }
            // Enumerable.Min and Max throw on an empty list, so this step needs at least one
            // point.
            StreamUtils.Write(w, zValues.Min());
            StreamUtils.Write(w, zValues.Max());
            ShapeUtil.Write(zValues, w);
            // The M range and values are written as stored and are not recomputed from the points.
            this.MRange.Write(w);
            ShapeUtil.Write(this.MValues, w);
        }
    }

}
