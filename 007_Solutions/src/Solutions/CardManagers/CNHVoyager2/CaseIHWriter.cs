/*
 * Defines the Case IH data-sharing card writer, which CaseIHCardManager.GetCardWriter creates. All
 * of its prescription handling comes from WDTWriter. This class only supplies its own writer key
 * and a set of capabilities. Rasterization is marked Optional, which matches WDTWriter accepting
 * both surface and vector prescriptions.
 */
using TorraNor.LandeFen.CardManager;
using System;
using TorraNor.Resource.Interfaces;
using TorraNor.Resource.Data;
using TorraNor.Utilities.Data;
using TorraNor.GIS.Data;
using CNHVoyager2;
using TorraNor.UOM;
using TorraNor.Utilities;
using GeoAPI.Geometries;
using TorraNor.GIS;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    public class CaseIHWriter : WDTWriter
    {
        /// <summary>
        /// This key identifies the writer and is reported as WriterKey in the capabilities.
        /// </summary>
        private static readonly Guid _key = new Guid("DF4A2FA0-2A0B-40FB-914F-5A94B8BCEF3F");

        public CaseIHWriter(string outputPath, mpnVRAWriterConfiguration configuration,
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
                caps.WriterName = "Case IH Data Sharing";
                caps.ManagerKey = this.CardManager.Key;
                caps.ManagerName = this.CardManager.Name;
                caps.RasterizationRequirement = mpnCardWriterRasterizationRequirement.Optional;
                caps.DefaultCellSizeInMeters = 9.144; //30 Feet
                caps.SupportsSetupCard = true;
                caps.SupportsRxCard = true;
                caps.SupportsControllerUnits = false;
                // The limits match the Voyager 2 writer: a 9.144 m default and a 7.62 m (25 ft)
                // minimum, with no maximum.
                caps.MinimumCellSizeInMeters = 7.62;
                caps.MaximumCellSizeInMeters = double.MaxValue;
                caps.SupportsVarietyLocator = true;

                return caps;
            }
        }


    }
}
