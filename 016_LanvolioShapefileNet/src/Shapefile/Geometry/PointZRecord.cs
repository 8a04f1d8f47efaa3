/*
 * Holds one shape record made of a point with X, Y, Z and a measure. It is parsed lazily from raw
 * bytes or built from a tuple, or from a point object with separate Z. X/Y live in either a tuple
 * cache or a point cache, and each getter fills itself from the other or from data. Z comes
 * through the tuple, which reads offsets 0, 8 and 16. The measure comes from offset 24. Write and
 * ExtendBounds use the point object when one exists, then Z, then the measure.
 */
using TorraNor.Geometry;
using System;
using System.IO;

namespace Lanvolio.Shapefile.Net
{
    public class PointZRecord : ShapeRecord
    {
        /// <summary>
        /// The fixed length is handed to the base constructor by every constructor of this class.
        /// </summary>
        private const int FixedLength = 22;

        private ValueTuple<double, double, double>? coords;
        private mpnPoint point;
        private double? z;
        private double? measure;

        static PointZRecord()
        {
            // The Read factory is tied to ShapeType.PointZ once this static constructor runs,
            // before the type's first use.
            RegisterSubclass(ShapeType.PointZ, Read);
        }

        private static PointZRecord Read(int recordNumber, int length, byte[] data)
        {
            return new PointZRecord(recordNumber, data);
        }

        public ValueTuple<double, double, double> Coords
        {
            get
            {
                if(coords == null)
                {
                    if(point != null)
                    {
                        // When built from a point, Z comes from the z field. Every point-based
                        // constructor sets that field, so offset 16 is read only if z is still
                        // null.
                        coords = (point.X, point.Y, z ?? StreamUtils.ReadDouble(data, 16));
                    }
                    else
                    {
                        coords = (StreamUtils.ReadDouble(data, 0),
                                  StreamUtils.ReadDouble(data, 8),
                                  StreamUtils.ReadDouble(data, 16));
                    }
                }
                return coords.Value;
            }
        }

        public mpnPoint Point
        {
            get
            {
                if(point == null)
                {
                    if(coords != null)
                    {
                        // The tuple's third item is dropped here because the point object carries
                        // only X and Y.
                        point = new mpnPoint(coords.Value.Item1, coords.Value.Item2);
                    }
                    else
                    {
                        point = new mpnPoint(StreamUtils.ReadDouble(data, 0),
                                             StreamUtils.ReadDouble(data, 8));
                    }
                }
                return point;
            }
        }

        public double Z
        {
            get
            {
                // Z is read through Coords, so on a parsed record the first Z request also fills
                // the tuple cache from offsets 0, 8 and 16.
                if(z == null)
                {
                    z = Coords.Item3;
                }
                return z.Value;
            }
        }

        public double Measure
        {
            get
            {
                if(measure == null)
                {
                    // Value constructors set measure, so this check matters only for records
                    // parsed from bytes.
                    if(!data.IsNullOrEmpty())
                    {
                        // The measure sits at offset 24, after the three 8-byte coordinates at 0,
                        // 8 and 16.
                        measure = StreamUtils.ReadDouble(data, 24);
                    }
                    else
                    {
                        measure = -1.1e+39;
                    }
                }
                return measure.Value;
            }
        }

        public override ShapeType ShapeType
        {
            get { return ShapeType.PointZ; }
        }

        public override mpnGeometry Geometry
        {
            get { return Point; }
        }

        public PointZRecord(int recordNumber, byte[] data)
            : base(recordNumber, FixedLength, data) { }

        public PointZRecord(int recordNumber,
                            double x, double y, double z, double measure)
            : this(recordNumber, (x, y, z), measure) { }

        public PointZRecord(int recordNumber,
                            ValueTuple<double, double, double> coords,
                            double measure)
            : base(recordNumber, FixedLength, ShapeUtil.NoData)
        {
            this.coords = coords;
            // Z is cached separately as well, so the Z getter returns it without touching Coords.
            this.z = coords.Item3;
            this.measure = measure;
        }

        /// <summary>
        /// This overload unpacks a (point, z) pair and forwards it to the point-and-Z constructor.
        /// </summary>
        public PointZRecord(int recordNumber,
                            (mpnPoint point, double z) point,
                            double measure)
            : this(recordNumber, point.point, point.z, measure) { }

        public PointZRecord(int recordNumber, mpnPoint point, double z, double measure)
            : base(recordNumber, FixedLength, ShapeUtil.NoData)
        {
            this.point = point;
            this.z = z;
            this.measure = measure;
        }

        protected override object GetCoords()
        {
            return Coords;
        }
        
        public override void ExtendBounds(BoundingBox boundingBox, Range zRange, Range mRange)
        {
            if(point != null)
            {
                boundingBox.Extend(point);
            }
            else
            {
                // Only X and Y go into the box; Z is handled through zRange below.
                boundingBox.Extend(Coords.Item1, Coords.Item2);
            }

            // Both ranges are extended, Z first and then the measure.
            zRange.Extend(Z);
            mRange.Extend(Measure);
        }

        public override void Write(Stream w)
        {
            base.Write(w);
            if(point != null)
            {
                StreamUtils.Write(w, point.X);
                StreamUtils.Write(w, point.Y);
            }
            else
            {
                StreamUtils.Write(w, Coords.Item1);
                StreamUtils.Write(w, Coords.Item2);
            }
            // Z is written after X and Y and before the measure, matching the offsets the getters
            // read.
            StreamUtils.Write(w, Z);
            // As in the M-only record, the measure goes through ShapeUtil.ValidMeasure first.
            StreamUtils.Write(w, ShapeUtil.ValidMeasure(Measure));
        }
    }
}
