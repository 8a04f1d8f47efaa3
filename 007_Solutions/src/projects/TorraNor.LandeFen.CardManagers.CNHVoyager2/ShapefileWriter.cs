/*
 * Writes variable-rate prescriptions as CNH shapefiles after checking them against CNH limits.
 * PublishWorkItemCore returns an error diagnostic, without writing, when a work item breaks a
 * limit. The limits are: more than 10 prescriptions, a surface prescription with over 125,000
 * cells, or a vector prescription with over 1000 features after decomposition. Otherwise it
 * delegates to the base writer and returns the base diagnostics. CapabilitiesCore advertises
 * Rx-only output, cell size bounds, file name templates and an "RX Files" choice.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps.Enumerations;
using TorraNor.GIS.Data;
using TorraNor.Resource.Data;
using TorraNor.Utilities;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    public class ShapefileWriter : mpnShapefileCardWriter
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly Guid _key = new Guid("7E85C23D-24C9-4D7B-ACCC-5F22A5317D32");

        public ShapefileWriter(string outputPath, mpnVRAWriterConfiguration configuration,
                               mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet,
                               mpnCardManager manager)
            : base(_key, new CNHShapefileExporter(outputPath), outputPath, configuration, resourceDataSet,
                   productDataSet, manager)
        {
        }


        protected override mpnDiagnostics PublishWorkItemCore(mpnVRAWorkItem item)
        {
            var workItemDiag = new mpnDiagnostics();
            // The count check runs before anything else. Ten prescriptions pass; eleven return an
            // error at once.
            if (item.Prescriptions.Count > 10)
            {
                workItemDiag.Add(mpnDiagnosticType.eError,
                 "Export contains too many prescriptions.   CNH has a limit of 10.", "CNH Shapefile Card Writer", "PublishWorkItemCore",30, "PublishWorkItemCore");
                return workItemDiag;
            }
            // pre-check 
            foreach (mpnVRAPrescription presc in item.Prescriptions)
            {
                if (presc.SrcFeatureSet != null)
                {
                    // Surface sets are checked on their raw count; exactly 125,000 cells still
                    // passes.
                    if (presc.SrcFeatureSet is mpnGISSurfaceFeatureSet && presc.SrcFeatureSet.Count > 125000)
                    {
                        workItemDiag.Add(mpnDiagnosticType.eError, $"Prescription contains greater than the 125,000 allowed cells: {presc.LayerName}", "CNH Shapefile Card Writer", nameof(PublishWorkItemCore), 40, nameof(PublishWorkItemCore));
                        return workItemDiag;
                    }
                    else if (presc.SrcFeatureSet is mpnGISVectorFeatureSet)
                    {
                        // The vector feature set is replaced in place by its decomposed form, so
                        // the base writer later sees the decomposed features. Prescriptions
                        // checked before a later failure keep this replacement.
                        presc.SrcFeatureSet =
                            (mpnGISFeatureSet)mpnGISFeatureSetFactory.Decompose(presc.SrcFeatureSet as mpnGISVectorFeatureSet);
                        // The 1000 polygon limit applies after decomposition, not to the original
                        // feature count.
                        if (presc.SrcFeatureSet.Count > 1000)
                        {
                            workItemDiag.Add(mpnDiagnosticType.eError, $"Prescription contains greater than the 1000 allowed polygons: {presc.LayerName}", "CNH Shapefile Card Writer", nameof(PublishWorkItemCore), 50, nameof(PublishWorkItemCore));
                            return workItemDiag;
                        }
                    }
                }
            }
            // The base writer runs only after every prescription has passed the pre-checks, and
            // its diagnostics are merged into the result.
            workItemDiag.Add(base.PublishWorkItemCore(item));
            var fieldsTouched = new HashSet<string>();
            var farmsTouched = new HashSet<string>();
            var growersTouched = new HashSet<string>();
            var productsTouched = new HashSet<string>();
            var formesTouched = new HashSet<string>();
            var prescriptionsTouched = new HashSet<string>();

            foreach (mpnVRAPrescription presc in item.Prescriptions)
            {
                prescriptionsTouched.Add(presc.LayerName);
                foreach (mpnVRAPrescribedProduct vraProd in presc.Products)
                {
                    fieldsTouched.Add(vraProd.FieldName);
                    farmsTouched.Add(vraProd.FarmName);
                    growersTouched.Add(vraProd.GrowerName);
                    productsTouched.Add(vraProd.Name);
                    mpnProductDataSet.ProductsRow prodRow = GetProductsRowFromPrescribedProduct(vraProd);
                    // Products without a matching product row add nothing to the form set.
                    if (prodRow != null)
                    {
                        var foo = Enum.GetName(typeof (mpnProductForm), prodRow.ProductForm);
                        // Form names are mapped to CNH wording: "Dry" becomes "Gran Chemical" and
                        // "Unit" becomes "Seed". Any other enum name is kept as it is.
                        if (foo == "Dry") foo = "Gran Chemical";
                        else if (foo == "Unit") foo = "Seed";
                        formesTouched.Add(foo);
                    }
                }
            }
            return workItemDiag;
        }

        protected override mpnCardWriterCapabilities CapabilitiesCore
        {
            get
            {
                // A new capabilities object is built on every read of this property.
                var capabilities = new mpnCardWriterCapabilities
                {
                    SupportsSetupCard = false,
                    SupportsRxCard = true,
                    WriterName = "CNH Shapefile",
                    WriterKey = _key,
                    RasterizationRequirement = mpnCardWriterRasterizationRequirement.eWriterDecidesVectorVSRaster,
                    SupportsControllerUnits = true,
                    DefaultCellSizeInMeters = 9.144,
                    MinimumCellSizeInMeters = 0.1,
                    MaximumCellSizeInMeters = Double.MaxValue,
                    ManagerKey = CardManager.Key,
                    ManagerName = CardManager.Name,
                    AvailableFileNameTemplates =
                    {
                        "%ShortName%",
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

                // A single file-scope option with two fixed values. CanFreeForm false limits users
                // to those two choices.
                var json = new mpnCardWriterProperty();
                json.Name = "RX Files";
                json.Values.Add("One file per product");
                json.Values.Add("All products on one file");
                json.CanFreeForm = false;
                json.Visible = true;
                json.PropertyScope = mpnVRAWriterPropertyScopes.eFile;
                capabilities.Properties.Add(json);

                return capabilities;
            }
        }
    }
}
