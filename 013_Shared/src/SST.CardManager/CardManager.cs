/*
 * Builds the harvester description for one crop. A combine has a separator component whose width
 * and engaged state come from card data. The crop is stored in a grain tank as a yield product
 * measured in US wheat bushels. The separator carries two sensors: grain flow, which feeds the
 * tank, and grain moisture.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.Data;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Editors;
using TorraNor.FieldOps.Enumerations;
using TorraNor.GIS.Data;
using TorraNor.Utilities;
using TorraNor.Utilities.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Xml.Serialization;
using Debug = System.Diagnostics.Debug;


namespace TorraNor.LandeFen.CardManagers.SST.HarvestShapefile
{
    #region //ResourceFactory

    public class ResourceFactory
    {
        /// <summary>
        /// The separator and tank references are built by appending to this root. For example, the
        /// tank reference is "SSTHarvest/Hopper", which keeps every part under the same machine
        /// path.
        /// </summary>
        internal const string CombineRef = "SSTHarvest";
        internal const string SeparatorRef = CombineRef + "/Separator";
        internal const string GrainTankRef = CombineRef + "/Hopper";

        internal static mpnCardMachine GetHarvester(string crop)
        {
            mpnCardMachine harvester = mpnCardMachine.GetMachine(CombineRef);
            mpnCardComponent separator = mpnCardComponent.GetComponent(harvester, "Separator", SeparatorRef);
            // Width and engagement are both set to Card mode, so these values come from the card
            // data rather than from another source.
            separator.WidthMode = mpnSourceModes.Card;
            separator.EngagedMode = mpnSourceModes.Card;

            mpnCardProducts cardProducts = new mpnCardProducts();
            // Bushels of wheat serve as the unit for both the product and the grain flow sensor,
            // so flow readings and tank contents share one unit.
            var measurementUnit = Utilities.UOM.mpnUOM.GetUOM(Utilities.UOM.mpnUnits.mass, Utilities.UOM.mpnUnits.bushelUS_Wheat).Unit;
            mpnCardProduct cropProduct = cardProducts.GetCardProduct(crop, crop, Utilities.Data.mpnProductType.Yield, Utilities.Data.mpnProductForm.Red, measurementUnit, 1.0);


            mpnCardContainer grainTank = mpnCardContainer.GetContainer(harvester, cropProduct, GrainTankRef, GrainTankRef);

            mpnCardSensor grainFlow = mpnCardSensor.GetCardSensor(separator, grainTank, "GrainFlow", "GrainFlow", "GrainFlow", measurementUnit);
            grainFlow.AddSensorValue("GrainFlow");
            // Moisture is passed a null container, unlike grain flow, so it is attached to the
            // separator only and is measured in percent.
            mpnCardSensor moisture = mpnCardSensor.GetCardSensor(separator, null, "GrainMoisture", "GrainMoisture", "GrainMoisture", Utilities.UOM.mpnUnits.percent);
            moisture.AddSensorValue("GrainMoisture");
            return harvester;
        }
    }

    #endregion
}
