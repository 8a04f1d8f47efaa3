/*
 * Builds the machine model used for these harvest files: a combine with a separator, a hopper
 * holding an "Unknown Crop" product measured as mass per area, and two sensors. The string
 * constants are slash-separated reference paths for the separator, hopper and sensors.
 */
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps.Enumerations;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManagers.Loup
{
	public class ResourceFactory
	{
		#region Public Methods and Operators

		#region Constants and Fields

		internal const string CombineRef = "Loup";
		internal const string SeparatorRef = "Loup/Separator";
		internal const string GrainTankRef = "Loup/Hopper";
		internal const string GrainFlowRef = "Loup/Separator/GrainFlow";
		internal const string GrainMoistureRef = "Loup/Separator/GrainMoisture";

		#endregion Constants and Fields

		internal static mpnCardMachine GetHarvester()
		{
			// Create Harvester machine
			var rs = mpnCardMachine.GetMachine("Combine");
			
			// Create separator and widths and crop yield
			var sep = mpnCardComponent.GetComponent(rs, "Separator", SeparatorRef);
			// Width and engaged state are set as constant rather than read from logged data.
			sep.WidthMode = mpnSourceModes.Constant;
			sep.EngagedMode = mpnSourceModes.Constant;
			
			mpnCardProducts prods = new mpnCardProducts();
			var unit = mpnUOM.GetUOM(mpnUnits.MASS, mpnUnits.MASS_PER_AREA).Unit;

			var prod = prods.GetCardProduct(string.Empty, "Unknown Crop", mpnProductType.Crop, mpnProductForm.Solid, unit, 1);
			var hopper = mpnCardContainer.GetContainer(rs,prod, GrainTankRef, GrainTankRef);

			// Add Sensor
			var gf = mpnCardSensor.GetCardSensor(sep, hopper, "GrainFlow", "GrainFlow", "GrainFlow", unit);
			gf.AddSensorValue("GrainFlow", mpnSensorType.Volume);

			// Moisture has no target container and is reported in percent.
			var gfm = mpnCardSensor.GetCardSensor(sep, null, "GrainMoisture", "GrainMoisture", "GrainMoisture", mpnUnits.PERCENT);
			gfm.AddSensorValue("GrainMoisture", mpnSensorType.Volume);

			return rs;
		}
		#endregion Public Methods and Operators
	}
}
