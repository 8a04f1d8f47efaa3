/*
 * Models the implements, segments, sections, products and ingredients read from advanced.xml, and
 * gives access to the tab-separated data file rows behind them. An Implement takes its type from
 * the XML and points at the card's device data file, which is read lazily once and cached as split
 * rows. Each ImplementSegment, keyed by implement key and segment ID, fills its sections from
 * EquipmentSetup, then its columns from the segment format nodes, then its products, which
 * ResourceFactory turns into card products. The keyed collections let callers look these up by the
 * same composite keys.
 */
using TorraNor.LandeFen.CardManager;
using TorraNor.Utilities.Xml;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml;

namespace TorraNor.LandeFen.CardManagers.Raven
{
    internal enum ImplementType
    {
        Unknown,
        Sprayer,
        Spreader,
        Planter,
        CombineHarvester
    }

    /// <summary>An implement of advanced.xml; its rows are those of the card's data file (DeviceFileName), whose first column is the segment (region) ID.</summary>
    internal class Implement
    {
        private readonly string _dataFilename;
        private List<string[]> _rows;

        public Implement(string key, XmlNode implementNode, string directoryPath, XmlNamespaceManager nsManager, AvpFile avpFile)
        {
            this.Key = key;
            ImplementType implementType;
            // TryParse ignores case. If the text is empty or unknown, implementType is left at its
            // default, Unknown, the first member.
            Enum.TryParse(mpnXmlDocUtils.GetChildTextValue(implementNode, "d:Type", "", nsManager), true, out implementType);
            this.ImplementType = implementType;
            // Every implement of one AvpFile points at the same data file, named by the file's
            // DeviceFileName and resolved against the card directory.
            _dataFilename = Path.Combine(directoryPath, avpFile.DeviceFilename);
        }

        public string Key { get; private set; }
        public ImplementType ImplementType { get; private set; }

        private List<string[]> Rows
        {
            get
            {
                // Read on first access only. Later calls reuse the split rows, so changes made to
                // the file after that are not seen.
                if (_rows == null)
                {
                    _rows = File.ReadLines(_dataFilename).Select(line => line.Split('\t')).ToList();
                }
                return _rows;
            }
        }

        /// <summary>
        /// Filters on the first column, and the query runs lazily over the cached rows. Example:
        /// with rows starting "3" and "4" and segmentID "3", only the first row is returned.
        /// </summary>
        public IEnumerable<TabFileRow> GetSitesForRegion(string segmentID)
        {
            return this.Rows.Where(row => row[0] == segmentID).Select(row => new TabFileRow(row));
        }

        /// <summary>
        /// Rows too short to have the column are skipped rather than failing. Example: rows [3, a],
        /// [4, a] and [5] with tabIndex 1 give one value, "a".
        /// </summary>
        public List<string> GetDistinctValues(int tabIndex)
        {
            return this.Rows.Where(row => row.Length > tabIndex).Select(row => row[tabIndex]).Distinct().ToList();
        }
    }

    internal class Implements : KeyedCollection<string, Implement>
    {
        protected override string GetKeyForItem(Implement item)
        {
            return item.Key;
        }
    }

    internal class ImplementSegments : KeyedCollection<string, ImplementSegment>
    {
        protected override string GetKeyForItem(ImplementSegment item)
        {
            return item.Key;
        }
        /// <summary>
        /// Linear scan using ordinal string Equals. Returns null when no segment matches.
        /// </summary>
        public ImplementSegment FindBySegmentAndImplementID(string segID, string impID)
        {
            foreach (var item in this)
            {
                if (item.SegmentID.Equals(segID) && item.ImplementID.Equals(impID))
                { return item; }
            }
            return null;
        }
    }

