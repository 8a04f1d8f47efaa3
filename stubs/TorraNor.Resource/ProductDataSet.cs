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
        /// <summary>The products of the mixes: each member of a mix's lot.</summary>
        public ProductLotMembersDataTable ProductLotMembers => _productLotMembers ??= new ProductLotMembersDataTable(this);
        private ProductLotMembersDataTable _productLotMembers;

        /// <summary>The lot members: adding one ties it to the data set, for the lot of its product.</summary>
        public class ProductLotMembersDataTable : List<ProductLotMembersRow>
        {
            private readonly mpnProductDataSet _dataSet;

            public ProductLotMembersDataTable(mpnProductDataSet dataSet)
            {
                _dataSet = dataSet;
            }

            public new void Add(ProductLotMembersRow row)
            {
                row.DataSet = _dataSet;
                base.Add(row);
            }
        }

        /// <summary>A lot of a product; a product's default lot is keyed as the product.</summary>
        public class ProductLotsRow
        {
            public Guid ProductLotKey { get; set; }
            public ProductsRow Product { get; set; }
        }

        /// <summary>A product of a mix (the parent lot) and its amount per unit of the mix.</summary>
        public class ProductLotMembersRow
        {
            public Guid ParentProductLotKey { get; set; }
            public Guid ProductKey { get; set; }
            public double Quantity { get; set; }
            public string QuantityUnit { get; set; }
            internal mpnProductDataSet DataSet { get; set; }
            /// <summary>The member's lot: its product's default lot.</summary>
            public ProductLotsRow ProductLotsRowByProductLot_ChildProductLotMember => DataSet?.Products.FindByProductKey(ProductKey)?.DefaultProductLot;
        }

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
            public ProductCategoriesRow ProductCategoriesRow => new ProductCategoriesRow(ProductType);
            public ProductLotsRow DefaultProductLot => new ProductLotsRow { ProductLotKey = ProductKey, Product = this };
            /// <summary>The product's EPA registration number; null when it has none.</summary>
            public string EPARegistrationID { get; set; }
            public bool IsEPARegistrationIDNull() => EPARegistrationID == null;
            /// <summary>The maker; null when unknown.</summary>
            public ManufacturerRow ManufacturerRow { get; set; }
        }

        public class ManufacturerRow
        {
            public string Name { get; set; }
        }

        public class ProductsDataTable : List<ProductsRow>
        {
            public ProductsRow FindByProductKey(Guid key) => this.FirstOrDefault(r => r.ProductKey == key);

            /// <summary>The product of that name, or whose maker's name and name ("Maker Name") are it; null when none.</summary>
            public ProductsRow FindByNameOrNameIncludingManufacturer(string name)
            {
                return this.FirstOrDefault(r => r.Name == name) ?? this.FirstOrDefault(r => r.ManufacturerRow != null && r.ManufacturerRow.Name + " " + r.Name == name);
            }
            public IEnumerable<ProductsRow> Rows => this;
        }
    }
}
