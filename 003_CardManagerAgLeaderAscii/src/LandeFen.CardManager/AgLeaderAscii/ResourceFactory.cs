/*
 * Builds the machine model for one AgLeader ASCII site, driven by the site's serial and grain. A
 * combine gets a separator whose width and engaged modes are set to Active. A dry grain product
 * measured in a pounds-based unit is held in a hopper container. Two separator sensors then report
 * grain flow into that hopper and grain moisture in percent.
 */
using log4net;



using TorraNor.FieldOps.Enumerations;
using TorraNor.LandeFen.CardManager;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UOM;


namespace TorraNor.LandeFen.CardManagers.AgLeaderAscii
{
    public class ResourceFactory
    {
        internal static mpnCardMachine GetHarvester(AsciiSite asciiSite)
        {
            mpnCardMachine Combine = mpnCardMachine.GetMachine(asciiSite.Serial, null);

            mpnCardComponent separator = mpnCardComponent.GetComponent(Combine, "Separator", SeparatorRef);
            separator.WidthMode = mpnSourceModes.Active;
            separator.EngagedMode = mpnSourceModes.Active;

            mpnCardProducts products = new mpnCardProducts();
            // The same unit goes to the product and to the flow sensor, so flow readings are in
            // the unit the hopper's product uses.
            mpnUnits harvestedUnit = mpnUOM.GetUOM(mpnUnits.Custom, mpnUnits.Pounds).Unit;

            // The site's grain value fills both name arguments, and the final argument is 1.
            mpnCardProduct product = products.GetCardProduct(
                asciiSite.Grain, asciiSite.Grain,
                mpnProductType.Grain,
                mpnProductForm.Dry,
                harvestedUnit,
                1d);

            mpnCardContainer Hopper = mpnCardContainer.GetContainer(Combine, product, GrainTankRef, GrainTankRef);

            // Flow is tied to the hopper, so its readings are linked to the product that container
            // holds.
            mpnCardSensor.GetCardSensor(separator, Hopper, "GrainFlow", "GrainFlow", "GrainFlow", harvestedUnit, null)
                .AddSensorValue("GrainFlow", mpnSensorType.SeparatorLoad, null);
            // Moisture passes null for the container, so it is linked to no product and is read in
            // percent instead.
            mpnCardSensor.GetCardSensor(separator, null, "GrainMoisture", "GrainMoisture", "GrainMoisture", mpnUnits.Percent, null)
                .AddSensorValue("GrainMoisture", mpnSensorType.SeparatorLoad, null);
            return Combine;
        }
        internal const string CombineRef = "Combine - AgLeaderASCII";
        /// <summary>
        /// These reference strings name the separator, and GrainTankRef is passed twice when the
        /// hopper is created.
        /// </summary>
        internal const string SeparatorRef = "AgLeaderASCII/Separator";
        internal const string GrainTankRef = "AgLeaderASCII/Hopper";
        internal const string GrainFlowRef = "AgLeaderASCII/Separator/GrainFlow";
        internal const string GrainMoistureRef = "AgLeaderASCII/Separator/GrainMoisture";
    }
}
