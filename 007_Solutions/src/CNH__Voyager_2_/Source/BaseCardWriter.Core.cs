namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    using System;
    using global::CNHVoyager2;
    using TorraNor.Geometry;
    using TorraNor.GIS.Data;
    using TorraNor.LandeFen.CardManager;
    using TorraNor.Resource.Data;
    using TorraNor.Resource.Interfaces.Domains;
    using TorraNor.Utilities;
    using TorraNor.Utilities.Strings;
    using TorraNor.UOM;

    public abstract partial class BaseCardWriter
    {
        #region CNH Exporting

        /// <summary>
        /// Puts a field, or a crop zone in a field's place, on the card under its farm, named by the rule,
        /// with its boundary (the crop zone's, else its field's)
        /// </summary>
        private void AddField(mpnDiagnostics diagnostics, ImpnDomainRow domain, mpnVRAWorkItem item, FieldNameRule fieldNameRule)
        {
            if (!_cnhFields.ContainsKey(domain.Key))
            {
                var fieldRow = domain as mpnResourceDataSet.FieldRow ?? domain.ParentRow as mpnResourceDataSet.FieldRow;
                var farmRow = fieldRow.FarmRow;
                var cropZone = domain as mpnResourceDataSet.CropZoneRow;
                var name = cropZone == null
                    ? fieldRow.Name
                    : BuildFieldName(fieldNameRule, fieldNameRule == FieldNameRule.FarmNameAndCropZone ? farmRow.Name : fieldRow.Name, cropZone.Name);

                ICNHV2SetupField setupField;
                var fieldSUID = V2_SUID.GenerateSUID();
                _cnhFarms[farmRow.Key].SetupFieldCollection.NewSetupField(out setupField, fieldSUID);
                setupField.Name = GetSafeName(name, _uniqueFieldNameFactory);

                mpnRegion boundary = domain.Boundary?.Geometry ?? fieldRow.Boundary?.Geometry;
                if (boundary != null)
                {
                    setupField.Area = mpnUOMConverter.ConvertUnits(boundary.Acres, mpnUnits.Acres, mpnUnits.Hectares);
                    foreach (var polygon in boundary.GetPolygons())
                    {
                        AddPolygon(setupField, polygon);
                    }
                }
                else
                {
                    diagnostics.Add(mpnDiagnosticType.Warning, "{0} has no boundary".FormatWith(name), "CNH Card Writer", "AddField");
                }

                _cnhFields.Add(domain.Key, setupField);
            }

            if (item != null)
            {
                item.FieldName = _cnhFields[domain.Key].Name;
            }
        }

        /// <summary>
        /// The cells or zones of the prescription that go on the card for the product: by default the prescription's own
        /// </summary>
        protected virtual mpnGISFeatureSet GetDestinationFeatureSetCore(mpnVRAPrescribedProduct rxProduct)
        {
            return rxProduct.Prescription.SrcFeatureSet;
        }

        /// <summary>
        /// Writes the product's rates of the prescription (in srcUnit, converted to dstUnit) as the card's writer does
        /// </summary>
        protected abstract void ProcessRxProductCore(mpnVRAPrescribedProduct rxProduct, mpnGISFeatureSet dstFeatureSet,
            string attribute, ICNHV2SetupPrescriptionColl cnhRxs, CNHV2ProductForm productForm,
            mpnUnits srcUnit, mpnUnits dstUnit);

        #endregion

        #region Utility Functions

        protected static string GetSafeName(string name)
        {
            return GetSafeName(name, null);
        }

        #endregion
    }
}
