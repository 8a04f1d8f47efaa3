/*
 * Maps crop names given as free text to crop records that carry a legacy Tag and a GS2ID. The
 * GSCrops constructor fills the list in a fixed order through AddCrop. AddCrop gives each crop a
 * lookup key made from its name, and falls back to the full name when that key is already taken.
 * The three lookup methods lowercase the input and then call FindCrop on three forms of it,
 * stopping at the first hit: the whole text, the text cut at its first parenthesis, and that text
 * without a leading "grain ". They differ only in what they return: the crop or null, its Tag or
 * 0, or its GS2ID or 0.
 */
using System;
using System.Collections.Generic;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    /// <summary>
    /// This list is the same as the one in GS3_EventLoader.cs which is what
    /// we use in Task Manager to load GS data.
    /// Both classes need to be changed if new crops are added.
    /// </summary>
    /// <remarks></remarks>
    public class GSCrops : List<GSCrop>
    {
        /// <summary>
        /// Order matters here. AddCrop checks each new key against the crops already added, so the
        /// first crop whose name shortens to a given key owns that short key, and later ones keep
        /// their full name. For example "Corn (Wet)" gets the key "Corn", so "Corn (Euro)" keeps
        /// "Corn (Euro)"; likewise "Wheat (Durum)" takes "Wheat" and the other wheats keep their
        /// full names. Reordering these lines changes which crop a short input such as "wheat"
        /// finds.
        /// </summary>
        public GSCrops()
        {
            // Tag 0 is also what TextToLegacyID returns when nothing matches, so a miss and "None"
            // give the same result.
            AddCrop(0, 0, "None");
            AddCrop(1, 1, "Alfalfa");
            AddCrop(2, 2, "Barley");
            AddCrop(3, 3, "Edible Beans");
            AddCrop(4, 4, "Navy Beans");
            AddCrop(5, 5, "Canola");
            // The GS2ID leaves the running sequence here and again at Soybeans and Cotton, so a
            // GS2ID cannot be worked out from the Tag.
            AddCrop(6, 173, "Corn (Wet)");
            AddCrop(7, 6, "Flax");
            AddCrop(8, 7, "Grass Seeds");
            AddCrop(9, 8, "Lentils");
            AddCrop(10, 9, "Millet");
            AddCrop(11, 10, "Mustard");
            AddCrop(12, 11, "Oats");
            // There is no space before the parenthesis, but NameToKey cuts at '(' anyway, so the
            // key is "Peas"; "Peas (Field)" below then collides and keeps its full name.
            AddCrop(13, 12, "Peas(Black-Eyed)");
            AddCrop(14, 13, "Peas (Field)");
            AddCrop(15, 14, "Popcorn (Yellow)");
            AddCrop(16, 15, "Popcorn (White)");
            AddCrop(17, 16, "Rape Seed");
            AddCrop(18, 17, "Rice (Long)");
            AddCrop(19, 18, "Rice (Medium)");
            AddCrop(20, 19, "Rye");
            AddCrop(21, 20, "Safflower");
            AddCrop(22, 21, "Sorghum");
            // The lookups rewrite the input "soybean" to "soybeans" so that it reaches this
            // entry's key "Soybeans".
            AddCrop(23, 174, "Soybeans");
            AddCrop(24, 22, "Sunflower (Oil)");
            AddCrop(25, 23, "Sunflower(Stripe)");
            AddCrop(26, 24, "Wheat (Durum)");
            AddCrop(27, 25, "Wheat(Hrd Rd Spr)");
            AddCrop(28, 26, "Wheat(Hrd Rd Wtr)");
            AddCrop(29, 27, "Wheat(Sft Rd Wtr)");
            AddCrop(30, 28, "Wheat (White)");
            AddCrop(31, 29, "Chickpeas");
            AddCrop(32, 30, "Lupins");
            AddCrop(33, 31, "Barley (Euro Spr)");
            AddCrop(34, 32, "Barley (Euro Wtr)");
            AddCrop(35, 33, "Barley (Euro 6)");
            AddCrop(36, 34, "Corn (Euro)");
            AddCrop(37, 35, "Oats (Euro)");
            AddCrop(38, 36, "Peas (Euro)");
            AddCrop(39, 37, "Popcorn (Euro)");
            AddCrop(40, 38, "Rape Seed (E Ind)");
            AddCrop(41, 39, "Rye (Euro)");
            AddCrop(42, 40, "Sunflower (E Ind)");
            AddCrop(43, 41, "Sunflower (E Oil)");
            AddCrop(44, 42, "Triticale (Euro)");
            AddCrop(45, 43, "Wheat (Euro Feed)");
            AddCrop(46, 44, "Wheat (Euro Wtr)");
            AddCrop(47, 45, "Rape Seed (E Oil)");
            AddCrop(48, 175, "Cotton");
            AddCrop(49, 46, "Asparagus");
            AddCrop(50, 47, "Balm");
            AddCrop(51, 48, "Beets");
            AddCrop(52, 49, "Belgian endive");
            AddCrop(53, 50, "Broad Beans");
            AddCrop(54, 51, "Broccoli");
            AddCrop(55, 52, "Brussels Sprouts");
            AddCrop(56, 53, "Buckwheat");
            AddCrop(57, 54, "Cabbage-lettuce");
            AddCrop(58, 55, "Caraway seed");
            AddCrop(59, 56, "Carrots");
            AddCrop(60, 57, "Castor beans");
            AddCrop(61, 58, "Cauliflower");
            AddCrop(62, 59, "Celery");
            AddCrop(63, 60, "Chervil");
            AddCrop(64, 61, "Chicory");
            AddCrop(65, 62, "Chinese cabbage");
            AddCrop(66, 63, "Clover");
            AddCrop(67, 64, "Corn silage");
            AddCrop(68, 65, "Corn cob mix");
            AddCrop(69, 66, "Corn salad");
            AddCrop(70, 67, "Crambe");
            AddCrop(71, 68, "Cucumber");
            AddCrop(72, 69, "Digitalis lanate");
            AddCrop(73, 70, "Dill");
            AddCrop(74, 71, "Elephant-grass");
            AddCrop(75, 72, "Endives");
            AddCrop(76, 73, "English rye grass");
            AddCrop(77, 74, "Evening primrose");
            AddCrop(78, 75, "Field meadow-grass");
            AddCrop(79, 76, "Fodderbeet");
            AddCrop(80, 77, "French beans");
            AddCrop(81, 78, "Gherkin");
            AddCrop(82, 79, "Ginseng");
            AddCrop(83, 80, "Grain maize");
            AddCrop(84, 81, "Grass forage");
            AddCrop(85, 82, "Grassland");
            AddCrop(86, 83, "Green cabbage");
            AddCrop(87, 84, "Green peas");
            AddCrop(88, 85, "Hard fescue grass");
            AddCrop(89, 86, "Haricot beans");
            AddCrop(90, 87, "Headed cabbage");
            AddCrop(91, 88, "Hemp");
            AddCrop(92, 89, "Hops");
            AddCrop(93, 90, "Hypericum");
            AddCrop(94, 91, "Iceberg salad");
            AddCrop(95, 92, "Italian rye-grass");
            AddCrop(96, 93, "Jerusalem artichoke");
            AddCrop(97, 94, "Kale");
            AddCrop(98, 95, "Leek");
            AddCrop(99, 96, "Lettuce");
            AddCrop(100, 97, "Lucerne");
            AddCrop(101, 98, "Lupine");
            AddCrop(102, 99, "Marowfat peas");
            AddCrop(103, 100, "Melon");
            AddCrop(104, 101, "Mushrooms");
            AddCrop(105, 102, "Oignons");
            AddCrop(106, 103, "Oregano");
            AddCrop(107, 104, "Parsley");
            AddCrop(108, 105, "Peanuts");
            AddCrop(109, 106, "Picklers");
            AddCrop(110, 107, "Poppy seed");
            AddCrop(111, 108, "Potatoes sweet");
            AddCrop(112, 109, "Potatoes for chips");
            AddCrop(113, 110, "Potatoes for retail");
            AddCrop(114, 111, "Potatoes for starch");
            AddCrop(115, 112, "Pumpkins");
            AddCrop(116, 113, "Raddicchio");
            AddCrop(117, 114, "Raddice");
            AddCrop(118, 115, "Red beet");
            AddCrop(119, 116, "Red cabbage");
            AddCrop(120, 117, "Red fescue grass");
            AddCrop(121, 118, "Red kidney beans");
            AddCrop(122, 119, "Rettich");
            AddCrop(123, 120, "Rhubarb");
            AddCrop(124, 121, "Salad");
            AddCrop(125, 122, "Savoy cabbage");
            AddCrop(126, 123, "Scorzonera");
            AddCrop(127, 124, "Seed potatoes");
            AddCrop(128, 125, "Sesame");
            AddCrop(129, 126, "Shallots");
            AddCrop(130, 127, "Silver Onions");
            AddCrop(131, 128, "Spear grass");
            AddCrop(132, 129, "Spinach");
            AddCrop(133, 130, "Strawberries");
            AddCrop(134, 131, "Stubbel tuber");
            AddCrop(135, 132, "Sugarbeet");
            AddCrop(136, 133, "Sugar cane");
            AddCrop(137, 134, "Sugar corn");
            AddCrop(138, 135, "Tankard turnip");
            AddCrop(139, 136, "Tick beans");
            AddCrop(140, 137, "Tobacco");
            AddCrop(141, 138, "Tomatoes");
            AddCrop(142, 139, "Tuber fennel");
            AddCrop(143, 140, "Turnip cabbage");
            AddCrop(144, 141, "Turnip-rooted celery");
            AddCrop(145, 142, "Vetch");
            AddCrop(146, 143, "White beans");
            AddCrop(147, 144, "White cabbage");
            AddCrop(148, 145, "Wood carrot");
            AddCrop(149, 146, "Set aside");
            // This shares GS2ID 0 with "None", so TextToGS2ID returns 0 for either of them and
            // also when nothing matches.
            AddCrop(150, 0, "No Crop present");
            AddCrop(151, 147, "Hyracinth");
            AddCrop(152, 148, "Tulip");
            AddCrop(153, 149, "Narcissus");
            AddCrop(154, 150, "Gladiolus");
            AddCrop(155, 151, "Crocus");
            AddCrop(156, 152, "Lily");
            AddCrop(157, 153, "Iris");
            AddCrop(158, 154, "Dahlia");
            AddCrop(159, 155, "Apples");
            AddCrop(160, 156, "Pears");
            AddCrop(161, 157, "Peaches");
            AddCrop(162, 158, "Apricots");
            AddCrop(163, 159, "Melons tree");
            AddCrop(164, 160, "Oranges");
            AddCrop(165, 161, "Lemons");
            AddCrop(166, 162, "Almonds");
            AddCrop(167, 163, "Vines");
            // Up to here the tags run from 0 to 168 without gaps; the Sweet Corn entry that
            // follows jumps to tag 175.
            AddCrop(168, 164, "Olives");
            //Added custom crop that does not exist in GS3.
            AddCrop(175, 171, "Sweet Corn");
        }

        /// <summary>
        /// Returns the first crop, in table order, whose key equals one of the three forms of the
        /// text ignoring case, or null when all three miss. Example: "Grain Sorghum" is lowercased
        /// and misses as a whole. NameToKey leaves it unchanged because it has no '(', and dropping
        /// "grain " leaves "sorghum", which finds tag 22. A null input makes ToLower throw a
        /// NullReferenceException.
        /// </summary>
        public GSCrop TextToGSCrop(string text)
        {
            GSCrop crop = null;
            // FindCrop already ignores case, so lowercasing is what lets the exact "soybean" check
            // below also match "Soybean" or "SOYBEAN".
            text = text.ToLower();
            if (text.Equals("soybean"))
            {
                //Yes, GS2 really does use soybeans, with s, as a key.
                text = "soybeans";
            }

            //First see if the entire string matches.
            crop = FindCrop(text);
            // Second try: "corn (wet)" misses above because the stored key is "Corn"; here it
            // becomes "corn" and finds tag 6. The shortened text is what the grain check below
            // works on.
            if (crop == null)
            {
                //Then see if just the part before any paraenthesis matches.
                text = NameToKey(text);
                crop = FindCrop(text);
            }

            // This runs on the already shortened text, so "grain barley (x)" becomes "grain
            // barley" and then "barley". "Grain maize" has its own key, so the input "grain maize"
            // is found on the first try and never gets here.
            if (crop == null && text.StartsWith("grain ", StringComparison.OrdinalIgnoreCase))
            {
                //See crop name without grain. 
                text = text.Substring(6);
                // Substring(6) drops exactly the six characters of "grain ".
                crop = FindCrop(text);
            }

            if (crop != null)
            {
                return crop;
            }

            return null;
        }

        /// <summary>
        /// Runs the same three tries as TextToGSCrop and returns the crop's Tag. Example: "wheat
        /// (durum)" misses as a whole, shortens to "wheat", matches the key that "Wheat (Durum)"
        /// owns, and returns 26.
        /// </summary>
        public int TextToLegacyID(string text)
        {
            GSCrop crop = null;
            text = text.ToLower();
            if (text.Equals("soybean"))
            {
                //Yes, GS2 really does use soybeans, with s, as a key.
                text = "soybeans";
            }

            //First see if the entire string matches.
            crop = FindCrop(text);
            if (crop == null)
            {
                //Then see if just the part before any paraenthesis matches.
                text = NameToKey(text);
                crop = FindCrop(text);
            }

            if (crop == null && text.StartsWith("grain ", StringComparison.OrdinalIgnoreCase))
            {
                //See crop name without grain. 
                text = text.Substring(6);
                crop = FindCrop(text);
            }

            if (crop != null)
            {
                return crop.Tag;
            }

            // A miss returns 0, which is also the Tag of "None", so callers cannot tell the two
            // apart.
            return 0;
        }

        /// <summary>
        /// Runs the same three tries again and returns GS2ID, or 0 on a miss. Example: "soybean" is
        /// rewritten to "soybeans", matches the key "Soybeans", and returns 174, where
        /// TextToLegacyID would return 23.
        /// </summary>
        public int TextToGS2ID(string text)
        {
            GSCrop crop = null;
            text = text.ToLower();
            if (text.Equals("soybean"))
            {
                //Yes, GS2 really does use soybeans, with s, as a key.
                text = "soybeans";
            }

            //First see if the entire string matches.
            crop = FindCrop(text);
            if (crop == null)
            {
                //Then see if just the part before any paraenthesis matches.
                text = NameToKey(text);
                crop = FindCrop(text);
            }

            if (crop == null && text.StartsWith("grain ", StringComparison.OrdinalIgnoreCase))
            {
                //See crop name without grain. 
                text = text.Substring(6);
                crop = FindCrop(text);
            }

            if (crop != null)
            {
                return crop.GS2ID;
            }

            return 0;
        }

        /// <summary>
        /// Scans the list in order with an ordinal, case-insensitive comparison of the whole key.
        /// The first equal key wins, so when two entries share a key the earlier one is returned.
        /// Each call costs time proportional to the length of the list.
        /// </summary>
        private GSCrop FindCrop(string key)
        {           
            foreach (GSCrop crop in this)
            {
                if (crop.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return crop;
                }
            }
            return null;
        }

        /// <summary>
        /// The GSCrop constructor sets Key to the name cut at '(' and trimmed; that key is then
        /// compared with every crop already in the list. This comparison is ordinal and
        /// case-sensitive, unlike the one in FindCrop.
        /// </summary>
        private void AddCrop(int tag, int gs2ID, string name)
        {
            GSCrop crop = new GSCrop(name, tag, gs2ID);
            foreach (GSCrop c in this)
            {
                if ((c.Key.Equals(crop.Key)))
                {
                    // On a collision the key becomes the full name and the scan stops. The
                    // replacement key is not compared against the list again.
                    crop.Key = crop.Name;
                    break;
                }
            }
            Add(crop);
        }

        /// <summary>
        /// Cuts the name at its first '(' and trims whitespace from what is left; a name without
        /// '(' comes back unchanged and untrimmed. "Peas (Field)" gives "Peas", while "Broccoli"
        /// stays "Broccoli". This does the same as GSCrop.NameToKey, so input text is shortened the
        /// same way the stored keys were.
        /// </summary>
        private static string NameToKey(string name)
        {
            var key = name;
            var pos = key.IndexOf('(');
            if (pos >= 0)
            {
                key = key.Substring(0, pos);
                key = key.Trim();
            }

            return key;
        }
    }

    /// <summary>
    /// Represents a crop.
    /// </summary>
    /// <remarks></remarks>
    public class GSCrop
    {
        /// <summary>
        /// The key that is passed to FieldLink and GS2 to specify the crop.
        /// </summary>
        /// <value>A string.</value>
        /// <remarks></remarks>
        private string _key;

        /// <summary>
        /// In this code the setter is used by GSCrops.AddCrop, to replace a shortened key that
        /// another crop already holds with the full name.
        /// </summary>
        public string Key
        {
            get { return _key; }
            set { _key = value; }
        }

        private readonly string _name;
        /// <summary>
        /// The name displayed to the user.
        /// </summary>
        /// <value>A string.</value>
        /// <remarks></remarks>
        public string Name
        {
            get { return _name; }
        }

        private readonly int _tag;

        /// <summary>
        /// The ID stored in the legacy database.
        /// </summary>
        /// <value>An int.</value>
        /// <remarks></remarks>
        public int Tag
        {
            get { return _tag; }
        }

        private readonly int _gs2ID;
        /// <summary>
        /// The ID for this crop stored in the GS2 database.
        /// </summary>
        /// <value>An int.</value>
        /// <remarks></remarks>
        public int GS2ID
        {
            get { return _gs2ID; }
        }

        /// <summary>
        /// Key starts as the shortened name and may later be replaced by GSCrops.AddCrop; Name, Tag
        /// and GS2ID stay fixed after construction. A null name makes NameToKey throw when it calls
        /// IndexOf.
        /// </summary>
        public GSCrop(string name, int tag, int gs2ID)
        {
            _name = name;
            _tag = tag;
            _gs2ID = gs2ID;
            _key = NameToKey(name);
        }

        /// <summary>
        /// Does the same shortening as GSCrops.NameToKey; for example "Sunflower (Oil)" becomes
        /// "Sunflower".
        /// </summary>
        private static string NameToKey(string name)
        {
            var key = name;
            var pos = key.IndexOf('(');
            if (pos >= 0)
            {
                key = key.Substring(0, pos);
                key = key.Trim();
            }

            return key;
        }
    }
}