    internal class ImplementSegment
    {
        /// <summary>
        /// The call order matters. ReadColumnsFromSegmentFormatNodes looks sections up by ID, so
        /// ReadSections must run first, and ReadProducts receives the already filled Sections.
        /// </summary>
        public ImplementSegment(string segmentID, Implement implement, XmlNamespaceManager nsManager, XmlNode segmentNode, XmlNodeList segmentFormatNodes)
        {
            this.SegmentID = segmentID;
            this.Implement = implement;
            this.Columns = new Columns();
            this.Sections = new Sections();
            this.Products = new mpnCardProducts();
            this.ReadSections(segmentNode, nsManager);
            this.ReadColumnsFromSegmentFormatNodes(segmentFormatNodes, nsManager);
            this.ReadProducts(segmentNode, nsManager);
        }
        /// <summary>
        /// Example: implement "0" and segment "12" give "0|12", the same text BuildKey produces.
        /// </summary>
        public string Key { get { return this.ImplementID + "|" + this.SegmentID; } }
        public string SegmentID { get; private set; }
        public string ImplementID { get { return this.Implement.Key; } }
        public Implement Implement { get; private set; }
        public Columns Columns { get; private set; }
        public Sections Sections { get; private set; }
        public mpnCardProducts Products { get; private set; }
        public bool HasProduct
        {
            get
            {
                // Matches the product name ignoring case. Any product with "spinner" in its name
                // makes this false, and an empty product list gives true.
                if (this.Products.Any(p => p.Name.ToLower().Contains("spinner")))
                {
                    return false;
                }
                return true;
            }
        }
        public static string BuildKey(Implement implement, AvpRegion region) { return implement.Key + "|" + region.SegmentID; }

        public void ReadProducts(XmlNode segmentNode, XmlNamespaceManager nsManager)
        {
            bool distinctNames;
            RavenProducts prodList = new RavenProducts();
            XmlNodeList prods = segmentNode.SelectNodes("d:Product", nsManager);
            foreach (XmlNode prodNode in prods)
            {
                RavenProduct prod = new RavenProduct(mpnXmlDocUtils.GetAttributeValue(prodNode, "ID", string.Empty), prodNode, nsManager);

                // Each Product must contain an Ingredients element. Its Ingredient children are
                // copied onto the product in document order.
                XmlNodeList ingredients = prodNode.SelectSingleNode("d:Ingredients", nsManager).SelectNodes("d:Ingredient", nsManager);
                foreach (XmlNode ingredientNode in ingredients)
                {
                    RavenIngredient ingredient = new RavenIngredient(mpnXmlDocUtils.GetAttributeValue(ingredientNode, "ID", string.Empty), ingredientNode, nsManager);
                    prod.Ingredients.Add(ingredient);
                }

                // Products are keyed by their ID attribute, so two products with the same ID make
                // Add throw.
                prodList.Add(prod);
            }

            // True when two or more products share a name, not when all names differ. Example:
            // names A, A and B give 2 distinct names against 3 products, so the value is true.
            distinctNames = prodList.Select(item => item.Name).Distinct().Count() != prodList.Count;

            foreach (RavenProduct prod in prodList)
            {
                // Each Raven product is handed to ResourceFactory together with this segment's
                // Products collection, with the implement and sections as context.
                ResourceFactory.GetCardProduct(this.Products, prod, distinctNames, this.Implement, this.Sections);
            }
        }
        public void ReadSections(XmlNode segmentNode, XmlNamespaceManager nsManager)
        {
            // <EquipmentSetup> -- spinners aren't necessarily always section ID="0".
            XmlNode setupNode = segmentNode.SelectSingleNode("d:EquipmentSetup", nsManager);
            // Without EquipmentSetup the segment gets no sections. The section-level DDI lookups
            // in ReadColumns need matching IDs here.
            if (setupNode != null)
            {
                foreach (XmlNode sectionNode in setupNode.SelectNodes("d:EquipmentSection", nsManager))
                {
                    Section section = new Section(mpnXmlDocUtils.GetAttributeValue(sectionNode, "ID", ""), this.Implement);
                    this.Sections.Add(section);
                    // The offsets and width default to 0 when their elements are absent.
                    section.InlineOffset = mpnXmlDocUtils.GetChildTextValue<double>(sectionNode, "d:ForwardOffset", 0, nsManager);
                    section.LeftOffset = mpnXmlDocUtils.GetChildTextValue<double>(sectionNode, "d:LeftOffset", 0, nsManager);
                    section.Width = mpnXmlDocUtils.GetChildTextValue<double>(sectionNode, "d:Width", 0, nsManager);
                }
            }
        }
        public void ReadColumnsFromSegmentFormatNodes(XmlNodeList segmentFormatNodes, XmlNamespaceManager nsManager)
        {
            foreach (XmlNode formatNode in segmentFormatNodes)
            { ReadColumns(formatNode, nsManager); }
        }
        public void ReadColumns(XmlNode formatNode, XmlNamespaceManager nsManager)
        {
            // The counter starts at 7 for each format node and runs on from the equipment-level
            // DDIs into the section-level ones. Example: two EquipmentData DDIs get 7 and 8, and
            // then the first section DDI gets 9.
            int columnTabIndex = 7;
            foreach (XmlNode equipDataNode in formatNode.SelectNodes("d:EquipmentData", nsManager))
            {
                foreach (XmlNode ddiNode in equipDataNode.SelectNodes("d:DDI", nsManager))
                {
                    Column column = new Column(mpnXmlDocUtils.GetTextValue(ddiNode as XmlElement, ""));
                    column.TabIndex = columnTabIndex++;
                    // A repeated key still uses up an index, and the first occurrence keeps its
                    // TabIndex. This also holds across format nodes, whose counters each restart
                    // at 7.
                    if (!this.Columns.Contains(column.Key))
                    { this.Columns.Add(column); }
                }
            }
            foreach (XmlNode equipSecNode in formatNode.SelectNodes("d:EquipmentSection", nsManager))
            {
                string sectionID = mpnXmlDocUtils.GetAttributeValue(equipSecNode, "ID", "");
                // The ID must match a section added by ReadSections.
                Section section = this.Sections[sectionID];
                foreach (XmlNode ddiNode in equipSecNode.SelectNodes("d:DDI", nsManager))
                {
                    Column column = new Column(mpnXmlDocUtils.GetTextValue(ddiNode as XmlElement, ""));
                    column.TabIndex = columnTabIndex++;
                    if (!section.Columns.Contains(column.Key))
                    { section.Columns.Add(column); }
                }
            }
        }
    }

