/*
 * Converts an export request's catalog of products, growers, farms and fields, plus its
 * prescription and variety layers, into objects on a CNH Voyager 2 setup card, then writes that
 * card to the output path. Callers run Initialize, then Execute, then Complete. Initialize opens
 * the card and resets the lookup dictionaries, Execute fills the card, and Complete writes it only
 * if something was added. The dictionaries, keyed by catalog Guid keys, are the shared state that
 * lets later steps find card objects made earlier. For this reason products and fields must exist
 * before the prescriptions and variety layers that point at them. Most errors are gathered into
 * mpnDiagnostics rather than thrown; the missing-field case in CreateRx is the exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using CNHVoyager2;
using log4net;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.GIS.Data;
using TorraNor.Geometry;
using TorraNor.Utilities;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.Strings;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    public class Vyg2CardExporter : TorraNor.LandeFen.CardManager.Exporter.ICardExporter
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set during Execute when a non-mix product, a grower, farm or field, or a prescription
        /// layer with source features is handled; Complete skips WriteCard while it stays false, so
        /// an empty request writes no card.
        /// </summary>
        private bool _hasSomethingToExport;
        /// <summary>
        /// Created by Initialize through the licensed class factory and opened on OutputPath; every
        /// Create method adds objects to it and Complete writes it out.
        /// </summary>
        private ICNHV2SetupCard _card;


        /// <summary>
        /// Only stores the path and request; no card exists until Initialize runs. A null export is
        /// replaced by an empty Export, so later reads of Export.Prescriptions and
        /// Export.ResourceCatalog are not made on null.
        /// </summary>
        public Vyg2CardExporter(string outputPath, TorraNor.LandeFen.CardManager.Exporter.Export export = null)
        {
            OutputPath = outputPath;
            Export = export ?? new TorraNor.LandeFen.CardManager.Exporter.Export();
        }

        /// <summary>
        /// Must run before Execute, because it creates the dictionaries and name factories every
        /// Create method uses, and the card they write into. Calling it again replaces all of them,
        /// so nothing made for an earlier card is reused. A failure to create or open the card is
        /// returned as an Error diagnostic instead of being thrown.
        /// </summary>
        public TorraNor.Utilities.mpnDiagnostics Initialize(bool requestIsPrepopulated = true)
        {
            var diagnostics = new mpnDiagnostics();
            Export.Initialize(requestIsPrepopulated);

            CNHGrowers = new Dictionary<Guid, ICNHV2SetupGrower>();
            CNHFarms = new Dictionary<Guid, ICNHV2SetupFarm>();
            CNHFields = new Dictionary<Guid, ICNHV2SetupField>();
            CNHProducts = new Dictionary<Guid, ICNHV2SetupProduct>();
            // Each kind gets its own factory, so a name already given to a farm does not count
            // against fields, growers or products; the limit of 18 matches the truncation in
            // GetSafeName.
            UniqueFarmNameFactory = new mpnUniqueNameFactory(18);
            UniqueFieldNameFactory = new mpnUniqueNameFactory(18);
            UniqueGrowerNameFactory = new mpnUniqueNameFactory(18);
            UniqueProductNameFactory = new mpnUniqueNameFactory(18);

            try
            {
                // The card is usable only after OpenCard succeeds; if either call throws, the
                // message is recorded and _card may be left unset or unopened.
                CNHV2ClassFactory.CreateInstanceLic(Globals.LicenseKey, out _card);
                _card.OpenCard(OutputPath);
            }
            catch (Exception exception)
            {
                diagnostics.Add(mpnDiagnosticType.Error, exception.Message, "CNH Card Exporter", "Initialize", 53, "Initialize");
            }

            return diagnostics;
        }

        /// <summary>
        /// Order matters here: products and the grower, farm and field tree go first, because
        /// CreateRx and CreateVarietyLocatorLayer look up fields and products in the dictionaries
        /// those steps fill. An ApplicationException from CreateRx for a field missing from the
        /// card is not caught here and ends the run.
        /// </summary>
        public TorraNor.Utilities.mpnDiagnostics Execute()
        {
            var diagnostics = new mpnDiagnostics();

            CreateProducts();
            CreateDomains(diagnostics);

            foreach (var layer in Export.Prescriptions)
            {
                CreateRx(layer, diagnostics);
            }

            foreach (var layer in Export.VarietyLayers)
            {
                CreateVarietyLocatorLayer(layer, diagnostics);
            }

            return diagnostics;
        }

        /// <summary>
        /// Writes the card only when Execute added something, and turns a write failure into an
        /// Error diagnostic carrying the exception.
        /// </summary>
        public TorraNor.Utilities.mpnDiagnostics Complete()
        {
            var diagnostics = new mpnDiagnostics();

            try
            {
                if (_hasSomethingToExport)
                {
                    _card.WriteCard();
                }
            }
            catch (Exception exception)
            {
                diagnostics.Add(mpnDiagnosticType.Error, "Error writing card.", string.Empty, string.Empty, exception, 87, "Complete");
            }

            return diagnostics;
        }


        //Exporter Paramters
        public TorraNor.LandeFen.CardManager.Exporter.Export Export { get; private set; }
        public string OutputPath { get; private set; }
        /// <summary>
        /// Lets a caller read or supply the card directly; Initialize overwrites whatever was set
        /// with a newly created card.
        /// </summary>
        public ICNHV2SetupCard Card { get => _card; set => _card = value; }

        //CNH structures
        internal Dictionary<Guid, ICNHV2SetupGrower> CNHGrowers { get; set; }
        /// <summary>
        /// These maps from catalog keys to card objects prevent duplicates, since each Create
        /// method checks them first. They also link children to parents: farms find their grower,
        /// fields their farm, and prescriptions and variety zones their field and product.
        /// </summary>
        internal Dictionary<Guid, ICNHV2SetupFarm> CNHFarms { get; set; }
        internal Dictionary<Guid, ICNHV2SetupField> CNHFields { get; set; }
        internal Dictionary<Guid, ICNHV2SetupProduct> CNHProducts { get; set; }

        //Unique Name Factories
        private mpnUniqueNameFactory UniqueGrowerNameFactory { get; set; }
        private mpnUniqueNameFactory UniqueFarmNameFactory { get; set; }
        private mpnUniqueNameFactory UniqueFieldNameFactory { get; set; }
        private mpnUniqueNameFactory UniqueProductNameFactory { get; set; }

        //Export Processing
        internal void CreateProducts()
        {
            // Creates one card product per non-mix catalog product and collects the mixes, so
            // mixes are added only after every plain product exists to serve as a component.
            var cnhProducts = _card.SetupProductCollection;

            var productMixes = new List<TorraNor.LandeFen.CardManager.Exporter.Product>();

            foreach (var product in Export.ResourceCatalog.Products)
            {
                if (product.ProductType == TorraNor.LandeFen.CardManager.Exporter.ProductType.Mix)
                {
                    productMixes.Add(product);
                    continue;
                }

                // A repeated key keeps the first card product created for it; the export flag
                // below is still set.
                if (!CNHProducts.ContainsKey(product.Key))
                {
                    ICNHV2SetupProduct cnhProduct;
                    // Every card object gets a newly generated SUID; prescriptions and mix
                    // components later refer to products by this value.
                    string suid = V2_SUID.GenerateSUID();
                    cnhProducts.NewSetupProduct(out cnhProduct, suid);

                    cnhProduct.Name = GetSafeName(product.Name, UniqueProductNameFactory);
                    cnhProduct.Form = GetCNHProductForm(product);
                    cnhProduct.Usage = GetProductUsage(product);
                    cnhProduct.IsMix = false;

                    if (product.Manufacturer.IsNotNullOrEmpty())
                    {
                        // The manufacturer is cut to 18 characters but not made unique, since no
                        // factory is passed.
                        cnhProduct.Manufacturer = GetSafeName(product.Manufacturer, null);
                    }

                    // The crop ID comes from the product's seed crop name; with no seed crop it is
                    // 54, the same value the "none" name maps to.
                    if (cnhProduct.Form == CNHV2ProductForm.Seed || cnhProduct.Form == CNHV2ProductForm.BulkSeed || cnhProduct.Form == CNHV2ProductForm.LimingProduct)
                    {
                        cnhProduct.CropID = FindCNHCropID(product);
                    }

                    if (product.GovernmentID.IsNotNullOrEmpty())
                    {
                        cnhProduct.EPANumber = product.GovernmentID;
                    }

                    CNHProducts.Add(product.Key, cnhProduct);
                }

                // Set even when the product key was already on the card.
                _hasSomethingToExport = true;
            }

            AddProductMixes(cnhProducts, productMixes);
        }

        /// <summary>
        /// Adds each mix not yet on the card and links its components to card products created
        /// earlier. The Where filter is evaluated lazily while the loop adds to CNHProducts. As a
        /// result, a mix key that appears twice in the list is created once, and a mix used as a
        /// component of another mix is linked only if it came earlier in the list.
        /// </summary>
        private void AddProductMixes(ICNHV2SetupProductColl cnhProducts, List<TorraNor.LandeFen.CardManager.Exporter.Product> productMixes)
        {
            foreach (var mix in productMixes.Where(p => !CNHProducts.ContainsKey(p.Key)))
            {
                ICNHV2SetupProduct cnhMix;
                string suid = V2_SUID.GenerateSUID();
                cnhProducts.NewSetupProduct(out cnhMix, suid);

                cnhMix.Name = GetSafeName(mix.Name, UniqueProductNameFactory);
                cnhMix.Manufacturer = mix.Manufacturer;
                cnhMix.Form = GetCNHProductForm(mix);
                cnhMix.IsMix = true;

                if (mix.GovernmentID.IsNotNullOrEmpty())
                {
                    cnhMix.EPANumber = mix.GovernmentID;
                }

                foreach (var component in mix.MixComponents)
                {
                    var componentSUID = string.Empty;

                    // The component's card product is found through its SUID; when the key has no
                    // card product, the SUID stays empty.
                    if (CNHProducts.ContainsKey(component.ProductKey))
                    {
                        componentSUID = CNHProducts[component.ProductKey].SUID;
                    }

                    foreach (var product in CNHProducts.Values)
                    {
                        if (product.SUID == componentSUID)
                        {
                            // The component quantity is converted from its own unit to a
                            // per-hectare unit chosen by the component product's form: pounds for
                            // dry, fluid ounces for liquid, and NotSet for any other form. For
                            // example, a dry component at 100 pounds per acre becomes about 247
                            // pounds per hectare.
                            mpnUnits productNumeratorUnit = mpnUnits.NotSet;

                            if (product.Form == CNHV2ProductForm.DryFertilizer)
                            {
                                productNumeratorUnit = mpnUnits.Pounds;
                            }
                            else if (product.Form == CNHV2ProductForm.LiquidFertilizer)
                            {
                                productNumeratorUnit = mpnUnits.Fluid_ounces;
                            }

                            const mpnUnits productDenominatorUnit = mpnUnits.Hectares;
                            var calculationKey = mpnUOM.GetUOM(productNumeratorUnit, productDenominatorUnit).Unit;
                            var rateUnit = mpnUOM.GetUnit(component.QuantityUnit);
                            var cnhQuantity = mpnUOMConverter.ConvertUnits(component.Quantity, rateUnit, calculationKey);
                            cnhMix.ProductMixComponentCollection.AddComponent(product, cnhQuantity);
                        }
                    }
                }

                // Registering the mix here lets later prescriptions and variety layers find it by
                // key like any plain product.
                CNHProducts.Add(mix.Key, cnhMix);
            }
        }

        /// <summary>
        /// Maps only fertilizer and pesticide catalog types; every other type, mixes included, gets
        /// NotSet.
        /// </summary>
        private static CNHV2ProductUsage GetProductUsage(TorraNor.LandeFen.CardManager.Exporter.Product product)
        {
            switch (product.ProductType)
            {
                case TorraNor.LandeFen.CardManager.Exporter.ProductType.Fertilizer:
                    return CNHV2ProductUsage.ApplyFertilizer;
                case TorraNor.LandeFen.CardManager.Exporter.ProductType.Pesticide:
                    return CNHV2ProductUsage.PU_Chemical;
                default:
                    return CNHV2ProductUsage.NotSet;
            }
        }

        /// <summary>
        /// Chooses the card form from the physical form alone: solid gives dry fertilizer, liquid
        /// gives liquid fertilizer, gas gives a liming product, and anything else gives Other. This
        /// form later picks the rate numerator unit for mixes and prescriptions.
        /// </summary>
        private static CNHV2ProductForm GetCNHProductForm(TorraNor.LandeFen.CardManager.Exporter.Product product)
        {
            if (product.ProductForm == TorraNor.LandeFen.CardManager.Exporter.ProductForm.Solid)
            {
                return CNHV2ProductForm.DryFertilizer;
            }
            else if (product.ProductForm == TorraNor.LandeFen.CardManager.Exporter.ProductForm.Liquid)
            {
                return CNHV2ProductForm.LiquidFertilizer;
            }
            else if (product.ProductForm == TorraNor.LandeFen.CardManager.Exporter.ProductForm.Gas)
            {
                return CNHV2ProductForm.LimingProduct;
            }

            return CNHV2ProductForm.Other;
        }

        /// <summary>
        /// Returns an empty string rather than throwing when the product was never put on the card.
        /// </summary>
        protected string GetProductSUID(Guid productKey)
        {
            if (CNHProducts.ContainsKey(productKey))
            {
                return CNHProducts[productKey].SUID;
            }

            return string.Empty;
        }

        /// <summary>
        /// Tries to find a close match for the CNH Standard Crop ID for the given crop name
        /// </summary>
        /// <param name="cropName">Crop Name to attempt identificaiton for</param>
        private static int FindCNHCropID(string cropName)
        {
            // Matching is a case-insensitive substring search, and the first branch that hits
            // wins, so branch order decides the result. "Wild Rice" fails the rice test that
            // excludes "wild" and reaches the wild-rice branch, giving 42, while "Yellow Corn"
            // stops at the "corn" test and gives 1. A name with no match keeps 54, the value also
            // given for "none".
            var cropID = 54;

            if (cropName.ToLower().Contains("soybean"))
            {
                cropID = 0;
            }
            else if (cropName.ToLower().Contains("corn"))
            {
                cropID = 1;
            }
            else if (cropName.ToLower().Contains("wheat"))
            {
                cropID = 2;
            }
            else if (cropName.ToLower().Contains("oats"))
            {
                cropID = 3;
            }
            else if (cropName.ToLower().Contains("rye"))
            {
                cropID = 4;
            }
            else if (cropName.ToLower().Contains("barley"))
            {
                cropID = 5;
            }
            else if (cropName.ToLower().Contains("sorghum"))
            {
                cropID = 6;
            }
            else if (cropName.ToLower().Contains("popcorn"))
            {
                cropID = 7;
            }
            else if (cropName.ToLower().Contains("beans"))
            {
                cropID = 8;
            }
            else if (cropName.ToLower().Contains("corn2"))
            {
                cropID = 9;
            }
            else if (cropName.ToLower().Contains("canola"))
            {
                cropID = 10;
            }
            else if (cropName.ToLower().Contains("rice") && !cropName.ToLower().Contains("wild"))
            {
                cropID = 11;
            }
            else if (cropName.ToLower().Contains("sunflower"))
            {
                cropID = 12;
            }
            else if (cropName.ToLower().Contains("maize ccm"))
            {
                cropID = 13;
            }
            else if (cropName.ToLower().Contains("maize"))
            {
                cropID = 14;
            }
            else if (cropName.ToLower().Contains("grain"))
            {
                cropID = 15;
            }
            else if (cropName.ToLower().Contains("alfalfa"))
            {
                cropID = 16;
            }
            else if (cropName.ToLower().Contains("barley-fall"))
            {
                cropID = 17;
            }
            else if (cropName.ToLower().Contains("barley-spring"))
            {
                cropID = 18;
            }
            else if (cropName.ToLower().Contains("beans-adzuki"))
            {
                cropID = 19;
            }
            else if (cropName.ToLower().Contains("beans-faber"))
            {
                cropID = 20;
            }
            else if (cropName.ToLower().Contains("beans-field"))
            {
                cropID = 21;
            }
            else if (cropName.ToLower().Contains("buckwheat"))
            {
                cropID = 22;
            }
            else if (cropName.ToLower().Contains("borage"))
            {
                cropID = 23;
            }
            else if (cropName.ToLower().Contains("clover"))
            {
                cropID = 24;
            }
            else if (cropName.ToLower().Contains("clover-white"))
            {
                cropID = 25;
            }
            else if (cropName.ToLower().Contains("flax"))
            {
                cropID = 26;
            }
            else if (cropName.ToLower().Contains("grass-bent"))
            {
                cropID = 27;
            }
            else if (cropName.ToLower().Contains("grass-blue"))
            {
                cropID = 28;
            }
            else if (cropName.ToLower().Contains("fescue"))
            {
                cropID = 29;
            }
            else if (cropName.ToLower().Contains("orchard"))
            {
                cropID = 30;
            }
            else if (cropName.ToLower().Contains("lentil"))
            {
                cropID = 31;
            }
            else if (cropName.ToLower().Contains("grass"))
            {
                cropID = 32;
            }
            else if (cropName.ToLower().Contains("ryegrass"))
            {
                cropID = 33;
            }
            else if (cropName.ToLower().Contains("lupins"))
            {
                cropID = 34;
            }
            else if (cropName.ToLower().Contains("meadowfoam"))
            {
                cropID = 35;
            }
            else if (cropName.ToLower().Contains("millet"))
            {
                cropID = 36;
            }
            else if (cropName.ToLower().Contains("mustard"))
            {
                cropID = 37;
            }
            else if (cropName.ToLower().Contains("peanut"))
            {
                cropID = 38;
            }
            else if (cropName.ToLower().Contains("peas-chick"))
            {
                cropID = 39;
            }
            else if (cropName.ToLower().Contains("peas"))
            {
                cropID = 40;
            }
            else if (cropName.ToLower().Contains("rape"))
            {
                cropID = 41;
            }
            else if (cropName.ToLower().Contains("rice") && cropName.ToLower().Contains("wild"))
            {
                cropID = 42;
            }
            else if (cropName.ToLower().Contains("ryegrass-per"))
            {
                cropID = 43;
            }
            else if (cropName.ToLower().Contains("rye-spring"))
            {
                cropID = 44;
            }
            else if (cropName.ToLower().Contains("safflower"))
            {
                cropID = 45;
            }
            else if (cropName.ToLower().Contains("triticale"))
            {
                cropID = 46;
            }
            else if (cropName.ToLower().Contains("wheat-durum"))
            {
                cropID = 47;
            }
            else if (cropName.ToLower().Contains("wheat-spring"))
            {
                cropID = 48;
            }
            else if (cropName.ToLower().Contains("wheat-winter"))
            {
                cropID = 49;
            }
            else if (cropName.ToLower().Contains("els"))
            {
                cropID = 50;
            }
            else if (cropName.ToLower().Contains("upland cotton"))
            {
                cropID = 51;
            }
            else if (cropName.ToLower().Contains("cotton 3"))
            {
                cropID = 52;
            }
            else if (cropName.ToLower().Contains("cotton 4"))
            {
                cropID = 53;
            }
            else if (cropName.ToLower().Contains("none"))
            {
                cropID = 54;
            }
            else if (cropName.ToLower().Contains("beans-broad"))
            {
                cropID = 55;
            }
            else if (cropName.ToLower().Contains("berries"))
            {
                cropID = 56;
            }
            else if (cropName.ToLower().Contains("bulbs"))
            {
                cropID = 57;
            }
            else if (cropName.ToLower().Contains("cabbage"))
            {
                cropID = 58;
            }
            else if (cropName.ToLower().Contains("cotton"))
            {
                cropID = 59;
            }
            else if (cropName.ToLower().Contains("fruit"))
            {
                cropID = 60;
            }
            else if (cropName.ToLower().Contains("grapes"))
            {
                cropID = 61;
            }
            else if (cropName.ToLower().Contains("hay"))
            {
                cropID = 62;
            }
            else if (cropName.ToLower().Contains("hemp"))
            {
                cropID = 63;
            }
            else if (cropName.ToLower().Contains("horseradish"))
            {
                cropID = 64;
            }
            else if (cropName.ToLower().Contains("lettuce"))
            {
                cropID = 65;
            }
            else if (cropName.ToLower().Contains("melons"))
            {
                cropID = 66;
            }
            else if (cropName.ToLower().Contains("nut"))
            {
                cropID = 67;
            }
            else if (cropName.ToLower().Contains("onion"))
            {
                cropID = 68;
            }
            else if (cropName.ToLower().Contains("peas-pigeon"))
            {
                cropID = 69;
            }
            else if (cropName.ToLower().Contains("potatoe"))
            {
                cropID = 70;
            }
            else if (cropName.ToLower().Contains("spice"))
            {
                cropID = 71;
            }
            else if (cropName.ToLower().Contains("beets"))
            {
                cropID = 72;
            }
            else if (cropName.ToLower().Contains("sugar"))
            {
                cropID = 73;
            }
            else if (cropName.ToLower().Contains("tomoatoe"))
            {
                cropID = 74;
            }
            else if (cropName.ToLower().Contains("vegetable"))
            {
                cropID = 75;
            }
            else if (cropName.ToLower().Contains("sugarcane"))
            {
                cropID = 80;
            }
            else if (cropName.ToLower().Contains("greencane"))
            {
                cropID = 81;
            }
            else if (cropName.ToLower().Contains("burntcane"))
            {
                cropID = 82;
            }
            else if (cropName.ToLower().Contains("seedcane"))
            {
                cropID = 83;
            }

            return cropID;
        }
        /// <summary>
        /// Only a product with a SeedCrop is looked up, by that crop's name; any other product gets
        /// 54.
        /// </summary>
        private static int FindCNHCropID(TorraNor.LandeFen.CardManager.Exporter.Product product)
        {
            var cropID = 54;

            if (product.SeedCrop != null)
            {
                return FindCNHCropID(product.SeedCrop.Name);
            }
            return cropID;
        }

        /// <summary>
        /// Walks growers, then their farms, then each farm's fields, so every parent is on the card
        /// before its children. CreateFarm relies on this, since it reads the grower through the
        /// dictionary indexer, which throws KeyNotFoundException for a missing key.
        /// </summary>
        private void CreateDomains(mpnDiagnostics diagnostics)
        {
            foreach (var grower in Export.ResourceCatalog.Growers)
            {
                CreateGrower(grower);
                // Set for each grower, whether new or already on the card.
                _hasSomethingToExport = true;

                foreach (var farm in grower.Farms)
                {
                    CreateFarm(farm, grower);

                    foreach (var field in farm.Fields)
                    {
                        CreateField(diagnostics, field, farm);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the card name, which can differ from the catalog name after truncation and the
        /// unique-name step; a key seen before returns the existing name without creating another
        /// grower.
        /// </summary>
        internal string CreateGrower(TorraNor.LandeFen.CardManager.Exporter.Grower grower)
        {
            if (!CNHGrowers.ContainsKey(grower.Key))
            {
                var name = GetSafeName(grower.Name, UniqueGrowerNameFactory);

                ICNHV2SetupGrower cnhGrower;
                string suid = V2_SUID.GenerateSUID();
                _card.SetupGrowerCollection.NewSetupGrower(out cnhGrower, suid);
                cnhGrower.Name = name;
                CNHGrowers.Add(grower.Key, cnhGrower);

                _hasSomethingToExport = true;
                return name;
            }

            return CNHGrowers[grower.Key].Name;
        }

        /// <summary>
        /// Attaches the new farm to its grower's card object; a repeated farm key returns the
        /// existing name, and the farm keeps the grower it was first created under.
        /// </summary>
        internal string CreateFarm(TorraNor.LandeFen.CardManager.Exporter.Farm farm, TorraNor.LandeFen.CardManager.Exporter.Grower grower)
        {
            if (!CNHFarms.ContainsKey(farm.Key))
            {
                var name = GetSafeName(farm.Name, UniqueFarmNameFactory);
                var cnhGrower = CNHGrowers[grower.Key];

                ICNHV2SetupFarm cnhFarm;
                string suid = V2_SUID.GenerateSUID();
                _card.SetupFarmCollection.NewSetupFarm(out cnhFarm, suid);
                cnhFarm.Name = name;
                cnhFarm.SetupGrower = cnhGrower;

                CNHFarms.Add(farm.Key, cnhFarm);

                _hasSomethingToExport = true;
                return name;
            }

            return CNHFarms[farm.Key].Name;
        }

        /// <summary>
        /// Returns an empty string and adds nothing when the farm is not on the card. Fields are
        /// created inside the farm's own field collection rather than a card-level one.
        /// </summary>
        internal string CreateField(mpnDiagnostics diagnostics, TorraNor.LandeFen.CardManager.Exporter.Field field, TorraNor.LandeFen.CardManager.Exporter.Farm farm)
        {
            string name = string.Empty;

            if (CNHFields.ContainsKey(field.Key))
            {
                name = CNHFields[field.Key].Name;
            }
            else
            {
                if (CNHFarms.ContainsKey(farm.Key))
                {
                    name = GetSafeName(field.Name, UniqueFieldNameFactory);
                    var cnhFarm = CNHFarms[farm.Key];

                    ICNHV2SetupField cnhField;
                    string suid = V2_SUID.GenerateSUID();
                    cnhFarm.SetupFieldCollection.NewSetupField(out cnhField, suid);
                    cnhField.Name = name;
                    // Area is the catalog's reported acreage converted to hectares, not measured
                    // from the boundary: 100 reported acres gives about 40.47 hectares.
                    cnhField.Area = mpnUOMConverter.ConvertUnits(field.ReportedAcres, mpnUnits.Acres, mpnUnits.Hectares);

                    // Each polygon of a multi-part boundary adds its own outer ring, with its
                    // holes as inner rings, to the field's single boundary.
                    foreach (var polygon in field.BoundaryGeometry.GetPolygons())
                    {
                        AddPolygon(cnhField, polygon);
                    }

                    CNHFields.Add(field.Key, cnhField);

                    _hasSomethingToExport = true;
                    return name;
                }
            }

            return name;
        }
        private static void AddPolygon(ICNHV2SetupField cnhField, mpnPolygon torraNorPolygon)
        {
            ExportPolygonVertices(cnhField.SetupBoundary.NewSetupBoundaryPolygon(CNHV2PolygonType.Outer), torraNorPolygon.Shell);

            // Each hole becomes a separate inner polygon on the same boundary as its shell.
            foreach (var interiorRing in torraNorPolygon.Holes)
            {
                ExportPolygonVertices(cnhField.SetupBoundary.NewSetupBoundaryPolygon(CNHV2PolygonType.Inner), interiorRing);
            }
        }

        /// <summary>
        /// Vertices are appended in the order the source ring gives them, with Y passed before X;
        /// grid origins in ProcessRxProduct and CreateVarietyLocatorLayer use the same order.
        /// </summary>
        private static void ExportPolygonVertices(ICNHV2SetupBoundaryPolygon cnhPolygon, IEnumerable<mpnPoint> coordinates)
        {
            var cnhPointCollection = cnhPolygon.SpatialPolygon.SpatialPointCollection;
            ICNHV2SpatialPoint point = null;

            foreach (var coordinate in coordinates)
            {
                cnhPointCollection.NewPoint(coordinate.Y, coordinate.X, out point);
            }
        }

        /// <summary>
        /// A layer with no source features is skipped without setting the export flag. A layer
        /// whose field is not on the card throws, and Execute does not catch that. A failure for
        /// one attribute becomes an Error diagnostic, and the remaining attributes still run, each
        /// making its own prescription.
        /// </summary>
        internal void CreateRx(TorraNor.LandeFen.CardManager.Exporter.Rx rx, TorraNor.Utilities.mpnDiagnostics diagnostics)
        {
            if (rx.SourceFeatureSet == null)
            {
                return;
            }

            _hasSomethingToExport = true;

            if (!CNHFields.ContainsKey(rx.Field.Key))
            {
                throw new ApplicationException("Layer Parent Domain Key is missing from the list of Fields/CropZones created on the card");
            }

            var cnhRxs = CNHFields[rx.Field.Key].SetupPrescriptionCollection;

            foreach (var rxAttribute in rx.Attributes)
            {
                try
                {
                    AddRxProduct(rx, cnhRxs, rxAttribute);
                }
                catch (Exception exception)
                {
                    diagnostics.Add(mpnDiagnosticType.Error, exception.Message, "CNH Writer", "AddRx", 568, "CreateRx");
                    continue;
                }
            }
        }
        /// <summary>
        /// Picks the per-hectare unit the card rate is stored in and passes it to ProcessRxProduct
        /// together with the attribute's own rate unit. The numerator follows the product form. A
        /// liming rate whose numerator lies in the PPM domain goes to pounds, and any other liming
        /// rate goes to US tons. A prescription with no product, or with an Other form, gets
        /// NotSet.
        /// </summary>
        protected void AddRxProduct(TorraNor.LandeFen.CardManager.Exporter.Rx rx, ICNHV2SetupPrescriptionColl cnhRxs, TorraNor.LandeFen.CardManager.Exporter.RxAttribute rxAttribute)
        {
            var attribute = rxAttribute.AttributeId;
            var dstFeatureSet = GetDestinationFeatureSet(rx, rxAttribute);
            var productForm = CNHV2ProductForm.Other;
            if (rxAttribute.Product != null)
            {
                productForm = GetCNHProductForm(rxAttribute.Product);
            }
            var rateUnit = mpnUOM.GetUnit(rxAttribute.RateUnit);
            mpnUnits numeratorUnit;

            if (productForm == CNHV2ProductForm.DryFertilizer)
            {
                numeratorUnit = mpnUnits.Pounds;
            }
            else if (productForm == CNHV2ProductForm.LiquidFertilizer)
            {
                numeratorUnit = mpnUnits.Fluid_ounces;
            }
            else if (productForm == CNHV2ProductForm.LimingProduct)
            {
                if (mpnUOM.GetDomain(mpnUOM.GetNumerator(rateUnit)) == mpnDomains.PPM)
                {
                    numeratorUnit = mpnUnits.Pounds;
                }
                else
                {
                    numeratorUnit = mpnUnits.US_tons;
                }
            }
            else
            {
                numeratorUnit = mpnUnits.NotSet;
            }

            // ProcessRxProduct takes these in positional order, so its srcUnit receives the
            // layer's rate unit and its dstUnit receives this per-hectare unit.
            var srcUnit = mpnUOM.GetUOM(numeratorUnit, mpnUnits.Hectares).Unit;

            // An empty resampled layer makes no prescription, though GetDestinationFeatureSet has
            // already registered it as the attribute's output.
            if (dstFeatureSet.Count > 0)
            {
                ProcessRxProduct(rxAttribute, dstFeatureSet, attribute, cnhRxs, productForm, rateUnit, srcUnit);
            }
        }

        /// <summary>
        /// A layer that is not already a surface is resampled by merging it into a grid of 9.144 m
        /// cells laid over the field boundary. A surface layer is used as it is, with its own cell
        /// size. Either way, the result is recorded on the attribute through AddOutput before it is
        /// returned.
        /// </summary>
        protected mpnGISFeatureSet GetDestinationFeatureSet(TorraNor.LandeFen.CardManager.Exporter.Rx rx, TorraNor.LandeFen.CardManager.Exporter.RxAttribute rxAttribute)
        {
            mpnGISSurfaceFeatureSet dstFeatureSet = null;

            if (!(rx.SourceFeatureSet is mpnGISSurfaceFeatureSet))
            {
                const double desiredCellSizeInMeters = 9.144;

                dstFeatureSet = new mpnGISCartesianSurfaceFeatureSet(rx.Field.BoundaryGeometry, desiredCellSizeInMeters);

                var merger = new mpnGISSpatialMerger(dstFeatureSet.Constraint);
                merger.Merge(dstFeatureSet, rx.SourceFeatureSet);
            }
            else
            {
                dstFeatureSet = rx.SourceFeatureSet as mpnGISSurfaceFeatureSet;
            }

            rxAttribute.AddOutput(dstFeatureSet);
            return dstFeatureSet;
        }

        /// <summary>
        /// Builds one product prescription grid from the surface. Values are converted from
        /// srcUnit, which AddRxProduct fills with the layer's rate unit, to dstUnit, the
        /// per-hectare card unit.
        /// </summary>
        protected void ProcessRxProduct(TorraNor.LandeFen.CardManager.Exporter.RxAttribute rxAttribute, mpnGISFeatureSet dstFeatureSet, string attribute, ICNHV2SetupPrescriptionColl cnhRxs, CNHV2ProductForm productForm, mpnUnits srcUnit, mpnUnits dstUnit)
        {
            var cnhRx = cnhRxs.NewTypedPrescription(CNHV2PrescriptionType.ProductPrescription);
            // Statistics over the whole attribute column supply the fallback default rate and the
            // product's minimum and maximum rates.
            var attributeStats = dstFeatureSet.Attributes[attribute].GetStats();
            // The name comes from the product when there is one, else from the attribute id. It is
            // only truncated and not made unique, so two prescriptions on a field can share a
            // name.
            cnhRx.Name = GetSafeName(rxAttribute.Product?.Name ?? attribute, null);

            // An explicit default rate takes precedence over the area-weighted average of the
            // layer.
            if (rxAttribute.DefaultRate.HasValue)
            {
                cnhRx.DefaultApplicationRate = mpnUOMConverter.ConvertUnits(rxAttribute.DefaultRate.Value, srcUnit, dstUnit);
            }
            else
            {
                cnhRx.DefaultApplicationRate = mpnUOMConverter.ConvertUnits(attributeStats.WeightedAverage, srcUnit, dstUnit);
            }

            cnhRx.ProductForm = productForm;

            var dstSurface = dstFeatureSet as mpnGISSurfaceFeatureSet;
            // Spacing is the extent divided by the cell count; for example, an extent 270 wide
            // with 30 columns gives a spacing of 9.
            var xSpacing = (dstSurface.Extent.XSpan / dstSurface.NumXCells);
            var ySpacing = (dstSurface.Extent.YSpan / dstSurface.NumYCells);
            // The grid takes Y before X for both origin and counts: rows are NumYCells and columns
            // are NumXCells.
            var cellGrid = cnhRx.NewGrid(dstSurface.Extent.MinY, dstSurface.Extent.MinX, xSpacing, ySpacing, dstSurface.NumYCells, dstSurface.NumXCells);

            int index = int.MinValue;

            // i walks rows (Y) and j walks columns (X). The card grid is indexed row first while
            // the surface is indexed column first, hence dstSurface[j, i].
            for (int i = 0; i < dstSurface.NumYCells; i++)
            {
                for (int j = 0; j < dstSurface.NumXCells; j++)
                {
                    index = cellGrid.IndexForCell(i, j);
                    mpnGISSurfaceFeature cell = dstSurface[j, i];

                    // Cells outside the boundary, or never produced, are invalid. An interior cell
                    // without a value gets the default rate, which is already in card units and so
                    // is not converted again. All other cells are converted to card units.
                    if (cell == null || cell.CellType == mpnSurfaceCellType.Exterior)
                    {
                        cellGrid.SetCellValid(index, false);
                    }
                    else if (cell[attribute] == null)
                    {
                        cnhRx.SetAttributeValue(index, cnhRx.DefaultApplicationRate);
                        cellGrid.SetCellValid(index, true);
                    }
                    else
                    {
                        var attributeValue = mpnUOMConverter.ConvertUnits((double)(cell[attribute]), srcUnit, dstUnit);
                        cnhRx.SetAttributeValue(index, attributeValue);
                        cellGrid.SetCellValid(index, true);
                    }
                }
            }

            // Links the prescription to its card product and copies the rates onto that product,
            // converting the column's maximum and smallest non-zero value. A later prescription
            // for the same product overwrites these rates. Any exception here is discarded, and
            // the grid built above stays on the card, possibly without a product link.
            try
            {
                if (CNHProducts.ContainsKey(rxAttribute.Product.Key))
                {
                    cnhRx.ProductSUID = CNHProducts[rxAttribute.Product.Key].SUID;
                    CNHProducts[rxAttribute.Product.Key].DefaultApplicationRate = cnhRx.DefaultApplicationRate;
                    CNHProducts[rxAttribute.Product.Key].MaximumApplicationRate = mpnUOMConverter.ConvertUnits(attributeStats.Max, srcUnit, dstUnit);
                    CNHProducts[rxAttribute.Product.Key].MinimumApplicationRate = mpnUOMConverter.ConvertUnits(attributeStats.MinNonZero, srcUnit, dstUnit);
                }
            }
            catch { }
        }

        /// <summary>
        /// Turns a layer whose Variety column holds catalog product keys into variety zones on its
        /// field. The field must already be on the card and the keys must already be in
        /// CNHProducts. Failures are reported as diagnostics, and the method returns without adding
        /// zones.
        /// </summary>
        public void CreateVarietyLocatorLayer(TorraNor.LandeFen.CardManager.Exporter.VarietyLayer varietyLayer, mpnDiagnostics diagnostics)
        {
            ICNHV2SetupField cnhField = null;

            if (!CNHFields.ContainsKey(varietyLayer.FieldKey))
            {
                diagnostics.Add(_logger, mpnDiagnosticType.Error, "CNH: No matching field for variety locator has been exported to the card image.", varietyLayer.Field?.Name ?? string.Empty, 726, "CreateVarietyLocatorLayer");
                return;
            }

            cnhField = CNHFields[varietyLayer.FieldKey];

            if (!varietyLayer.SourceFeatureSet.Attributes.Contains("Variety"))
            {
                diagnostics.Add(_logger, mpnDiagnosticType.Error, "Variety Layer must include column 'Variety'.", varietyLayer.Field?.Name ?? string.Empty, 736, "CreateVarietyLocatorLayer");
                return;
            }

            // Maps each distinct Variety value to its card product. Only matches are added to the
            // map, so a value that is not a GUID is reported again for every feature carrying it,
            // and a GUID with no card product is skipped silently.
            var varietyKeys = new Dictionary<string, ICNHV2SetupProduct>();
            foreach (var feature in varietyLayer.SourceFeatureSet)
            {
                var key = feature["Variety"].ToString();
                if (!varietyKeys.ContainsKey(key))
                {
                    Guid newKey;
                    if (Guid.TryParse(key, out newKey))
                    {
                        ICNHV2SetupProduct cnhVariety;
                        if (CNHProducts.TryGetValue(newKey, out cnhVariety))
                        {
                            varietyKeys.Add(key, cnhVariety);
                        }
                    }
                    else
                    {
                        diagnostics.Add(_logger, mpnDiagnosticType.Error, "CNH: Invalid product key in Variety Locator layer.", varietyLayer.Field?.Name ?? string.Empty, 755, "CreateVarietyLocatorLayer");
                    }
                }
            }

            if (varietyKeys.Any())
            {
                // The layer's own field is preferred, with a catalog lookup by key as the
                // fallback.
                var field = varietyLayer.Field ?? Export.ResourceCatalog.GetFieldByKey(varietyLayer.FieldKey);
                if (field is null) { diagnostics.Add(_logger, mpnDiagnosticType.Error, "Invalid Field Key", "Export CNH Variety Locator", 768, "CreateVarietyLocatorLayer"); return; }

                const double defaultDesiredCellSizeInMeters = 9.144; // 30'
                // A requested size of zero or less falls back to the default.
                var desiredCellSizeInMeters = varietyLayer.DesiredCellSizeInMeters > 0 ? varietyLayer.DesiredCellSizeInMeters : defaultDesiredCellSizeInMeters;

                var dstFeatureSet = new mpnGISCartesianSurfaceFeatureSet(field.BoundaryGeometry, desiredCellSizeInMeters);
                var merger = new mpnGISSpatialMerger(dstFeatureSet.Constraint);

                // PopSelected is called before and after the merge, bracketing it so that during
                // the merge only the Variety column is marked Selected on the source layer.
                varietyLayer.SourceFeatureSet.Attributes.PopSelected();
                varietyLayer.SourceFeatureSet.Attributes["Variety"].Selected = true;

                merger.Merge(dstFeatureSet, varietyLayer.SourceFeatureSet);

                varietyLayer.SourceFeatureSet.Attributes.PopSelected();

                // Output is set only when the resampled grid has cells; otherwise the card gets no
                // zones and no diagnostic is added.
                if (dstFeatureSet.Count > 0)
                {
                    varietyLayer.Output = new TorraNor.LandeFen.CardManager.Exporter.VarietyLocatorOutput(dstFeatureSet, this.OutputPath);

                    var xSpacing = (dstFeatureSet.Extent.XSpan / dstFeatureSet.NumXCells);
                    var ySpacing = (dstFeatureSet.Extent.YSpan / dstFeatureSet.NumYCells);
                    // Uses the same origin, spacing and row/column order as prescription grids,
                    // but the zone grid belongs to the field itself.
                    var cellGrid = cnhField.CreateVarietyZones(dstFeatureSet.Extent.MinY, dstFeatureSet.Extent.MinX, xSpacing, ySpacing, dstFeatureSet.NumYCells, dstFeatureSet.NumXCells);

                    var spatialGrid = cellGrid.Grid;
                    int index = int.MinValue;

                    for (int i = 0; i < dstFeatureSet.NumYCells; i++)
                    {
                        for (int j = 0; j < dstFeatureSet.NumXCells; j++)
                        {
                            index = spatialGrid.IndexForCell(i, j);
                            mpnGISSurfaceFeature cell = dstFeatureSet[j, i];

                            // Unlike prescriptions, there is no default value. Cells outside the
                            // boundary, cells without a value, and cells whose variety is not in
                            // the map are invalid; every other cell is assigned its product.
                            if (cell == null || cell.CellType == mpnSurfaceCellType.Exterior)
                            {
                                spatialGrid.SetCellValid(index, false);
                            }
                            else if (cell["Variety"] == null || !varietyKeys.ContainsKey(cell["Variety"].ToString()))
                            {
                                spatialGrid.SetCellValid(index, false);
                            }
                            else
                            {
                                cellGrid.AssignProduct(index, varietyKeys[cell["Variety"].ToString()]);
                                spatialGrid.SetCellValid(index, true);
                            }
                        }
                    }
                }
            }
            else
            {
                // Reached when no Variety value matched a card product, including when the layer
                // has no features.
                diagnostics.Add(mpnDiagnosticType.Advisory, "CNH: Variety Locator failed to export due to no matching products", varietyLayer.Field?.Name ?? string.Empty, 818, "CreateVarietyLocatorLayer");
            }
        }
        /// <summary>
        /// Cuts the name to its first 18 characters, so a 25-character name keeps 18 and a
        /// 10-character name is unchanged. If a factory is given, it is then asked for a unique
        /// form of the cut name; with a null factory the cut name is returned as it is.
        /// </summary>
        protected static string GetSafeName(string name, mpnUniqueNameFactory factory)
        {
            var maxNameLength = 18;
            var safeName = name.Substring(0, (name.Length > maxNameLength ? maxNameLength : name.Length));

            if (factory != null)
            {
                safeName = factory.GetUniqueName(safeName);
            }

            return safeName;
        }
    }
}
