/*
 * Json.NET shapes for a JSON object whose "fields" array maps to Values. Each entry carries a
 * field, farm and client name, acres, a source and a boundary string. JsonProperty renames keys,
 * for example clientName to GrowerName.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TorraNor.LandeFen.CardManagers.PrecisionPlanting
{
    public class FieldViewSetupDomains
    {
        /// <summary>
        /// Values starts as an empty list, so it is not null when the JSON has no "fields" key.
        /// </summary>
        public FieldViewSetupDomains()
        {
            this.Values = new List<FieldViewSetupDomain>();
        }
        [JsonProperty("fields")]
        public List<FieldViewSetupDomain> Values { get; set; }
    }

    public class FieldViewSetupDomain
    {
        [JsonProperty("name")]
        public string FieldName { get; set; }
        [JsonProperty("farmName")]
        public string FarmName { get; set; }
        [JsonProperty("clientName")]
        public string GrowerName { get; set; }
        [JsonProperty("acres")]
        public double Acres { get; set; }
        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("boundary")]
        public string BoundaryWKT { get; set; }
    }
}
