/*
 * Exports farm resource data and variable-rate prescriptions as shapefiles through a
 * `TrimbleCardExporter`. The base class is expected to call `BeginPublishCore` first, then
 * `PublishResourcesCore` or `PublishWorkItemCore` one or more times, then `EndPublishCore`.
 * `BeginPublishCore` sets `_trimbleExporter`, and the publish methods use it without a null check.
 * Each publish step follows the same order: add products and grower/farm/field records to the
 * export model, have the exporter create the product and grower folders, write variety layers,
 * then write guidance-pattern swaths into the per-domain folders. Work items also turn each
 * prescription into `Rx` entries, either one shapefile per product or one shared file. The
 * instance state (`_taskKeys`, `_exportAllGuidance` and the duplicate-name counters) carries over
 * between publish calls and decides which guidance patterns and file names are produced.
 */
namespace TorraNor.LandeFen.CardManagers.Trimble
{
    using TorraNor.LandeFen.CardManager;
    using TorraNor.LandeFen.CardManager.Exporter;
    using TorraNor.Geometry;
    using TorraNor.GIS.Data;
    using TorraNor.GIS.DataProviders.Shapefile;
    using TorraNor.GIS.GuidancePatterns;
    using TorraNor.Resource.Data;
    using TorraNor.Resource.Interfaces;
    using TorraNor.Resource.Interfaces.Domains;
    using TorraNor.Utilities;
    using TorraNor.Utilities.UOM;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    using ILog = log4net.ILog;
    using LogManager = log4net.LogManager;

    using FieldRules = TorraNor.LandeFen.CardManager.mpnVRAWriterConfiguration.FieldPublicationRule;
    using ResourceGuids = TorraNor.Resource.Data.mpnResourceDataSet;

    /// <summary>
    /// Card writer that passes a fixed writer key and a new exporter rooted at the output path to
    /// the base class, which exposes that exporter as `Exporter`.
    /// </summary>
    public class CardWriter : mpnCardWriter
    {
        private static readonly ILog _logger = LogManager.GetLogger( MethodInfo.GetCurrentMethod().DeclaringType );

        /// <summary>
        /// Fixed identifier handed to the base constructor as this writer's key.
        /// </summary>
        private static readonly Guid _key = new( "5af02ee4-89cd-45eb-830a-a735a550ed28" );

        /// <summary>
        /// Name of the writer property that chooses the prescription file layout.
        /// `WritePrescription` compares the configured value to `RXOneFile` and `RXMultiFile` by
        /// exact string equality, so changing any of these three texts changes which branch runs
        /// for existing configurations.
        /// </summary>
        protected const string RXFileProperty = "RX Files";

        /// <summary>
        /// Property value that puts every product of a prescription into one shapefile, with one
        /// attribute column per product.
        /// </summary>
        protected const string RXOneFile = "All products on one file";

        /// <summary>
        /// Property value that writes a separate shapefile for each prescribed product.
        /// </summary>
        protected const string RXMultiFile = "One file per product";

        /// <summary>
        /// Counter inserted just before ".shp" when a prescription file name collides. It is shared
        /// by both file modes and is not reset in `BeginPublishCore`, so suffixes keep growing over
        /// the writer's lifetime: the first collision gets "0", the next "1", and so on.
        /// </summary>
        private int _duplicateFileNameIndex;

        /// <summary>
        /// Task keys of every work item published so far. The set only grows, and
        /// `ShouldExportGuidancePattern` uses it to keep only the task-linked guidance patterns
        /// that belong to one of these tasks.
        /// </summary>
        private readonly HashSet<Guid> _taskKeys;

        /// <summary>
        /// False until `PublishResourcesCore` runs. Nothing in this class sets it back, so once
        /// resources are published, every later guidance export skips the task filter.
        /// </summary>
        private bool _exportAllGuidance;

        /// <summary>
        /// Typed view of the base exporter. It stays null until `BeginPublishCore` assigns it.
        /// </summary>
        private TrimbleCardExporter _trimbleExporter;

        /// <summary>
        /// Lower-cased full paths of one-file prescriptions chosen during the current publish. It
        /// detects name clashes among files that may not exist on disk yet.
        /// </summary>
        private List<string> _currentFileNames = new List<string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="CardWriter"/> class.
        /// </summary>
        /// <param name="outputPath">The output path.</param>
        /// <param name="configuration">The configuration.</param>
        /// <param name="resourceDataSet">The resource data set.</param>
        /// <param name="productDataSet">The product data set.</param>
        /// <param name="manager">The manager.</param>
        public CardWriter(
            string outputPath,
            mpnVRAWriterConfiguration configuration,
            mpnResourceDataSet resourceDataSet,
            mpnProductDataSet productDataSet,
            mpnCardManager manager )
            : base(
                _key,
                new TrimbleCardExporter( outputPath ),
                configuration,
                resourceDataSet,
                productDataSet,
                manager )
        {
            // Starts empty; while it stays empty, `ShouldExportGuidancePattern` lets every
            // task-linked pattern through.
            this._taskKeys = new HashSet<Guid>();
        }

