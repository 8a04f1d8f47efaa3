/*
 * Writes CNH Voyager 2 prescriptions as gridded fixed-rate prescriptions in the CNH object model.
 * GetDestinationFeatureSetCore first makes sure the prescription is a surface whose cell size is
 * acceptable, resurfacing it when it is not. ProcessRxProductCore then walks that surface cell by
 * cell, setting each cell's rate and whether the cell is valid. After the loop it copies the SUID,
 * default rate, maximum rate and minimum rate onto the matching CNH product entry.
 */
using CNHVoyager2;
using GeoAPI.Geometries;
using TorraNor.LandeFen.CardManager;
using TorraNor.GIS;
using TorraNor.GIS.Data;
using TorraNor.GIS.DataProviders.CartesianBinaryRaster;
using TorraNor.GIS.SurfaceGenerator;
using TorraNor.Resource.Data;
using TorraNor.UOM;
using TorraNor.UOM.Helpers;
using TorraNor.Utilities;
using TorraNor.Utilities.Data;
using System;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using TorraNor.Utilities.Filesystem;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
   /// <summary>
   /// Because rasterization is always required, the destination feature set handed to
   /// ProcessRxProductCore is expected to be the surface that GetDestinationFeatureSetCore returns.
   /// </summary>
   internal class CardWriter : BaseCardWriter
    {
        private static readonly Guid _key = new Guid("20fc560c-2aaa-4c9a-93fa-02f8aedfd528");
        public CardWriter(string outputPath, mpnVRAWriterConfiguration configuration,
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
                caps.WriterName = "CNH Voyager 2";
                caps.ManagerKey = this.CardManager.Key;
                caps.ManagerName = this.CardManager.Name;
                caps.RasterizationRequirement = mpnCardWriterRasterizationRequirement.Always;
                caps.DefaultCellSizeInMeters = 9.144; //30 Feet
                caps.SupportsSetupCard = true;
                caps.SupportsRxCard = true;
                caps.SupportsControllerUnits = false;
                // 7.62 m is 25 feet; there is no upper bound on cell size.
                caps.MinimumCellSizeInMeters = 7.62;
                caps.MaximumCellSizeInMeters = double.MaxValue;
                caps.SupportsVarietyLocator = true;

                return caps;
            }
        }

        /// <summary>
        /// For this card writer (CNH Voyager 2) the prescription geometry
        /// needs to be surfaced with cells of a certain Cell Size or the 
        /// importer will refuse them.  This will override the default
        /// implementation which is simply to always return the src feature
        /// set.
        /// </summary>
        /// <param name="rxProduct"></param>
        /// <returns></returns>
        protected override mpnGISFeatureSet GetDestinationFeatureSetCore(mpnVRAPrescribedProduct rxProduct)
        {

            mpnGISSurfaceFeatureSet dstFeatureSet = null;
            // The source is resurfaced when it is not a surface, when the configuration forces it,
            // or when its cell size is out of bounds. Because || short-circuits, the null from the
            // 'as' cast never reaches IsSurfaceCellSizeOutOfBounds.
            if ((!(rxProduct.Prescription.SrcFeatureSet is mpnGISSurfaceFeatureSet)) ||
                (this.Configuration.ShouldReSurfaceRasterRxs == true) ||
                (this.IsSurfaceCellSizeOutOfBounds((
                rxProduct.Prescription.SrcFeatureSet as mpnGISSurfaceFeatureSet))))
            {
                // A configured size of 0 or less falls back to the default; for example,
                // CellSizeMeters 0 gives 9.144 m cells.
                double cellSizeMeters = (this.Configuration.CellSizeMeters > 0) ?
                this.Configuration.CellSizeMeters : this.Capabilities.DefaultCellSizeInMeters;
                dstFeatureSet = new mpnGISCartesianSurfaceFeatureSet(
                    rxProduct.Prescription.SrcFeatureSet.Geometry, cellSizeMeters);

                // The new grid covers the source geometry, and the merger copies the source
                // attribute values into its cells.
                new mpnGISSpatialMerger(dstFeatureSet.Geometry).Merge(
                    dstFeatureSet, rxProduct.Prescription.SrcFeatureSet);
                // Only the resurfacing branch records a destination on the prescription; the
                // pass-through branch leaves DstFeatureSet as it was.
                rxProduct.Prescription.DstFeatureSet = dstFeatureSet;
            }
            else
            {
                dstFeatureSet = rxProduct.Prescription.SrcFeatureSet as mpnGISSurfaceFeatureSet;
            }

            return dstFeatureSet;
        }

        protected override void ProcessRxProductCore(
        mpnVRAPrescribedProduct rxProduct,
        mpnGISFeatureSet dstFeatureSet,
        string attribute,
        ICNHV2SetupPrescriptionColl cnhRxs,
        CNHV2ProductForm productForm,
        mpnUnits srcUnit,
        mpnUnits dstUnit)

        {

            ICNHV2SetupPrescription cnhRx =
                cnhRxs.NewTypedPrescription(
                CNHV2PrescriptionType.CNHV2PrescriptionType_GridfixedRate);

            // The stats are computed once over the destination attribute. They supply the fallback
            // default rate and the maximum and minimum product rates set at the end.
            mpnStats stats = dstFeatureSet.Attributes[attribute].GetStats();

            cnhRx.Name = CardWriter.GetSafeName(
                rxProduct.Name);

            // An explicit DefaultRate on the product wins; otherwise the area-weighted average of
            // the attribute is used. Both are converted from srcUnit to dstUnit.
            if (rxProduct.DefaultRate != null)
            {
                cnhRx.DefaultApplicationRate =
                    mpnUOMConverter.ConvertUnits(
                    (double)rxProduct.DefaultRate,
                    srcUnit, dstUnit);
            }
            else
            {
                cnhRx.DefaultApplicationRate =
                    mpnUOMConverter.ConvertUnits(
                    stats.WeightedAverage,
                    srcUnit, dstUnit);
            }

            cnhRx.ProductForm = productForm;

            mpnGISSurfaceFeatureSet surfaceFeatureSet = dstFeatureSet as mpnGISSurfaceFeatureSet;

            // The cell width is the extent divided by the cell count; for example, an extent 300 m
            // wide with 10 X cells gives 30 m columns.
            double colWidth =
                surfaceFeatureSet.Extent.Geometry.EnvelopeInternal.Width /
                surfaceFeatureSet.NumXCells;

            double rowWidth =
                   surfaceFeatureSet.Extent.Geometry.EnvelopeInternal.Height /
                   surfaceFeatureSet.NumYCells;

            // NewGrid takes Y before X in each pair: MinY before MinX, and NumYCells before
            // NumXCells.
            ICNHV2SpatialGrid grid = cnhRx.NewGrid(surfaceFeatureSet.Extent.MinY,
                surfaceFeatureSet.Extent.MinX,
                colWidth, rowWidth,
                surfaceFeatureSet.NumYCells,
                surfaceFeatureSet.NumXCells);
            int index = Int32.MinValue;

            // i walks rows (Y) and j walks columns (X). The surface is indexed [x, y], and the CNH
            // grid maps (row, column) to its own cell index.
            for (int i = 0; i < surfaceFeatureSet.NumYCells; i++)
            {
                for (int j = 0; j < surfaceFeatureSet.NumXCells; j++)
                {
                    index = grid.IndexForCell(i, j);

                    mpnGISSurfaceFeature feature = surfaceFeatureSet[j, i];
                    if (feature == null ||
                        feature.CellType == mpnSurfaceCellType.NoData)
                    {
                        /* p-Invoke exception would occur when trying to
                         * access non-existent features.  */
                        grid.SetCellValid(index, false);
                        continue;
                    }

                    if (feature[attribute] == null)
                    {
                        /* Use the prescription's overall default rate.
                         * Mark as valid since CNH pills these cells with
                         * the default rate.  Marking them invalid
                         * would cause the importer to fail because it
                         * expects perimeter cells to be valid."
                         */

                        cnhRx.SetAttributeValue(index,
                            cnhRx.DefaultApplicationRate);
                        grid.SetCellValid(index, true);
                    }
                    else
                    {
                        // Each cell with a value is converted into the output unit before it is
                        // stored.
                        double convertedVal =
                            mpnUOMConverter.ConvertUnits(
                            (double)feature[attribute],
                            srcUnit,
                            dstUnit);

                        cnhRx.SetAttributeValue(index, convertedVal);
                        grid.SetCellValid(index, true);
                    }
                }
            }

            /* Set the product ID and rates. */
            try
            {
                // The cast needs ProductLotKey to hold a value; any exception in this block is
                // discarded by the empty catch, leaving the product entry unchanged.
                mpnProductDataSet.ProductLotsRow productLot =
                    this.ProductDataSet.ProductLots.
                    FindByProductLotKey((int)rxProduct.ProductLotKey);

                // Product values are set only when the lot exists and its product has an entry in
                // _cnhProducts. MinNonZero keeps zero-rate cells from pulling the minimum rate
                // down to 0.
                if (productLot != null &&
                    this._cnhProducts.ContainsKey(productLot.Product.ProductKey))
                {
                    cnhRx.ProductSUID = this._cnhProducts
                        [productLot.Product.ProductKey].SUID;
                    this._cnhProducts[productLot.Product.ProductKey].DefaultApplicationRate
                        = cnhRx.DefaultApplicationRate;
                    this._cnhProducts[productLot.Product.ProductKey].MaximumApplicationRate
                        = mpnUOMConverter.ConvertUnits(stats.Max, srcUnit, dstUnit);
                    this._cnhProducts[productLot.Product.ProductKey].MinimumApplicationRate
                        = mpnUOMConverter.ConvertUnits(stats.MinNonZero, srcUnit, dstUnit);
                }

            }
            catch { }
        }
    }
}
