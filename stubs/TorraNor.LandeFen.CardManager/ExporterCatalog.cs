// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager.Exporter, the keyed entities of an export request, adding its growers
// and farms, finding its fields by key, and the products of a mix from the members of its default lot.
using System;
using System.Collections.Generic;
using System.Linq;
using TorraNor.Resource.Data;

namespace TorraNor.LandeFen.CardManager.Exporter
{
    /// <summary>An entity of the export request: its key and the program's row behind it.</summary>
    public interface KeyedEntity
    {
        Guid Key { get; }
        object SourceObject { get; }
    }

    public partial class Export
    {
        /// <summary>The catalog's grower of the grower's key, added the first time.</summary>
        public Grower GetOrAddGrower(Grower grower)
        {
            Grower catalogGrower = ResourceCatalog.Growers.FirstOrDefault(g => g.Key == grower.Key);
            if (catalogGrower == null)
                ResourceCatalog.Growers.Add(catalogGrower = grower);
            return catalogGrower;
        }

        /// <summary>The grower's farm of the farm's key, added (with the grower) the first time.</summary>
        public Farm GetOrAddFarm(Farm farm, Grower grower)
        {
            Grower catalogGrower = GetOrAddGrower(grower);
            Farm catalogFarm = catalogGrower.Farms.FirstOrDefault(f => f.Key == farm.Key);
            if (catalogFarm == null)
                catalogGrower.Farms.Add(catalogFarm = farm);
            return catalogFarm;
        }
    }

    public static class ExportCatalogExtensions
    {
        /// <summary>The catalog's field (or crop zone) of that key, or null.</summary>
        public static Field GetFieldByKey(this ResourceCatalog catalog, Guid key)
        {
            return catalog.Growers.SelectMany(g => g.Farms).SelectMany(f => f.Fields).FirstOrDefault(f => f.Key == key);
        }

        /// <summary>Makes the mix's components the products (of those given) of the lot members, each with the member's quantity.</summary>
        public static void SetProductMixData(this Product mix, IEnumerable<Product> products, IEnumerable<mpnProductDataSet.ProductLotMembersRow> members)
        {
            mix.MixComponents.Clear();
            foreach (mpnProductDataSet.ProductLotMembersRow member in members)
            {
                Product product = products.FirstOrDefault(p => p.Key == member.ProductKey);
                if (product != null)
                    mix.MixComponents.Add(new Product((mpnProductDataSet.ProductsRow)product.SourceObject, product.SeedCrop) { Quantity = member.Quantity, QuantityUnit = member.QuantityUnit });
            }
        }
    }
}
