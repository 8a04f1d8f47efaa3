// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager card writers: the writer base class (publishing resources and prescription work items to a card through its exporter, and its helpers, such as the variety layer of a crop zone), its capabilities and configuration, and the work items.
using System;
using System.Collections.Generic;
using System.Linq;
using TorraNor.GIS.Data;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.Resource.Data;
using TorraNor.Utilities;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManager
{
    /// <summary>Writes the program's resources and prescriptions to a card: BeginPublish, PublishResources and/or PublishWorkItem for each item, then EndPublish.</summary>
    public abstract class mpnCardWriter
    {
        /// <summary>How a crop zone's name is made from its field's name and its own.</summary>
        public enum FieldNameRule
        {
            /// <summary>The crop zone's name.</summary>
            Name,
            /// <summary>"Field - Crop zone".</summary>
            Product,
            /// <summary>The field's name.</summary>
            FieldOnly,
            ProductName = Product,
            FieldName = FieldOnly,
            CropOnly = Name,
            FieldDashCrop = Product,
            FieldNameAndCropZone = Product,
            FarmNameAndCropZone = Product,
            JustCropZoneName = Name,
            AppendCropZoneToFieldName = Product,
        }

        protected mpnCardWriter(Guid key, ICardExporter exporter, mpnVRAWriterConfiguration configuration, mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet, mpnCardManager manager)
            : this(key, exporter, null, configuration, resourceDataSet, productDataSet, manager)
        {
        }

        protected mpnCardWriter(Guid key, ICardExporter exporter, string outputPath, mpnVRAWriterConfiguration configuration, mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet, mpnCardManager manager)
        {
            Key = key;
            Exporter = exporter;
            _outputPath = outputPath;
            Configuration = configuration ?? new mpnVRAWriterConfiguration();
            ResourceDataSet = resourceDataSet ?? new mpnResourceDataSet();
            ProductDataSet = productDataSet ?? new mpnProductDataSet();
            CardManager = manager;
        }

        /// <summary>A writer without an exporter: it writes the card itself.</summary>
        protected mpnCardWriter(Guid key, string outputPath, mpnVRAWriterConfiguration configuration, mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet, mpnCardManager manager)
            : this(key, null, outputPath, configuration, resourceDataSet, productDataSet, manager)
        {
        }

        private readonly string _outputPath;

        /// <summary>The card folder: the one given, else the exporter's.</summary>
        public string OutputPath => _outputPath ?? Exporter?.OutputPath;

        public Guid Key { get; }
        public mpnCardManager CardManager { get; }
        public ICardExporter Exporter { get; }
        public mpnVRAWriterConfiguration Configuration { get; }
        public mpnResourceDataSet ResourceDataSet { get; }
        public mpnProductDataSet ProductDataSet { get; }

        public mpnCardWriterCapabilities Capabilities => CapabilitiesCore;

        protected abstract mpnCardWriterCapabilities CapabilitiesCore { get; }

        /// <summary>Gives each writer property the configuration lacks its first value, then begins.</summary>
        public mpnDiagnostics BeginPublish()
        {
            foreach (mpnCardWriterProperty property in Capabilities.Properties.Where(p => Configuration.Properties[p.Name] == null))
                Configuration.Properties.Add(new mpnCardWriterProperty { Name = property.Name, Value = property.Values.FirstOrDefault() });
            return BeginPublishCore();
        }

        public mpnDiagnostics PublishResources() => PublishResourcesCore();

        public mpnDiagnostics PublishWorkItem(mpnVRAWorkItem item) => PublishWorkItemCore(item);

        public mpnDiagnostics EndPublish() => EndPublishCore();

        protected virtual mpnDiagnostics BeginPublishCore() => new mpnDiagnostics();

        protected virtual mpnDiagnostics PublishResourcesCore() => new mpnDiagnostics();

        protected virtual mpnDiagnostics PublishWorkItemCore(mpnVRAWorkItem item) => new mpnDiagnostics();

        protected virtual mpnDiagnostics EndPublishCore() => new mpnDiagnostics();

        /// <summary>A grower is written when it holds a field.</summary>
        protected bool IsGrowerExportable(mpnResourceDataSet.BusinessRow grower)
        {
            return grower.GetFarmRows().Any(IsFarmExportable);
        }

        /// <summary>A farm is written when it holds a field.</summary>
        protected bool IsFarmExportable(mpnResourceDataSet.FarmRow farm)
        {
            return farm.GetFieldRows().Any();
        }

        public static string BuildFieldName(FieldNameRule rule, string fieldName, string cropZoneName)
        {
            return rule == FieldNameRule.Name ? cropZoneName : rule == FieldNameRule.FieldOnly ? fieldName : $"{fieldName} - {cropZoneName}";
        }

        protected string GetDiagnosticContextFromWorkItem(mpnVRAWorkItem item)
        {
            return $"work item of domain {item.DomainKey}";
        }

        public mpnProductDataSet.ProductsRow GetProductsRowFromPrescribedProduct(mpnVRAPrescribedProduct product)
        {
            return ProductDataSet.Products.FindByProductKey(product.ProductKey);
        }

        /// <summary>The domain's layer that has a "Variety" attribute, or null.</summary>
        protected mpnResourceDataSet.LayerRow GetVarietyLayerForDomain(Guid domainKey, mpnResourceDataSet resources)
        {
            return resources.Layer.FirstOrDefault(l => l.DomainKey == domainKey && l.GISFeatureSet != null && l.GISFeatureSet.Attributes.Contains("Variety"));
        }

        /// <summary>The crop zone's variety layer for the exporter, or null when it has none: the crop zone's layer with a "Variety" column,
        /// its variety names turned into the keys of the crop's products of those names; zones of a variety not in the products are left out with a warning.</summary>
        protected VarietyLayer CreateVarietyLayerForExport(mpnResourceDataSet.CropZoneRow cropZone, mpnDiagnostics diagnostics)
        {
            mpnResourceDataSet.LayerRow layer = GetVarietyLayerForDomain(cropZone.Key, ResourceDataSet);
            if (layer == null)
                return null;
            var varieties = new mpnGISVectorFeatureSet();
            varieties.Attributes.Add("Variety", typeof(string), 36, 0);
            foreach (mpnGISFeature zone in layer.GISFeatureSet)
            {
                string name = zone["Variety"] as string;
                mpnProductDataSet.ProductsRow product = ProductDataSet.Products.FirstOrDefault(p => p.Name == name && p.CropKey == cropZone.CropKey);
                if (product == null)
                    diagnostics.Add(mpnDiagnosticType.Warning, $"Variety '{name}' was not found in the product list", cropZone.GetContext(), nameof(CreateVarietyLayerForExport));
                else
                    varieties.AddFeature(zone.Geometry)["Variety"] = product.ProductKey.ToString();
            }
            Field field = Exporter?.Export.ResourceCatalog.GetFieldByKey(cropZone.Key);
            return new VarietyLayer { FieldKey = cropZone.Key, Field = field, SourceFeatureSet = varieties, DesiredCellSizeInMeters = Configuration.CellSizeMeters };
        }

        protected bool IsSurfaceCellSizeOutOfBounds(mpnGISSurfaceFeatureSet surface)
        {
            return surface.CellSize < Capabilities.MinimumCellSizeInMeters || surface.CellSize > Capabilities.MaximumCellSizeInMeters;
        }

        /// <summary>The units of the prescription's rate column and of the product's controller (its application rate unit), and the factor from the one to the other; 1 with a warning when the product has no rate unit or the units do not convert.</summary>
        protected void GetControllerUnitData(mpnGISFeatureSet featureSet, mpnVRAPrescribedProduct product, string attributeName, mpnDiagnostics diagnostics, out mpnUnits srcUnits, out mpnUnits dstUnits, out double conversionFactor)
        {
            string srcUnit = featureSet.Attributes[attributeName]?.Unit;
            string dstUnit = GetProductsRowFromPrescribedProduct(product)?.AppRateUnit;
            srcUnits = mpnUOM.GetUnit(srcUnit);
            dstUnits = srcUnits;
            conversionFactor = 1.0;
            if (string.IsNullOrEmpty(dstUnit))
            {
                diagnostics.Add(mpnDiagnosticType.Warning, $"Product '{product.Name}' has no rate unit: its rates are written as the prescription holds them", product.Name, "GetControllerUnitData");
                return;
            }
            if (string.IsNullOrEmpty(srcUnit) || string.Equals(srcUnit, dstUnit, StringComparison.OrdinalIgnoreCase))
                return;
            string[] src = srcUnit.Split('/'), dst = dstUnit.Split('/');
            try
            {
                if (src.Length != dst.Length || src.Concat(dst).Any(u => mpnUOM.GetUnit(u.Trim()) == mpnUnits.Custom))
                    throw new InvalidOperationException($"Cannot convert {srcUnit} to {dstUnit}");
                conversionFactor = mpnUOMConverter.ConvertUnits(1.0, src[0].Trim(), dst[0].Trim());
                if (src.Length == 2)
                    conversionFactor /= mpnUOMConverter.ConvertUnits(1.0, src[1].Trim(), dst[1].Trim());
                dstUnits = mpnUOM.GetUnit(dstUnit);
            }
            catch (InvalidOperationException exc)
            {
                conversionFactor = 1.0;
                diagnostics.Add(mpnDiagnosticType.Warning, $"Product '{product.Name}': {exc.Message}; its rates are written as the prescription holds them", product.Name, "GetControllerUnitData");
            }
        }

        /// <summary>The file name (without extension) from the configured template, or the first the writer offers: %ProductName%, %ShortName%, %ProductID%, %FieldName%, %FieldID%, %FarmName%, %FarmID%, %CropName%, %CropID%, %Task%. An ID is the first 8 hex digits of the key.</summary>
        protected string BuildRxFilename(mpnResourceDataSet resources, mpnVRAPrescribedProduct product, mpnResourceDataSet.BusinessRow business, mpnResourceDataSet.FarmRow farm, mpnResourceDataSet.FieldRow field, mpnResourceDataSet.CropZoneRow cropZone, mpnResourceDataSet.TaskRow task)
        {
            return BuildRxFilename(resources, new[] { product }, business, farm, field, cropZone, task);
        }

        protected string BuildRxFilename(mpnResourceDataSet resources, IEnumerable<mpnVRAPrescribedProduct> products, mpnResourceDataSet.BusinessRow business, mpnResourceDataSet.FarmRow farm, mpnResourceDataSet.FieldRow field, mpnResourceDataSet.CropZoneRow cropZone, mpnResourceDataSet.TaskRow task)
        {
            static string Id(Guid? key) => key?.ToString("N").Substring(0, 8);
            mpnResourceDataSet.CropRow crop = cropZone?.CropKey is Guid cropKey ? resources.Crop.FindByCropKey(cropKey) : null;
            string productNames = string.Join("_", products.Select(p => p.Name));
            string name = (Configuration.FileNameTemplate ?? Capabilities.AvailableFileNameTemplates.FirstOrDefault() ?? "%ProductName%")
                .Replace("%ProductName%", productNames)
                .Replace("%ShortName%", productNames)
                .Replace("%ProductID%", string.Join("_", products.Select(p => Id(p.ProductKey))))
                .Replace("%FieldName%", field?.Name)
                .Replace("%FieldID%", Id(field?.Key))
                .Replace("%FarmName%", farm?.Name)
                .Replace("%FarmID%", Id(farm?.Key))
                .Replace("%CropName%", crop?.Name)
                .Replace("%CropID%", Id(crop?.CropKey))
                .Replace("%Task%", task?.Name);
            return name.AsValidFilename(true);
        }
    }

    /// <summary>Whether the program hands the writer prescriptions as cells (the writers' spellings).</summary>
    public enum mpnCardWriterRasterizationRequirement
    {
        None,
        Required,
        RxCard,
        PostGroup,
        PreferGridded,
        eWriterDecidesVectorVSRaster,
        /// <summary>Cells, each rated by the zone holding its center.</summary>
        RequireCenterPointBased,
        /// <summary>Zones as they are, not cells.</summary>
        Vector,
        RasterizationRequired = Required,
        RequiredOnSeparateLayer = Required,
        All = Required,
        Optional = eWriterDecidesVectorVSRaster,
        TrueRasterOnly = Required,
        VectorAndRaster = eWriterDecidesVectorVSRaster,
        PrescriptionDelegatesRasterization = eWriterDecidesVectorVSRaster,
        RasterizeAll = Required,
    }

    /// <summary>Where a writer property is offered (the writers' spellings).</summary>
    public enum mpnVRAWriterPropertyScopes
    {
        RxFiles,
        RxCard,
        VRAWriter,
        Configuration,
        eFile,
        /// <summary>Wherever the writer is configured.</summary>
        All,
        Card = RxCard,
        Rx = RxFiles,
        PerSession = RxFiles,
        Global = All,
    }

    public class mpnCardWriterCapabilities
    {
        public Guid WriterKey { get; set; }
        public string WriterName { get; set; }
        public Guid ManagerKey { get; set; }
        public string ManagerName { get; set; }
        public mpnCardWriterRasterizationRequirement RasterizationRequirement { get; set; }
        public bool SupportsSetupCard { get; set; }
        public bool SupportsRxCard { get; set; }
        public bool SupportsControllerUnits { get; set; }
        public bool SupportsVarietyLocator { get; set; }
        public double DefaultCellSizeInMeters { get; set; }
        public double MinimumCellSizeInMeters { get; set; }
        public double MaximumCellSizeInMeters { get; set; }
        public List<mpnCardWriterProperty> Properties { get; } = new List<mpnCardWriterProperty>();
        /// <summary>File name templates of prescriptions; the first is the default.</summary>
        public List<string> AvailableFileNameTemplates { get; set; } = new List<string>();
    }

    /// <summary>A writer property: in the capabilities with the values offered, in a configuration with the value chosen.</summary>
    public class mpnCardWriterProperty
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public List<string> Values { get; } = new List<string>();
        public bool CanFreeForm { get; set; }
        public bool Visible { get; set; }
        public mpnVRAWriterPropertyScopes PropertyScope { get; set; }
    }

    public class mpnCardWriterProperties : List<mpnCardWriterProperty>
    {
        /// <summary>The property of that name, or null.</summary>
        public mpnCardWriterProperty this[string name] => this.FirstOrDefault(p => p.Name == name);
    }

    /// <summary>What the user chose for a card: which fields and crop zones, rasterizing, variety layers, the file name template and the writer's properties.</summary>
    public class mpnVRAWriterConfiguration
    {
        public enum FieldPublicationRule
        {
            PublishFields,
            PublishCropZones,
            /// <summary>A field's one crop zone in its place, or the field and each of its crop zones.</summary>
            PublishCropZonesThatArePublished,
            PublishFieldName = PublishFields,
            PublishCropZoneName = PublishCropZones,
            OnlyPublishIfMatched = PublishCropZonesThatArePublished,
            ExportOnlyOnFieldRow = PublishFields,
            ExportOnlyOnCropZoneRow = PublishCropZones,
            ExportOnlyOnCropZoneCountEqualsSingle = PublishCropZonesThatArePublished,
            OnlyWithoutSingleCrop = PublishFields,
            WithAndWithoutMultipleCrops = PublishCropZones,
            OnlyWithoutMultipleCrops = PublishCropZonesThatArePublished,
        }

        public FieldPublicationRule PublishFieldRule { get; set; }
        /// <summary>Crops whose crop zones are written; empty for all.</summary>
        public List<Guid> CropKeyFilter { get; set; } = new List<Guid>();
        public List<Guid> CommodityKeyFilter { get; set; } = new List<Guid>();
        public bool ExportVarietyLayers { get; set; }
        public bool ShouldSurfacePolygonRxs { get; set; }
        public bool ShouldReSurfaceRasterRxs { get; set; }
        /// <summary>0 for the writer's default.</summary>
        public double CellSizeMeters { get; set; }
        /// <summary>Null for the first the writer offers.</summary>
        public string FileNameTemplate { get; set; }
        public mpnCardWriterProperties Properties { get; } = new mpnCardWriterProperties();
        /// <summary>The resources a setup card gets: all by default.</summary>
        public mpnVRAExportResourceTypes ExportResourceTypes { get; set; } = mpnVRAExportResourceTypes.Domains | mpnVRAExportResourceTypes.Products;
    }

    public class mpnVRAWorkOrder
    {
        public Guid? TaskKey { get; set; }
    }

    /// <summary>The prescriptions of one field or crop zone (the domain) to write.</summary>
    public class mpnVRAWorkItem
    {
        public Guid DomainKey { get; set; }
        /// <summary>The grower, farm and field as the writer names them on the card.</summary>
        public string GrowerName { get; set; }
        public string FarmName { get; set; }
        public string FieldName { get; set; }
        /// <summary>The crop of the crop zone; null when none.</summary>
        public string CropName { get; set; }
        public Guid? CropKey { get; set; }
        public mpnVRAWorkOrder WorkOrder { get; set; } = new mpnVRAWorkOrder();
        public mpnVRAPrescriptions Prescriptions => _prescriptions ??= new mpnVRAPrescriptions(this);
        private mpnVRAPrescriptions _prescriptions;
    }

    /// <summary>A prescription: zones (or cells) with a rate column for each product.</summary>
    public class mpnVRAPrescription
    {
        public Guid Key { get; set; }
        public string LayerName { get; set; }
        public mpnGISFeatureSet SrcFeatureSet { get; set; }
        /// <summary>What the writer wrote.</summary>
        public mpnGISFeatureSet DstFeatureSet { get; set; }
        public mpnVRAPrescribedProducts Products => _products ??= new mpnVRAPrescribedProducts(this);
        private mpnVRAPrescribedProducts _products;
        /// <summary>The work item the prescription was added to.</summary>
        public mpnVRAWorkItem WorkItem { get; internal set; }
    }

    /// <summary>A prescription's products: adding one makes it the prescription's.</summary>
    public class mpnVRAPrescribedProducts : List<mpnVRAPrescribedProduct>
    {
        private readonly mpnVRAPrescription _prescription;

        public mpnVRAPrescribedProducts(mpnVRAPrescription prescription)
        {
            _prescription = prescription;
        }

        public new void Add(mpnVRAPrescribedProduct product)
        {
            product.Prescription = _prescription;
            base.Add(product);
        }
    }

    /// <summary>A work item's prescriptions: adding one makes it the work item's.</summary>
    public class mpnVRAPrescriptions : List<mpnVRAPrescription>
    {
        private readonly mpnVRAWorkItem _workItem;

        public mpnVRAPrescriptions(mpnVRAWorkItem workItem)
        {
            _workItem = workItem;
        }

        public new void Add(mpnVRAPrescription prescription)
        {
            prescription.WorkItem = _workItem;
            base.Add(prescription);
        }
    }

    public class mpnVRAPrescribedProduct
    {
        /// <summary>The prescription the product was added to.</summary>
        public mpnVRAPrescription Prescription { get; internal set; }
        public Guid ProductKey { get; set; }
        public string Name { get; set; }
        public string GrowerName { get; set; }
        public string FarmName { get; set; }
        public string FieldName { get; set; }
        /// <summary>The rate column of the prescription; blank when the product has none.</summary>
        public string LayerAttribute { get; set; }
        /// <summary>The rate where a zone has none.</summary>
        public double? DefaultRate { get; set; }
        /// <summary>The rates when the GPS is lost and outside the field; null for the writer's choice.</summary>
        public double? GPSLostRate { get; set; }
        public double? OutOfFieldRate { get; set; }
        public mpnValueAdjuster ValueAdjuster { get; } = new mpnValueAdjuster();
        public mpnVRAWriterStats WriterStats { get; set; }
        public mpnGISFeatureSet DstFeatureSet { get; set; }
    }

    public class mpnValueAdjuster
    {
        public MathUtils.mpnRoundMethod RoundMethod { get; set; }
    }

    /// <summary>The rates written for a product, times the factor: least, greatest and area-weighted average; none when nothing was written.</summary>
    public class mpnVRAWriterStats
    {
        public mpnVRAWriterStats(double factor, mpnGISFeatureSet featureSet, string attributeName)
        {
            mpnGISFeatureAttribute attribute = featureSet?.Attributes[attributeName];
            if (attribute == null)
                return;
            double[] values = featureSet.Select(f => f.GetRawValue(attribute)).OfType<double>().Select(v => v * factor).ToArray();
            Count = values.Length;
            Minimum = values.DefaultIfEmpty().Min();
            Maximum = values.DefaultIfEmpty().Max();
            Average = attribute.GetStats().WeightedAverage * factor;
        }

        public int Count { get; }
        public double Minimum { get; }
        public double Maximum { get; }
        public double Average { get; }
    }
}
