// Stand-in for the LandeFen host: TorraNor.Utilities string, parse, sequence, dictionary and exception helpers.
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
                return (T)System.ComponentModel.TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text.Trim());
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Whether the text is a value; the value, or the default.</summary>
        public static bool TryParse<T>(this string text, out T value) where T : struct
        {
            T? parsed = text.TryParse<T>();
            value = parsed ?? default;
            return parsed.HasValue;
        }

        /// <summary>The parsed value, or <paramref name="defaultValue"/> when the text is not one.</summary>
        public static T TryParse<T>(this string text, T defaultValue) where T : struct
        {
            return text.TryParse<T>() ?? defaultValue;
        }

        /// <summary>The parsed value, or <paramref name="defaultValue"/> (which may be null) when the text is not one.</summary>
        public static T? TryParse<T>(this string text, T? defaultValue) where T : struct
        {
            return text.TryParse<T>() ?? defaultValue;
        }
    }

    public static class StringExtensions
    {
        /// <summary>The last <paramref name="length"/> characters.</summary>
        public static string Right(this string text, int length)
        {
            return text.Substring(Math.Max(0, text.Length - length));
        }

        /// <summary>The text as a file or folder name: the characters a Windows name cannot hold are replaced by '_', or left out when <paramref name="replace"/> is false.</summary>
        public static string AsValidFilename(this string text, bool replace = false)
        {
            var sb = new StringBuilder();
            foreach (char c in text ?? "")
            {
                if (c >= ' ' && "\"<>|:*?\\/".IndexOf(c) < 0)
                    sb.Append(c);
                else if (replace)
                    sb.Append('_');
            }
            return sb.ToString();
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

    public static class EnumerableExtensions
    {
        /// <summary>Adds the items to the collection.</summary>
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (T item in items)
                collection.Add(item);
        }

        /// <summary>The items, or none when null.</summary>
        public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> items)
        {
            return items ?? System.Linq.Enumerable.Empty<T>();
        }

        /// <summary>Adds the items to the list given and returns it.</summary>
        public static TList ToList<T, TList>(this IEnumerable<T> items, TList list) where TList : ICollection<T>
        {
            foreach (T item in items)
                list.Add(item);
            return list;
        }
    }

    public static class DictionaryValueExtensions
    {
        /// <summary>The value of the key, or null when there is none.</summary>
        public static TValue? TryGetValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) where TValue : struct
        {
            return dictionary.TryGetValue(key, out TValue value) ? value : (TValue?)null;
        }
    }

    public static class DictionaryReferenceExtensions
    {
        /// <summary>The value of the key, or null when there is none.</summary>
        public static TValue TryGetValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) where TValue : class
        {
            return dictionary.TryGetValue(key, out TValue value) ? value : null;
        }
    }

    /// <summary>The root namespace's string extensions (<see cref="TorraNorExtensions"/>) as static calls.</summary>
    public static class mpnStringEx
    {
        public static bool IsNullOrEmpty(string text)
        {
            return text.IsNullOrEmpty();
        }

        public static bool IsNotNullOrEmpty(string text)
        {
            return text.IsNotNullOrEmpty();
        }

        /// <summary>The first <paramref name="length"/> characters (all when fewer).</summary>
        public static string Left(string text, int length)
        {
            return text.Left(length);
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

namespace TorraNor
{
    /// <summary>The host's string extensions in its root namespace, so that code in any TorraNor namespace finds them without a using.</summary>
    public static class TorraNorExtensions
    {
        public static bool IsNullOrEmpty(this string text)
        {
            return string.IsNullOrEmpty(text);
        }

        public static bool IsNotNullOrEmpty(this string text)
        {
            return !string.IsNullOrEmpty(text);
        }

        /// <summary>The first <paramref name="length"/> characters (all when fewer).</summary>
        public static string Left(this string text, int length)
        {
            return text.Length > length ? text.Substring(0, length) : text;
        }

        public static bool IsNullOrWhiteSpace(this string text)
        {
            return string.IsNullOrWhiteSpace(text);
        }

        public static bool IsNotNullOrWhiteSpace(this string text)
        {
            return !string.IsNullOrWhiteSpace(text);
        }
    }
}
