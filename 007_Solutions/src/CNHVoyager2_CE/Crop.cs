/*
 * Holds a fixed lookup table of crop definitions keyed by an integer ID. Crop is a read-only
 * record whose fields are set once in its constructor. Crops fills a private list with every entry
 * when it is constructed, and its indexer scans that list in insertion order for a matching
 * CropID. Each new Crops instance rebuilds the whole list. Lookups compare only the ID, so entries
 * with repeated names are still told apart by their IDs.
 */
using System.Collections.Generic;
using System.Linq;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    /// <summary>
    /// One crop's identity and its properties: Name, Type, Flow, TargetMC and LbsPerBu. Nothing
    /// changes after construction.
    /// </summary>
    internal class Crop
    {
        private readonly int _cropID;

        private readonly double _targetMC;

        private readonly double _lbsPerBu;

        /// <summary>
        /// These empty-string initialisers are always overwritten by the constructor, so a null
        /// argument is stored as null rather than "".
        /// </summary>
        private readonly string _name = "";

        private readonly string _type = "";

        private readonly string _flow = "";

        public Crop(int cropID, string name, string type, string flow, double targetMC, double lbsPerBu)
        {
            _cropID = cropID;
            _name = name;
            _type = type;
            _flow = flow;
            _targetMC = targetMC;
            _lbsPerBu = lbsPerBu;
        }

        public int CropID
        {
            get { return _cropID; }
        }

        public string Name
        {
            get { return _name; }
        }

        public string Type
        {
            get { return _type; }
        }

        public string Flow
        {
            get { return _flow; }
        }

        public double TargetMC
        {
            get { return _targetMC; }
        }

        public double LbsPerBu
        {
            get { return _lbsPerBu; }
        }
    }

    /// <summary>
    /// A lookup from CropID to Crop, backed by a list that is filled once per instance.
    /// </summary>
    internal class Crops
    {
        /// <summary>
        /// Returns the first entry whose CropID matches, or null when no entry has that ID. For
        /// example, 75 through 79 and 84 through 87 are not in the table, so this[76] is null.
        /// Because the list is searched in order, an earlier entry hides any later one with the
        /// same ID.
        /// </summary>
        public Crop this[int cropID]
        {
            get { return _crops.FirstOrDefault(c => c.CropID == cropID); }
        }

        /// <summary>
        /// Order matters here, because the indexer returns the first match in this list.
        /// </summary>
        private readonly List<Crop> _crops = new List<Crop>();

        /// <summary>
        /// Entries 0 to 53 carry a Type and non-zero TargetMC and LbsPerBu. Most entries from 55 to
        /// 83 have an empty Type with both numbers zero. Entries 88 to 99 have Flow "High", a
        /// TargetMC of 0 and a LbsPerBu of 100.
        /// </summary>
        public Crops()
        {
            // Worked lookup: this[1] walks past entry 0 and returns Corn, with Type "Corn", Flow
            // "High", TargetMC 15.5 and LbsPerBu 56.
            _crops.Add(new Crop(0, "Beans-Soybeans", "Beans", "Low", 13, 60));
            _crops.Add(new Crop(1, "Corn", "Corn", "High", 15.5, 56));
            _crops.Add(new Crop(2, "Wheat", "Cereal", "Low", 13.5, 60));
            _crops.Add(new Crop(3, "Oats", "Cereal", "Low", 14, 32));
            _crops.Add(new Crop(4, "Rye-Winter", "Cereal", "Low", 14, 56));
            _crops.Add(new Crop(5, "Barley-Winter", "Cereal", "Low", 14.5, 48));
            _crops.Add(new Crop(6, "Sorghum", "Cereal", "Low", 15.5, 56));
            _crops.Add(new Crop(7, "Popcorn", "Corn", "Low", 15.5, 100));
            _crops.Add(new Crop(8, "Beans-Edible", "Beans", "Low", 13, 60));
            _crops.Add(new Crop(9, "Corn2", "Corn", "High", 15.5, 56));
            _crops.Add(new Crop(10, "Canola", "Cereal", "Low", 8.5, 50));
            _crops.Add(new Crop(11, "Rice", "Cereal", "Low", 14, 45));
            _crops.Add(new Crop(12, "Sunflowers", "Cereal", "Low", 10, 100));
            _crops.Add(new Crop(13, "Maize CCM", "Corn", "High", 15.5, 56));
            _crops.Add(new Crop(14, "Maize", "Corn", "High", 15.5, 56));
            _crops.Add(new Crop(15, "Grains-Other", "Other", "Low", 14, 40));
            _crops.Add(new Crop(16, "Alfalfa", "Grass", "Low", 14, 60));
            _crops.Add(new Crop(17, "Barley-Fall", "Cereal", "Low", 14.5, 48));
            _crops.Add(new Crop(18, "Barley-Spring", "Cereal", "Low", 14.5, 48));
            _crops.Add(new Crop(19, "Beans-Adzuki", "Beans", "Low", 13, 60));
            _crops.Add(new Crop(20, "Beans-Faber", "Cereal", "Low", 13, 60));
            _crops.Add(new Crop(21, "Beans-Field", "Beans", "Low", 13, 60));
            _crops.Add(new Crop(22, "Buckwhea", "Cereal", "Low", 13, 44));
            _crops.Add(new Crop(23, "Borage", "Grass", "Low", 14, 60));
            _crops.Add(new Crop(24, "Clover-Crimson", "Grass", "Low", 14, 60));
            _crops.Add(new Crop(25, "Clover-White", "Grass", "Low", 14, 60));
            _crops.Add(new Crop(26, "Flax \tOil", "Cereal", "Low", 10, 60));
            _crops.Add(new Crop(27, "Grass-Bent", "Grass", "Low", 14, 14));
            _crops.Add(new Crop(28, "Grass-Blue", "Grass", "Low", 14, 14));
            _crops.Add(new Crop(29, "Grass-Red Fescue", "Grass", "Low", 14, 14));
            _crops.Add(new Crop(30, "Grass-Orchard", "Grass", "Low", 14, 14));
            _crops.Add(new Crop(31, "Lentils", "Beans", "Low", 14, 60));
            _crops.Add(new Crop(32, "Grass", "Grass", "Low", 14, 14));
            _crops.Add(new Crop(33, "Ryegrass-Annual", "Grass", "Low", 14, 56));
            _crops.Add(new Crop(34, "Lupins", "Beans", "Low", 13, 60));
            _crops.Add(new Crop(35, "Meadowfoam", "Grass", "Low", 12, 60));
            _crops.Add(new Crop(36, "Millet", "Cereal", "Low", 13, 50));
            _crops.Add(new Crop(37, "Mustard", "Cereal", "Low", 10, 55));
            _crops.Add(new Crop(38, "Peanuts", "Cereal", "Low", 10, 45));
            _crops.Add(new Crop(39, "Peas-Chick", "Beans", "Low", 13, 60));
            _crops.Add(new Crop(40, "Peas-Field", "Beans", "Low", 13, 60));
            _crops.Add(new Crop(41, "Rape Seed", "Cereal", "Low", 8.5, 60));
            _crops.Add(new Crop(42, "Rice-Wild", "Cereal", "Low", 14, 45));
            _crops.Add(new Crop(43, "Ryegrass-Per", "Grass", "Low", 14, 56));
            _crops.Add(new Crop(44, "Rye-Spring", "Cereal", "Low", 14, 56));
            _crops.Add(new Crop(45, "Safflower", "Cereal", "Low", 8, 38));
            _crops.Add(new Crop(46, "Triticale", "Cereal", "Low", 14, 50));
            _crops.Add(new Crop(47, "Wheat-Durum", "Cereal", "Low", 13.5, 60));
            _crops.Add(new Crop(48, "Wheat-Spring", "Cereal", "Low", 13.5, 60));
            _crops.Add(new Crop(49, "Wheat-Winter", "Cereal", "Low", 13.5, 60));
            // IDs 50, 51 and 59 all have the name "Cotton". Callers that need a particular record
            // must look it up by ID, since the name does not single one out.
            _crops.Add(new Crop(50, "Cotton", "Cotton", "Low", 33, 32));
            _crops.Add(new Crop(51, "Cotton", "Cotton", "Low", 33, 32));
            _crops.Add(new Crop(52, "Cotton 3", "Cotton", "Low", 33, 32));
            _crops.Add(new Crop(53, "Cotton 4", "Cotton", "Low", 33, 32));
            // Two entries use ID 54. The indexer always returns this first one, with Type "None"
            // and both numbers 1, so the entry below with an empty Type and zeros is never
            // returned by this[54].
            _crops.Add(new Crop(54, "None", "None", "Low", 1, 1));
            _crops.Add(new Crop(54, "None", "", "Low", 0, 0));
            // Code that divides by LbsPerBu or relies on TargetMC gets zero for these entries, so
            // it must handle the zero itself.
            _crops.Add(new Crop(55, "Beans-Broad", "", "Low", 0, 0));
            _crops.Add(new Crop(56, "Berries", "", "Low", 0, 0));
            _crops.Add(new Crop(57, "Bulbs", "", "Low", 0, 0));
            _crops.Add(new Crop(58, "Cabbage", "", "Low", 0, 0));
            _crops.Add(new Crop(59, "Cotton", "", "Low", 0, 0));
            _crops.Add(new Crop(60, "Fruit-Misc", "", "Low", 0, 0));
            _crops.Add(new Crop(61, "Grapes", "", "Low", 0, 0));
            _crops.Add(new Crop(62, "Hay & Forage", "", "Low", 0, 0));
            _crops.Add(new Crop(63, "Hemp", "", "Low", 0, 0));
            _crops.Add(new Crop(64, "Horseradish", "", "Low", 0, 0));
            _crops.Add(new Crop(65, "Lettuce", "", "Low", 0, 0));
            _crops.Add(new Crop(66, "Melons", "", "Low", 0, 0));
            _crops.Add(new Crop(67, "Nuts", "", "Low", 0, 0));
            _crops.Add(new Crop(68, "Onions", "", "Low", 0, 0));
            _crops.Add(new Crop(69, "Peas-Pigeon", "", "Low", 0, 0));
            _crops.Add(new Crop(70, "Potatoes", "", "Low", 0, 0));
            _crops.Add(new Crop(71, "Spices", "", "Low", 0, 0));
            _crops.Add(new Crop(72, "Sugar Beets", "", "Low", 0, 0));
            _crops.Add(new Crop(73, "Sugar Cane", "", "Low", 0, 0));
            _crops.Add(new Crop(74, "Tomatoes", "", "Low", 0, 0));
            // The table jumps from 74 to 80 here, so lookups for IDs 75 to 79 return null.
            _crops.Add(new Crop(80, "SugarCane", "", "Low", 0, 0));
            _crops.Add(new Crop(81, "GreenCane", "", "Low", 0, 0));
            _crops.Add(new Crop(82, "BurntCane", "", "Low", 0, 0));
            _crops.Add(new Crop(83, "SeedCane", "", "Low", 0, 0));
            // From here on Flow is "High" but Type is empty and TargetMC is 0. Code that groups
            // crops by Type therefore cannot place these entries with the "Corn" or "Grass"
            // records above.
            _crops.Add(new Crop(88, "Maize Long", "", "High", 0, 100));
            _crops.Add(new Crop(89, "Maize Short", "", "High", 0, 100));
            _crops.Add(new Crop(90, "Grass Wet", "", "High", 0, 100));
            _crops.Add(new Crop(91, "Grass Half Dry", "", "High", 0, 100));
            _crops.Add(new Crop(92, "Grass Dry", "", "High", 0, 100));
            _crops.Add(new Crop(93, "Alfalfa", "", "High", 0, 100));
            _crops.Add(new Crop(94, "Whole Crop Wet", "", "High", 0, 100));
            _crops.Add(new Crop(95, "Whole Crop Dry", "", "High", 0, 100));
            _crops.Add(new Crop(96, "CCM (Corn Cob Mix)", "", "High", 0, 100));
            _crops.Add(new Crop(97, "Miscanthus", "", "High", 0, 100));
            _crops.Add(new Crop(98, "Wood", "", "High", 0, 100));
            _crops.Add(new Crop(99, "Sweet Sorghum", "", "High", 0, 100));
        }
    }
}
