// Not a stand-in itself: the reading of JSON (System.Text.Json.Nodes) that the plain forms of the vendor SDK stand-ins share,
// the EIC stand-in (JohnDeere.EIC: .fdd logs, .gsd files, setup.fds, field files) and the ADAPT plugins (AgGateway.ADAPT/PlainModel.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorraNor.Stubs
{
    internal static class PlainJson
    {
        /// <summary>How the plain forms are written: indented.</summary>
        public static readonly JsonSerializerOptions Indented = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>The objects of the array of that name; none when there is no such array.</summary>
        public static IEnumerable<JsonObject> Array(this JsonObject json, string name) => (json?[name] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>();

        /// <summary>The items (numbers, texts or arrays) of the array of that name.</summary>
        public static IEnumerable<JsonNode> Array(this JsonObject json, string name, bool nodes) => (json?[name] as JsonArray)?.Where(n => n != null) ?? Enumerable.Empty<JsonNode>();

        public static JsonObject Object(this JsonObject json, string name) => json?[name] as JsonObject;

        /// <summary>The value as text (a number's digits), or null.</summary>
        public static string Text(this JsonObject json, string name) => json?[name] is JsonValue value ? value.ToString() : null;

        public static double? Number(this JsonObject json, string name) => json?[name] is JsonValue value && value.TryGetValue(out double number) ? number : null;

        public static int Int(this JsonObject json, string name) => (int)(json.Number(name) ?? 0);

        public static bool Bool(this JsonObject json, string name, bool otherwise) => json?[name] is JsonValue value && value.TryGetValue(out bool b) ? b : otherwise;

        /// <summary>A time in UTC (a text without a zone is taken as UTC), or null.</summary>
        public static DateTime? Time(this JsonObject json, string name) =>
            json.Text(name) is string text ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal) : null;
    }
}
