// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager.Exporter, the export request (growers, farms, fields, products and prescriptions) a card exporter writes to a card.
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
        mpnDiagnostics Initialize(bool requestIsPrepopulated = true);
        mpnDiagnostics Execute();
        mpnDiagnostics Complete();
    }

    public class Export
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
                Prescriptions.Clear();
            }
        }

        /// <summary>The field of the catalog with the field's key, added with its farm and grower when not there yet.</summary>
        public Field GetOrAddField(Field field, Farm farm, Grower grower)
        {
            Grower catalogGrower = ResourceCatalog.Growers.FirstOrDefault(g => g.Key == grower.Key);
            if (catalogGrower == null)
                ResourceCatalog.Growers.Add(catalogGrower = grower);
            Farm catalogFarm = catalogGrower.Farms.FirstOrDefault(f => f.Key == farm.Key);
            if (catalogFarm == null)
                catalogGrower.Farms.Add(catalogFarm = farm);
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
        /// <summary>The field or crop zone row.</summary>
        public object SourceObject { get; }
    }

    public class FieldTask
    {
        public FieldTask(mpnResourceDataSet.TaskRow row)
        {
            Key = row.TaskKey;
            Name = row.Name;
        }

        public Guid Key { get; }
        public string Name { get; }
    }

    public class Product
    {
        public Product(mpnProductDataSet.ProductsRow row)
        {
            Key = row.ProductKey;
            Name = row.Name;
        }

        public Guid Key { get; }
        public string Name { get; }
    }

    /// <summary>A prescription: its zones and rates, the products of its rate columns, and the file to write.</summary>
    public class Rx
    {
        public string Name { get; set; }
        public string DesiredFileName { get; set; }
        public mpnGISFeatureSet SourceFeatureSet { get; set; }
        public Guid? TaskKey { get; set; }
        public Guid FieldKey { get; set; }
        public List<RxAttribute> Attributes { get; } = new List<RxAttribute>();
        /// <summary>The feature sets written for this prescription.</summary>
        public List<mpnGISFeatureSet> Outputs { get; } = new List<mpnGISFeatureSet>();

        public void AddOutput(mpnGISFeatureSet featureSet)
        {
            Outputs.Add(featureSet);
        }
    }

    public class RxAttribute
    {
        public Product Product { get; set; }
    }
}
