/*
 * Collection of columns keyed by their Key text, so each key appears once. A Column pairs that key
 * with its TabIndex and FCDIndex positions.
 */
using System.Collections.ObjectModel;

namespace TorraNor.LandeFen.CardManagers.Raven
{
    internal class Columns : KeyedCollection<string, Column>
    {
        protected override string GetKeyForItem(Column item)
        {
            return item.Key;
        }
    }

    internal class Column
    {
        public Column(string key)
        {
            this.Key = key;
        }

        public string Key { get; private set; }
        public int TabIndex { get; set; }
        public int FCDIndex { get; set; }
    }
}
