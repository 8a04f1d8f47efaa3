// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager.Exporter, the export request (growers, farms, fields, crops, tasks, products and prescriptions) a card exporter writes to a card.
using System;
using System.Collections.Generic;
using System.Linq;
using TorraNor.Geometry;
using TorraNor.GIS.Data;
using TorraNor.Resource.Data;
using TorraNor.Resource.Interfaces.Domains;
using TorraNor.Utilities;

namespace TorraNor.LandeFen.CardManager.Exporter
{
    /// <summary>Writes an export request to a card: Initialize, Execute, then Complete.</summary>
    public interface ICardExporter
    {
        Export Export { get; }
        /// <summary>The card folder.</summary>
        string OutputPath { get; }
        mpnDiagnostics Initialize(bool requestIsPrepopulated = true);
        mpnDiagnostics Execute();
        mpnDiagnostics Complete();
    }

    public partial class Export
    {
        public ResourceCatalog ResourceCatalog { get; } = new ResourceCatalog();
        public List<Rx> Prescriptions { get; } = new List<Rx>();

        /// <summary>A request that is not prepopulated starts empty.</summary>
        public void Initialize(bool requestIsPrepopulated)
        {
            if (!requestIsPrepopulated)
            {
                ResourceCatalog.Growers.Clear();
                ResourceCatalog.Products.Clear();
                ResourceCatalog.Crops.Clear();
                ResourceCatalog.Tasks.Clear();
                Prescriptions.Clear();
            }
        }

        public void AddCrop(Crop crop)
        {
            if (!ResourceCatalog.Crops.Any(c => c.Key == crop.Key))
                ResourceCatalog.Crops.Add(crop);
        }

        public void AddTask(FieldTask task)
        {
            if (!ResourceCatalog.Tasks.Any(t => t.Key == task.Key))
                ResourceCatalog.Tasks.Add(task);
        }

        /// <summary>The field of the catalog with the field's key, added with its farm and grower when not there yet.</summary>
        public Field GetOrAddField(Field field, Farm farm, Grower grower)
        {
            Farm catalogFarm = GetOrAddFarm(farm, grower);
            Field catalogField = catalogFarm.Fields.FirstOrDefault(f => f.Key == field.Key);
            if (catalogField == null)
                catalogFarm.Fields.Add(catalogField = field);
            return catalogField;
        }

        /// <summary>Adds the product unless the catalog has one of its key.</summary>
        public void AddProduct(Product product)
        {
            if (!ResourceCatalog.Products.Any(p => p.Key == product.Key))
                ResourceCatalog.Products.Add(product);
        }
    }

    public class ResourceCatalog
    {
        public List<Grower> Growers { get; } = new List<Grower>();
        public List<Product> Products { get; } = new List<Product>();
        public List<Crop> Crops { get; } = new List<Crop>();
        public List<FieldTask> Tasks { get; } = new List<FieldTask>();

        /// <summary>The grower holding the field (of its key), or null.</summary>
        public Grower GetGrowerByField(Field field)
        {
            return Growers.FirstOrDefault(g => g.Farms.Any(f => f.Fields.Any(x => x.Key == field.Key)));
        }

        public Farm GetFarmByField(Field field)
        {
            return Growers.SelectMany(g => g.Farms).FirstOrDefault(f => f.Fields.Any(x => x.Key == field.Key));
        }
    }

    public class Grower
    {
        public Grower(mpnResourceDataSet.BusinessRow row)
        {
            Key = row.Key;
            Name = row.Name;
        }

        public Guid Key { get; }
        public string Name { get; }
        public List<Farm> Farms { get; } = new List<Farm>();
    }

    public class Farm
    {
        public Farm(mpnResourceDataSet.FarmRow row)
        {
            Key = row.Key;
            Name = row.Name;
        }

        public Guid Key { get; }
        public string Name { get; }
        public List<Field> Fields { get; } = new List<Field>();
    }

    /// <summary>A field of the card: a field or a crop zone, under the name the writer gives it.</summary>
    public class Field
    {
        public Field(ImpnDomainRow source, string name, mpnRegion boundary)
        {
            Key = source.Key;
            Name = name;
            BoundaryGeometry = boundary;
            SourceObject = source;
        }

        public Guid Key { get; }
        public string Name { get; }
        public mpnRegion BoundaryGeometry { get; }
        /// <summary>The acres of the boundary; 0 without one.</summary>
        public double ReportedAcres => BoundaryGeometry?.Acres ?? 0d;
        /// <summary>The field or crop zone row.</summary>
        public object SourceObject { get; }
    }

    /// <summary>The task of a work order; without a task row, a task of no name.</summary>
    public class FieldTask
    {
        public FieldTask(mpnResourceDataSet.TaskRow row)
        {
            Key = row?.TaskKey ?? Guid.Empty;
            Name = row?.Name;
        }

        public Guid Key { get; }
        public string Name { get; }
    }

    public partial class Crop : KeyedEntity
    {
        public Crop()
        {
        }

        public Crop(mpnResourceDataSet.CropRow row)
        {
            Key = row.CropKey;
            Name = row.Name;
            SourceObject = row;
        }

