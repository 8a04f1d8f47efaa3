/*
 * Defines the writer ISOCardManager hands out. It binds a fixed writer key and a
 * CNHISOCardExporter to the shared CardWriter base. It also describes what cards and cell sizes
 * the format accepts.
 */
using System;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.ISO;
using TorraNor.Resource.Data;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    class ISOWriter : CardWriter
    {
        /// <summary>
        /// It is static, so it can be passed in the base constructor call, where instance members
        /// cannot be used.
        /// </summary>
        public static readonly Guid _key = new Guid("36F9912B-380F-49A8-890F-DE03D6C6EC7B");

        /// <summary>
        /// The exporter here is built with a null export, unlike ISOCardManager.CreateCardExporter,
        /// which passes its caller's export.
        /// </summary>
        public ISOWriter(string outputPath, mpnVRAWriterConfiguration configuration, mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet, mpnCardManager manager) : base(_key, new CNHISOCardExporter(outputPath, null), outputPath, configuration, resourceDataSet, productDataSet, manager)
        {
        }

        protected override mpnCardWriterCapabilities CapabilitiesCore
        {
            get
            {
                // Each get builds a new capabilities object. Cell size defaults to 9.144 m, must
                // be at least 0.1 m and has no practical upper bound.
                return new mpnCardWriterCapabilities()
                {
                    WriterName = "CNH ISO",
                    WriterKey = _key,
                    ManagerKey = CardManager.Key,
                    ManagerName = CardManager.Name,
                    RasterizationRequirement = mpnCardWriterRasterizationRequirement.ElevationRelief | mpnCardWriterRasterizationRequirement.WantsBuffer,
                    DefaultCellSizeInMeters = 9.144,
                    SupportsSetupCard = true,
                    SupportsRxCard = true,
                    SupportsControllerUnits = false,
                    MinimumCellSizeInMeters = 0.1,
                    MaximumCellSizeInMeters = double.MaxValue
                };
            }
        }
    }
}
