/*
 * Builds the combine description that ReadAsHarvest attaches to each new region: a machine with a
 * separator, a grain tank holding the crop, and grain flow and moisture sensors on the separator.
 * The constant references nest under the combine; for example, GrainFlowRef is
 * "ApexHarvest/Separator/GrainFlow".
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Enumerations;
using TorraNor.Geometry;
using TorraNor.Utilities;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UOM;


namespace TorraNor.LandeFen.CardManagers.Deere.ApexHarvestShapefile
{
	/// <summary>
	/// Methods for creating and configuring all of the 
	/// documents resources contained in this file.
	/// </summary>
	public class ResourceFactory
	{
		internal const string CombineRef = "ApexHarvest";
		internal const string SeparatorRef = CombineRef + "/" + "Separator";
		internal const string GrainTankRef = CombineRef + "/" + "Hopper";
		internal const string GrainFlowRef = CombineRef + "/" + "Separator" + "/" + "GrainFlow";
		internal const string GrainMoistureRef = CombineRef + "/" + "Separator" + "/" + "GrainMoisture";



		/// <summary>
		/// Returns a harvester for the given crop type
		/// </summary>
		/// <param name="crop">The crop.</param>
		/// <returns>The machine resource.</returns>
		internal static mpnCardMachine GetHarvester(string crop)
		{
			// Grain flow feeds the grain tank and uses the same pounds and bushels units as the
			// crop product. Moisture has no container and is in percent. Width and engagement come
			// from parameters rather than sensors.
			var machine = mpnCardMachine.GetMachine(CombineRef);

			var separator = mpnCardComponent.GetComponent(machine, "Separator", SeparatorRef);
			separator.WidthMode = mpnSourceModes.Parameter;
			separator.EngagedMode = mpnSourceModes.Parameter;


			var products = new mpnCardProducts();

			var units = mpnUOM.GetUOM(mpnUnits.Pounds, mpnUnits.Bushels).Unit;
			var product = products.GetCardProduct(crop, crop, mpnProductType.GrainOrCrop, mpnProductForm.Wet, units);
			var grainTank = mpnCardContainer.GetContainer(machine, product, GrainTankRef, GrainTankRef);

			var grnFlow = mpnCardSensor.GetCardSensor(separator, grainTank, "GrainFlow", "GrainFlow", "GrainFlow", units);
			grnFlow.AddSensorValue("GrainFlow", mpnSensorType.EngineCycle, null);

			var grainMoisturePercentDecimal = mpnCardSensor.GetCardSensor(separator, null, "GrainMoisture", "GrainMoisture", "GrainMoisture", mpnUnits.Percent);
			grainMoisturePercentDecimal.AddSensorValue("GrainMoisture", mpnSensorType.EngineCycle, null);

			return machine;
		}
	}
} 
