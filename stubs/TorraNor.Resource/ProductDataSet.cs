// Stand-in for the LandeFen host: TorraNor.Resource.Data.mpnProductDataSet, the program's products with their form, type, crop and the unit of their application rate.
using System;
using System.Collections.Generic;
using System.Linq;
using TorraNor.Utilities.Data;

namespace TorraNor.Resource.Data
{
    public class mpnProductDataSet
    {
        public ProductsDataTable Products { get; } = new ProductsDataTable();

        public class ProductsRow
        {
            public Guid ProductKey { get; set; }
            public string Name { get; set; }
            /// <summary>The unit the controller applies the product in, such as "lb/ac" or "kg/ha"; null when unknown.</summary>
            public string AppRateUnit { get; set; }
            public mpnProductForm ProductForm { get; set; }
            public mpnProductType ProductType { get; set; }
            /// <summary>The crop of a seed; empty when none.</summary>
            public Guid CropKey { get; set; }

            public bool IsCropKeyNull() => CropKey == Guid.Empty;
        }

        public class ProductsDataTable : List<ProductsRow>
        {
            public ProductsRow FindByProductKey(Guid key) => this.FirstOrDefault(r => r.ProductKey == key);
        }
    }
}
