// Stand-in for the LandeFen host: TorraNor.Geometry regions as well-known text, as the setup writers take them.
namespace TorraNor.Geometry
{
    public abstract partial class mpnRegion
    {
        /// <summary>Well-known text.</summary>
        public string Wkt => AsText();
    }
}
