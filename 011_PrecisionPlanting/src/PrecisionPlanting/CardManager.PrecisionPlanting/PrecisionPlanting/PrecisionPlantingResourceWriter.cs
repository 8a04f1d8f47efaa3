/*
 * Collects growers, farms, fields, crop zones, crops and seed products from the card writer's
 * resource and product data sets, then writes them as a SeedSense plant configuration file and a
 * FieldView JSON file. AddResources may be called many times, either for one work item or with
 * none for every row; it fills in-memory collections keyed by domain or product key. EndPublish
 * must come after those calls, because it only writes what they collected. Each field or crop zone
 * also gets a boundary shapefile written while it is being collected. Display names are trimmed
 * and passed through one shared name factory per kind, and failures are reported through
 * diagnostics instead of being thrown.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.GIS.Data;
using TorraNor.GIS.DataProviders.Shapefile;
using TorraNor.Resource.Data;
using TorraNor.Resource.Interfaces.Domains;
using TorraNor.Utilities;
using TorraNor.Utilities.Strings;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorraNor.LandeFen.CardManagers.PrecisionPlanting
{
    public class ResourceWriter
    {
        /// <summary>
        /// Folder under the writer's output path that receives the boundary shapefiles written by
        /// AddField.
        /// </summary>
        internal const string DATA_FOLDER_NAME = "SendTo2020";

        /// <summary>
        /// Folder under the output path that holds SeedSense_PlantCfg.cfg; EndPublish creates it if
        /// needed.
        /// </summary>
        internal const string SEED_SENSE_NAME = "2020 SeedSense";

        /// <summary>
        /// Attribute names for the columns of every boundary shapefile; each is added with width
        /// 64.
        /// </summary>
        internal const string BUSINESS_NAME = "Business";
        internal const string FARM_NAME = "Farm";
        internal const string FIELD_NAME = "Field";
        internal const string CROP_NAME = "Crop";

        internal const string AREA_NAME = "Area";

        /// <summary>
        /// Supplies the output path, export configuration, resource and product data sets, and the
        /// product lookup for prescriptions.
        /// </summary>
        private mpnCardWriter _writer;

        /// <summary>
        /// Accumulators keyed by domain or product key; each Add is guarded by Contains, so
        /// repeated AddResources calls do not add an entry twice.
        /// </summary>
        private Clients _clients;
        private Farms _farms;
        private Fields _fields;
        private Products _products;

        /// <summary>
        /// Crop names written as configuration rows; _cropNames maps each crop key to the name
        /// recorded the first time that crop was added, which AddProduct uses to link a seed to its
        /// crop.
        /// </summary>
        private HashSet<string> _crops;
        private Dictionary<Guid, string> _cropNames;

        /// <summary>
        /// Grows with each field or crop zone that has geometry and is serialized whole into
        /// FieldView.json.
        /// </summary>
        private FieldViewSetupDomains _fieldViewDomains;

        /// <summary>
        /// One factory per name kind, each built with 30, shared across all AddResources calls for
        /// the life of this writer.
        /// </summary>
        private mpnUniqueNameFactory _uniqueCropNameFactory;
        private mpnUniqueNameFactory _uniqueFieldNameFactory;
        private mpnUniqueNameFactory _uniqueProductNameFactory;


        /// <summary>
        /// Starts with empty collections; the writer's data is not read until AddResources.
        /// </summary>
        public ResourceWriter( mpnCardWriter writer )
        {
            _writer = writer;

            _clients = new Clients();
            _farms = new Farms();
            _fields = new Fields();
            _products = new Products();

            _crops = new HashSet<string>();
            _cropNames = new Dictionary<Guid, string>();

            _fieldViewDomains = new FieldViewSetupDomains();

            _uniqueCropNameFactory = new mpnUniqueNameFactory( 30 );
            _uniqueFieldNameFactory = new mpnUniqueNameFactory( 30 );
            _uniqueProductNameFactory = new mpnUniqueNameFactory( 30 );
        }

        /// <summary>
        /// Sections go out in a fixed order: header, domains (only when at least one client was
        /// collected), crop configurations, then products. FieldView.json goes directly in the
        /// output path and only when clients exist.
        /// </summary>
        internal void EndPublish( mpnDiagnostics diagnostics )
        {
            string dataFolderPath = Path.Combine( _writer.OutputPath, SEED_SENSE_NAME );
            Directory.CreateDirectory( dataFolderPath );

            // A StreamWriter opened on a path creates the file or overwrites an existing one.
            var file = new StreamWriter( Path.Combine( dataFolderPath, "SeedSense_PlantCfg.cfg" ) );
            file.WriteLine( "[20/20 SeedSense Configuration]" );
            file.WriteLine( "display_unit_software_version=2016.1.0" );

            if ( _clients.Count > 0 )
            {
                WriteDomains( file, _clients, _farms, _fields, diagnostics );
                File.WriteAllText( Path.Combine( _writer.OutputPath, "FieldView.json" ), JsonConvert.SerializeObject( _fieldViewDomains ) );
            }

            if ( _crops.Count > 0 )
            {
                file.WriteLine( "[Crop Configurations]" );
                // Tab-separated header; each crop row below supplies one value per column and also
                // ends with a tab.
                file.WriteLine( "crop_selected\tcrop_name\tpopulation_alert_deviation\tpopulation_alarm_low_pct\tsingulation_alert_limit\tspacing_alert_limit\tride_quality_alert_limit\tground_contact_alert_limit\tear_loss_per_skip\tear_loss_per_double\tear_loss_per_severe_misplacement\tear_loss_per_moderate_misplacement\tears_per_bushel\tprice_per_bushel\tloss_good_threshold\tloss_alert_threshold\tloss_alarm_threshold\t" );
                foreach ( string crop in _crops )
                {
                    // Every crop gets the same fixed alert and loss values and is written as not
                    // selected; only the name varies.
                    file.WriteLine( "No\t" + crop + "\t1000\t80%\t98.5%\t90%\t90%\t95%\t0.8\t0.4\t0.2\t0.1\t140\t2.50\t4.00\t7.50\t20.00\t" );
                }
            }

            // WriteProducts runs only when products were collected, and a false result becomes a
            // warning rather than stopping the file.
            if ( _products.Count > 0 && ! _products.WriteProducts( file ) )
            {
                diagnostics.Add( mpnDiagnosticType.Warning, "Seeds failed to export" );
            }

            file.Close();
        }

        /// <summary>
        /// With a work item, only that item's domain and the crops and products of its
        /// prescriptions are added, and the item's grower, farm and field names are filled in.
        /// Without one, every row is added, with domains and products gated by the export flags;
        /// crops are added in both modes. Any exception stops the remaining work and becomes one
        /// Error diagnostic.
        /// </summary>
        internal void AddResources( mpnDiagnostics diagnostics, mpnVRAWorkItem workItem = null )
        {
            // AddField ignores this value and numbers each field from the count already collected.
            int fieldNumber = 0;

            try
            {
                if ( workItem != null )
                {
                    // The work item's key is tried as a crop zone first, then as a field.
                    ImpnDomain domain = _writer.ResourceDataSet.CropZone.FindByCropZoneKey( workItem.DomainKey );
                    if ( domain == null ) domain = _writer.ResourceDataSet.Field.FindByFieldKey( workItem.DomainKey );

                    mpnResourceDataSet.BusinessRow grower = null;
                    mpnResourceDataSet.FarmRow farm = null;
                    mpnResourceDataSet.FieldRow field = null;

                    // A field's parent is its farm and the farm's parent its business; a crop zone
                    // sits one level lower, so each lookup needs one more Parent.
                    if ( domain is ImpnField )
                    {
                        grower = domain.Parent.Parent as mpnResourceDataSet.BusinessRow;
                        farm = domain.Parent as mpnResourceDataSet.FarmRow;
                        field = domain as mpnResourceDataSet.FieldRow;
                    }
                    else if ( domain is ImpnCropZone )
                    {
                        grower = domain.Parent.Parent.Parent as mpnResourceDataSet.BusinessRow;
                        farm = domain.Parent.Parent as mpnResourceDataSet.FarmRow;
                        field = domain.Parent as mpnResourceDataSet.FieldRow;
                    }

                    this.AddGrower( grower, workItem );
                    this.AddFarm( farm, workItem );
                    this.AddField( field, fieldNumber, workItem, diagnostics );

                    foreach ( var prescription in workItem.Prescriptions )
                    {
                        foreach ( var product in prescription.Products )
                        {
                            mpnProductDataSet.ProductsRow productRow = _writer.GetProductsRowFromPrescribedProduct( product );

                            mpnResourceDataSet.CropRow cropRow = null;
                            // The crop is added before AddProduct below, because AddProduct throws
                            // when a seed's crop key is not yet in _cropNames.
                            if ( ! productRow.IsCropKeyNull() ) cropRow = _writer.ResourceDataSet.Crop.FindByCropKey( productRow.CropKey );
                            if ( cropRow != null ) AddCrop( cropRow );

                            this.AddProduct( productRow );
                        }
                    }
                }
                else
                {
                    // Domains are collected only when the Domains flag is set.
                    if ( _writer.Configuration.ExportResourceTypes.HasFlag( mpnVRAExportResourceTypes.Domains ) )
                    {
                        foreach ( mpnResourceDataSet.BusinessRow grower in _writer.ResourceDataSet.Business )
                        {
                            AddGrower( grower, workItem );
                        }

                        foreach ( mpnResourceDataSet.FarmRow farm in _writer.ResourceDataSet.Farm )
                        {
                            AddFarm( farm, workItem );
                        }

                        foreach ( mpnResourceDataSet.FieldRow field in _writer.ResourceDataSet.Field )
                        {
                            AddField( field, fieldNumber, workItem, diagnostics );
                        }
                    }

                    // Crops are added before products so that each seed product can find its crop
                    // name.
                    foreach ( mpnResourceDataSet.CropRow crop in _writer.ResourceDataSet.Crop )
                    {
                        AddCrop( crop );
                    }

                    if ( _writer.Configuration.ExportResourceTypes.HasFlag( mpnVRAExportResourceTypes.Products ) )
                    {
                        foreach ( mpnProductDataSet.ProductsRow product in _writer.ProductDataSet.Products )
                        {
                            AddProduct( product );
                        }
                    }
                }
            }
            catch ( Exception ex )
            {
                diagnostics.Add( mpnDiagnosticType.Error, ex.Message, "Unexpected Domain Error" );
            }
            finally
            {
                // Runs after success or failure and checks every collected field, including those
                // from earlier calls. Each field sharing its exported name with another warns on
                // its own, so two fields named North give two warnings. Any exception in this
                // check is discarded.
                try
                {
                    foreach ( var field in _fields )
                    {
                        if ( _fields.Count( item => item.Name == field.Name ) > 1 ) diagnostics.Add( mpnDiagnosticType.Warning, field.Name + " has the same name as another field when exported to the 20/20" );
                    }
                }
                catch
                { }
            }
        }

        /// <summary>
        /// The client name copied onto the work item is the one stored when that key was first
        /// added.
        /// </summary>
        private void AddGrower( mpnResourceDataSet.BusinessRow grower, mpnVRAWorkItem item )
        {
            if ( ! _clients.Contains( grower.Key ) )
            {
                _clients.Add( new Client( grower.Key, grower.Name ) );
            }

            if ( item != null ) item.GrowerName = _clients[ grower.Key ].Name;
        }

        private void AddFarm( mpnResourceDataSet.FarmRow farm, mpnVRAWorkItem item )
        {
            if ( ! _farms.Contains( farm.Key ) )
            {
                // Each farm keeps its business name alongside its own.
                _farms.Add( new Farm( farm.Key, farm.Name, farm.BusinessRow.Name ) );
            }

            if ( item != null ) item.FarmName = _farms[ farm.Key ].Name;
        }

        /// <summary>
        /// A new field is numbered from the count already collected, e.g. with two fields stored it
        /// gets 3. Its boundary goes to SendTo2020 as a shapefile named Business_Farm_Field, and
        /// the entry is stored only after that write succeeds.
        /// </summary>
        private void AddField( mpnResourceDataSet.FieldRow field, int fieldNumber, mpnVRAWorkItem item, mpnDiagnostics diagnostics )
        {
            if ( ! _fields.Contains( field.Key ) )
            {
                fieldNumber = _fields.Count() + 1;
                string fieldName = field.Name;
                // The exported display name is cut to 30 and made unique; the shapefile attributes
                // keep the raw business, farm and field names.
                fieldName = GetSafeName( fieldName, _uniqueFieldNameFactory );
                bool nameWasModified = false;

                string fileName = field.FarmRow.BusinessRow.Name + "_" + field.FarmRow.Name + "_" + field.Name;
                fileName = fileName.AsValidFilename();
                string dataFolderPath = Path.Combine( _writer.OutputPath, DATA_FOLDER_NAME );
                // The file name is cut to 61 characters before ".shp" is appended, so a
                // 70-character name keeps its first 61.
                string fieldBoundaryFileWithoutExtension = Path.Combine( dataFolderPath, fileName.Length > 61 ? fileName.Substring( 0, 61 ) : fileName );

                try
                {
                    mpnGISVectorFeatureSet testFeatures = new mpnGISVectorFeatureSet();
                    testFeatures.Attributes.AddGroupAttribute( BUSINESS_NAME, 64 );
                    testFeatures.Attributes.AddGroupAttribute( FARM_NAME, 64 );
                    testFeatures.Attributes.AddGroupAttribute( FIELD_NAME, 64 );

                    mpnGISVectorFeature f = testFeatures.AddFeature( field.Boundary.Geometry );
                    f[ BUSINESS_NAME ] = field.FarmRow.BusinessRow.Name;
                    f[ FARM_NAME ] = field.FarmRow.Name;
                    f[ FIELD_NAME ] = field.Name;

                    mpnShapefileWriter.Write( fieldBoundaryFileWithoutExtension + ".shp", testFeatures );

                    _fields.Add( new Field( field.Key, fieldName, fieldNumber, field.FarmRow.BusinessRow.Name, field.FarmRow.Name, (double)field.ReportedArea, (nameWasModified ? ( fileName.Length > 61 ? fileName.Substring( 0, 61 ) : fileName ) : "") ) );
                    AddFieldViewDomain( field );

                    // Crop zones become entries of their own only when the field has more than
                    // one. Each new zone takes the next number, is named Field_Zone and gets its
                    // own shapefile; a zone whose key is already stored is skipped without using a
                    // number.
                    if ( field.GetCropZoneRows().Count() > 1 )
                    {
                        foreach ( mpnResourceDataSet.CropZoneRow cropZone in field.GetCropZoneRows() )
                        {
                            if ( ! _fields.Contains( cropZone.Key ) )
                            {
                                fieldNumber++;
                                fieldName = cropZone.FieldRow.Name + "_" + cropZone.Name;
                                fieldName = GetSafeName( fieldName, _uniqueFieldNameFactory );
                                nameWasModified = false;

                                fileName = cropZone.FieldRow.FarmRow.BusinessRow.Name + "_" + cropZone.FieldRow.FarmRow.Name + "_" + cropZone.FieldRow.Name + "_" + cropZone.Name;
                                fileName = fileName.AsValidFilename();
                                fieldBoundaryFileWithoutExtension = Path.Combine( dataFolderPath, fileName.Length > 61 ? fileName.Substring( 0, 61 ) : fileName );

                                testFeatures = new mpnGISVectorFeatureSet();
                                testFeatures.Attributes.AddGroupAttribute( BUSINESS_NAME, 64 );
                                testFeatures.Attributes.AddGroupAttribute( FARM_NAME, 64 );
                                testFeatures.Attributes.AddGroupAttribute( FIELD_NAME, 64 );

                                f = testFeatures.AddFeature( cropZone.Boundary.Geometry );
                                f[ BUSINESS_NAME ] = cropZone.FieldRow.FarmRow.BusinessRow.Name;
                                f[ FARM_NAME ] = cropZone.FieldRow.FarmRow.Name;
                                f[ FIELD_NAME ] = cropZone.FieldRow.Name + "_" + cropZone.Name;

                                mpnShapefileWriter.Write( fieldBoundaryFileWithoutExtension + ".shp", testFeatures );

                                _fields.Add( new Field( cropZone.Key, fieldName, fieldNumber, cropZone.FieldRow.FarmRow.BusinessRow.Name, cropZone.FieldRow.FarmRow.Name, (double)cropZone.ReportedArea, ( nameWasModified ? ( fileName.Length > 61 ? fileName.Substring( 0, 61 ) : fileName ) : "" ) ) );
                                AddFieldViewDomain( cropZone );
                            }
                        }
                    }
                }
                catch ( Exception ex )
                {
                    // Any failure here also skips this field's remaining crop zones; entries
                    // already stored stay, and the field is reported as a warning.
                    diagnostics.Add( mpnDiagnosticType.Warning, $"Field '{field.Name}' was left out of the setup files: {ex.Message}" );
                }
            }

            // The item only gets a field name when its own key was stored, which for a crop zone
            // item holds only if its field had more than one zone.
            if ( item != null && _fields.Contains( item.DomainKey ) ) item.FieldName = _fields[ item.DomainKey ].Name;
        }

        /// <summary>
        /// Only domains whose boundary has geometry go into FieldView, with the boundary as WKT.
        /// Any row that is not a crop zone is treated as a field, and crop zones use the same
        /// Field_Zone name as their shapefile attribute.
        /// </summary>
        private void AddFieldViewDomain( ImpnDomainRow domain )
        {
            if ( domain is mpnResourceDataSet.CropZoneRow )
            {
                mpnResourceDataSet.CropZoneRow cropZone = domain as mpnResourceDataSet.CropZoneRow;
                if ( cropZone.Boundary.HasGeometry )
                {
                    FieldViewSetupDomain newDomain = new FieldViewSetupDomain()
                    {
                        GrowerName = cropZone.FieldRow.FarmRow.BusinessRow.Name,
                        FarmName = cropZone.FieldRow.FarmRow.Name,
                        FieldName = cropZone.FieldRow.Name + "_" + cropZone.Name,
                        Acres = (double)cropZone.ReportedArea,
                        Source = "TorraNor",
                        BoundaryWKT = cropZone.Boundary.Geometry.AsText()
                    };

                    _fieldViewDomains.Values.Add( newDomain );
                }
            }
            else
            {
                mpnResourceDataSet.FieldRow field = domain as mpnResourceDataSet.FieldRow;
                if ( field.Boundary.HasGeometry )
                {
                    FieldViewSetupDomain newDomain = new FieldViewSetupDomain()
                    {
                        GrowerName = field.FarmRow.BusinessRow.Name,
                        FarmName = field.FarmRow.Name,
                        FieldName = field.Name,
                        Acres = (double)field.ReportedArea,
                        Source = "TorraNor",
                        BoundaryWKT = field.Boundary.Geometry.AsText()
                    };

                    _fieldViewDomains.Values.Add( newDomain );
                }
            }
        }

        /// <summary>
        /// All three writers are always attempted in this order; client and farm failures are
        /// warnings, a field failure is an error.
        /// </summary>
        private void WriteDomains( StreamWriter sw, Clients clients, Farms farms, Fields fields, mpnDiagnostics diagnostics )
        {
            if ( ! clients.WriteClients( sw ) )
            {
                diagnostics.Add( mpnDiagnosticType.Warning, "Clients failed to export" );
            }

            if ( ! farms.WriteFarms( sw ) )
            {
                diagnostics.Add( mpnDiagnosticType.Warning, "Farms failed to export" );
            }

            if ( ! fields.WriteFields( sw ) )
            {
                diagnostics.Add( mpnDiagnosticType.Error, "Fields failed to export" );
            }
        }

        /// <summary>
        /// The name is cut to 16 characters and then made unique, e.g. "Soybeans Roundup Ready"
        /// becomes "Soybeans Roundup" before the factory sees it.
        /// </summary>
        private void AddCrop( mpnResourceDataSet.CropRow crop )
        {
            string name = crop.Name.Length > 16 ? crop.Name.Substring( 0, 16 ) : crop.Name;
            name = GetSafeName( name, _uniqueCropNameFactory );

            // Only the first name recorded for a crop key is kept, so products always use that
            // name.
            if ( ! _cropNames.ContainsKey( crop.CropKey ) )
            {
                _cropNames.Add( crop.CropKey, name );
            }

            _crops.Add( name );
        }

        /// <summary>
        /// Only seed-type products not yet collected are added; all other products are ignored
        /// without a diagnostic. The name is made unique at up to 30 characters and only then cut
        /// to 20.
        /// </summary>
        private void AddProduct( mpnProductDataSet.ProductsRow product )
        {
            if ( product.ProductCategoriesRow.ProductType == ImpnProduct.mpnProductType.Seed && !_products.Contains(product.ProductKey ) )
            {
                string name = GetSafeName( product.Name, _uniqueProductNameFactory );
                name = name.Length > 20 ? name.Substring( 0, 20 ) : name;

                // The seed's crop must already have been added; otherwise this throws, and
                // AddResources records the error and stops.
                if ( ! product.IsCropKeyNull() && _cropNames.ContainsKey( product.CropKey ) )
                {
                    _products.Add( new Product( product.ProductKey, _cropNames[ product.CropKey ], name ) );
                }
                else
                {
                    throw new InvalidOperationException( string.Format( "Product Error: {0} does not have a valid crop assigned.", name ) );
                }
            }
        }

        /// <summary>
        /// Keeps at most the first 30 characters, e.g. a 45-character name keeps 30, then makes the
        /// result unique through the given factory; with no factory the cut name is returned as is.
        /// </summary>
        private static string GetSafeName( string name, mpnUniqueNameFactory factory )
        {
            string retVal = name.Substring( 0, name.Length > 30 ? 30 : name.Length );

            if ( factory != null ) 
            {
                retVal = factory.GetUniqueName( retVal );
            }

            return retVal;
        }
    }
}
