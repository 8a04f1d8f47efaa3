/*
 * Describes to the card manager what the Raven rx-map writer offers, while the base writer does
 * the writing through the RavenExporter that a derived writer passes in. Only prescription cards
 * are offered, not setup cards; no rasterization is required and controller units are supported.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.Resource.Data;
using System;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.Raven
{
    /// <summary>The writer of the Raven field computers' rx maps: a shapefile per product of each prescription, in the product's rate unit, through the writer's RavenExporter.</summary>
    public abstract class RavenBaseCardWriter : mpnShapefileCardWriter
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Derived writers supply the key and the RavenExporter, and every argument passes
        /// unchanged to the base writer.
        /// </summary>
        protected RavenBaseCardWriter(Guid key, RavenExporter exporter, string outputPath, mpnVRAWriterConfiguration configuration, mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet, mpnCardManager manager)
            : base(key, exporter, outputPath, configuration, resourceDataSet, productDataSet, manager)
        { }

        protected override mpnCardWriterCapabilities CapabilitiesCore
        {
            get
            {
                // Each read of the property builds a new capabilities object, so a caller that
                // changes its copy leaves later reads unchanged.
                var result = new mpnCardWriterCapabilities();
                result.SupportsSetupCard = false;
                result.SupportsRxCard = true;
                result.WriterName = CardManager.Name;
                result.WriterKey = Key;
                result.RasterizationRequirement = mpnCardWriterRasterizationRequirement.None;
                result.SupportsControllerUnits = true;
                // Cell sizes are in metres. The minimum is 0.1 m and there is no practical
                // maximum.
                result.DefaultCellSizeInMeters = 9.144;
                result.MinimumCellSizeInMeters = 0.1;
                result.MaximumCellSizeInMeters = double.MaxValue;
                result.ManagerKey = CardManager.Key;
                result.ManagerName = CardManager.Name;

                // Every offered template contains %ProductName%, so files of different products of
                // one prescription get different names.
                result.AvailableFileNameTemplates.Add("%ProductName%");
                result.AvailableFileNameTemplates.Add("%FieldName%_%ProductName%");
                result.AvailableFileNameTemplates.Add("%FarmName%_%FieldName%_%ProductName%");
                return result;
            }
        }
    }
}
