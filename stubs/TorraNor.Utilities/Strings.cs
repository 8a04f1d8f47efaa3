// Stand-in for the LandeFen host: TorraNor.Utilities.Strings, its string formatting extension.
using System.Globalization;

namespace TorraNor.Utilities.Strings
{
    public static class mpnStringExtensions
    {
        /// <summary>string.Format of this format with the arguments, in the current culture.</summary>
        public static string FormatWith(this string format, params object[] args)
        {
            return string.Format(CultureInfo.CurrentCulture, format, args);
        }
    }
}
