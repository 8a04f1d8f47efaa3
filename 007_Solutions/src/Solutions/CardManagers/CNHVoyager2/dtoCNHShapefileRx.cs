/*
 * Maps a shapefile prescription's field, prescription, product, grower and farm names to spaced
 * JSON keys through Newtonsoft's JsonProperty attributes.
 */
using Newtonsoft.Json;


namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    class dtoCNHShapefileRx
    {
        [JsonProperty("field name")]
        public string FieldName { get; set; }
        [JsonProperty("prescription name")]
        public string PrescriptionName { get; set; }
        [JsonProperty("product form")]
        public string ProductForm { get; set; }
        [JsonProperty("grower name")]
        public string GrowerName { get; set; }
        [JsonProperty("farm name")]
        public string FarmName { get; set; }
        [JsonProperty("product name")]
        public string ProductName { get; set; }
    }
}
