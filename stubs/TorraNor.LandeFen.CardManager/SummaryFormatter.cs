// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager.mpnCardSummaryFormatter, the HTML of a card summary.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TorraNor.LandeFen.CardManager
{
    public static class mpnCardSummaryFormatter
    {
        public static string FormatTitle(string name, string color)
        {
            return $"<p><font size='3' face='verdana' color='{color}'><b>{name} Summary</b></font></p>";
        }

        public static string FormatCardCount(int count)
        {
            return FormatLine(count == 1 ? "1 card found" : $"{count} cards found");
        }

        public static string FormatCardLocation(string location)
        {
            return FormatLine($"<b>Card: {location}</b>");
        }

        public static string FormatGrowers(IEnumerable<string> growers)
        {
            return growers.Any() ? FormatList("This card contains the data for the growers listed below:", growers) : "";
        }

        public static string FormatCropYears(IEnumerable<int> years)
        {
            if (!years.Any())
                return "";
            if (years.Count() == 1)
                return FormatLine($"Crop year {years.First()}");
            return FormatList("Multiple years of data were found on the card:", years.OrderBy(y => y).Select(y => y.ToString()));
        }

        public static string FormatFileTimeline(int count, DateTime minimum, DateTime maximum)
        {
            if (count == 0)
                return FormatLine("No files logged");
            return FormatLine($"{count} files logged between {minimum:MMM d, yyyy} and {maximum:MMM d, yyyy}");
        }

        public static string FormatLine(string line)
        {
            return $"<p>{line}</p>";
        }

        public static string FormatDates(IEnumerable<DateTime> dates)
        {
            return FormatList("Individual file dates are listed below:", dates.Select(d => d.ToString("MMM d, yyyy  h:mm tt")));
        }

        public static string FormatTrademark()
        {
            return "<p><i><font size='1' face='verdana' color='green'>Powered by LandeFen</font></i></p>";
        }

        private static string FormatList(string title, IEnumerable<string> items)
        {
            var sb = new StringBuilder($"<p>{title}<ul>");
            foreach (string item in items)
                sb.Append($"<li>{item}</li>");
            return sb.Append("</ul></p>").ToString();
        }
    }
}
