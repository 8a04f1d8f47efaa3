/*
 * Models the sections of a Raven implement: a collection keyed by section key, plus each section's
 * geometry, its columns and the product IDs drawn from its parent implement's data.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace TorraNor.LandeFen.CardManagers.Raven
{
    /// <summary>
    /// Keyed by Section.Key, so adding a second section with an existing key throws.
    /// </summary>
    class Sections : KeyedCollection<string, Section>
    {
        protected override string GetKeyForItem(Section item)
        {
            return item.Key;
        }
    }

    class Section
    {
        List<string> _productIDs;

        public Section(string key, Implement implement)
        {
            this.Key = key;
            this.Parent = implement;
            this.Columns = new Columns();
        }

        public string Key { get; private set; }

        public Columns Columns { get; private set; }

        public double InlineOffset { get; set; }

        public double LeftOffset { get; set; }

        public double Width { get; set; }

        public Implement Parent { get; set; }

        /// <summary>
        /// Computed on first read from the product column's distinct values in the parent
        /// implement, then cached, so later column changes are not reflected. If neither product
        /// column exists, it stays null and is retried on each read.
        /// </summary>
        public List<string> ProductIDs
        {
            get
            {
                if (this._productIDs == null)
                {
                    if (this.Columns.Contains(ResourceFactory.ProductDDI))
                    {
                        this._productIDs = this.Parent.GetDistinctValues(this.Columns[ResourceFactory.ProductDDI].TabIndex);
                    }
                    else if (this.Columns.Contains(ResourceFactory.AlternateProductDDI))
                    {
                        this._productIDs = this.Parent.GetDistinctValues(this.Columns[ResourceFactory.AlternateProductDDI].TabIndex);
                    }
                }
                return this._productIDs;
            }
        }
    }
}