        /// <summary>
        /// Gets the capabilities of the VRA writer.
        /// </summary>
        protected override mpnCardWriterCapabilities CapabilitiesCore
        {
            // Builds a new capabilities object on every read, so callers never share or mutate a
            // cached instance.
            get
            {
                // Rasterization is required, and cell sizes may range from 0.1 m upward with no
                // practical upper limit. `ExportWorkItem` falls back to `DefaultCellSizeInMeters`
                // whenever the configured cell size is zero or negative.
                mpnCardWriterCapabilities capabilities = new mpnCardWriterCapabilities
                {
                    WriterKey = this.Key,
                    WriterName = "Trimble Shapefile",
                    ManagerKey = this.CardManager.Key,
                    ManagerName = this.CardManager.Name,
                    RasterizationRequirement = mpnCardWriterRasterizationRequirement.Required,
                    SupportsSetupCard = true,
                    SupportsRxCard = true,
                    SupportsControllerUnits = true,
                    DefaultCellSizeInMeters = 9.144,
                    MinimumCellSizeInMeters = 0.1,
                    MaximumCellSizeInMeters = double.MaxValue,
                    SupportsVarietyLocator = true
                };

                mpnCardWriterProperty rxFiles = new()
                {
                    Name = RXFileProperty
                };

                rxFiles.Values.Add( RXOneFile );

                rxFiles.Values.Add( RXMultiFile );

                rxFiles.CanFreeForm = false;

                rxFiles.Visible = true;

                rxFiles.PropertyScope = mpnVRAWriterPropertyScopes.RxFiles;

                capabilities.Properties.Add( rxFiles );

                // File-name templates offered for prescriptions. Each combines tokens enclosed in
                // percent signs with underscores between them.
                capabilities.AvailableFileNameTemplates.Add( "%ShortName%" );

                capabilities.AvailableFileNameTemplates.Add( "%ProductName%" );

                capabilities.AvailableFileNameTemplates.Add( "%FieldID%_%ProductID%" );

                capabilities.AvailableFileNameTemplates.Add( "%FieldID%_%CropID%_%ProductID%" );

                capabilities.AvailableFileNameTemplates.Add( "%FarmID%_%FieldID%" );

                capabilities.AvailableFileNameTemplates.Add( "%FarmID%_%FieldID%_%ProductID%" );

                capabilities.AvailableFileNameTemplates.Add( "%FarmID%_%FieldID%_%CropID%_%ProductID%" );

                capabilities.AvailableFileNameTemplates.Add( "%FieldName%_%ProductName%" );

                capabilities.AvailableFileNameTemplates.Add( "%FieldName%_%CropName%_%ProductName%" );

                capabilities.AvailableFileNameTemplates.Add( "%FarmName%_%FieldName%" );

                capabilities.AvailableFileNameTemplates.Add( "%FarmName%_%FieldName%_%Task%" );

                capabilities.AvailableFileNameTemplates.Add( "%FarmName%_%FieldName%_%ProductName%" );

                capabilities.AvailableFileNameTemplates.Add( "%FarmName%_%FieldName%_%CropName%_%ProductName%" );

                capabilities.AvailableFileNameTemplates.Add( "%FieldID%" );

                capabilities.AvailableFileNameTemplates.Add( "%FieldName%" );

                return capabilities;
            }
        }

        /// <summary>
        /// Begins the publish core.
        /// </summary>
        /// <returns>mpnDiagnostics.</returns>
        protected override mpnDiagnostics BeginPublishCore()
        {
            // The `as` cast yields null for any other exporter type. The constructor always passes
            // a `TrimbleCardExporter`, and later steps call `_trimbleExporter` members directly.
            this._trimbleExporter = this.Exporter as TrimbleCardExporter;

            // A fresh list confines one-file duplicate detection to the current publish, while
            // `_duplicateFileNameIndex` keeps counting.
            this._currentFileNames = new List<string>();

            // Whatever diagnostics the exporter's initialization reports become the result of this
            // step.
            return this.Exporter.Initialize();
        }

        /// <summary>
        /// Publishes the resources core.
        /// </summary>
        /// <returns>mpnDiagnostics.</returns>
        protected override mpnDiagnostics PublishResourcesCore()
        {
            mpnDiagnostics diagnostics = new();

            // Products are added to the export model before `CreateProducts`, so the exporter sees
            // every product from the product data set.
            this.AddProducts();

            this._trimbleExporter.CreateProducts();

            // Domains are added before `CreateGrowers`, because that call builds the grower
            // folders and returns them keyed by domain key. Both the variety layers and the
            // guidance export need those folders.
            this.AddDomains();

            Dictionary<Guid, string> domainFolders =
                this._trimbleExporter.CreateGrowers( diagnostics );

            this.AddVarietyLayers( domainFolders, diagnostics );

            // Set before the guidance export so that every pattern attached to a domain passes
            // `ShouldExportGuidancePattern`, whatever its task links.
            this._exportAllGuidance = true;

            this.ExportGuidancePatterns( domainFolders );

            return diagnostics;
        }

        /// <summary>
        /// Publishes the work item core.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>mpnDiagnostics.</returns>
        protected override mpnDiagnostics PublishWorkItemCore( mpnVRAWorkItem item )
        {
            mpnDiagnostics diagnostics = new();

            // `TaskKey` is nullable. Only items tied to a task add a key to the guidance filter.
            if( item.WorkOrder.TaskKey != null )
            {
                FieldTask task =
                    new( this.ResourceDataSet.Task.FindByTaskKey(
                        (Guid)item.WorkOrder.TaskKey ) );

                // The `HashSet` ignores a key that is already recorded, so repeated work items for
                // one task store it once.
                this._taskKeys.Add( (Guid)item.WorkOrder.TaskKey );
            }

            // Same sequence as `PublishResourcesCore`, but limited to this item's prescribed
            // products and its single domain.
            this.AddProducts( item );

            this._trimbleExporter.CreateProducts();

            this.AddDomains( item );

            Dictionary<Guid, string> domainFolders =
                this._trimbleExporter.CreateGrowers( diagnostics );

            this.AddVarietyLayers( domainFolders, diagnostics );

            // `ExportWorkItem` appends `Rx` entries to `Exporter.Export.Prescriptions`. The loop
            // below then creates files for every entry in that collection, not only the ones this
            // item added.
            diagnostics.Add( this.ExportWorkItem( item ) );

            foreach( Rx exportRx in this.Exporter.Export.Prescriptions )
            {
                TrimbleCardExporter.CreatePrescription( exportRx );
            }

            // Runs after the task key above is recorded, so this item's task already counts when
            // guidance patterns are filtered.
            this.ExportGuidancePatterns( domainFolders );

            return diagnostics;
        }

        /// <summary>
        /// Ends the publish core.
        /// </summary>
        /// <returns>mpnDiagnostics.</returns>
        protected override mpnDiagnostics EndPublishCore()
        {
            // Lets the exporter finish its output and report diagnostics.
            return this.Exporter.Complete();
        }

