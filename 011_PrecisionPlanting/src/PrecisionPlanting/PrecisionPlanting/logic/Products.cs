using System;
using System.IO;

namespace TorraNor.LandeFen.CardManagers.PrecisionPlanting
{
    public class Products : System.Collections.ObjectModel.KeyedCollection<Guid, Product>
    {
        /// <summary>
        /// Each row fills crop and hybrid name, leaves size and shape empty, and uses the fixed lot
        /// "Lot# 1", keeping the five header columns. Always returns true.
        /// </summary>
        public bool WriteProducts(StreamWriter sw)
        {
            sw.WriteLine("[Seed Hybrid Configurations]");
            sw.WriteLine("seed_hybrid_crop_name\tseed_hybrid_name\tseed_hybrid_size\tseed_hybrid_shape\tseed_hybrid_lot_number\t");

            foreach (Product product in this)
            {
                sw.WriteLine(product.CropName + "\t" + product.Name + "\t" + "\t" + "\t" + "Lot# 1" + "\t");
            }

            return true;
        }
        /// <summary>
        /// Keyed by Key, so a duplicate key on Add throws.
        /// </summary>
        protected override Guid GetKeyForItem(Product item)
        {
            return item.Key;
        }
    }

    public class Product
    {
        string _name = string.Empty;
        string _cropName = string.Empty;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="key"></param>
        /// <param name="cropname"></param>
        /// <param name="name"></param>
        public Product(Guid key, string cropname, string name)
        {
            CropName = cropname;
            Name = name;
            Key = key;
        }

        /// <summary>
        /// The globally unique identifier key for this product
        /// </summary>
        public Guid Key { get; private set; }

        /// <summary>
        /// The unique name of the product (pilot file maximum length is 30 characters)
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }

            set
            {
                // Cut to 30 characters. A null value throws. CropName is stored uncut.
                _name = value.Length > 30 ? value.Substring(0, 30) : value;
            }
        }
        /// <summary>
        /// THe crop name
        /// </summary>
        public string CropName
        {
            get
            {
                return _cropName;
            }

            set
            {
                _cropName = value;
            }
        }
    }
}
