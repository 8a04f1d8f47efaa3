/*
 * Translates between shapefile-style part/point record layouts and the mpn geometry types, in both
 * directions. Readers take a part count, a point count, the part start indices and packed XY
 * doubles, plus optional range-and-value blocks, from either a Stream or a byte array. Byte-array
 * readers check sizes with CheckCounts before reading. TakeParts then splits the flat point
 * sequence at the start indices, and the ToPolygon and ToLineString helpers build geometry from
 * the pieces. The Write helpers and WriteMValues emit the same values back as raw doubles and
 * ints.
 */
using TorraNor.Geometry;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lanvolio.Shapefile.Net
{
    static class ShapeUtil
    {
        /// <summary>
        /// NoRange can use NoValue even though it is declared first, because NoValue is a const and
        /// needs no runtime initialization order.
        /// </summary>
        public static readonly Range NoRange = new Range(NoValue, NoValue);
        public static readonly byte[] NoData = new byte[0];

        // For M and Z ordinates which are not set.
        public const double NoValue = -1.1E+39;

        /// <summary>
        /// Counts and SumCount give per-collection and total sizes of nested collections, and
        /// Flatten concatenates them in the same order.
        /// </summary>
        public static IEnumerable<int> Counts<T>(this IEnumerable<ICollection<T>> source) => source.Select(c => c.Count);

        public static int SumCount<T>(this IEnumerable<ICollection<T>> source) => source.Sum(c => c.Count);

        public static IEnumerable<T> Flatten<T>(this IEnumerable<IEnumerable<T>> source) => source.SelectMany(x => x);

        /// <summary>
        /// A single line string counts as one part holding its own points. A multi line string
        /// counts one part per line, with the points summed over all lines.
        /// </summary>
        public static (int types, int parts) GetCounts(this mpnCurve c)
        {
            switch (c) {
                case mpnLineString ls:
                    return (1, ls.Count);
                case mpnMultiLineString mls:
                    return (mls.Count, mls.GetLineStrings().Sum(ls => ls.Count));
                default:
                    throw new System.NotSupportedException();
            }
        }

        /// <summary>
        /// Each ring (shell or hole) counts as one part. For a polygon with a 5-point shell and two
        /// 4-point holes, the result is (3, 13).
        /// </summary>
        public static (int types, int parts) GetCounts(mpnRegion r)
        {
            switch (r) {
                case mpnPolygon pl:
                    return (1 + pl.Holes.Count, GetPolygonPartLengths(pl).Sum());
                case mpnMultiPolygon mpl:
                    return (mpl.GetPolygons().Sum(p => 1 + p.Holes.Count), mpl.GetPolygons().SelectMany(GetPolygonPartLengths).Sum());
                default:
                    throw new System.NotSupportedException();
            }
        }

        /// <summary>
        /// Converts part start indices into part lengths, using total as the end of the last part.
        /// Starts [0, 3, 7] with total 10 yield 3, 4, 3. An empty start list yields nothing.
        /// </summary>
        public static IEnumerable<int> GetLengths(IEnumerable<int> startIndices, int total)
        {
            using (var e = startIndices.GetEnumerator()) {
                if (!e.MoveNext())
                    yield break;
                int prev = e.Current;
                // The first part must begin at index 0; any other first value is rejected as
                // malformed data.
                if (prev != 0)
                    throw new InvalidDataException();
                while (e.MoveNext()) {
                    var index = e.Current;
                    yield return index - prev;
                    prev = index;
                }
                yield return total - prev;
            }
        }

        /// <summary>
        /// The order is the shell first, then the holes in their stored order, which matches the
        /// ring order used by ToCoords and ToCoordLists.
        /// </summary>
        public static IEnumerable<int> GetPolygonPartLengths(mpnPolygon p)
        {
            yield return p.Shell.Count;
            foreach (var hole in p.Holes)
                yield return hole.Count;
        }

        /// <summary>
        /// Emits one start per length plus a final start equal to the sum. Lengths [3, 4, 3] give
        /// 0, 3, 7, 10, so the result has one more element than the input.
        /// </summary>
        public static IEnumerable<int> GetStartIndices(this IEnumerable<int> lengths)
        {
            var start = 0;
            foreach (var length in lengths) {
                yield return start;
                start += length;
            }
            yield return start;
        }

        /// <summary>
        /// Select defers the reads, so the stream advances only while the result is enumerated, and
        /// enumerating it twice reads further data.
        /// </summary>
        public static IEnumerable<(double x, double y)> ReadCoords(Stream r, int count) => Enumerable.Range(0, count).Select(
            _ => (StreamUtils.ReadDouble(r), StreamUtils.ReadDouble(r)));

        /// <summary>
        /// The 32-bit point count sits at offset, and the 16-byte XY pairs start right after it.
        /// </summary>
        public static IEnumerable<(double x, double y)> ReadCoords(this byte[] data, int offset)
        {
            int count = StreamUtils.ReadInt32(data, offset);
            CheckCounts(data, offset + 4, 0, count, 16);
            return ReadCoords(data, offset: offset + 4, count);
        }

        /// <summary>
        /// Throws unless 4 bytes per part index, bytesPerPoint per point and extra trailing bytes
        /// fit from offset to the end of data. The sum uses long so large counts cannot overflow
        /// int. For offset 40, 2 parts and 10 points at 16 bytes, 208 bytes are needed.
        /// </summary>
        private static void CheckCounts(byte[] data, int offset, int numParts, int numPoints, int bytesPerPoint, int extra = 0)
        {
            if (offset < 0 || numParts < 0 || numPoints < 0 ||
                offset + 4L * numParts + (long)bytesPerPoint * numPoints + extra > data.Length)
                throw new InvalidDataException();
        }

        /// <summary>
        /// Point i occupies the 16 bytes at offset + 16 * i, with X in the first 8 bytes and Y in
        /// the next 8.
        /// </summary>
        public static IEnumerable<(double x, double y)> ReadCoords(byte[] data, int offset, int count) => Enumerable.Range(0, count).Select(
            i => (StreamUtils.ReadDouble(data, offset + i * 16), StreamUtils.ReadDouble(data, offset + i * 16 + 8)));

        public static IEnumerable<double> ReadDoubles(Stream r, int count) => Enumerable.Range(0, count).Select(
            _ => StreamUtils.ReadDouble(r));

        public static IEnumerable<double> ReadDoubles(this byte[] data, int offset, int count) => Enumerable.Range(0, count).Select(
            i => StreamUtils.ReadDouble(data, offset + i * 8));

        /// <summary>
        /// The part and point counts sit at byte 32. The range returned is the block that follows
        /// the part indices and the XY pairs.
        /// </summary>
        public static Range ReadFirstRange(byte[] data)
        {
            int offset = 32;
            int numParts = StreamUtils.ReadInt32(data, offset);
            int numPoints = StreamUtils.ReadInt32(data, offset + 4);
            CheckCounts(data, offset + 8, numParts, numPoints, 16);
            // With 1 part and 3 points, the range is read at 32 + 8 + 4 + 48 = 92.
            offset += 8 + 4 * numParts + 16 * numPoints;
            return Range.Read(data, offset);
        }

        /// <summary>
        /// The second range comes after the XY pairs, the first 16-byte range and one double per
        /// point. The check therefore counts 24 bytes per point plus 16 extra.
        /// </summary>
        public static Range ReadSecondRange(byte[] data)
        {
            int offset = 32;
            int numParts = StreamUtils.ReadInt32(data, offset);
            int numPoints = StreamUtils.ReadInt32(data, offset + 4);
            CheckCounts(data, offset + 8, numParts, numPoints, 24, 16);
            // With 1 part and 3 points, the second range is read at 32 + 8 + 4 + 48 + 16 + 24 =
            // 132.
            offset += 8 + 4 * numParts + 16 * numPoints + 16 + 8 * numPoints;
            return Range.Read(data, offset);
        }

        /// <summary>
        /// Returns the one-double-per-point block that sits after the XY pairs and the first
        /// 16-byte range. With 1 part and 3 points, it starts at 108.
        /// </summary>
        public static IEnumerable<double> ReadFirstValues(byte[] data)
        {
            int offset = 32;
            int numParts = StreamUtils.ReadInt32(data, offset);
            int numPoints = StreamUtils.ReadInt32(data, offset + 4);
            CheckCounts(data, offset + 8, numParts, numPoints, 24, 16);
            offset += 8 + 4 * numParts + 16 * numPoints + 16;
            return ReadDoubles(data, offset, numPoints);
        }

        /// <summary>
        /// Returns the second per-point value block, which follows the first range, the first
        /// values and the second range. With 1 part and 3 points, it starts at 148.
        /// </summary>
        public static IEnumerable<double> ReadSecondValues(byte[] data)
        {
            int offset = 32;
            int numParts = StreamUtils.ReadInt32(data, offset);
            int numPoints = StreamUtils.ReadInt32(data, offset + 4);
            CheckCounts(data, offset + 8, numParts, numPoints, 32, 32);
            offset += 8 + 4 * numParts + 16 * numPoints + 16 + 8 * numPoints + 16;
            return ReadDoubles(data, offset, numPoints);
        }

        public static IEnumerable<int> ReadInts(Stream r, int count) => Enumerable.Range(0, count).Select(
            _ => StreamUtils.ReadInt32(r));

        public static IEnumerable<int> ReadInts(byte[] data, int offset, int count) => Enumerable.Range(0, count).Select(
            i => StreamUtils.ReadInt32(data, offset + i * 4));

        /// <summary>
        /// A negative count means the count is still in the stream and is read first. A
        /// non-negative count means the caller has already consumed it.
        /// </summary>
        public static mpnMultiPoint ReadMultiPoint(Stream r, int count = -1)
        {
            if (count < 0)
                count = StreamUtils.ReadInt32(r);
            return mpnGeometry.CreateMultiPoint(Enumerable.Range(0, count).Select(_ => ReadPoint(r)));
        }

        /// <summary>
        /// ToList forces every point to be read now, so the stream is left positioned after the
        /// last point.
        /// </summary>
        public static IList<(double, double)> ReadMultiPointCoords(Stream r, int count = -1)
        {
            if (count < 0)
                count = StreamUtils.ReadInt32(r);
            return Enumerable.Range(0, count).Select(_ => ReadPointCoords(r)).ToList();
        }

        public static mpnPoint ReadPoint(Stream r)
        {
            // C# evaluates arguments left to right, so X is read before Y, matching the stored
            // order.
            return new mpnPoint(StreamUtils.ReadDouble(r), StreamUtils.ReadDouble(r));
        }

        public static (double, double) ReadPointCoords(Stream r)
        {
            return (StreamUtils.ReadDouble(r), StreamUtils.ReadDouble(r));
        }

        /// <summary>
        /// Reads X, Y and then Z, relying on the same left-to-right argument order. The Z value
        /// stays outside the point.
        /// </summary>
        public static (mpnPoint pt, double z) ReadPointZ(Stream r)
        {
            return (new mpnPoint(StreamUtils.ReadDouble(r), StreamUtils.ReadDouble(r)), StreamUtils.ReadDouble(r));
        }

        public static (double x, double y, double z) ReadPointZCoords(Stream r)
        {
            return (StreamUtils.ReadDouble(r), StreamUtils.ReadDouble(r), StreamUtils.ReadDouble(r));
        }

        /// <summary>
        /// Count handling: numParts &lt; 0 reads both counts from the stream; a given numParts with
        /// numPoints &lt; 0 reads only the point count; two given counts read nothing.
        /// </summary>
        public static mpnRegion ReadPolygon(Stream r, int numParts = -1, int numPoints = -1)
        {
            if (numParts < 0) {
                numParts = StreamUtils.ReadInt32(r);
                numPoints = StreamUtils.ReadInt32(r);
            }
            else if (numPoints < 0) {
                numPoints = StreamUtils.ReadInt32(r);
            }
            // The part indices must be read into a list before the points, because they come first
            // in the stream. The points themselves are read lazily while the polygon is built.
            var partOffsets = ReadInts(r, numParts).ToList();
            var points = ReadCoords(r, numPoints);
            // A single part becomes one polygon straight from the flat points, with no ring
            // closing or hole nesting. Multiple parts go through TakeParts and the ring-assembling
            // ToPolygon overload.
            if (numParts == 1)
                return points.ToPolygon();
            return TakeParts(points, partOffsets, numPoints).ToPolygon();
        }

        /// <summary>
        /// Uses the same count rules as the stream overload. Offset moves past each count that is
        /// read, so it ends up pointing at the part indices.
        /// </summary>
        public static mpnRegion ReadPolygon(byte[] data, int offset = 0, int numParts = -1, int numPoints = -1)
        {
            if (numParts < 0) {
                numParts = StreamUtils.ReadInt32(data, offset);
                numPoints = StreamUtils.ReadInt32(data, offset + 4);
                offset += 8;
            }
            else if (numPoints < 0) {
                numPoints = StreamUtils.ReadInt32(data, offset);
                offset += 4;
            }
            // The size check runs after the counts are known but before any index or coordinate is
            // read from data.
            CheckCounts(data, offset, numParts, numPoints, 16);

            var partIndices = ReadInts(data, offset, numParts).ToList();
            offset += 4 * numParts;
            var points = ReadCoords(data, offset, numPoints);
            if (numParts == 1)
                return points.ToPolygon();
            return TakeParts(points, partIndices, numPoints).ToPolygon();
        }

        /// <summary>
        /// As an iterator, this method reads nothing, not even the counts, until the caller starts
        /// enumerating. Each part is copied into a list before the next one is taken.
        /// </summary>
        public static IEnumerable<IList<(double x, double y)>> ReadPolylineCoords(Stream r, int numParts = -1, int numPoints = -1)
        {
            if (numParts < 0) {
                numParts = StreamUtils.ReadInt32(r);
                numPoints = StreamUtils.ReadInt32(r);
            }
            else if (numPoints < 0) {
                numPoints = StreamUtils.ReadInt32(r);
            }
            var partIndices = ReadInts(r, numParts).ToList();
            var points = ReadCoords(r, numPoints);
            if (numParts == 1) {
                yield return points.ToList();
            }
            else {
                foreach (var part in TakeParts(points, partIndices, numPoints))
                    yield return part.ToList();
            }
        }

        public static IEnumerable<IList<(double x, double y)>> ReadPolylineCoords(byte[] data, int offset = 0, int numParts = -1, int numPoints = -1)
        {
            if (numParts < 0) {
                numParts = StreamUtils.ReadInt32(data, offset);
                numPoints = StreamUtils.ReadInt32(data, offset + 4);
                offset += 8;
            }
            else if (numPoints < 0) {
                numPoints = StreamUtils.ReadInt32(data, offset);
                offset += 4;
            }
            CheckCounts(data, offset, numParts, numPoints, 16);

            var partIndices = ReadInts(data, offset, numParts).ToList();
            offset += 4 * numParts;
            var points = ReadCoords(data, offset, numPoints);
            if (numParts == 1) {
                yield return points.ToList();
            }
            else {
                foreach (var part in TakeParts(points, partIndices, numPoints))
                    yield return part.ToList();
            }
        }

        /// <summary>
        /// The Z values are paired with the XY points by index and kept as a third tuple element.
        /// The size check counts 24 bytes per point plus a 16-byte range block.
        /// </summary>
        public static IEnumerable<IList<(double x, double y, double z)>> ReadPolylineZCoords(byte[] data, int offset = 0, int numParts = -1, int numPoints = -1)
        {
            if (numParts < 0) {
                numParts = StreamUtils.ReadInt32(data, offset);
                numPoints = StreamUtils.ReadInt32(data, offset + 4);
                offset += 8;
            }
            else if (numPoints < 0) {
                numPoints = StreamUtils.ReadInt32(data, offset);
                offset += 4;
            }
            CheckCounts(data, offset, numParts, numPoints, 24, 16);

            var partIndices = ReadInts(data, offset, numParts).ToList();
            offset += 4 * numParts;
            var points = ReadCoords(data, offset, numPoints);
            // The Z block sits after the XY pairs and a 16-byte range. With 3 points read from
            // offset 12, Z starts at 12 + 48 + 16 = 76.
            offset += 16 * numPoints + 16;
            var zValues = ReadDoubles(data, offset, numPoints);
            var points3D = points.Zip(zValues, (xy, z) => (xy.Item1, xy.Item2, z));
            if (numParts == 1) {
                yield return points3D.ToList();
            }
            else {
                foreach (var part in TakeParts(points3D, partIndices, numPoints))
                    yield return part.ToList();
            }
        }

        /// <summary>
        /// A single part gives one line string. Several parts give a multi line string with one
        /// line string per part, in index order.
        /// </summary>
        public static mpnCurve ReadPolyline(Stream r, int numParts = -1, int numPoints = -1)
        {
            if (numParts < 0) {
                numParts = StreamUtils.ReadInt32(r);
                numPoints = StreamUtils.ReadInt32(r);
            }
            else if (numPoints < 0) {
                numPoints = StreamUtils.ReadInt32(r);
            }
            var partIndices = ReadInts(r, numParts).ToList();
            var points = ReadCoords(r, numPoints);
            if (numParts == 1)
                return points.ToLineString();
            return mpnGeometry.CreateMultiLineString(TakeParts(points, partIndices, numPoints).Select(ToLineString));
        }

        public static mpnCurve ReadPolyline(byte[] data, int offset = 0, int numParts = -1, int numPoints = -1)
        {
            if (numParts < 0) {
                numParts = StreamUtils.ReadInt32(data, offset);
                numPoints = StreamUtils.ReadInt32(data, offset + 4);
                offset += 8;
            }
            else if (numPoints < 0) {
                numPoints = StreamUtils.ReadInt32(data, offset);
                offset += 4;
            }
            CheckCounts(data, offset, numParts, numPoints, 16);

            var partIndices = ReadInts(data, offset, numParts).ToList();
            offset += 4 * numParts;
            var points = ReadCoords(data, offset, numPoints);
            if (numParts == 1)
                return points.ToLineString();
            return mpnGeometry.CreateMultiLineString(TakeParts(points, partIndices, numPoints).Select(ToLineString));
        }

        // Do NOT implement this with foreach and yield.
        public static IEnumerable<IEnumerable<T>> TakeParts<T>(IEnumerable<T> items, IEnumerable<int> partIndices, int total)
        {
            // One enumerator over (item, index) pairs is shared by every part returned. Each part
            // must therefore be enumerated before the next part is requested, and the pairs are
            // released when the outer enumeration ends.
            using (var x = items.Select((t, i) => (t, i)).GetEnumerator()) {
                if (!x.MoveNext())
                    yield break;
                using (var e = partIndices.GetEnumerator()) {
                    if (!e.MoveNext())
                        yield break;
                    int begin = e.Current;
                    // Skips forward to start, then yields items up to but not including stop. With
                    // start indices [0, 3] and total 5, the parts are items 0–2 and items 3–4.
                    IEnumerable<T> take(int start, int stop)
                    {
                        // Items before start are passed over here, so a part that was never
                        // enumerated does not shift the parts after it.
                        while (x.Current.i < start) {
                            if (!x.MoveNext()) {
                                yield break;
                            }
                        }
                        while (x.Current.i < stop) {
                            yield return x.Current.t;
                            if (!x.MoveNext())
                                break;
                        }
                    }
                    while (e.MoveNext()) {
                        var index = e.Current;
                        yield return take(begin, index);
                        begin = index;
                    }
                    // The last part runs from the last start index up to total.
                    yield return take(begin, total);
                }
            }
        }

        /// <summary>
        /// Drops Z. The ToPoint, ToPoints, ToLineString and ToPolygon overloads for XYZ tuples
        /// discard Z the same way.
        /// </summary>
        public static IEnumerable<(double x, double y)> To2D(this IEnumerable<(double x, double y, double z)> coords) => coords.Select(c => (c.x, c.y));

        public static (double x, double y) ToCoords(this mpnPoint point) => (point.X, point.Y);

        public static IEnumerable<(double x, double y)> ToCoords(this IEnumerable<mpnPoint> points) => points.Select(ToCoords);

        /// <summary>
        /// Concatenates every ring of every polygon into one sequence (shell, then holes) without
        /// marking where rings end. GetCounts and GetPolygonPartLengths supply the matching
        /// lengths.
        /// </summary>
        public static IEnumerable<(double x, double y)> ToCoords(this mpnRegion region) =>
            region.GetPolygons().SelectMany(p => p.Shell.ToCoords().Concat(p.Holes.SelectMany(ToCoords)));

        public static IEnumerable<IList<(double x, double y)>> ToCoordLists(this mpnCurve curve) =>
            curve.GetLineStrings().Select(ls => ls.ToCoords().ToList());

        /// <summary>
        /// Yields one list per ring, in the same shell-then-holes order as ToCoords, so ring
        /// boundaries are kept.
        /// </summary>
        public static IEnumerable<IList<(double x, double y)>> ToCoordLists(this mpnRegion region)
        {
            foreach (var p in region.GetPolygons()) {
                yield return p.Shell.ToCoords().ToList();
                foreach (var h in p.Holes)
                    yield return h.ToCoords().ToList();
            }
        }

        public static mpnLineString ToLineString(this IEnumerable<(double x, double y)> coords) => mpnGeometry.CreateLineString(coords.ToPoints());
        public static mpnLineString ToLineString(this IEnumerable<(double x, double y, double z)> coords) => mpnGeometry.CreateLineString(coords.ToPoints());

        public static mpnMultiLineString ToMultiLineString(this IEnumerable<IEnumerable<(double x, double y)>> coords) =>
            mpnGeometry.CreateMultiLineString(coords.Select(c => c.ToLineString()));

        public static mpnMultiLineString ToMultiLineString(this IEnumerable<IEnumerable<(double x, double y, double z)>> coords) =>
            mpnGeometry.CreateMultiLineString(coords.Select(ToLineString));

        public static mpnMultiPoint ToMultiPoint(this IEnumerable<(double x, double y)> coords) => mpnGeometry.CreateMultiPoint(coords.ToPoints());

        public static mpnPoint ToPoint(this (double x, double y) coords) => new mpnPoint(coords.x, coords.y);
        public static mpnPoint ToPoint(this (double x, double y, double z) coords) => new mpnPoint(coords.x, coords.y);

        public static IEnumerable<mpnPoint> ToPoints(this IEnumerable<(double x, double y)> coords) => coords.Select(ToPoint);
        public static IEnumerable<mpnPoint> ToPoints(this IEnumerable<(double x, double y, double z)> coords) => coords.Select(ToPoint);

        /// <summary>
        /// The flat point list is passed as a single ring with no closing step.
        /// </summary>
        public static mpnPolygon ToPolygon(this IEnumerable<(double x, double y)> coords) => mpnGeometry.CreatePolygon(coords.ToPoints(), false);
        public static mpnPolygon ToPolygon(this IEnumerable<(double x, double y, double z)> coords) => mpnGeometry.CreatePolygon(coords.ToPoints(), false);

        /// <summary>
        /// Builds rings in input order. A ring inside an earlier shell becomes a hole of the first
        /// such shell; any other ring starts a new shell. A hole that arrives before its shell
        /// therefore becomes a shell of its own.
        /// </summary>
        public static mpnRegion ToPolygon(this IEnumerable<IEnumerable<(double x, double y)>> coordLists)
        {
            var polygons = new List<(mpnLinearRing shell, List<mpnLinearRing> holes)>();
            foreach (var i in coordLists) {
                var ring = i.ToPoints().ToList();
                // Rings with fewer than four points are dropped without error.
                if (ring.Count >= 4) {
                    // An open ring is closed. If its last point lies within 1e-05 of the first,
                    // the last point is replaced by the first; otherwise the first point is
                    // appended.
                    if (ring[0] != ring[ring.Count - 1]) {
                        if (ring[0].Distance(ring[ring.Count - 1]) <= 1e-05)
                            ring[ring.Count - 1] = ring[0];
                        else
                            ring.Add(ring[0]);
                    }
                    var hole = mpnGeometry.CreateLinearRing(ring);
                    // Only shells are tested. A ring inside a hole still counts as a hole of the
                    // enclosing shell, and the first containing shell in list order wins.
                    foreach (var p in polygons) {
                        if (p.shell.Contains(hole)) {
                            p.holes.Add(hole);
                            hole = null;
                            break;
                        }
                    }
                    if (!(hole is null)) {
                        polygons.Add((hole, new List<mpnLinearRing>()));
                    }
                }
            }
            var results = polygons.Select(p => mpnGeometry.CreatePolygon(p.shell, p.holes)).ToList();
            // Exactly one shell gives a single polygon. Zero or several give a multi polygon, so
            // input with no usable ring produces an empty multi polygon.
            return polygons.Count == 1 ? results.Single() : mpnGeometry.CreateMultiPolygon(results);
        }

        public static mpnRegion ToPolygon(this IEnumerable<IEnumerable<(double x, double y, double z)>> coordLists) =>
            coordLists.Select(To2D).ToPolygon();

        // Use NoValue (-1.1E+39) for special values.
        // Empty (nan), +Inf, and -Inf represent empty shapes and are not considered measured points.
        // -1.1E+39 was chosen as NoValue because, while the documentation says -10E-38 is the NoData value, in ArcMap it is -10E+38
        public static double ValidMeasure(double measure) => double.IsInfinity(measure) || double.IsNaN(measure) ? NoValue : measure;

        /// <summary>
        /// Writes X then Y, the same order the readers expect.
        /// </summary>
        public static void Write(this mpnPoint pt, Stream w)
        {
            StreamUtils.Write(w, pt.X);
            StreamUtils.Write(w, pt.Y);
        }

        public static void Write(this (double x, double y) coords, Stream w)
        {
            StreamUtils.Write(w, coords.x);
            StreamUtils.Write(w, coords.y);
        }

        public static void Write(this IEnumerable<mpnPoint> points, Stream w)
        {
            foreach (var pt in points)
                Write(pt, w);
        }

        public static void Write(this IEnumerable<(double x, double y)> coords, Stream w)
        {
            foreach (var pt in coords)
                Write(pt, w);
        }

        public static void Write(this IEnumerable<double> doubles, Stream w)
        {
            foreach (var dbl in doubles)
                StreamUtils.Write(w, dbl);
        }

        public static void Write(this IEnumerable<int> ints, Stream w)
        {
            foreach (var i in ints)
                StreamUtils.Write(w, i);
        }

        /// <summary>
        /// Writes a range block, then exactly numPoints measures. Missing measures are padded with
        /// 0.0 and extras are dropped.
        /// </summary>
        public static void WriteMValues(Stream w, IEnumerable<double> mValues, int numPoints)
        {
            var list = mValues.Select(ValidMeasure).ToList();
            // For measures [5, NaN, 2] and numPoints 4, the list becomes [5, NoValue, 2, 0].
            if (list.Count < numPoints)
                list.AddRange(Enumerable.Repeat(0.0, numPoints - list.Count));
            else if (list.Count > numPoints)
                list.RemoveRange(numPoints, list.Count - numPoints);

            // NoValue entries are left out of the range, but padding zeros are included. The
            // example above gives the range (0, 5), and the range is NoRange only when no real
            // measure remains.
            var measured = list.Where(m => m != NoValue).ToList();
            (measured.Count > 0 ? new Range(measured.Min(), measured.Max()) : NoRange).Write(w);
            foreach (var m in list)
                StreamUtils.Write(w, m);
        }
    }
}
