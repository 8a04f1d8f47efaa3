/*
 * Builds product and machine descriptions for coverage shapefile data. GetCardProducts groups
 * coverage features by material and derives one product per material from a template chosen by the
 * features' shared application type, switching to a seed product when any population value is
 * positive. GetMachine reads implement XML files, picks the widest implement, and builds a machine
 * with a root component, a container and rate sensor per product, optional seeding sensors, and a
 * child component per section. GetProductForCoverageFeature later matches a feature back to one of
 * those products by code.
 */
using TorraNor.LandeFen.CardManager;
using TorraNor.Geometry;
using TorraNor.Utilities;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UOM;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lanvolio.Shapefile.Net;
using TorraNor.FieldOps.Enumerations;
using System.ComponentModel.Composition;
using TorraNor.Resource.Interfaces;

namespace TorraNor.LandeFen.CardManagers.Trimble
{
    using Shapefile = Lanvolio.Shapefile.Net.Shapefile;

    public class ResourceFactory
    {
        public const mpnUnits OffsetUnit = mpnUnits.Foot;
        private static readonly mpnUnits seedsPerHectare =
            mpnUOM.GetUOM(mpnUnits.Kernel, mpnUnits.Hectare).Unit;
        private static readonly mpnUnits kilogramsPerHectare =
            mpnUOM.GetUOM(mpnUnits.Kilogram, mpnUnits.Hectare).Unit;
        private static readonly mpnUnits litersPerHectare =
            mpnUOM.GetUOM(mpnUnits.Liter, mpnUnits.Hectare).Unit;
        /// <summary>
        /// Shared template products keyed by application type; GetInitialCardProduct hands out
        /// these instances, and GetCoverageProduct copies one before changing anything. The Seed
        /// factor of 1000 is the same value GetCoverageProduct assigns to seeded materials.
        /// </summary>
        private static Dictionary<AppType, mpnCardProduct> ProductByAppType = new Dictionary<AppType, mpnCardProduct>()
        {
            { AppType.Seed, CreateProduct(mpnProductType.Seed, mpnProductForm.Seed, seedsPerHectare, 1000) },
            { AppType.Liquid, CreateProduct(mpnProductType.Unspecified, mpnProductForm.Liquid, litersPerHectare) },
            { AppType.LanvolioSeed, CreateProduct(mpnProductType.Seed, mpnProductForm.Lanvolio, kilogramsPerHectare) },
            { AppType.LanvolioFertilizer, CreateProduct(mpnProductType.Fertilizer, mpnProductForm.Lanvolio, kilogramsPerHectare) },
            { AppType.Anhydrous, CreateProduct(mpnProductType.Fertilizer, mpnProductForm.Liquid, kilogramsPerHectare) },
        };
        /// <summary>
        /// Used when features mix application types or the type has no template; its Unspecified
        /// form is what lets GetCoverageProduct check for harvest data.
        /// </summary>
        private static mpnCardProduct UnknownProduct = CreateProduct(mpnProductType.Unspecified, mpnProductForm.Unspecified, mpnUnits.Undefined);

        private static mpnCardProduct CreateProduct(mpnProductType type, mpnProductForm form, mpnUnits appUnit, double appUnitFactor = 1.0)
        {
            return new mpnCardProduct("Unspecified", "Unspecified")
            {
                Type = type,
                Form = form,
                AppUnit = appUnit,
                AppUnitFactor = appUnitFactor
            };
        }
        
        internal static mpnCardProducts GetCardProducts(string applicationDirectory, Shapefile coverage)
        {
            // An empty coverage yields an empty product list, which also keeps
            // GetInitialCardProduct from calling First on no features.
            if (coverage.Count == 0)
            {
                return new mpnCardProducts();
            }

            return GetCoverageProducts(coverage);
        }

        private static mpnCardProducts GetCoverageProducts(Shapefile coverage)
        {
            var product = GetInitialCardProduct(coverage);
            // Features are grouped by material, and each group keeps its population and grain-flow
            // values for GetCoverageProduct to test, giving one product per distinct material in
            // order of first appearance.
            return coverage.GroupBy(
                    f => AppliedCardFile.CoverageFile.GetMaterial(f),
                    f => new { population = AppliedCardFile.CoverageFile.GetPopulation(f), grainFlow = AppliedCardFile.CoverageFile.GetGrainFlow(f) }).
                    Select(g => GetCoverageProduct(g.Key, product,
                        g.Select(x => x.population),
                        g.Select(x => x.grainFlow))).
                    ToList<mpnCardProduct, mpnCardProducts>(new mpnCardProducts());
        }

