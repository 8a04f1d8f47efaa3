// Stand-in for the LandeFen host: TorraNor.GIS.GuidancePatterns, the kinds of guidance pattern, the A+ pattern, the lines a writer draws for them, and their XML form (a resource row's Details).
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using TorraNor.Geometry;

namespace TorraNor.GIS.GuidancePatterns
{
    public enum mpnGuidancePatternType
    {
        AB,
        APlus,
        Curve,
        Pivot,
        Spiral,
        ABLine = AB,
        PivotAutoSteerFrozen = Pivot,
    }

    public abstract partial class mpnGuidancePattern
    {
        public mpnGuidancePatternType GuidancePatternType =>
            this is mpnABGuidancePattern ? mpnGuidancePatternType.AB : this is mpnAPlusGuidancePattern ? mpnGuidancePatternType.APlus
            : this is mpnPivotGuidancePattern ? mpnGuidancePatternType.Pivot : this is mpnSpiralGuidancePattern ? mpnGuidancePatternType.Spiral : mpnGuidancePatternType.Curve;

        /// <summary>&lt;GuidancePattern Type Name [Heading]&gt; with a &lt;Point X Y/&gt; for each point.</summary>
        public string ToXml()
        {
            var points = this is mpnABGuidancePattern ab ? new[] { ab.A, ab.B }
                : this is mpnAPlusGuidancePattern aPlus ? new[] { aPlus.Point }
                : ((mpnCurveGuidancePattern)this).Curve?.ToArray() ?? new mpnPoint[0];
            var element = new XElement("GuidancePattern", new XAttribute("Type", GuidancePatternType), new XAttribute("Name", Name ?? ""),
                points.Select(p => new XElement("Point", new XAttribute("X", p.X), new XAttribute("Y", p.Y))));
            if (this is mpnAPlusGuidancePattern a)
                element.Add(new XAttribute("Heading", a.Heading));
            return element.ToString();
        }

        public static mpnGuidancePattern FromXml(string xml)
        {
            if (string.IsNullOrEmpty(xml))
                return null;
            XElement element = XElement.Parse(xml);
            mpnPoint[] points = element.Elements("Point")
                .Select(p => new mpnPoint(double.Parse((string)p.Attribute("X"), CultureInfo.InvariantCulture), double.Parse((string)p.Attribute("Y"), CultureInfo.InvariantCulture)))
                .ToArray();
            mpnGuidancePattern pattern;
            switch (Enum.Parse<mpnGuidancePatternType>((string)element.Attribute("Type")))
            {
                case mpnGuidancePatternType.AB:
                    pattern = new mpnABGuidancePattern(points[0], points[1]);
                    break;
                case mpnGuidancePatternType.APlus:
                    pattern = new mpnAPlusGuidancePattern(points[0], double.Parse((string)element.Attribute("Heading"), CultureInfo.InvariantCulture));
                    break;
                default:
                    pattern = new mpnCurveGuidancePattern { Curve = mpnGeometry.CreateLineString(points) };
                    break;
            }
            pattern.Name = (string)element.Attribute("Name");
            return pattern;
        }
    }

    public partial class mpnABGuidancePattern
    {
        /// <summary>The line from A to B.</summary>
        public mpnLineString GetABLine()
        {
            return mpnGeometry.CreateLineString(new[] { A, B });
        }
    }

    /// <summary>A straight line through a point along a heading (degrees, 0 north, clockwise).</summary>
    public class mpnAPlusGuidancePattern : mpnGuidancePattern
    {
        /// <summary>Meters the drawn A+ line runs ahead of its point.</summary>
        public const double LineLength = 1000;

        public mpnAPlusGuidancePattern(mpnPoint point, double heading)
        {
            Point = point;
            Heading = heading;
        }

        public mpnAPlusGuidancePattern(GeoAPI.Geometries.IPoint point, double heading)
            : this(new mpnPoint(point.X, point.Y), heading)
        {
        }

        public mpnPoint Point { get; }
        public double Heading { get; }

        /// <summary>The line from the point <see cref="LineLength"/> meters along the heading.</summary>
        public mpnLineString GetAPlusLine()
        {
            return mpnGeometry.CreateLineString(new[] { Point, Point.OffsetLocation(Heading, 0, LineLength) });
        }
    }
}
