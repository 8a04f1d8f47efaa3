/*
 * Holds one shape record made of a single point with a measure. The record is either parsed lazily
 * from its raw bytes or built from given values. The X/Y pair is cached in two forms, a tuple and
 * a point object. Each getter fills its own cache from the other form if that is set, and
 * otherwise reads data offsets 0 and 8. The measure is read from offset 16 on first use.
 * ExtendBounds and Write prefer the point object when one exists, and Write emits the base output
 * before the coordinates and the measure.
 */
using TorraNor.Geometry;
using System;
using System.IO;

namespace Lanvolio.Shapefile.Net
{
    public class PointMRecord : ShapeRecord
    {
        /// <summary>
        /// Passed to the base constructor for every PointMRecord, whatever the source of its
        /// values.
        /// </summary>
        private const int FixedLength = 18;

        private ValueTuple<double, double>? coords;
        private mpnPoint point;
        private double? measure;

        /// <summary>
        /// Registration with ShapeType.PointM happens only when C# runs this static constructor,
        /// which it does once, before the type is first used.
        /// </summary>
        static PointMRecord()
        {
            RegisterSubclass(ShapeType.PointM, Read);
        }

        /// <summary>
        /// This is the factory given to RegisterSubclass; it ignores length because the size is the
        /// fixed constant.
        /// </summary>
        private static PointMRecord Read(int recordNumber, int length, byte[] data)
        {
            return new PointMRecord(recordNumber, data);
        }

        public ValueTuple<double, double> Coords
        {
            get
            {
                if(coords == null)
                {
                    if(point != null)
                    {
                        // A point given to the constructor is copied into the tuple form, so later
                        // reads skip the byte data.
                        coords = (point.X, point.Y);
                    }
                    else
                    {
                        coords = (StreamUtils.ReadDouble(data, 0),
                                  StreamUtils.ReadDouble(data, 8));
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

        public double Measure
        {
            get
            {
                if(measure == null)
                {
                    // The fallback -1.1e+39 is reached only without bytes; the constructors that
                    // take values set measure directly, so for them this branch does not run.
                    if(!data.IsNullOrEmpty())
                    {
                        measure = StreamUtils.ReadDouble(data, 16);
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
            get { return ShapeType.PointM; }
        }

        public override mpnGeometry Geometry
        {
            get { return Point; }
        }

        public PointMRecord(int recordNumber, byte[] data)
            : base(recordNumber, FixedLength, data) { }

        public PointMRecord(int recordNumber, double x, double y, double measure)
            : this(recordNumber, (x, y), measure) { }

        public PointMRecord(int recordNumber, ValueTuple<double, double> coords, double measure)
            : base(recordNumber, FixedLength, ShapeUtil.NoData)
        {
            // Only the tuple cache is set; the Point getter builds the point object from it on
            // demand.
            this.coords = coords;
            this.measure = measure;
        }

        public PointMRecord(int recordNumber, mpnPoint point, double measure)
            : base(recordNumber, FixedLength, ShapeUtil.NoData)
        {
            this.point = point;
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
                boundingBox.Extend(Coords);
            }

            // zRange is left untouched because this record carries no Z value.
            mRange.Extend(Measure);
        }

        public override void Write(Stream w)
        {

            // The base output comes first, so X, Y and the measure follow it in that order.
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
            // The measure is passed through ShapeUtil.ValidMeasure instead of being written
            // exactly as Measure returns it.
            StreamUtils.Write(w, ShapeUtil.ValidMeasure(Measure));
        }
    }
}