    internal class RavenProducts : KeyedCollection<string, RavenProduct>
    {
        protected override string GetKeyForItem(RavenProduct item) { return item.Key; }
    }

    internal class RavenProduct
    {
        /// <summary>
        /// Key and ID both come from the product's ID attribute, because ReadProducts passes that
        /// attribute as the key.
        /// </summary>
        public RavenProduct(string key, XmlNode productNode, XmlNamespaceManager nsManager)
        {
            Key = key;
            ID = mpnXmlDocUtils.GetAttributeValue(productNode, "ID", string.Empty);
            Name = mpnXmlDocUtils.GetChildTextValue(productNode, "d:Name", string.Empty, nsManager);
            Ingredients = new System.Collections.Generic.List<RavenIngredient>();
        }

        public string Key { get; private set; }
        public string ID { get; private set; }
        public string Name { get; private set; }
        public System.Collections.Generic.List<RavenIngredient> Ingredients { get; set; }
    }
    internal class RavenIngredient
    {
        private RavenIngredient()
        { }
        public RavenIngredient(string key, XmlNode ingredientNode, XmlNamespaceManager nsManager)
        {
            Key = key;
            ID = mpnXmlDocUtils.GetAttributeValue(ingredientNode, "ID", string.Empty);
            Type = mpnXmlDocUtils.GetChildTextValue(ingredientNode, "d:Type", string.Empty, nsManager);
            Name = mpnXmlDocUtils.GetChildTextValue(ingredientNode, "d:Name", string.Empty, nsManager);
            Manufacturer = mpnXmlDocUtils.GetChildTextValue(ingredientNode, "d:Manufacturer", string.Empty, nsManager);
            LotNumber = mpnXmlDocUtils.GetChildTextValue(ingredientNode, "d:LotNumber", string.Empty, nsManager);
            // MixRatio defaults to 0 when absent, and the text fields default to empty strings.
            MixRatio = mpnXmlDocUtils.GetChildTextValue<double>(ingredientNode, "d:MixRatio", 0, nsManager);
        }

        /// <summary>
        /// Builds a carrier ingredient with a fixed name, ID and type through the private
        /// constructor. Key, Manufacturer and LotNumber stay null.
        /// </summary>
        public static RavenIngredient Water(double carrierRatio)
        {
            return new RavenIngredient() { MixRatio = carrierRatio, Name = "Water", ID = "H2O", Type = "Carrier" };
        }

        public string Key { get; private set; }
        public string ID { get; private set; }
        public string Type { get; private set; }
        public string Name { get; private set; }
        public string Manufacturer { get; private set; }
        public string LotNumber { get; private set; }
        public double MixRatio { get; private set; }
    }
}
