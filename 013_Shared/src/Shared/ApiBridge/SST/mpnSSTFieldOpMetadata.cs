/*
 * Holds the client, farm, field, season, crop, operation and unit settings for one field
 * operation, and converts them to and from JSON with Newtonsoft.Json. Only the unit name strings
 * are serialized. Each typed unit property converts its string through mpnUOM.GetUnit on every
 * read, so changing a string changes the matching unit at once.
 */
using TorraNor.Utilities.UOM;
using Newtonsoft.Json;

namespace TorraNor.ApiBridge.SST
{
	public class mpnSSTFieldOpMetadata
	{
		public mpnSSTFieldOpMetadata() { }

		public string ClientName { get; set; }
		public System.Guid? ClientKey { get; set; }
		public string FarmName { get; set; } = "Unknown Farm";
		public string FieldName { get; set; } = "Unknown Field";
		public int CropSeason { get; set; }
		public string CropToken { get; set; }
		public string Operation { get; set; } = "Harvest";
		public string FieldOperationId { get; set; }
		public System.DateTime FieldOperationStartDate { get; set; }
		public string WidthUOMString { get; set; } = "inch";
		public string DistanceUOMString { get; set; } = "inch";
		public string ElevationUOMString { get; set; } = "ft";
		public string MoistureUOMString { get; set; } = "percent";
		public string FlowUOMString { get; set; } = "lb/second";
		public string SpeedUOMString { get; set; } = "km/hour";

		/// <summary>
		/// These unit properties are computed on each read and left out of JSON, so the *UOMString
		/// properties are the only stored form of each unit.
		/// </summary>
		[JsonIgnore]
		public mpnUnits WidthUOM
		{
			get { return mpnUOM.GetUnit(WidthUOMString); }
		}
		[JsonIgnore]
		public mpnUnits DistanceUOM
		{
			get { return mpnUOM.GetUnit(DistanceUOMString); }
		}
		[JsonIgnore]
		public mpnUnits ElevationUOM
		{
			get { return mpnUOM.GetUnit(ElevationUOMString); }
		}
		[JsonIgnore]
		public mpnUnits MoistureUOM
		{
			get { return mpnUOM.GetUnit(MoistureUOMString); }
		}
		[JsonIgnore]
		public mpnUnits FlowUOM
		{
			get { return mpnUOM.GetUnit(FlowUOMString); }
		}
		[JsonIgnore]
		public mpnUnits SpeedUOM
		{
			get { return mpnUOM.GetUnit(SpeedUOMString); }
		}

		/// <summary>
		/// IgnoreAndPopulate leaves out properties equal to their type default, such as CropSeason
		/// 0 or a MinValue start date, but keeps the non-default initial strings like "Unknown
		/// Farm". Null strings are dropped as well.
		/// </summary>
		public string ToJson()
		{
			JsonSerializerSettings settings = new JsonSerializerSettings()
			{
				ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
				NullValueHandling = NullValueHandling.Ignore,
				DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate,
			};
			return JsonConvert.SerializeObject(this, Formatting.Indented, settings);
		}

		/// <summary>
		/// Properties absent from the JSON keep their initializer values, so a missing Operation
		/// stays "Harvest".
		/// </summary>
		public static mpnSSTFieldOpMetadata FromJson(string json)
		{
			return JsonConvert.DeserializeObject<mpnSSTFieldOpMetadata>(json);
		}
	}
}
