/*
 * Holds seed hybrids, one per product key (adding a duplicate key throws), and writes them as the
 * tab-separated "[Seed Hybrid Configurations]" section: a header row, then one row per hybrid with
 * crop and name, empty size and shape, and a fixed lot number.
 */
using System;
using System.IO;

namespace TorraNor.LandeFen.CardManagers.Climate
{
  /// <summary>The seed hybrids of a 20/20 setup, by product key.</summary>
  public class SetupProducts : System.Collections.ObjectModel.KeyedCollection<Guid, SetupProduct>
  {
    public bool WriteProducts(StreamWriter sw)
    {
      sw.WriteLine("[Seed Hybrid Configurations]");
      sw.WriteLine("seed_hybrid_crop_name\tseed_hybrid_name\tseed_hybrid_size\tseed_hybrid_shape\tseed_hybrid_lot_number\t");

      foreach (SetupProduct product in this)
      {
        sw.WriteLine(product.CropName + "\t" + product.Name + "\t" + "\t" + "\t" + "Lot# 1" + "\t");
      }

      return true;
    }

    protected override Guid GetKeyForItem(SetupProduct item)
    {
      return item.Key;
    }
  }
}