        /// <summary>
        /// Adds the domains.
        /// </summary>
        /// <param name="item">The item to add.</param>
        private void AddDomains( mpnVRAWorkItem item = null )
        {
            // With an item, adds only that item's domain. Without one, walks every business, farm
            // and field and applies the configured field publication rule.
            if( item != null )
            {
                ResourceGuids.BusinessRow businessRow = null;
                ResourceGuids.FarmRow farmRow = null;
                ResourceGuids.FieldRow fieldRow = null;
                Grower grower = null;
                Farm farm = null;
                Field fieldCard = null;

                // The domain key is tried as a crop zone first and then as a field.
                ImpnDomain domainRow = this.ResourceDataSet.CropZone.FindByCropZoneKey( item.DomainKey );

                if( domainRow == null )
                {
                    domainRow = this.ResourceDataSet.Field.FindByFieldKey( item.DomainKey );
                }

                if( domainRow is ImpnField )
                {
                    // For a field, the parent is the farm and the grandparent is the business.
                    businessRow = domainRow.Parent.Parent as ResourceGuids.BusinessRow;

                    farmRow = domainRow.Parent as ResourceGuids.FarmRow;

                    fieldRow = domainRow as ResourceGuids.FieldRow;

                    fieldCard = new Field( fieldRow, fieldRow.Name, fieldRow.Boundary?.Geometry );
                }
                else if( domainRow is ImpnCropZone )
                {
                    // A crop zone sits one level deeper, so the business is three parents up and
                    // the farm two.
                    businessRow = domainRow.Parent.Parent.Parent as ResourceGuids.BusinessRow;

                    farmRow = domainRow.Parent.Parent as ResourceGuids.FarmRow;

                    fieldRow = domainRow.Parent as ResourceGuids.FieldRow;

                    ResourceGuids.CropZoneRow cropZoneRow = domainRow as ResourceGuids.CropZoneRow;

                    // A crop zone without its own boundary falls back to its field's boundary.
                    fieldCard = new Field( cropZoneRow, cropZoneRow.Name,
                        cropZoneRow.Boundary?.Geometry ?? fieldRow.Boundary?.Geometry );
                }

                grower = new Grower( businessRow );

                farm = new Farm( farmRow );

                // `GetOrAddField` links the field card to the farm and grower in the export model,
                // reusing an existing entry where one is found.
                fieldCard = this.Exporter.Export.GetOrAddField( fieldCard, farm, grower );
            }
            else
            {
                foreach( ResourceGuids.BusinessRow businessRow in
                    this.ResourceDataSet.Business.Rows )
                {
                    Grower grower = new Grower( businessRow );

                    foreach( ResourceGuids.FarmRow farmRow in businessRow.GetFarmRows() )
                    {
                        Farm farm = new Farm( farmRow );

                        List<Field> fieldCards = new List<Field>();

                        foreach( ResourceGuids.FieldRow field in
                            farmRow.GetFieldRows() )
                        {
                            // Crop zones are narrowed by the configured crop and commodity filters
                            // before any rule below looks at them.
                            IEnumerable<ResourceGuids.CropZoneRow> filteredCropZones =
                                field.GetFilteredCropZones(
                                    this.Configuration.CropKeyFilter,
                                    this.Configuration.CommodityKeyFilter );

                            // Under this rule, a field with no matching crop zone is exported as
                            // itself. With exactly one, that crop zone replaces the field. With
                            // several, the field is exported along with each crop zone; for
                            // example, three matching crop zones give four cards.
                            if( this.Configuration.PublishFieldRule ==
                                FieldRules.PublishCropZonesThatArePublished )
                            {
                                if( !filteredCropZones.Any() )
                                {
                                    Field fieldCard =
                                        new Field( field, field.Name, field.Boundary?.Geometry );

                                    fieldCards.Add( fieldCard );
                                }
                                else if( filteredCropZones.Count() == 1 )
                                {
                                    ResourceGuids.CropZoneRow cropZone =
                                        filteredCropZones.First();

                                    // The single crop zone takes a name built under the
                                    // `ProductName` rule from the field and crop-zone names.
                                    string formattedName = BuildFieldName(
                                        FieldNameRule.ProductName, field.Name, cropZone.Name );

                                    Field fieldCard =
                                        new Field( cropZone, formattedName,
                                            cropZone.Boundary?.Geometry ??
                                            field.Boundary?.Geometry );

                                    fieldCards.Add( fieldCard );
                                }
                                else
                                {
                                    Field fieldCard =
                                        new Field( field, field.Name, field.Boundary?.Geometry );

                                    fieldCards.Add( fieldCard );

                                    fieldCards.AddRange(
                                        ExportCropZones(
                                            filteredCropZones,
                                            FieldNameRule.Product ) );
                                }
                            }
                            else if( this.Configuration.PublishFieldRule == FieldRules.PublishFields )
                            {
                                // This rule exports the field alone and ignores its crop zones.
                                Field fieldCard =
                                    new Field( field, field.Name, field.Boundary?.Geometry );

                                fieldCards.Add( fieldCard );
                            }
                            else if( this.Configuration.PublishFieldRule ==
                                FieldRules.PublishCropZones )
                            {
                                // This rule exports only crop zones, so a field with no matching
                                // crop zone adds nothing.
                                fieldCards.AddRange(
                                    ExportCropZones(
                                        filteredCropZones,
                                        FieldNameRule.Name ) );
                            }
                        }

                        // Cards are registered once all of the farm's fields are processed. Every
                        // card in the farm shares the same farm and grower objects.
                        fieldCards.ForEach(
                            f =>
                        {
                            _ = this.Exporter.Export.GetOrAddField( f, farm, grower );

                        } );
                    }
                }
            }
        }

