// Stand-in for the LandeFen host: TorraNor.Geometry and well-known text: regions as text, as the setup writers take them, and a geometry read
// from text (through NetTopologySuite), as the host's setup file gives boundaries, zones and guidance lines.
using NetTopologySuite.IO;

namespace TorraNor.Geometry
{
    public abstract partial class mpnGeometry
    {
        /// <summary>The geometry of the well-known text (longitude latitude).</summary>
        public static mpnGeometry FromWkt(string wkt)
        {
            return FromNts(new WKTReader().Read(wkt));
        }
    }

    public abstract partial class mpnRegion
    {
        /// <summary>Well-known text.</summary>
        public string Wkt => AsText();
    }
}