        public Guid Key { get; set; }
        public string Name { get; set; }
        /// <summary>The crop row, or null.</summary>
        public object SourceObject { get; set; }
    }

    /// <summary>The state a product is applied in; the program's forms map to these by name.</summary>
    public enum ProductForm
    {
        Unspecified,
        Solid,
        Dry = Solid,
        Liquid,
        Gas,
        Seed,
        /// <summary>Neither solid, liquid nor gas: a product applied by count, as seed.</summary>
        Other = Seed,
    }

    public enum ProductType
    {
        Unspecified,
        Seed,
        Fertilizer,
        Chemical,
        Commodity,
        Mix,
        Spray = Chemical,
        ProductMix = Mix,
        ProductMixStatic = Mix,
        Pesticide = Chemical,
        ArbitraryProduct = Unspecified,
        Applicant = Chemical,
        Planter = Seed,
    }

    public partial class Product : KeyedEntity
    {
        public Product(mpnProductDataSet.ProductsRow row)
            : this(row, null)
        {
        }

        /// <summary>The product, with the crop of a seed.</summary>
        public Product(mpnProductDataSet.ProductsRow row, Crop crop)
        {
            Key = row.ProductKey;
            Name = row.Name;
            ProductForm = Enum.TryParse(row.ProductForm.ToString(), out ProductForm form) ? form : ProductForm.Unspecified;
            ProductType = Enum.TryParse(row.ProductType.ToString(), out ProductType type) ? type : ProductType.Unspecified;
            SeedCrop = crop;
            ApplicationUnit = row.AppRateUnit;
            SourceObject = row;
            GovernmentID = row.EPARegistrationID;
        }

        /// <summary>The products row.</summary>
        public object SourceObject { get; }

        public Guid Key { get; }
        public string Name { get; }
        public ProductForm ProductForm { get; }
        public ProductType ProductType { get; }
        public Crop SeedCrop { get; set; }
        /// <summary>The unit the product is applied in, such as "gal/ac"; null when unknown.</summary>
        public string ApplicationUnit { get; }
        /// <summary>Such as "Herbicide" for a spray; null when none.</summary>
        public string ProductSubType { get; set; }
        public string Manufacturer { get; set; }
        /// <summary>The products of a mix; none for a single product.</summary>
        public List<Product> MixComponents { get; } = new List<Product>();
        public Guid ProductKey => Key;
        /// <summary>The product's registration number (EPA); null when none.</summary>
        public string GovernmentID { get; set; }
        /// <summary>As a mix component: its amount per unit of the mix, and the unit of that amount.</summary>
        public double Quantity { get; set; }
        public string QuantityUnit { get; set; }
        /// <summary>0 when unknown.</summary>
        public double ProductDensity { get; set; }
        /// <summary>Such as "lb/gal"; null when unknown.</summary>
        public string ProductDensityUnit { get; set; }
    }

    /// <summary>A prescription: its zones and rates, the products of its rate columns, and the file to write.</summary>
    public partial class Rx
    {
        /// <summary>The prescription's key.</summary>
        public Guid Key { get; set; }
        public string Name { get; set; }
        public string DesiredFileName { get; set; }
        public mpnGISFeatureSet SourceFeatureSet { get; set; }
        public Guid? TaskKey { get; set; }
        public Guid FieldKey { get; set; }
        public Field Field { get; set; }
        public FieldTask Task { get; set; }
        public List<RxAttribute> Attributes { get; } = new List<RxAttribute>();
        /// <summary>The feature sets written for this prescription.</summary>
        public List<mpnGISFeatureSet> Outputs { get; } = new List<mpnGISFeatureSet>();

        public void AddOutput(mpnGISFeatureSet featureSet)
        {
            Outputs.Add(featureSet);
        }
    }

    /// <summary>A rate column of a prescription: its product, the unit of its rates, and what was written for it.</summary>
    public class RxAttribute
    {
        public RxAttribute()
        {
        }

        public RxAttribute(mpnVRAPrescribedProduct prescribedProduct, Product product, string rateUnit)
        {
            AttributeId = prescribedProduct.LayerAttribute;
            Product = product;
            RateUnit = rateUnit;
            DefaultRate = prescribedProduct.DefaultRate;
        }

        /// <summary>The name of the rate column.</summary>
        public string AttributeId { get; set; }
        public Product Product { get; set; }
        public string RateUnit { get; set; }
        /// <summary>The rate where a cell has none; null for the writer's choice.</summary>
        public double? DefaultRate { get; set; }
        /// <summary>The rate outside the field; null for none.</summary>
        public double? OutOfFieldRate { get; set; }
        /// <summary>The rate when the GPS is lost; null for the writer's choice.</summary>
        public double? LossOfGPSRate { get; set; }
        /// <summary>The file to write (without extension), or null for the product's name.</summary>
        public string DesiredFileName { get; set; }
        public RxAttributeOutput AttributeOutput { get; private set; }

        public void AddOutput(mpnGISFeatureSet featureSet)
        {
            AttributeOutput = new RxAttributeOutput { OutputFeatureSet = featureSet };
        }
    }

    public class RxAttributeOutput
    {
        public mpnGISFeatureSet OutputFeatureSet { get; set; }
        /// <summary>The file written.</summary>
        public string FinalPath { get; set; }
    }
}