        /// <summary>
        /// The material string becomes both name and code of the copy. Any positive population
        /// makes it a seed product with a seed rate and a crop name, whatever the template was.
        /// Otherwise a template of unspecified form stays unspecified, unless some grain-flow value
        /// is positive, which is rejected as harvest data with an ApplicationException.
        /// </summary>
        private static mpnCardProduct GetCoverageProduct(string material, mpnCardProduct initialProduct,
            IEnumerable<double> population, IEnumerable<double> grainFlow)
        {
            var product = CopyWithNameAndCode(initialProduct, material, material);
            if (population.Any(v => v > 0))
            {
                product.Type = mpnProductType.Seed;
                product.Form = mpnProductForm.Seed;
                product.AppUnit = seedsPerHectare;
                product.AppUnitFactor = 1000;
                product.CropName = GetCropName(material);
                return product;
            }

            if (product.Form == mpnProductForm.Unspecified)
            {
                if (grainFlow.Any(v => v > 0))
                {
                    throw new ApplicationException("Trimble As-Applied reader cannot read harvest data.");
                }
                product.Type = mpnProductType.Unspecified;
            }
            return product;
        }

        /// <summary>
        /// Setting Type, Form and the other fields on the copy leaves the template as it was; the
        /// mix element objects themselves are shared between both lists.
        /// </summary>
        private static mpnCardProduct CopyWithNameAndCode(mpnCardProduct p, string name, string code)
        {
            var copy = new mpnCardProduct(name, code)
            {
                Type = p.Type,
                Form = p.Form,
                AppUnit = p.AppUnit,
                AppUnitFactor = p.AppUnitFactor,
                Carrier = p.Carrier,
                CropName = p.CropName,
            };
            copy.MixElements.AddRange(p.MixElements);
            return copy;
        }

        /// <summary>
        /// Takes the first feature's application type; if any other feature differs, or no template
        /// exists for that type, UnknownProduct is used instead. At least one feature must exist,
        /// which GetCardProducts ensures.
        /// </summary>
        private static mpnCardProduct GetInitialCardProduct(Shapefile coverage)
        {
            var appType = AppliedCardFile.CoverageFile.GetAppType(coverage.First());
            if (coverage.Skip(1).Any(f => AppliedCardFile.CoverageFile.GetAppType(f) != appType))
            {
                return UnknownProduct;
            }
            if (!ProductByAppType.TryGetValue(appType, out var product))
            {
                return UnknownProduct;
            }
            return product;
        }

        public static mpnCardProduct GetProductForCoverageFeature(mpnCardProducts products, Shapefile.Feature f)
        {
            // Looks up the MaterialID column first and falls back to the Material column when that
            // lookup yields null; a null column value is passed on as a null code.
            return products.FindByCode(f["MaterialID"]?.ToString()) ?? products.FindByCode(f["Material"]?.ToString());
        }

        private static class MaterialsFile
        {
            public const string NameColumn = "Name";
            public const string IDColumn = "ID";
            public const string SeedRateColumn = "Seed Rate";

            public static string GetName(Lanvolio.Shapefile.Net.Dbf.Record r) => r.TryGetValue(NameColumn)?.ToString();
            public static string GetID(Lanvolio.Shapefile.Net.Dbf.Record r) => r.TryGetValue(IDColumn)?.ToString();
            public static string GetSeedRate(Lanvolio.Shapefile.Net.Dbf.Record r) => r.TryGetValue(SeedRateColumn)?.ToString();
        }

        /// <summary>
        /// Case-insensitive substring checks run in order, so a name containing both corn and soy
        /// gives Corn. Example: "Early Soy 22" gives Soybeans, while an unmatched name is returned
        /// unchanged.
        /// </summary>
        private static string GetCropName(string material)
        {
            if (material.ToLower().Contains("corn"))
            {
                return "Corn";
            }
            if (material.ToLower().Contains("soy") || material.ToLower().Contains("beans"))
            {
                return "Soybeans";
            }
            if (material.ToLower().Contains("wheat"))
            {
                return "Wheat";
            }
            return material;
        }

