// Stand-in for the LandeFen host: TorraNor.Utilities.UOM conversion of a value as an extension of the number.
namespace TorraNor.Utilities.UOM
{
    public static class mpnUOMValueExtensions
    {
        public static double ConvertUnits(this double value, mpnUnits from, mpnUnits to)
        {
            return mpnUOMConverter.ConvertUnits(value, from, to);
        }

        public static double ConvertUnits(this double value, string from, mpnUnits to)
        {
            return mpnUOMConverter.ConvertUnits(value, from, to);
        }

        public static double ConvertUnits(this double value, mpnUnits from, string to)
        {
            return mpnUOMConverter.ConvertUnits(value, from, to);
        }

        /// <summary>An area in acres, the unit the program reports areas in (as a field's ReportedAcres), in another area unit.</summary>
        public static double ConvertUnits(this double acres, mpnUnits to)
        {
            return mpnUOMConverter.ConvertUnits(acres, mpnUnits.Acres, to);
        }
    }
}
