using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.ISO;
using TorraNor.Resource.Data;
using System;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    /// <summary>
    /// ISO Card writer for CNH.
    /// </summary>
    internal class ISO700Writer : TorraNor.LandeFen.CardManager.ISO.CardWriter
    {
        #region Constructors and Initialization

        /// <summary>
        /// Constructor with parameters.
        /// </summary>
        /// <param name="outputPath">The output path.</param>
        /// <param name="configuration">The configuration.</param>
        /// <param name="resourceDataSet">Set of resources.</param>
        /// <param name="productDataSet">Set of products.</param>
        /// <param name="manager">Manager.</param>
        public ISO700Writer(string outputPath, mpnVRAWriterConfiguration configuration, mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet, mpnCardManager manager) : base(_key, new CNHISOCardExporter(outputPath, ISOCompatibility.Version3, null), outputPath, configuration, resourceDataSet, productDataSet, manager) { }

        /// <summary>
        /// Card writer capabilities
        /// </summary>
        protected override mpnCardWriterCapabilities CapabilitiesCore => new mpnCardWriterCapabilities
        {
            WriterName = $"CNH Pro600-700/IntelliView3-4 ISO",
            WriterKey = _key,
            ManagerKey = CardManager.Key,
            ManagerName = CardManager.Name,
            RasterizationRequirement = mpnCardWriterRasterizationRequirement.RequireCenterPointBased,
            DefaultCellSizeInMeters = 9.144,
            SupportsSetupCard = true,
            SupportsRxCard = true,
            SupportsControllerUnits = false,
            MinimumCellSizeInMeters = 0.1,
            MaximumCellSizeInMeters = double.MaxValue
        };

        #endregion

        #region Public Fields

        /// <summary>
        /// Writer key guid
        /// </summary>
        public static readonly Guid _key = new Guid("36F9912B-380F-49A8-890F-DE03D6C6EC7B");

        #endregion
    }
}
