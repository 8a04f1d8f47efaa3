/*
 * Writes setup cards only. It creates the output folder when publishing begins, collects every
 * resource through a ResourceWriter when resources are published, and writes the configuration
 * files when publishing ends. EndPublishCore writes only what PublishResourcesCore collected into
 * the shared ResourceWriter. Publishing a single work item as a prescription is refused with an
 * exception.
 */
using System;
using System.IO;
using System.Reflection;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.Resource.Data;
using TorraNor.Utilities.Strings;
using TorraNor.Utilities;

namespace TorraNor.LandeFen.CardManagers.PrecisionPlanting
{
    public class SetupCardWriter : mpnCardWriter
    {
        private ResourceWriter _resourceWriter;
        private static readonly ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

        private static readonly Guid _key = new Guid( "DC508BF3-9303-4C3D-B770-9FFB166FF711" );

        public SetupCardWriter( string outputPath,
            mpnVRAWriterConfiguration configuration,
            mpnResourceDataSet resourceDataSet,
            mpnProductDataSet productDataSet,
            mpnCardManager manager ) :
            base( _key, outputPath, configuration, resourceDataSet, productDataSet, manager )
        {
            // The ResourceWriter keeps a reference to this writer to read its output path,
            // configuration and data sets.
            _resourceWriter = new ResourceWriter( this );
        }

        /// <summary>
        /// Declares setup-card support only, with no prescription cards, controller units or
        /// variety locator.
        /// </summary>
        protected override mpnCardWriterCapabilities CapabilitiesCore
        {
            get
            {
                mpnCardWriterCapabilities retVal = new mpnCardWriterCapabilities();
                retVal.SupportsSetupCard = true;
                retVal.SupportsRxCard = false;
                retVal.WriterName = "Precision Planting Setup";
                retVal.WriterKey = this.Key;
                retVal.ManagerKey = this.CardManager.Key;
                retVal.ManagerName = this.CardManager.Name;
                retVal.SupportsControllerUnits = false;
                retVal.SupportsVarietyLocator = false;

                return retVal;
            }
        }

        protected override mpnDiagnostics BeginPublishCore()
        {
            mpnDiagnostics diagnostics = new mpnDiagnostics();

            try
            {
                // CreateDirectory does nothing if the folder exists. Any failure is returned as an
                // error diagnostic and is not thrown.
                Directory.CreateDirectory( this.OutputPath );
            }
            catch ( Exception e )
            {
                diagnostics.Add( mpnDiagnosticType.Error, e.Message, "Begin Publish" );
            }

            return diagnostics;
        }

        protected override mpnDiagnostics PublishResourcesCore()
        {
            mpnDiagnostics diagnostics = new mpnDiagnostics();
            // No work item is passed, so AddResources runs in full-export mode.
            _resourceWriter.AddResources( diagnostics );
            return diagnostics;
        }

        protected override mpnDiagnostics PublishWorkItemCore( mpnVRAWorkItem item )
        {
            // This writer throws instead of returning diagnostics for prescription work items.
            throw new NotImplementedException( "Rx Export is not supported via this Card Writer." );
        }

        protected override mpnDiagnostics EndPublishCore()
        {
            mpnDiagnostics diagnostics = new mpnDiagnostics();
            _resourceWriter.EndPublish( diagnostics );
            return diagnostics;
        }
    }
}
