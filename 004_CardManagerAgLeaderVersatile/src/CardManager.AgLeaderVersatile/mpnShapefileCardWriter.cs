/*
 * Shapefile card writer for AgLeader prescription cards. The constructor supplies the writer key
 * and an AgLeaderShapefileExporter for the output path to the base writer. CapabilitiesCore
 * describes what the writer offers: Rx cards only, rasterized, with the cell-size limits, the
 * file-name templates and an "RX Files" choice between one file per product and all products in
 * one file.
 */
using System;
using log4net;
using System.Reflection;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.Resource.Data;
using TorraNor.Geometry;
using System.Diagnostics.CodeAnalysis;

namespace TorraNor.LandeFen.CardManagers.AgLeaderVersatile
{
    public class ShapefileCardWriter : mpnShapefileCardWriter
    {
        static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly Guid _key = new Guid("{0D8ED9C7-8540-433F-A5AD-4266F4E684C5}");


        /// <summary>
        /// The exporter is built without export settings, so the constructor's default null is
        /// used.
        /// </summary>
        public ShapefileCardWriter(string outputPath,
                            mpnVRAWriterConfiguration configuration, 
                            mpnResourceDataSet resourceDataSet,
                            mpnProductDataSet productDataSet,
                            mpnCardManager manager) : 
            base(_key, new AgLeaderShapefileExporter(outputPath), outputPath, 
                configuration, resourceDataSet, productDataSet,
                manager)
        {
        }


        /// <summary>
        /// Each get builds a new capabilities object, so changes made by callers are not kept.
        /// </summary>
        protected override mpnCardWriterCapabilities CapabilitiesCore
        {
            get
            {
                // Setup cards are not supported and Rx cards are rasterized. Cell size may go down
                // to 0.1 m and is otherwise unbounded. The manager key and name are read from the
                // owning card manager at call time.
                var caps = new mpnCardWriterCapabilities()
                {
                    SupportsSetupCard = false,
                    SupportsRxCard = true,
                    WriterName = "AgLeader Shapefile",
                    WriterKey = _key,
                    RasterizationRequirement = mpnCardWriterRasterizationRequirement.RxCard,
                    SupportsControllerUnits = false,
                    DefaultCellSizeInMeters = 9.144,
                    MinimumCellSizeInMeters = 0.1, 
                    MaximumCellSizeInMeters = double.MaxValue,
                    ManagerKey = CardManager.Key,
                    ManagerName = this.CardManager.Name,
                    AvailableFileNameTemplates =
                    {
                        "%ShortName%", // This is a special case.  It captures only the basic file name without template/replacement
                        "%ProductName%",
                        "%FieldID%_%ProductID%",
                        "%FieldID%_%CropID%_%ProductID%",
                        "%FarmID%_%FieldID%",
                        "%FarmID%_%FieldID%_%ProductID%",
                        "%FarmID%_%FieldID%_%CropID%_%ProductID%",
                        "%FieldName%_%ProductName%",
                        "%FieldName%_%CropName%_%ProductName%",
                        "%FarmName%_%FieldName%",
                        "%FarmName%_%FieldName%_%ProductName%",
                        "%FarmName%_%FieldName%_%CropName%_%ProductName%",
                        "%FieldID%",
                        "%FieldName%"
                    }
                };

                // A fixed-choice property shown for Rx cards; CanFreeForm false allows only the
                // two listed values.
                mpnCardWriterProperty shapefilePerProduct = new mpnCardWriterProperty();
                shapefilePerProduct.Name = "RX Files";
                shapefilePerProduct.Values.Add("One file per product");
                shapefilePerProduct.Values.Add("All products on one file");
                shapefilePerProduct.CanFreeForm = false;
                shapefilePerProduct.Visible = true;
                shapefilePerProduct.PropertyScope = mpnVRAWriterPropertyScopes.RxCard;
                caps.Properties.Add(shapefilePerProduct);


                return caps;
            }
        }
    }
}
