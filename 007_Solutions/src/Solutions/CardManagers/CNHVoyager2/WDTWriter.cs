/*
 * Turns a prescription into a JSON file for the data-sharing writers. GetDestinationFeatureSetCore
 * accepts the source feature set unchanged, after checking its size limits. ProcessRxProductCore
 * looks up the product SUID and has GetWDTPrescription build a dtoCNHRx, which is then written to
 * OutputPath as "<name>.json". Rates are grouped into integer factors by
 * mpnCardWriterIndexedRates, and each factor becomes one zone. Raster zones list the 1-based cell
 * indices that belong to them. Polygon zones are tagged through a "zone" attribute on the
 * features, which then goes into the GeoJSON.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Drawing.Imaging;
using System.IO;
using CNHVoyager2;
using TorraNor.LandeFen.CardManager;
using TorraNor.GIS;
using TorraNor.GIS.Data;
using TorraNor.Resource.Data;
using TorraNor.UOM;
using TorraNor.Utilities;
using TorraNor.Utilities.Data;
using GeoAPI.Geometries;
using TorraNor.GIS.DataProviders.GeoJSON;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    /// <summary>
    /// This is the shared base of CaseIHWriter and NewHollandWriter; each of them passes in its own
    /// key.
    /// </summary>
    public class WDTWriter : BaseCardWriter
    {
        public WDTWriter(Guid key, string outputPath, mpnVRAWriterConfiguration configuration,
        mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet,
        mpnCardManager manager) : base(key, outputPath, configuration, resourceDataSet, productDataSet, manager)
        {
        }
        protected override mpnGISFeatureSet GetDestinationFeatureSetCore(mpnVRAPrescribedProduct rxProduct)
        {
            mpnGISFeatureSet dstFeatureSet = null;
            if (rxProduct.Prescription.SrcFeatureSet is mpnGISSurfaceFeatureSet)
            {
                mpnGISSurfaceFeatureSet surfaceFeatureSet = (rxProduct.Prescription.SrcFeatureSet as mpnGISSurfaceFeatureSet);

                // A surface is rejected when it has more than 100,000 cells or fewer than 25
                // columns or rows. For example, a 400 by 300 grid gives 120,000 cells and throws;
                // a 24 by 500 grid also throws.
                if (surfaceFeatureSet.Count > 100000)
                {
                    throw new FormatException(string.Format("Prescription contains greater than the 100,000 allowed cells: {0}", rxProduct.Prescription.LayerName));
                }
                if (surfaceFeatureSet.NumXCells < 25 || surfaceFeatureSet.NumYCells < 25)
                {
                    throw new FormatException(string.Format("Prescription contains less than the 25 minimum rows or columns: {0}", rxProduct.Prescription.LayerName));
                }
                dstFeatureSet = surfaceFeatureSet;
            }
            else
            {
                // Anything that is not a surface is treated as a vector set and is limited to
                // 1,000 features.
                dstFeatureSet = rxProduct.Prescription.SrcFeatureSet as mpnGISVectorFeatureSet;
                //For vector features, we just say the maximum allowed is 1000 polygons
                if (dstFeatureSet.Count > 1000)
                {
                    throw new System.FormatException(string.Format("Prescription contains greater than the 1000 allowed polygons: {0}", rxProduct.Prescription.LayerName));
                }
            }


            return dstFeatureSet;
        }

        protected override void ProcessRxProductCore(mpnVRAPrescribedProduct rxProduct,
            mpnGISFeatureSet dstFeatureSet,
            string attribute,
            ICNHV2SetupPrescriptionColl cnhRxs,
            CNHV2ProductForm productForm,
            mpnUnits srcUnit,
            mpnUnits dstUnit)
        {
            mpnProductDataSet.ProductsRow productsRow = GetProductsRowFromPrescribedProduct(rxProduct);
            string productSUID = GetProductSUID(productsRow.ProductKey);

            dtoCNHRx cnhRx = GetWDTPrescription(rxProduct, productSUID, cnhRxs, productForm, rxProduct.LayerAttribute, dstFeatureSet, srcUnit, dstUnit);
            // The file name is the prescription name built in GetWDTPrescription, and
            // File.WriteAllText overwrites any file already at that path.
            string outFile = Path.Combine(this.OutputPath, cnhRx.Name + ".json");

            string jsonString = cnhRx.AsJSON();

            File.WriteAllText(outFile, jsonString);

        }


        /// <summary>
        /// The product is identified by productSUID; cnhRxs is taken in but is not used in the body
        /// shown.
        /// </summary>
        static dtoCNHRx GetWDTPrescription(mpnVRAPrescribedProduct rxProduct,
                    string productSUID,
                    ICNHV2SetupPrescriptionColl cnhRxs,
                    CNHV2ProductForm productForm,
                    string productAttribute,
                    mpnGISFeatureSet featureSet,
                    mpnUnits srcUnit,
                    mpnUnits dstUnit)
        {
            dtoCNHRx cnhRx = new dtoCNHRx();

            bool isRaster = featureSet is mpnGISSurfaceFeatureSet;

            cnhRx.PrescriptionType = isRaster ? "Raster" : "Polygon";
            cnhRx.FieldName = rxProduct.Prescription.WorkItem.FieldName;
            // The name combines the field and the product, for example "North40" and "Corn" give
            // "North40_Corn".
            cnhRx.Name = cnhRx.FieldName + "_" + rxProduct.Name;

            // Seed, granular chemical and liquid map to CNH labels; every other product form
            // becomes "Other".
            switch (productForm)
            {
                case CNHV2ProductForm.CNHV2ProductForm_Seed: cnhRx.ProductForm = "Seed"; break;
                case CNHV2ProductForm.CNHV2ProductForm_Granchem: cnhRx.ProductForm = "Gran Chemical"; break;
                case CNHV2ProductForm.CNHV2ProductForm_Liquid: cnhRx.ProductForm = "Liquid"; break;
                default: cnhRx.ProductForm = "Other"; break;
            }
            cnhRx.ProductID = productSUID;


            double defaultRateVal;
            // The default rate is the product's DefaultRate if set, otherwise the weighted average
            // of the attribute, converted to dstUnit in both cases.
            if (rxProduct.DefaultRate != null)
            {
                defaultRateVal =
                    mpnUOMConverter.ConvertUnits(
                    (double)rxProduct.DefaultRate,
                    srcUnit, dstUnit);
            }
            else
            {
                defaultRateVal =
                    mpnUOMConverter.ConvertUnits(
                    featureSet.Attributes[productAttribute].GetStats().WeightedAverage,
                    srcUnit, dstUnit);
            }
            // GetOrAddRate returns the integer factor for a rate value, and GetRatesDictionary
            // maps each factor back to its rate when the zones are built.
            mpnCardWriterIndexedRates indexedRates = new mpnCardWriterIndexedRates(defaultRateVal, 500, true);
            Dictionary<int, List<int>> factorIndices = null;

            if (isRaster)
            {
                //Create a zone for each unique rate value in the rastered surface
                mpnGISSurfaceFeatureSet surfaceFeatureSet = featureSet as mpnGISSurfaceFeatureSet;
                double colWidth = surfaceFeatureSet.Extent.Geometry.EnvelopeInternal.Width / surfaceFeatureSet.NumXCells;
                double rowWidth = surfaceFeatureSet.Extent.Geometry.EnvelopeInternal.Height / surfaceFeatureSet.NumYCells;
                // The reference corner is the extent's minimum X and Y, passed as longitude and
                // latitude.
                cnhRx.Grid = new dtoCNHRxGrid(surfaceFeatureSet.NumXCells, surfaceFeatureSet.NumYCells,
                    colWidth, rowWidth, featureSet.Extent.MinX, featureSet.Extent.MinY);
                factorIndices = new Dictionary<int, List<int>>();
                // Key 0 is added up front because the zone loop names factor 0 "default" and reads
                // its index list, so that list exists even when no cell was added to it.
                factorIndices.Add(0, new List<int>());

                int index = int.MinValue;
                int rate = int.MinValue;

                for (int i = 0; i < surfaceFeatureSet.NumYCells; i++)
                {
                    for (int j = 0; j < surfaceFeatureSet.NumXCells; j++)
                    {
                        // Indices run row by row and start at 1; for example, with 30 columns, row
                        // 2 and column 5 gives 2*30+5+1 = 66, and the first cell is 1.
                        index = i * surfaceFeatureSet.NumXCells + j + 1;

                        mpnGISSurfaceFeature feature = surfaceFeatureSet[j, i];
                        double rateVal = 0.0;
                        // A missing or NoData cell gets a rate of 0 and is still placed in a zone,
                        // because this format has no flag for an invalid cell.
                        if (feature == null ||
                            feature.CellType == mpnSurfaceCellType.NoData)
                        {
                            /* Cells without data get a rate of 0. */
                            rateVal = 0.0;
                        }
                        else if (feature[productAttribute] == null)
                        {
                            /* Use the prescription's overall default rate. */
                            rateVal = defaultRateVal;
                        }
                        else
                        {
                            rateVal =
                                mpnUOMConverter.ConvertUnits(
                                (double)feature[productAttribute],
                                srcUnit,
                                dstUnit);
                        }

                        rate = indexedRates.GetOrAddRate(rateVal);

                        // Each cell index is filed under the factor of its rate, so every cell
                        // belongs to exactly one zone.
                        if (!factorIndices.ContainsKey(rate))
                        {
                            factorIndices.Add(rate, new List<int>());
                        }
                        factorIndices[rate].Add(index);
                    }
                }
            }
            else //assume vector featureset
            {
                //Create a zone for each unique rate value in the features
                foreach (mpnGISFeature feature in featureSet)
                {
                    mpnGISVectorFeature vectorFeature = (mpnGISVectorFeature)feature;
                    double rateVal;
                    if (vectorFeature[productAttribute] != null)
                    {
                        rateVal =
                            mpnUOMConverter.ConvertUnits(
                            (double)vectorFeature[productAttribute],
                            srcUnit,
                            dstUnit);
                    }
                    else
                    {
                        rateVal = defaultRateVal;
                    }

                    int rateFactor = indexedRates.GetOrAddRate(rateVal);

                    // The "zone" attribute is added the first time it is needed and reused for
                    // every later feature; it is what links each polygon to its zone in the
                    // GeoJSON.
                    if (featureSet.Attributes.Contains("zone") == false)
                    {
                        featureSet.Attributes.Add("zone");
                    }
                    // Factor 0 is named "default", matching the zone names written below.
                    string zoneName = (rateFactor != 0) ? rateFactor.ToString() : "default";
                    vectorFeature["zone"] = zoneName;
                }
                //CNHV2-15 - Explode Multi's to Poly's
                featureSet = mpnGISFeatureSetFactory.Decompose(featureSet as mpnGISVectorFeatureSet);
                // The GeoJSON is made from the decomposed set, which still carries the "zone"
                // values set above.
                cnhRx.GeoJSON = mpnGeoJSONFactory.GenerateGeoJSON(featureSet as mpnGISVectorFeatureSet, new mpnGeoJSONSettings());
            }

            Dictionary<int, double> ratesDictionary = indexedRates.GetRatesDictionary();
            // One zone is written per rate factor, with its rate as "value"; a polygon zone gets
            // null indices, so its JSON has no "index" array.
            foreach (int rate in ratesDictionary.Keys)
            {
                string zone = (rate != 0) ? rate.ToString() : "default"; //must not be 0
                List<int> indices = null;
                if (isRaster)
                {
                    indices = factorIndices[rate];
                }
                cnhRx.Zones.Add(new dtoCNHRxZone(zone, ratesDictionary[rate], indices));
            }

            return cnhRx;

        }


    }
}