        /// <summary>
        /// Exports the crop zones.
        /// </summary>
        /// <param name="cropZones">The crop zones.</param>
        /// <param name="fieldNameRule">The field name rule.</param>
        /// <returns>A list of Field.</returns>
        private static IEnumerable<Field> ExportCropZones(
            IEnumerable<ResourceGuids.CropZoneRow> cropZones,
            FieldNameRule fieldNameRule )
        {
            // Turns each crop zone into a field card. An empty input returns an empty list.
            List<Field> fieldCards = new List<Field>();

            foreach( ResourceGuids.CropZoneRow cropZoneRow in cropZones )
            {
                mpnRegion boundary;
                    // A crop zone without a boundary uses its parent field's boundary.
                    boundary = cropZoneRow.Boundary?.Geometry ??
                        cropZoneRow.FieldRow.Boundary?.Geometry;

                // The name comes from the given rule applied to the parent field's name and the
                // crop zone's name.
                string formattedName =
                    BuildFieldName(
                        fieldNameRule,
                        cropZoneRow.FieldRow.Name,
                        cropZoneRow.Name );

                Field fieldCard = new Field( cropZoneRow, formattedName, boundary );

                fieldCards.Add( fieldCard );
            }

            return fieldCards;
        }

        /// <summary>
        /// Adds the variety layers.
        /// </summary>
        /// <param name="folders">The folders.</param>
        /// <param name="diagnostics">The diagnostics.</param>
        private void AddVarietyLayers(
            Dictionary<Guid, string> folders, mpnDiagnostics diagnostics )
        {
            // Does nothing unless the configuration asks for variety layers.
            if( this.Configuration.ExportVarietyLayers )
            {
                // Walks every grower, farm and field in the export catalog, including fields added
                // by earlier publish calls.
                foreach( Grower grower in this.Exporter.Export.ResourceCatalog.Growers )
                {
                    foreach( Farm farm in grower.Farms )
                    {
                        // Keeps only field cards created from crop zones, because variety layers
                        // are looked up per crop zone.
                        IEnumerable<ResourceGuids.CropZoneRow> cropZoneRows =
                            farm.Fields.Where(
                                f => f.SourceObject != null &&
                                    f.SourceObject is ResourceGuids.CropZoneRow )
                                .Select(
                                    f => ( ResourceGuids.CropZoneRow )f.SourceObject )
                                .Cast<ResourceGuids.CropZoneRow>();

                        this.CreateVarietyLayers( cropZoneRows, folders, diagnostics );
                    }
                }
            }
        }

        /// <summary>
        /// Creates the variety layers.
        /// </summary>
        /// <param name="cropZoneRows">The crop zone rows.</param>
        /// <param name="foldersByKey">The folders.</param>
        /// <param name="diagnostics">The diagnostics.</param>
        private void CreateVarietyLayers(
            IEnumerable<ResourceGuids.CropZoneRow> cropZoneRows,
            Dictionary<Guid, string> foldersByKey,
            mpnDiagnostics diagnostics )
        {
            foreach( ResourceGuids.CropZoneRow cropZoneRow in cropZoneRows )
            {
                // A crop zone without a folder from `CreateGrowers` is skipped, because there is
                // nowhere to write its file.
                if( foldersByKey.ContainsKey( cropZoneRow.Key ) )
                {
                    try
                    {
                        ResourceGuids.LayerRow layerRow =
                            this.GetVarietyLayerForDomain( cropZoneRow.Key, this.ResourceDataSet );

                        // A crop zone with no variety layer returns null here and produces no
                        // file.
                        if( layerRow != null )
                        {
                            WriteVarietyFile( foldersByKey[cropZoneRow.Key], layerRow );
                        }
                    }
                    catch( Exception exc )
                    {
                        // Any failure becomes an error diagnostic for that crop zone, and the loop
                        // continues with the next one.
                        diagnostics.Add(
                            mpnDiagnosticType.Error,
                            "Variety layer not exported: " + exc.Message,
                            cropZoneRow.GetContext(),
                            "",
                            exc );
                    }
                }
            }
        }

        /// <summary>
        /// Writes the variety file.
        /// </summary>
        /// <param name="folder">The folder.</param>
        /// <param name="layer">The layer.</param>
        private static void WriteVarietyFile(
            string folder,
            ResourceGuids.LayerRow layer )
        {
            // The output set has the schema from `CreateVarietyFeatureset`.
            mpnGISVectorFeatureSet outfs = CreateVarietyFeatureset();

            foreach( mpnGISFeature feature in layer.GISFeatureSet )
            {
                mpnGISEditableFeature newf =
                    outfs.AddFeature( feature.Geometry );

                // Each source feature's "Variety" value is copied into the "Material" attribute of
                // a feature with the same geometry.
                newf["Material"] = feature["Variety"];
            }

            // Creates the folder, or leaves it as it is if it already exists, before writing.
            _ = Directory.CreateDirectory( folder );

            // The shapefile name is fixed, so each domain folder holds at most one variety map.
            _ = mpnShapefileWriter.Write( Path.Combine( folder, "VarietyMap.shp" ), outfs );
        }

        /// <summary>
        /// Creates the variety featureset.
        /// </summary>
        /// <returns>mpnGISVectorFeatureSet.</returns>
        private static mpnGISVectorFeatureSet CreateVarietyFeatureset()
        {
            mpnGISVectorFeatureSet fs = new();

            // The only attribute is "Material", created with a size of 32.
            fs.Attributes.AddGroupAttribute( "Material", 32 );

            return fs;
        }

        /// <summary>
        /// Adds the products.
        /// </summary>
        /// <param name="item">The item.</param>
        private void AddProducts( mpnVRAWorkItem item = null )
        {
            // With an item, only the products named in its prescriptions are added. Prescribed
            // products with no matching product row are skipped.
            if( item != null )
            {
                foreach( mpnVRAPrescription rx in item.Prescriptions )
                {
                    foreach( mpnVRAPrescribedProduct p in rx.Products )
                    {
                        mpnProductDataSet.ProductsRow productRow = this.GetProductsRowFromPrescribedProduct( p );

                        if( productRow != null )
                        {
                            this.Exporter.Export.AddProduct( new Product( productRow ) );
                        }
                    }
                }
            }
            else
            {
                // Without an item, every product in the product data set is added.
                this.ProductDataSet.Products.ForEach(
                    p => this.Exporter.Export.AddProduct( new Product( p ) ) );
            }

        }

