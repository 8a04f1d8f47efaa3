/*
 * Gathers growers, farms, fields, crops and seed products from the writer's resource and product
 * datasets into in-memory collections, then writes them out as a SeedSense configuration file and
 * a FieldView JSON file. AddResources adds entries and can run many times: once for a single work
 * item's domain, or for the whole dataset. EndPublish runs once at the end and serialises
 * everything gathered so far. Each new field also gets its boundary written at once as a
 * shapefile, and each crop zone does too when its field has more than one. A crop must be added
 * before any seed product that refers to it, because AddProduct reads the crop name AddCrop
 * stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using Newtonsoft.Json;

using TorraNor.Geometry;
using TorraNor.GIS.Data;
using TorraNor.GIS.DataProviders.Shapefile;
using TorraNor.Utilities;
using TorraNor.Utilities.Strings;
using TorraNor.Resource.Data;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.Exporter;

using TorraNor.LandeFen.CardManagers.PrecisionPlanting;
using Farm = TorraNor.LandeFen.CardManagers.PrecisionPlanting.Farm;
using Field = TorraNor.LandeFen.CardManagers.PrecisionPlanting.Field;

using CDDomains = ClimateADAPT.Setup.Domains;
using ResDomains = TorraNor.Resource.Interfaces.Domains;

namespace TorraNor.LandeFen.CardManagers.Climate
{
  /// <summary>
  /// One instance holds the growers, farms, fields, crops and products gathered across every
  /// AddResources call until EndPublish writes them, so entries are never removed.
  /// </summary>
  public class ResourceWriter
  {
    internal const string DATA_FOLDER_NAME = "SendTo2020"; // the folder to receive *.shp data files.
    /// <summary>
    /// Name of the subfolder under the writer's output path that holds the SeedSense configuration
    /// file.
    /// </summary>
    internal const string SEED_SENSE_NAME = "2020 SeedSense";

    /// <summary>
    /// Column names for the three group attributes each boundary shapefile carries, each 64
    /// characters wide.
    /// </summary>
    internal const string BUSINESS_NAME = "Business";
    internal const string FARM_NAME = "Farm";
    internal const string FIELD_NAME = "Field";
    internal const string CROP_NAME = "Crop";
    internal const string AREA_NAME = "Area";

    private readonly mpnCardWriter _writer;

    private readonly Clients _clients;
    private readonly Farms _farms;
    private readonly Fields _fields;
    private readonly SetupProducts _products;

    /// <summary>
    /// Crop names listed in the Crop Configurations section; being a set, a name added again is
    /// written once.
    /// </summary>
    private readonly HashSet<string> _crops;
    /// <summary>
    /// Maps a crop key to the first shortened name made for it, so AddProduct can give each seed
    /// its crop's exported name.
    /// </summary>
    private readonly Dictionary<Guid, string> _cropNames;
    private readonly FieldViewSetupDomains _fieldViewDomains;

    /// <summary>
    /// Each kind of name has its own factory, so crop, field and product names are produced
    /// independently of each other.
    /// </summary>
    private readonly mpnUniqueNameFactory _uniqueCropNameFactory;
    private readonly mpnUniqueNameFactory _uniqueFieldNameFactory;
    private readonly mpnUniqueNameFactory _uniqueProductNameFactory;

    /// <summary>
    /// Running number shared by fields and crop zones, raised before each new entry, so the first
    /// one added is numbered 1.
    /// </summary>
    private int _fieldNumber;

    #region Constructor

    /// <summary>
    /// The writer supplies the output path, the resource and product datasets and the export
    /// configuration used throughout.
    /// </summary>
    public ResourceWriter(mpnCardWriter writer)
    {
      this._writer = writer;

      this._clients = new Clients();
      this._farms = new Farms();
      this._fields = new Fields();
      this._products = new SetupProducts();

      this._crops = new HashSet<string>();
      this._cropNames = new Dictionary<Guid, string>();
      this._fieldViewDomains = new FieldViewSetupDomains();

      this._uniqueCropNameFactory = new mpnUniqueNameFactory(30);
      this._uniqueFieldNameFactory = new mpnUniqueNameFactory(30);
      this._uniqueProductNameFactory = new mpnUniqueNameFactory(30);
    }

    #endregion

    #region Methods
    /// <summary>
    /// This should only ever be called ONCE at the END of the process.
    /// </summary>
    internal void EndPublish(mpnDiagnostics diagnostics)
    {
      // CreateDirectory does nothing when the folder already exists, so repeated exports reuse it.
      string outputPath = Path.Combine(this._writer.OutputPath, SEED_SENSE_NAME);
      Directory.CreateDirectory(outputPath);

      StreamWriter sw = new System.IO.StreamWriter(Path.Combine(outputPath, "SeedSense_PlantCfg.cfg"));

      sw.WriteLine("[20/20 SeedSense Configuration]");
      sw.WriteLine("display_unit_software_version=2016.1.0");

      // The grower, farm and field sections and FieldView.json are written only when at least one
      // grower was added; the JSON goes to the output root, not the SeedSense folder.
      if (this._clients.Count > 0)
      {
        // Write the domain (grower /farm /field)
        this.WriteDomains(sw, this._clients, this._farms, this._fields, diagnostics);

        //Write the FieldView Domains
        File.WriteAllText(Path.Combine(this._writer.OutputPath, "FieldView.json"), JsonConvert.SerializeObject(this._fieldViewDomains));
      }

      // Every crop gets a tab-separated row with crop_selected set to No and the same fixed alert
      // and loss values, one value per header column.
      if (this._crops.Count > 0)
      {
        sw.WriteLine("[Crop Configurations]");
        sw.WriteLine("crop_selected\tcrop_name\tpopulation_alert_deviation\tpopulation_alarm_low_pct\tsingulation_alert_limit\tspacing_alert_limit\tride_quality_alert_limit\tground_contact_alert_limit\tear_loss_per_skip\tear_loss_per_double\tear_loss_per_severe_misplacement\tear_loss_per_moderate_misplacement\tears_per_bushel\tprice_per_bushel\tloss_good_threshold\tloss_alert_threshold\tloss_alarm_threshold\t");
        foreach (string crop in this._crops)
        {
          sw.WriteLine("No\t" + crop + "\t1000\t80%\t98.5%\t90%\t90%\t95%\t0.8\t0.4\t0.2\t0.1\t140\t2.50\t4.00\t7.50\t20.00\t");
        }
      }

      if (this._products.Count > 0)
      {
        // A failed seed section is only a warning, and the file is still closed and kept.
        if (!this._products.WriteProducts(sw))
        {
          diagnostics.Add(mpnDiagnosticType.Warning, "Seeds failed to export");
        }

      }
      sw.Close();
    }
    /// <summary>
    /// This is called for both Card and Resource Writing, to build the resource
    /// list and the data shapefiles.
    /// </summary>
    /// <param name="diagnostics">any warning/message to be sent back</param>
    /// <param name="workItem">work item</param>
    internal void AddResources(mpnDiagnostics diagnostics, mpnVRAWorkItem workItem = null)
    {
      // AddField replaces this argument with the running counter before using it, so every call
      // can pass zero.
      int fieldNumber = 0;
      try
      {
        // With a work item only the domain it prescribes for and its products are added; without
        // one the whole dataset is added, filtered by the export flags.
        if (workItem != null)
        {
          /* The domain containing the prescriptions */
          ResDomains.ImpnDomain domain = this._writer.ResourceDataSet.CropZone.FindByCropZoneKey(workItem.DomainKey);
          // The key is tried first as a crop zone, then as a field.
          if (domain == null) domain = this._writer.ResourceDataSet.Field.FindByFieldKey(workItem.DomainKey);

          mpnResourceDataSet.BusinessRow business = null;
          mpnResourceDataSet.FarmRow farm = null;
          mpnResourceDataSet.FieldRow field = null;

          // A field sits two levels below its business and a crop zone three; a key matching
          // neither leaves the rows null, so AddGrower fails and the catch below records an error.
          if (domain is ResDomains.ImpnField)
          {
            business = domain.Parent.Parent as mpnResourceDataSet.BusinessRow;
            farm = domain.Parent as mpnResourceDataSet.FarmRow;
            field = domain as mpnResourceDataSet.FieldRow;
          }
          else if (domain is ResDomains.ImpnCropZone)
          {
            business = domain.Parent.Parent.Parent as mpnResourceDataSet.BusinessRow;
            farm = domain.Parent.Parent as mpnResourceDataSet.FarmRow;
            field = domain.Parent as mpnResourceDataSet.FieldRow;
          }

          AddGrower(business, workItem);
          AddFarm(farm, workItem);
          AddField(field, fieldNumber, workItem, diagnostics);

          // Each product's crop is added just before the product, because AddProduct needs that
          // crop's name in _cropNames.
          foreach (mpnVRAPrescription prx in workItem.Prescriptions)
          {
            foreach (mpnVRAPrescribedProduct prdpr in prx.Products)
            {
              mpnProductDataSet.ProductsRow pr = this._writer.GetProductsRowFromPrescribedProduct(prdpr);
              mpnResourceDataSet.CropRow crop = null;
              if (!pr.IsCropKeyNull())
              {
                crop = this._writer.ResourceDataSet.Crop.FindByCropKey(pr.CropKey);
              }
              if (crop != null)
              {
                this.AddCrop(crop);
              }
              this.AddProduct(pr);
            }
          }
        }
        else
        {
          // Growers, farms and fields are added only when the CustomerFieldFarm flag is set, while
          // crops are always added.
          if (((mpnVRAExportResourceTypes)this._writer.Configuration.ExportResourceTypes).HasFlag(mpnVRAExportResourceTypes.CustomerFieldFarm))
          {
            foreach (mpnResourceDataSet.BusinessRow Business in this._writer.ResourceDataSet.Business)
            {
              AddGrower(Business, workItem);
            }

            // Write the Farms
            foreach (mpnResourceDataSet.FarmRow farm in this._writer.ResourceDataSet.Farm)
            {
              AddFarm(farm, workItem);
            }

            // Write the Fields
            foreach (mpnResourceDataSet.FieldRow field in this._writer.ResourceDataSet.Field)
            {
              AddField(field, fieldNumber, workItem, diagnostics);
            }
          }

          // Add the Crops
          foreach (mpnResourceDataSet.CropRow crop in this._writer.ResourceDataSet.Crop)
          {
            AddCrop(crop);
          }

          // All crops were added above, so each seed product can find its crop name here.
          if (((mpnVRAExportResourceTypes)this._writer.Configuration.ExportResourceTypes).HasFlag(mpnVRAExportResourceTypes.ProductAssignment))
          {
            foreach(mpnProductDataSet.ProductsRow product in this._writer.ProductDataSet.Products)
            {
              this.AddProduct(product);
            }
          }
        }
      }
      catch (Exception ex)
      {
        // The first exception stops the remaining adds; entries already gathered stay and are
        // still written by EndPublish.
        diagnostics.Add(mpnDiagnosticType.Error, ex.Message, "Unexpected Domain Error");
      }
      finally
      {
        try
        {
          // Every field sharing a name gets its own warning, so two fields called North give two
          // warnings; since _fields keeps growing, a later call repeats the warnings for earlier
          // duplicates.
          foreach (Field field in this._fields)
          {
            if (this._fields.Count(item => item.Name == field.Name) > 1)
            {
              diagnostics.Add(mpnDiagnosticType.Warning, field.Name + " has the same name as another field when exported to the 20/20");
            }
          }
        }
        catch { }
      }
    }

    /// <summary>
    /// The first grower stored for a key is kept; the work item receives that stored name.
    /// </summary>
    private void AddGrower(mpnResourceDataSet.BusinessRow grower, mpnVRAWorkItem item)
    {
      if (!this._clients.Contains(grower.Key))
      {
        this._clients.Add(new Client(grower.Key, grower.Name));
      }

      if (item != null)
      {
        item.GrowerName = this._clients[grower.Key].Name;
      }
    }

    /// <summary>
    /// Each farm also stores its business name alongside its own.
    /// </summary>
    private void AddFarm(mpnResourceDataSet.FarmRow farm, mpnVRAWorkItem item)
    {
      if (!this._farms.Contains(farm.Key))
      {
        this._farms.Add(new Farm(farm.Key, farm.Name, farm.BusinessRow.Name));
      }

      if (item != null)
      {
        item.FarmName = this._farms[farm.Key].Name;
      }
    }

    /// <summary>
    /// A field already stored under its key writes no new shapefile, but the work item still gets
    /// its field name below.
    /// </summary>
    private void AddField(mpnResourceDataSet.FieldRow field, int fieldNumber, mpnVRAWorkItem item, mpnDiagnostics diagnostics)
    {
      if (!this._fields.Contains(field.Key))
      {
        fieldNumber = ++this._fieldNumber;
        string name = field.Name;
        // The exported name is cut to 30 characters and passed through the field factory, while
        // the shapefile attributes and folder name use the raw names.
        name = GetSafeName(name, this._uniqueFieldNameFactory);

        bool truncated = false;
        // For example, a 70-character business_farm_field string keeps its first 61 characters
        // before .shp is appended.
        string folderName = field.FarmRow.BusinessRow.Name + "_" + field.FarmRow.Name + "_" + field.Name;
        folderName = folderName.AsValidFilename(true);
        string outputPath = Path.Combine(this._writer.OutputPath, DATA_FOLDER_NAME);
        string fullFileName = Path.Combine(outputPath, folderName.Length > 61 ? folderName.Substring(0, 61) : folderName);
        // truncated is never set true, so each Field gets an empty string as its last argument.
        mpnGISVectorFeature feature;

        try
        {
          mpnGISVectorFeatureSet vectorFeatureSet = new mpnGISVectorFeatureSet();
          vectorFeatureSet.Attributes.AddGroupAttribute(BUSINESS_NAME, 64);
          vectorFeatureSet.Attributes.AddGroupAttribute(FARM_NAME, 64);
          vectorFeatureSet.Attributes.AddGroupAttribute(FIELD_NAME, 64);

          feature = vectorFeatureSet.AddFeature(field.Boundary.Geometry);
          feature[BUSINESS_NAME] = field.FarmRow.BusinessRow.Name;
          feature[FARM_NAME] = field.FarmRow.Name;
          feature[FIELD_NAME] = field.Name;

          // If writing fails, the field is never added to _fields, so a later call tries it again.
          mpnShapefileWriter.Write(fullFileName + ".shp", vectorFeatureSet);

          this._fields.Add(new Field(field.Key, name, fieldNumber, field.FarmRow.BusinessRow.Name, field.FarmRow.Name, (double)field.ReportedArea, truncated ? folderName.Length > 61 ? folderName.Substring(0, 61) : folderName : ""));

          this.AddFieldViewDomain(field);

          // A field with a single crop zone is exported only as the field, so that crop zone key
          // is not found at the end of this method.
          if (field.GetCropZoneRows().Count() > 1)
          {
            // write a shapefile for each cropzone in this field
            foreach (mpnResourceDataSet.CropZoneRow cropzone in field.GetCropZoneRows())
            {
              if (!this._fields.Contains(cropzone.Key))
              {
                fieldNumber = ++this._fieldNumber;
                // Crop zones are stored under their own key and named field_zone before
                // shortening, so a work item whose domain is a crop zone resolves to its entry.
                string cropZoneName = cropzone.FieldRow.Name + "_" + cropzone.Name;
                cropZoneName = GetSafeName(cropZoneName, this._uniqueFieldNameFactory);

                truncated = false;
                folderName = cropzone.FieldRow.FarmRow.BusinessRow.Name + "_" + cropzone.FieldRow.FarmRow.Name + "_" + cropzone.FieldRow.Name + "_" + cropzone.Name;
                folderName = folderName.AsValidFilename(true);
                fullFileName = Path.Combine(outputPath, folderName.Length > 61 ? folderName.Substring(0, 61) : folderName);

                vectorFeatureSet = new mpnGISVectorFeatureSet();
                vectorFeatureSet.Attributes.AddGroupAttribute(BUSINESS_NAME, 64);
                vectorFeatureSet.Attributes.AddGroupAttribute(FARM_NAME, 64);
                vectorFeatureSet.Attributes.AddGroupAttribute(FIELD_NAME, 64);

                feature = vectorFeatureSet.AddFeature(cropzone.Boundary.Geometry);
                feature[BUSINESS_NAME] = cropzone.FieldRow.FarmRow.BusinessRow.Name;
                feature[FARM_NAME] = cropzone.FieldRow.FarmRow.Name;
                feature[FIELD_NAME] = cropzone.FieldRow.Name + "_" + cropzone.Name;

                mpnShapefileWriter.Write(fullFileName + ".shp", vectorFeatureSet);

                this._fields.Add(new Field(cropzone.Key, cropZoneName, fieldNumber, cropzone.FieldRow.FarmRow.BusinessRow.Name, cropzone.FieldRow.FarmRow.Name, (double)cropzone.ReportedArea, truncated ? folderName.Length > 61 ? folderName.Substring(0, 61) : folderName : ""));
                AddFieldViewDomain(cropzone);
              }
            }
          }
        }
        catch (Exception ex)
        {
          // A failure on any crop zone also lands here; the field and any crop zones added before
          // the failure remain.
          diagnostics.Add(mpnDiagnosticType.Warning, $"Field '{field.Name}' was left out of the setup files: {ex.Message}");
        }
      }

      if (item != null)
      {
        // The lookup uses the work item's domain key, which may be a crop zone key; when it is not
        // stored, FieldName is left as it was.
        if (this._fields.Contains(item.DomainKey))
        {
          item.FieldName = this._fields[item.DomainKey].Name;
        }
      }
    }

    /// <summary>
    /// FieldView entries keep the full names and the WKT boundary, and rows without geometry are
    /// skipped; any row that is not a crop zone is treated as a field.
    /// </summary>
    private void AddFieldViewDomain(ResDomains.ImpnDomainRow domain)
    {
      if (domain is mpnResourceDataSet.CropZoneRow)
      {
        mpnResourceDataSet.CropZoneRow cropzone = domain as mpnResourceDataSet.CropZoneRow;

        if (cropzone.Boundary.HasGeometry)
        {
          FieldViewSetupDomain fieldViewDomain = new FieldViewSetupDomain
          {
            GrowerName = cropzone.FieldRow.FarmRow.BusinessRow.Name,
            FarmName = cropzone.FieldRow.FarmRow.Name,
            FieldName = $"{cropzone.FieldRow.Name}_{cropzone.Name}",
            Acres = (double)cropzone.ReportedArea,
            Source = "TorraNor",
            BoundaryWKT = cropzone.Boundary.Geometry.Wkt
          };
          this._fieldViewDomains.Values.Add(fieldViewDomain);
        }
      }
      else
      {
        mpnResourceDataSet.FieldRow field = domain as mpnResourceDataSet.FieldRow;

        if (field.Boundary.HasGeometry)
        {
          FieldViewSetupDomain fieldViewDomain = new FieldViewSetupDomain
          {
            GrowerName = field.FarmRow.BusinessRow.Name,
            FarmName = field.FarmRow.Name,
            FieldName = field.Name,
            Acres = (double)field.ReportedArea,
            Source = "TorraNor",
            BoundaryWKT = field.Boundary.Geometry.Wkt
          };
          this._fieldViewDomains.Values.Add(fieldViewDomain);
        }
      }
    }

    /// <summary>
    /// Clients, farms and fields are written in that order, and only a field failure is reported as
    /// an error.
    /// </summary>
    private void WriteDomains(StreamWriter sw, Clients clients, Farms farms, Fields fields, mpnDiagnostics diagnostics)
    {
      // Write the clients
      if (!clients.WriteClients(sw)) diagnostics.Add(mpnDiagnosticType.Warning, "Clients failed to export");

      if (!farms.WriteFarms(sw)) diagnostics.Add(mpnDiagnosticType.Warning, "Farms failed to export");

      // Write the Fields
      if (!fields.WriteFields(sw)) diagnostics.Add(mpnDiagnosticType.Error, "Fields failed to export");
    }

    private void AddCrop(mpnResourceDataSet.CropRow crop)
    {
      // The crop name is cut to 16 characters before the factory, so the 30-character limit in
      // GetSafeName never applies here.
      string name = crop.Name.Length > 16 ? crop.Name.Substring(0, 16) : crop.Name;
      name = GetSafeName(name, this._uniqueCropNameFactory);

      // The factory is called even for a key already mapped; _cropNames keeps the first name,
      // while _crops gets the name returned on each call.
      if (!this._cropNames.ContainsKey(crop.CropKey))
      {
        this._cropNames.Add(crop.CropKey, name);
      }

      this._crops.Add(name);
    }

    private void AddProduct(mpnProductDataSet.ProductsRow product)
    {
      // Only products whose category is Seed are exported; all others are ignored.
      if (product.ProductCategoriesRow.ProductType == (int)CDDomains.SetupConstants.ProductType.Seed)
      {
        if (!this._products.Contains(product.ProductKey))
        {
          string name = GetSafeName(product.Name, this._uniqueProductNameFactory);
          // The 20-character cut comes after the factory, so the name it returned may be shortened
          // further.
          name = name.Length > 20 ? name.Substring(0, 20) : name;

          if (!product.IsCropKeyNull() && this._cropNames.ContainsKey(product.CropKey))
          {
            this._products.Add(new SetupProduct(product.ProductKey, this._cropNames[product.CropKey], name));
          }
          else
          {
            // In AddResources this exception ends the current pass and is recorded as an error by
            // its catch.
            throw new InvalidOperationException("Product Error: " + name + " does not have a valid crop assigned.");
          }
        }
      }
    }

    private static string GetSafeName(string name, mpnUniqueNameFactory factory)
    {
      // For example, a 45-character name becomes its first 30 characters, and a name of 30 or
      // fewer is kept whole.
      string safeName = name.Substring(0, name.Length > 30 ? 30 : name.Length);

      // Without a factory the shortened name is returned as is.
      if (factory != null)
        safeName = factory.GetUniqueName(safeName);
      return safeName;
    }

    #endregion
  }
}
