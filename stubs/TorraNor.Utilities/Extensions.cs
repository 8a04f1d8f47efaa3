// Stand-in for the LandeFen host: TorraNor.Utilities string, parse and exception helpers.
using System;
using System.Collections.Generic;
using System.Text;

namespace TorraNor.Utilities
{
    public static class ParseExtensions
    {
        /// <summary>The parsed value, or null when the text is not one.</summary>
        public static T? TryParse<T>(this string text) where T : struct
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            try
            {
                return (T)Convert.ChangeType(text.Trim(), typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The parsed value, or <paramref name="defaultValue"/> when the text is not one.</summary>
        public static T TryParse<T>(this string text, T defaultValue) where T : struct
        {
            return text.TryParse<T>() ?? defaultValue;
        }
    }

    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string text)
        {
            return string.IsNullOrEmpty(text);
        }

        /// <summary>Splits one comma-separated line; commas inside double quotes do not split, the quotes stay.</summary>
        public static string[] SplitCsv(this string line)
        {
            if (line == null)
                return null;
            var values = new List<string>();
            var value = new StringBuilder();
            bool quoted = false;
            foreach (char c in line)
            {
                if (c == '"')
                    quoted = !quoted;
                if (c == ',' && !quoted)
                {
                    values.Add(value.ToString());
                    value.Clear();
                }
                else
                    value.Append(c);
            }
            values.Add(value.ToString());
            return values.ToArray();
        }
    }

    public static class ExceptionExtensions
    {
        /// <summary>The message of the exception and of each inner exception.</summary>
        public static string GetMessage(this Exception ex)
        {
            var sb = new StringBuilder();
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (sb.Length > 0)
                    sb.Append(" -> ");
                sb.Append(e.Message);
            }
            return sb.ToString();
        }
    }
}
