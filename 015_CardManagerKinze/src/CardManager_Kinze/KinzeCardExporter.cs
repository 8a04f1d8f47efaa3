/*
 * Turns each prescription's rate attributes into separate prescription files in an output folder,
 * and reports problems as diagnostics instead of throwing. Execute passes the export's
 * prescription list to CreatePrescriptions. For each Rx that has a source feature set, and for
 * each of its attributes, that method cuts a copy of the feature set down to the one attribute and
 * polygonizes surfaces, coarsening the cells until GetConstituentPolygonCount fits the card limit.
 * It then rescales the rates to a per-acre unit chosen by product form and writes the KML text
 * built from the result. Initialize forwards to the Export before prescriptions are added, and
 * Complete does nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.GIS.Data;
using TorraNor.Geometry;
using TorraNor.Utilities;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManagers.Kinze
{
    public class KinzeCardExporter : ICardExporter
    {
        /// <summary>
        /// Source name attached to every diagnostic this class adds.
        /// </summary>
        private const string _diagnosticSource = "Kinze Card Exporter";

        ///<summary>Initializes an instance of <see cref="KinzeCardExporter" /></summary>
        public KinzeCardExporter(string outputPath, Export export = null)
        {
            OutputPath = outputPath;
            // A missing export is replaced with a new one, so Export is never null after
            // construction; the writer relies on this because it passes only the output path.
            Export = export ?? new Export();
        }

        /// <summary>
        /// Only forwards the flag to Export.Initialize; the returned diagnostics are always empty.
        /// </summary>
        public mpnDiagnostics Initialize(bool requestIsPrepopulated = true)
        {
            Export.Initialize(requestIsPrepopulated);
            return new mpnDiagnostics();
        }

        /// <summary>
        /// Runs the whole export in one pass over Export.Prescriptions, so anything added to the
        /// export after this call is not written.
        /// </summary>
        public mpnDiagnostics Execute()
        {
            var diagnostics = new mpnDiagnostics();

            diagnostics.Add(CreatePrescriptions(Export.Prescriptions));
            return diagnostics;
        }

        public Export Export { get; private set; }
        public string OutputPath { get; private set; }

        /// <summary>
        /// Nothing is finalized here, because Execute has already written every file.
        /// </summary>
        public mpnDiagnostics Complete()
        {
            return new mpnDiagnostics();
        }

        /// <summary>
        /// Returns diagnostics instead of throwing. An unsupported product form skips just that
        /// attribute, while any exception ends the loop and leaves the files written so far in
        /// place.
        /// </summary>
        protected mpnDiagnostics CreatePrescriptions(IEnumerable<Rx> rxs)
        {
            var diagnostics = new mpnDiagnostics();

            try
            {
                // Create the Composite units based on the unit of measure
                mpnUnits lbsPerAcreUnitCompositeUnit = mpnUOMConverter.CreateCompositeUnit(mpnNamedUnits.Pounds, mpnNamedUnits.AcreUs);
                mpnUnits gallonsPerAcreUCompositeUnit = mpnUOMConverter.CreateCompositeUnit(mpnNamedUnits.USFluidGallons, mpnNamedUnits.AcreUs);
                mpnUnits kilogramsPerAcreUCompositeUnit = mpnUOMConverter.CreateCompositeUnit(mpnNamedUnits.Kilograms, mpnNamedUnits.AcreUs);

                // One factory serves the whole call, so names handed out for earlier attributes
                // and Rx records are in play when later ones are named.
                var uniqueNames = new mpnUniqueNameFactory(int.MaxValue);
                foreach (var rx in rxs)
                {
                    Field field = rx.Field;
                    Grower grower = Export.ResourceCatalog.GetGrowerByField(field);
                    Farm farm = Export.ResourceCatalog.GetFarmByField(field);
                    // A prescription without a source feature set produces no file and no
                    // diagnostic.
                    if (rx.SourceFeatureSet != null)
                    {
                        mpnGISFeatureSet outputBase = null;
                        bool isSurfaceFeatureSet = rx.SourceFeatureSet is mpnGISSurfaceFeatureSet;
                        foreach (var attr in rx.Attributes)
                        {
                            // Each attribute works on its own result of
                            // mpnGISFeatureSetFactory.Copy, and the next step strips attributes
                            // from that result rather than from rx.SourceFeatureSet.
                            mpnGISEditableFeatureSet newFeatureSet = mpnGISFeatureSetFactory.Copy(rx.SourceFeatureSet) as mpnGISEditableFeatureSet;
                            List<mpnGISFeatureAttribute> removeAttribs = new List<mpnGISFeatureAttribute>();
                            // Removals are collected first and applied after the loop, because
                            // removing during this index loop would shift the later attributes
                            // down and skip one. Example: attributes [A, B, C] with attr matching
                            // B leave only B.
                            for(int i=0; i < newFeatureSet.Attributes.Count; i++)
                            {
                                mpnGISFeatureAttribute gISFeatureAttribute = newFeatureSet.Attributes[i];
                                // this is a little confusing.  Attribute Name is not a unique identifier.  AttributeID is. 
                                // so we have to see if the name is the converted attribute ID as if it was used for initial tagging
                                //  that is why we convert.  Not ideal...
                                if (gISFeatureAttribute.Name != mpnGISFeatureAttribute.GetValidAttributeName(attr.AttributeId))
                                {
                                    removeAttribs.Add(gISFeatureAttribute);
                                }
                            }

                            foreach (var removeAttrib in removeAttribs)
                            {
                                newFeatureSet.Attributes.Remove(removeAttrib);
                            }
                            if (isSurfaceFeatureSet)
                            {
                                mpnGISSurfaceFeatureSet workingSurfaceFeatureSet = newFeatureSet as mpnGISSurfaceFeatureSet;
                                // Polygonize turns the grid into vector features for this
                                // attribute; the loop below re-runs it on coarser grids until the
                                // polygon count fits.
                                mpnGISVectorFeatureSet vectorFeatureSet = (newFeatureSet as mpnGISSurfaceFeatureSet).Polygonize(attr.AttributeId);
                                double cellSizeTried = workingSurfaceFeatureSet.CellSize;

                                while (GetConstituentPolygonCount(vectorFeatureSet) > 1500) // this limit is imposed by Kinze Card Format
                                {
                                    // Each retry grows the cell by a quarter of the last size
                                    // tried, so 5.0 m becomes 6.25 m, then 7.8125 m, and fewer,
                                    // larger cells are polygonized.
                                    double newCellSize = cellSizeTried + (cellSizeTried / 4);
                                    mpnGISSurfaceFeatureSet newSurfaceFeatureSet =
                                        new mpnGISCartesianSurfaceFeatureSet(field.BoundaryGeometry, newCellSize);

                                    // The new grid covers the working surface's own region, and
                                    // the merger resamples the unchanged working surface onto it,
                                    // so every retry starts from the first surface rather than
                                    // from the previous coarse one.
                                    newSurfaceFeatureSet = new mpnGISCartesianSurfaceFeatureSet(((mpnGISFeatureSet)workingSurfaceFeatureSet).Geometry as mpnRegion, newCellSize);
                                    var merger = new mpnGISSpatialMerger(((mpnGISFeatureSet)newSurfaceFeatureSet).Geometry as mpnRegion);
                                    merger.Merge((mpnGISEditableFeatureSet)newSurfaceFeatureSet, (mpnGISFeatureSet)workingSurfaceFeatureSet);

                                    vectorFeatureSet = newSurfaceFeatureSet.Polygonize(attr.AttributeId);
                                    cellSizeTried = newCellSize;
                                }

                                outputBase = vectorFeatureSet;
                            }
                            else
                            {
                                // Vector sets are used as they are, with no polygon limit applied.
                                outputBase = newFeatureSet;
                            }

                            // The attribute is fetched here so that the rescaling below writes
                            // through this same object and updates its unit.
                            mpnGISFeatureAttribute outputAttribute = outputBase.Attributes[attr.AttributeId];
                            mpnUnits outputUnit = mpnUnits.Unknown;
                            // The target unit follows the product form: liquid goes to US gallons
                            // per acre, solid to pounds per acre and gas to kilograms per acre.
                            // Any other form leaves Unknown, and the attribute is skipped below.
                            switch (attr.Product.ProductForm)
                            {
                                case ProductForm.Liquid:
                                    outputUnit = gallonsPerAcreUCompositeUnit;
                                    break;
                                case ProductForm.Solid:
                                    outputUnit = lbsPerAcreUnitCompositeUnit;
                                    break;
                                case ProductForm.Gas:
                                    outputUnit = kilogramsPerAcreUCompositeUnit;
                                    break;
                            }

                            string productTypeString = "";
                            // Any product type other than chemical or fertilizer, seed included,
                            // is labelled a planting prescription.
                            switch (attr.Product.ProductType)
                            {
                                case TorraNor.LandeFen.CardManager.Exporter.ProductType.Chemical:
                                    productTypeString = "Treatment Prescription";
                                    break;
                                case TorraNor.LandeFen.CardManager.Exporter.ProductType.Fertilizer:
                                    productTypeString = "Fertilizing Prescription";
                                    break;
                                case TorraNor.LandeFen.CardManager.Exporter.ProductType.Seed:
                                    productTypeString = "Planting Prescription";
                                    break;
                                default:
                                    productTypeString = "Planting Prescription";
                                    break;
                            }


                            // adjustBy is the factor that takes one unit of attr.RateUnit into the
                            // output unit; a rate already in pounds per acre gives 1.0 and leaves
                            // the values unscaled.
                            double adjustBy = 1.0;
                            if (outputUnit != mpnUnits.Unknown)
                            {
                                adjustBy = mpnUOMConverter.ConvertUnits(1.0, attr.RateUnit, outputUnit);
                            }
                            else
                            {
                                diagnostics.Add(mpnDiagnosticType.Error, "Unsupported product prescribed. " + attr.Product.Name, _diagnosticSource, 155, nameof(CreatePrescriptions));
                                // continue skips only this attribute, so no output is added, no
                                // file is written and no FinalPath is set, while the remaining
                                // attributes and Rx records still run.
                                continue;
                            }
                            if (outputBase.Attributes.Contains(attr.AttributeId))
                            {
                                // Values are rewritten only when the factor differs from 1.0. Null
                                // values stay null, and the others are read as double and
                                // multiplied, so 100 at a factor of 0.5 becomes 50.
                                if (adjustBy != 1.0)
                                {
                                    foreach (var feature in outputBase)
                                    {
                                        mpnGISEditableFeature feat = (mpnGISEditableFeature)feature;
                                        object value = feat[outputAttribute];
                                        if (value != null)
                                        {
                                            double valueDouble = (double)value;
                                            feat[outputAttribute] = valueDouble *adjustBy;
                                        }
                                    }

                                    // Set-point data is cleared and the unit name replaced so that
                                    // the attribute's metadata matches the rescaled values.
                                    outputAttribute.ClearSetPointData();
                                    outputAttribute.Unit = mpnUOM.GetName(outputUnit, true);
                                }
                            }

                            // The output is registered on the attribute here, and FinalPath is set
                            // on attr.AttributeOutput only after this call.
                            attr.AddOutput(outputBase);

                            // The crop name comes from the product's SeedCrop and is null when the
                            // product has no crop.
                            var rxFile = new KinzeRx(grower.Name, farm.Name, field.Name, attr.Product.SeedCrop?.Name, attr.Product.Name, null, productTypeString, outputUnit, outputBase, attr.AttributeId);

                            // The name falls back to the product name, is passed through
                            // uniqueNames, is placed under OutputPath and gets a .kml extension.
                            // For example, product Corn with OutputPath C:\Out gives
                            // C:\Out\Corn.kml when uniqueNames returns it unchanged. Path.Combine
                            // returns a rooted second argument as it is, so a full path is not
                            // nested under OutputPath again.
                            string desiredFilename = attr.DesiredFileName == null ? attr.Product.Name : attr.DesiredFileName;
                            desiredFilename = uniqueNames.GetUniqueName(desiredFilename);
                            desiredFilename = Path.Combine(OutputPath, desiredFilename);
                            desiredFilename += ".kml";

                            attr.AttributeOutput.FinalPath = desiredFilename;
                            // File.WriteAllText replaces any existing file at that path.
                            File.WriteAllText(desiredFilename, rxFile.AsKinzeKML());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception stops all remaining prescriptions in this call and becomes one
                // error diagnostic that carries the exception.
                diagnostics.Add(mpnDiagnosticType.Error, e.Message, _diagnosticSource, nameof(CreatePrescriptions), e, 212, nameof(CreatePrescriptions));
            }

            return diagnostics;
        }

        /// <summary>
        /// Counts the polygons the card will hold: a plain polygon counts as one, a multipolygon
        /// counts each of its parts, and other geometries count as zero. Two polygons plus a
        /// three-part multipolygon give 5.
        /// </summary>
        private static int GetConstituentPolygonCount(mpnGISVectorFeatureSet vectorFeatureSet)
        {
            int count = 0;

            foreach (var pFeature in vectorFeatureSet)
            {
                if (pFeature.Geometry is mpnPolygon pPolygon)
                {
                    count++;
                }
                else if (pFeature.Geometry is mpnMultiPolygon multiPolygon)
                {
                    count += multiPolygon.Count;
                }
            }

            return count;
        }
    }
}