        internal static TrimbleMachine GetMachine(string applicationFolder, mpnCardProducts products, bool isSeeding)
        {
            // Only implement*.xml files directly in the folder are read, and each contributes all
            // of its implements.
            var filePaths = Directory.GetFiles(applicationFolder, "implement*.xml", SearchOption.TopDirectoryOnly);
            var implements = new TrimbleImplements();
            if(filePaths.Length != 0)
            {
                foreach(var filePath in filePaths)
                {
                    implements.AddRange(TrimbleImplements.CreateFromXmlFile(filePath));
                }
            }
            TrimbleImplement widestImplement = null;
            // Keeps the first implement of greatest width; a later implement of equal width does
            // not replace it.
            foreach(var i in implements)
            {
                if(widestImplement == null || widestImplement.Width < i.Width)
                {
                    widestImplement = i;
                }
            }
            if(widestImplement == null)
            {
                // With no implements found, a placeholder named Machine stands in, with
                // TrimbleImplement's default width and sections.
                widestImplement = new TrimbleImplement() { Name = "Machine" };
            }

            var machine = mpnCardMachine.GetMachine(widestImplement.Name, null);
            machine.WidthInMeters = widestImplement.Width;
            // Seeding runs name the root component Seeding; otherwise it takes the machine's name.
            var componentName = isSeeding ? "Seeding" : machine.Name;
            var rootComponent = mpnCardComponent.GetComponent(machine, componentName, componentName, machine.WidthInMeters, 0.0, 0.0, 0.0, false, null);

            foreach(var product in products)
            {
                var container = mpnCardContainer.GetContainer(machine, product, product.Name, product.Code);
                // Seeding forces seeds per hectare as the rate unit, whatever the product's own
                // unit is.
                var appRateUnit = isSeeding ? mpnUOM.GetUOM(mpnUnits.Kernel, mpnUnits.Hectare).Unit : product.AppUnit;
                mpnCardSensor appRateSensor = null;
                // The ID combines the root component's string form with the product code, so each
                // product gets its own sensor ID.
                var appRateID = $"{rootComponent}:{product.Code}";
                // The applied-rate sensor exists only when the implement has sections, and the
                // section loop below is the only place that reads it, as parent, classification
                // and unit.
                if (widestImplement.Sections.Count > 0)
                {
                    appRateSensor = mpnCardSensor.GetCardSensor(rootComponent, container, appRateID, appRateID, mpnCardProduct.GetSensorClassification(product), appRateUnit, null);

                    appRateSensor.AddSensorValue(appRateID, mpnSensorType.AppliedRate, null);
                }

                if (isSeeding)
                {
                    // Singulation, multiples and skips sensors, in percent and with no container,
                    // are requested inside the product loop, so once for each product.
                    var singulationSensor = mpnCardSensor.GetCardSensor(rootComponent, null, "Singulation", "Singulation", "Singulation", mpnUnits.Percent, null);
                    singulationSensor.AddSensorValue(singulationSensor.Name, mpnSensorType.AppliedRate, null);
                    var multiplesSensor = mpnCardSensor.GetCardSensor(rootComponent, null, "Multiples", "Multiples", "Multiples", mpnUnits.Percent, null);
                    multiplesSensor.AddSensorValue(multiplesSensor.Name, mpnSensorType.AppliedRate, null);
                    var skipsSensor = mpnCardSensor.GetCardSensor(rootComponent, null, "Skips", "Skips", "Skips", mpnUnits.Percent, null);
                    skipsSensor.AddSensorValue(skipsSensor.Name, mpnSensorType.AppliedRate, null);
                }

                foreach (var section in widestImplement.Sections)
                {
                    var sectionName = rootComponent.Name + ": " + section.RowRange;
                    // Section centre is the midpoint of its left and right offsets, relative to
                    // the root's offset; for example offsets -3 and 3 with a root offset of 0 give
                    // 0.
                    var lateralOffset = (section.LeftOffset + section.RightOffset) / 2.0 - rootComponent.LateralOffset;
                    var child = mpnCardComponent.GetComponent(rootComponent, sectionName, sectionName, section.Width, lateralOffset, 0, 0, false, section);
                    // Each section gets a sensor tied to the product's container, with the
                    // applied-rate sensor as its parent.
                    mpnCardSensor.GetCardSensor(child, container, child.Name, child.Name, appRateSensor.Classification, appRateSensor.Unit, appRateSensor);
                }
            }
            
            return new TrimbleMachine(widestImplement, machine);
        }
    }
}
