/*
 * Defines the New Holland data-sharing card writer, which NewHollandCardManager.GetCardWriter
 * creates. WDTWriter does all of the prescription work. This class supplies its own writer key and
 * capabilities, with Optional rasterization because WDTWriter handles both surface and vector
 * prescriptions.
 */
using TorraNor.LandeFen.CardManager;
using System;
using TorraNor.Resource.Interfaces;
using TorraNor.Resource.Data;
using TorraNor.GIS.Data;
using TorraNor.GIS;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    public class NewHollandWriter : WDTWriter
    {
        /// <summary>
        /// This key identifies the writer and is reported as WriterKey in the capabilities.
        /// </summary>
        private static readonly Guid _key = new Guid("5BB5CEE1-D8F2-481C-AB73-81955C9FBA86");

        public NewHollandWriter(string outputPath, mpnVRAWriterConfiguration configuration,
        mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet,
        mpnCardManager manager) : base(_key, outputPath, configuration, resourceDataSet, productDataSet, manager)
        {
        }

        protected override mpnCardWriterCapabilities CapabilitiesCore
        {
            get
            {
                mpnCardWriterCapabilities caps = new mpnCardWriterCapabilities();
                caps.WriterKey = this.Key;
                caps.WriterName = "New Holland Data Sharing";
                caps.ManagerKey = this.CardManager.Key;
                caps.ManagerName = this.CardManager.Name;
                caps.RasterizationRequirement = mpnCardWriterRasterizationRequirement.Optional;
                caps.DefaultCellSizeInMeters = 9.144; //30 Feet
                caps.SupportsSetupCard = true;
                caps.SupportsRxCard = true;
                caps.SupportsControllerUnits = false;
                caps.MinimumCellSizeInMeters = 7.62;
                caps.MaximumCellSizeInMeters = double.MaxValue;
                caps.SupportsVarietyLocator = true;

                return caps;
            }
        }


    }
}