        /// <summary>
        /// Exports the guidance patterns.
        /// </summary>
        /// <param name="folders">Folders by domain keys.</param>
        private void ExportGuidancePatterns( Dictionary<Guid, string> folders )
        {
            // For each field card in the catalog, writes a swaths file combining the guidance
            // patterns of that domain and all its ancestors.
            foreach( Grower grower in this.Exporter.Export.ResourceCatalog.Growers )
            {
                foreach( Farm farm in grower.Farms )
                {
                    IEnumerable<Guid> domainKeys =
                        farm.Fields.Select( f => f.Key );

                    foreach( Guid key in domainKeys )
                    {
                        this.AddGuidancePatternsForDomainHierarchy( key, folders );
                    }
                }
            }

        }

        /// <summary>
        /// Adds the guidance patterns for domain hierarchy.
        /// </summary>
        /// <param name="fieldKey">The field key.</param>
        /// <param name="folders">Folders by domain keys.</param>
        private void AddGuidancePatternsForDomainHierarchy(
            Guid fieldKey, Dictionary<Guid, string> folders )
        {
            // A key with no domain row produces no file.
            ImpnDomainRow domainRow =
                this.ResourceDataSet.FindDomainRow( fieldKey );

            if( domainRow == null )
            {
                return;
            }

            mpnGISVectorFeatureSet swaths

                = CreateEmptySwathsDataSet();

            // Walks from the domain up through each `ParentRow` until it reaches null. A crop zone
            // with one pattern whose field has two therefore ends up with three swath features.
            while( domainRow != null )
            {
                foreach( ResourceGuids.GuidancePatternRow guidancePatternRow in
                    this.ResourceDataSet.GuidancePattern
                        .Where( row => this.ShouldExportGuidancePattern( row, domainRow.Key ) ) )
                {
                    AddGuidancePatternForField( swaths, guidancePatternRow );
                }

                domainRow = domainRow.ParentRow;
            }

            // The file is written only if at least one swath was collected and the domain has an
            // output folder.
            if( swaths.Count > 0 && folders.ContainsKey( fieldKey ) )
            {
                _ = mpnShapefileWriter.Write( Path.Combine( folders[fieldKey], "Swaths.shp" ), swaths );
            }
        }

        /// <summary>
        /// Determines whether the pattern should be included.
        /// </summary>
        /// <param name="pattern">The pattern.</param>
        /// <param name="domainKey">The domain key for which guidance patterns are being exported.</param>
        /// <returns><c>true</c> if the pattern should be included; otherwise, <c>false</c>.</returns>
        private bool ShouldExportGuidancePattern(
            ResourceGuids.GuidancePatternRow pattern,
            Guid domainKey )
        {
            // A pattern counts only for the exact level it is attached to; the ancestor walk in
            // the caller covers the other levels.
            if( pattern.RelatedDomainKey != domainKey )
            {
                return false;
            }

            // During resource publishing, and any time afterwards, task filtering is skipped.
            if( this._exportAllGuidance )
            {
                return true;
            }

            // Patterns not linked to any task are always exported. Linked patterns are also
            // exported while no task key has been recorded.
            bool anyTaskRows = this.ResourceDataSet.GuidancePatternTask.Any(
                item => item.GuidancePatternKey == pattern.GuidancePatternKey );

            if( !anyTaskRows || this._taskKeys.Count == 0 )
            {
                return true;
            }

            // Otherwise the pattern must be linked to at least one recorded task. For example, if
            // a pattern is linked only to task B and only task A was published, the pattern is
            // left out.
            foreach( Guid taskKey in this._taskKeys )
            {
                if( this.ResourceDataSet.GuidancePatternTask.Any(
                    item => pattern.GuidancePatternKey == item.GuidancePatternKey &&
                    item.TaskKey == taskKey ) )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds the guidance pattern for field.
        /// </summary>
        /// <param name="fs">The featureset.</param>
        /// <param name="gpRow">The guidance pattern row.</param>
        private static void AddGuidancePatternForField(
            mpnGISVectorFeatureSet fs,
            ResourceGuids.GuidancePatternRow gpRow )
        {
            // The pattern's geometry is stored as XML in the row's `Details`.
            mpnGuidancePattern gp =
                mpnGuidancePattern.FromXml( gpRow.Details );

            mpnGeometry geometry = null;

            // AB and A-plus patterns become straight lines and curve patterns keep their curve.
            // Any other pattern type leaves `geometry` null, so no swath is added.
            switch( gp.GuidancePatternType )
            {
                case mpnGuidancePatternType.AB:

                    geometry = ( gp as mpnABGuidancePattern ).GetABLine();

                    break;

                case mpnGuidancePatternType.APlus:

                    geometry = ( gp as mpnAPlusGuidancePattern ).GetAPlusLine();

                    break;

                case mpnGuidancePatternType.Curve:

                    geometry = ( gp as mpnCurveGuidancePattern ).Curve;

                    break;
            }

            if( geometry != null )
            {
                AddSwath( fs, geometry, gpRow.Name );
            }
        }

        /// <summary>
        /// Creates the empty swaths data set.
        /// </summary>
        /// <returns>mpnGISVectorFeatureSet.</returns>
        private static mpnGISVectorFeatureSet CreateEmptySwathsDataSet()
        {
            // Fixed attribute schema for swath features. The numbers passed are the field widths
            // and, for dates and numbers, the decimal places.
            mpnGISVectorFeatureSet featureSet =
                new();

            featureSet.Attributes.Add( "Date", typeof( DateTime ), 8, 0 );

            featureSet.Attributes.AddGroupAttribute( "Time", 10 );

            featureSet.Attributes.AddGroupAttribute( "Version", 8 );

            featureSet.Attributes.Add( "ID", typeof( double ), 4, 0 );

            featureSet.Attributes.AddGroupAttribute( "Name", 32 );

            featureSet.Attributes.Add( "Length", typeof( double ), 10, 4 );

            featureSet.Attributes.Add( "Dist1", typeof( double ), 9, 3 );

            featureSet.Attributes.Add( "Dist2", typeof( double ), 9, 3 );

            return featureSet;
        }

        /// <summary>
        /// Adds the swath.
        /// </summary>
        /// <param name="swaths">The swaths.</param>
        /// <param name="swath">The swath.</param>
        /// <param name="label">The label.</param>
        private static void AddSwath(
            mpnGISVectorFeatureSet swaths,
            mpnGeometry swath,
            string label )
        {
            // Every swath gets its date and time from the current clock, the fixed version text,
            // the pattern's name, and zeros for `ID`, `Length`, `Dist1` and `Dist2`.
            mpnGISVectorFeature newSwath = swaths.AddFeature( swath );

            newSwath["Date"] = DateTime.Now.ToShortDateString();

            newSwath["Time"] = DateTime.Now.ToLongTimeString();

            newSwath["Version"] = "AgStudio";

            newSwath["ID"] = 0;

            newSwath["Name"] = label;

            newSwath["Length"] = 0;

            newSwath["Dist1"] = 0;

            newSwath["Dist2"] = 0;
        }

        /// <summary>
        /// Exports the work item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>mpnDiagnostics.</returns>
        public mpnDiagnostics ExportWorkItem( mpnVRAWorkItem item )
        {
            mpnDiagnostics diagnostics = new();

            // Prescriptions go into a "Prescriptions" subfolder of the exporter's `AgGPSFolder`.
            string rxFolder =
                Path.Combine( this._trimbleExporter.AgGPSFolder, "Prescriptions" );

            // A missing domain adds an error diagnostic and skips all of the item's prescriptions.
            ImpnDomainRow domain = this.ResourceDataSet.FindDomainRow( item.DomainKey );

            if( domain != null )
            {
                ImpnDomainRow domainRow = domain;

                ResourceGuids.TaskRow taskRow = null;

                if( item.WorkOrder.TaskKey.HasValue )
                {
                    taskRow =
                        this.ResourceDataSet.Task.FindByTaskKey(
                            ( Guid )item.WorkOrder.TaskKey );
                }

                ResourceGuids.CropZoneRow cropZoneRow = null;

                ResourceGuids.FieldRow fieldRow = null;

                ResourceGuids.FarmRow farmRow = null;

                ResourceGuids.BusinessRow businessRow = null;

                // Peels off hierarchy levels in a fixed order: crop zone, field, farm, business. A
                // step runs only if the current row is of that type, so an item on a field leaves
                // `cropZoneRow` null and fills the other three.
                if( domainRow.ResourceType == mpnResourceType.CropZone )
                {
                    cropZoneRow = domainRow as ResourceGuids.CropZoneRow;

                    domainRow = domainRow.ParentRow;
                }

                if( domainRow.ResourceType == mpnResourceType.Field )
                {
                    fieldRow = domainRow as ResourceGuids.FieldRow;

                    domainRow = domainRow.ParentRow;
                }

                if( domainRow.ResourceType == mpnResourceType.Farm )
                {
                    farmRow = domainRow as ResourceGuids.FarmRow;

                    domainRow = domainRow.ParentRow;
                }

                if( domainRow.ResourceType == mpnResourceType.Business )
                {
                    businessRow = domainRow as ResourceGuids.BusinessRow;
                }

                foreach( mpnVRAPrescription rx in item.Prescriptions )
                {
                    try
                    {
                        // Prescriptions without a source feature set are skipped silently.
                        if( rx.SrcFeatureSet != null )
                        {
                            List<mpnVRAPrescribedProduct> filteredPrescribedProducts = new();

                            foreach( mpnVRAPrescribedProduct product in rx.Products )
                            {
                                if( !string.IsNullOrWhiteSpace( product.LayerAttribute ) )
                                {
                                    //If the product does not have an attribute on the layer
                                    //                  (column?) that the prescrbed product is
                                    //                  using to determine application rates, then
                                    //                  the supplied attribute name will be a blank
                                    filteredPrescribedProducts.Add( product );
                                }
                            }

                            mpnGISFeatureSet srcFeatureSet = null;

                            // Raster prescriptions arrive as surface feature sets; anything else
                            // is treated as polygons.
                            bool isRasterSurface =
                                rx.SrcFeatureSet is mpnGISSurfaceFeatureSet;

                            // The source is resampled onto a new grid if polygons should be
                            // surfaced, if rasters should be re-surfaced, or if a raster's cell
                            // size is out of bounds.
                            if( ( !isRasterSurface &&
                                    this.Configuration.ShouldSurfacePolygonRxs ) ||
                                ( isRasterSurface &&
                                    this.Configuration.ShouldReSurfaceRasterRxs ) ||
                                ( isRasterSurface &&
                                    this.IsSurfaceCellSizeOutOfBounds(
                                        rx.SrcFeatureSet as mpnGISSurfaceFeatureSet ) ) )
                            {
                                // A non-positive configured cell size falls back to the capability
                                // default; for example, 0 gives 9.144 m.
                                double cellSize = this.Configuration.CellSizeMeters > 0
                                    ? this.Configuration.CellSizeMeters
                                    : this.Capabilities.DefaultCellSizeInMeters;

                                // The grid covers the boundary of the work item's own domain row,
                                // which may be a crop zone.
                                mpnGISSurfaceFeatureSet surface =
                                    new mpnGISCartesianSurfaceFeatureSet(
                                        domain.Boundary.Geometry, cellSize );

                                mpnGISSpatialMerger merger =
                                    new( surface.Constraint );

                                // The merger copies the source prescription values onto the grid
                                // cells.
                                merger.Merge( surface, rx.SrcFeatureSet );

                                srcFeatureSet = surface;
                            }
                            else
                            {
                                srcFeatureSet = rx.SrcFeatureSet;
                            }


                            // `WritePrescription` queues the output as `Rx` entries. The files
                            // themselves are created later in `PublishWorkItemCore`.
                            diagnostics.Add(
                                this.WritePrescription(
                                    rxFolder,
                                    businessRow,
                                    farmRow,
                                    fieldRow,
                                    cropZoneRow,
                                    taskRow,
                                    srcFeatureSet,
                                    filteredPrescribedProducts,
                                    diagnostics,
                                    rx ) );
                        }
                    }
                    catch( Exception exc )
                    {
                        // A failure in one prescription becomes a warning keyed by the
                        // prescription's key, and the remaining prescriptions still export.
                        diagnostics.Add( mpnDiagnosticType.Warning,
                            $"Exporting a prescription failed: {exc.Message}",
                            rx.Key.ToString(),
                            "ExportWorkItem" );
                    }
                }
            }
            else
            {
                diagnostics.Add(
                    mpnDiagnosticType.Error,
                    "The domain for work item could not be found.  The item was not exported",
                    GetDiagnosticContextFromWorkItem( item ) );
            }

            return diagnostics;
        }

        /// <summary>
        /// Writes the prescription.
        /// </summary>
        /// <param name="rxFolder">The rx folder.</param>
        /// <param name="business">The business.</param>
        /// <param name="farm">The farm.</param>
        /// <param name="field">The field.</param>
        /// <param name="cropzone">The cropzone.</param>
        /// <param name="task">The task.</param>
        /// <param name="srcFeatureSet">The src feature set.</param>
        /// <param name="products">The products.</param>
        /// <param name="diagnostics">The diagnostics.</param>
        /// <param name="vraRx">The vra rx.</param>
        /// <returns>mpnDiagnostics.</returns>
        public mpnDiagnostics WritePrescription(
            string rxFolder,
            ResourceGuids.BusinessRow business,
            ResourceGuids.FarmRow farm,
            ResourceGuids.FieldRow field,
            ResourceGuids.CropZoneRow cropzone,
            ResourceGuids.TaskRow task,
            mpnGISFeatureSet srcFeatureSet,
            IEnumerable<mpnVRAPrescribedProduct> products,
            mpnDiagnostics diagnostics,
            mpnVRAPrescription vraRx )
        {
            // In one-file mode this set collects every product's column. In multi-file mode it is
            // replaced after each product.
            mpnGISVectorFeatureSet dstFeatureSet = new();

            List<AttributeMapper> mappedAttributes = new();

            List<Product> exportProducts = new();

            foreach( mpnVRAPrescribedProduct p in products )
            {
                // A product whose layer attribute is missing from the source is skipped entirely:
                // it gets no mapping, no export product and no file.
                mpnGISFeatureAttribute srcAttribute = srcFeatureSet.Attributes[p.LayerAttribute];

                if( srcAttribute != null )
                {
                    mpnUnits srcUnits = mpnUnits.NoUnits;

                    mpnUnits dstUnits = mpnUnits.NoUnits;

                    double conversionFactor = 1.0;

                    // The base class supplies the source and destination units and the factor that
                    // converts one into the other.
                    this.GetControllerUnitData(
                        srcFeatureSet,
                        p,
                        srcAttribute.Name,
                        diagnostics,
                        out srcUnits,
                        out dstUnits,
                        out conversionFactor );

                    AttributeMapper attributeMap = new()
                    {
                        Product = p,
                        SrcAttribute = srcAttribute,
                        SrcUnit = srcUnits,
                        DstUnit = dstUnits,
                        ConversionFactor = conversionFactor
                    };

                    // Values for the controller are rounded down.
                    attributeMap.Product.ValueAdjuster.RoundMethod = MathUtils.mpnRoundMethod.Down;

                    // Imports a copy of the source attribute, renames it to a valid attribute name
                    // derived from the product name, and clears its set-point data.
                    if( ( this.Configuration.Properties[RXFileProperty].Value == RXOneFile ) ||
                        p.LayerAttribute == srcAttribute.Name )
                    {
                        attributeMap.DstAttribute = dstFeatureSet.Attributes.Import( srcAttribute );

                        attributeMap.DstAttribute.Name =
                            mpnGISFeatureAttribute.GetValidAttributeName( p.Name );

                        attributeMap.DstAttribute.ClearSetPointData();
                    }

                    // Conversion factors below 1 shrink values, so three decimals are kept; for
                    // example, a factor of 0.5 turns a rate of 1.5 into 0.75, which needs more
                    // precision.
                    if( conversionFactor < 1 )
                    {
                        attributeMap.DstAttribute.Decimals = 3;
                    }

                    mappedAttributes.Add( attributeMap );

                    mpnProductDataSet.ProductsRow productRow =
                        this.GetProductsRowFromPrescribedProduct( p );

                    // The matching export product is found by product key. If no row or match is
                    // found, null is still added to `exportProducts`.
                    Product exportProduct =
                        this.Exporter.Export.ResourceCatalog.Products.
                            FirstOrDefault( p => p.Key == productRow?.ProductKey );

                    exportProducts.Add( exportProduct );

                    // In multi-file mode each product gets its own feature set holding every
                    // source geometry, its own statistics and its own `Rx` entry.
                    if( this.Configuration.Properties[RXFileProperty].Value == RXMultiFile )
                    {
                        foreach( mpnGISFeature srcFeature in srcFeatureSet )
                        {
                            mpnGISEditableFeature dstFeature =
                                dstFeatureSet.AddFeature( srcFeature.Geometry );

                            attributeMap.CopyValue( srcFeature, dstFeature );
                        }

                        // After `CopyValue` has run on at least one feature, `SupplementalFactor`
                        // is at least set, so this is usually 1.0 divided by 1.0.
                        attributeMap.Product.WriterStats =
                            new mpnVRAWriterStats(
                                1.0 / ( attributeMap.SupplementalFactor ?? 1.0 ),
                                dstFeatureSet,
                                attributeMap.DstAttribute.Name );

                        // The name is built from this single product together with the business,
                        // farm, field, crop zone and task.
                        string file =
                            Path.Combine(
                                rxFolder,
                                string.Concat(
                                    this.BuildRxFilename( this.ResourceDataSet, p, business, farm, field, cropzone, task ),
                                    ".shp" ) );

                        // Unlike the one-file branch, collisions here are checked against files
                        // already on disk. The counter goes before the ".shp" extension, so
                        // "Corn.shp" with a counter of 2 becomes "Corn2.shp".
                        if( File.Exists( file ) )
                        {
                            file = file.Insert( file.Length - 4,
                                this._duplicateFileNameIndex.ToString() );

                            this._duplicateFileNameIndex++;
                        }

                        // Gives the prescribed product a reference to the feature set that holds
                        // its output.
                        p.DstFeatureSet = dstFeatureSet;

                        Rx exportRx = new()
                        {
                            SourceFeatureSet = dstFeatureSet,
                            TaskKey = task?.TaskKey,
                            FieldKey = field.FieldKey,
                            DesiredFileName = file,
                        };

                        RxAttribute exportRxAttribute = new()
                        {
                            Product = exportProduct
                        };

                        exportRx.Attributes.Add( exportRxAttribute );

                        this.Exporter.Export.Prescriptions.Add( exportRx );

                        // A fresh set keeps the next product's features and columns separate from
                        // this file.
                        dstFeatureSet = new mpnGISVectorFeatureSet();
                    }
                }
            }

            if( this.Configuration.Properties[RXFileProperty].Value == RXOneFile )
            {
                // One destination feature is created per source feature, with a value for every
                // mapped product.
                foreach( mpnGISFeature srcFeature in srcFeatureSet )
                {
                    mpnGISEditableFeature dstFeature =
                        dstFeatureSet.AddFeature( srcFeature.Geometry );

                    foreach( AttributeMapper attributeMap in mappedAttributes )
                    {
                        attributeMap.CopyValue( srcFeature, dstFeature );
                    }
                }

                // Statistics for each product are computed on the shared feature set, using that
                // product's own column.
                foreach( AttributeMapper attributeMap in mappedAttributes )
                {
                    attributeMap.Product.WriterStats = new mpnVRAWriterStats(
                        1.0 / ( attributeMap.SupplementalFactor ?? 1.0 ),
                        dstFeatureSet,
                        attributeMap.DstAttribute.Name );
                }

                // This name uses all of the prescription's products, including any that were
                // filtered out or skipped.
                string file =
                    Path.Combine(
                        rxFolder,
                        string.Concat(
                            this.BuildRxFilename(
                                    this.ResourceDataSet,
                                    vraRx.Products,
                                    business,
                                    farm,
                                    field,
                                    cropzone,
                                    task ),
                            ".shp" ) );

                // Compares lower-cased paths, so names differing only in letter case count as the
                // same file within this publish.
                if( this._currentFileNames.Contains( file.ToLower() ) )
                {
                    file = file.Insert( file.Length - 4,
                        this._duplicateFileNameIndex.ToString() );

                    this._duplicateFileNameIndex++;
                }

                // The lower-cased path is recorded, even after a suffix is added, so later
                // prescriptions also see it.
                this._currentFileNames.Add( file.ToLower() );

                vraRx.DstFeatureSet = dstFeatureSet;

                Rx exportRx = new()
                {
                    SourceFeatureSet = dstFeatureSet,
                    TaskKey = task?.TaskKey,
                    FieldKey = field.FieldKey,
                    DesiredFileName = file,
                };

                // One `RxAttribute` is added per mapped product, in mapping order.
                foreach( Product exportProduct in exportProducts )
                {
                    RxAttribute exportRxAttribute = new()
                    {
                        Product = exportProduct
                    };

                    exportRx.Attributes.Add( exportRxAttribute );
                }

                this.Exporter.Export.Prescriptions.Add( exportRx );
            }

            return diagnostics;
        }

        /// <summary>
        /// Maps a prescribed product's source attribute to its destination attribute.
        /// </summary>
        private class AttributeMapper
        {
            /// <summary>
            /// Gets or sets the prescribed product.
            /// </summary>
            public mpnVRAPrescribedProduct Product { get; set; }

            /// <summary>
            /// Gets or sets the source attribute.
            /// </summary>
            public mpnGISFeatureAttribute SrcAttribute { get; set; }

            /// <summary>
            /// Gets or sets the destination attribute.
            /// </summary>
            public mpnGISFeatureAttribute DstAttribute { get; set; }

            /// <summary>
            /// Gets or sets the source unit.
            /// </summary>
            public mpnUnits SrcUnit { get; set; }

            /// <summary>
            /// Gets or sets the destination unit.
            /// </summary>
            public mpnUnits DstUnit { get; set; }

            /// <summary>
            /// Gets or sets the conversion factor.
            /// </summary>
            public double ConversionFactor { get; set; }

            /// <summary>
            /// Gets or sets the supplemental factor.
            /// </summary>
            public double? SupplementalFactor { get; set; }

            /// <summary>
            /// Copies the converted value from the source feature to the destination feature.
            /// </summary>
            /// <param name="srcFeature">The source feature.</param>
            /// <param name="dstFeature">The destination feature.</param>
            public void CopyValue( mpnGISFeature srcFeature, mpnGISEditableFeature dstFeature )
            {
                // Reads the product's source value for this feature; a null value selects one of
                // the fallbacks below.
                object srcValue = srcFeature[this.SrcAttribute];

                // Defaults the supplemental factor to 1, so it has no effect unless it was set
                // before.
                if( !this.SupplementalFactor.HasValue )
                {
                    this.SupplementalFactor = 1.0;
                }

                if( srcValue != null )
                {
                    // Scales the source value by both factors; for example, 100 × 0.5 × 1.0 gives
                    // 50.
                    double value = ( double )srcValue * this.ConversionFactor * this.SupplementalFactor.Value;

                    dstFeature[this.DstAttribute] = value;

                    return;
                }

                // A missing source value uses the product's default rate, scaled in the same way.
                if( this.Product.DefaultRate.HasValue )
                {
                    dstFeature[this.DstAttribute] =
                        this.Product.DefaultRate.Value * this.ConversionFactor * this.SupplementalFactor.Value;

                    return;
                }

                // With no value and no default rate, the weighted average of the layer attribute
                // across the whole source feature set is used, scaled by the conversion factor
                // only.
                dstFeature[this.DstAttribute] =
                    srcFeature.Parent.Attributes[this.Product.LayerAttribute].GetStats().WeightedAverage *
                    this.ConversionFactor;
            }
        }
    }
}
