using System;
using System.IO;

namespace TorraNor.LandeFen.CardManagers.PrecisionPlanting
{
    public class Farms : System.Collections.ObjectModel.KeyedCollection<Guid, Farm>
    {
        /// <summary>
        /// Each row has the farm name, then its client name, each followed by a tab, matching the
        /// two header columns. Always returns true.
        /// </summary>
        public bool WriteFarms(StreamWriter sw)
        {
            sw.WriteLine("[Farm Configurations]");
            sw.WriteLine("farm_name\tfarm_client_name\t");

            foreach (Farm farm in this)
            {
                sw.WriteLine(farm.Name + "\t" + farm.ClientName + "\t");
            }

            return true;
        }

        /// <summary>
        /// Keyed by Key, so a duplicate key on Add throws.
        /// </summary>
        protected override Guid GetKeyForItem(Farm item)
        {
            return item.Key;
        }
    }

    public class Farm
    {
        string _name = string.Empty;
        string _clientName = string.Empty;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="key"></param>
        /// <param name="name"></param>
        /// <param name="clientName"></param>
        public Farm(Guid key, string name, string clientName)
        {
            Name = name;
            ClientName = clientName;
            Key = key;
        }

        /// <summary>
        /// The globally unique identifier key for this farm
        /// </summary>
        public Guid Key { get; private set; }

        /// <summary>
        /// The unique name of the farm (pilot file maximum length is 30 characters)
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }

            set
            {
                // Cut to 30 characters. A null value throws.
                _name = value.Length > 30 ? value.Substring(0, 30) : value;
            }
        }

        /// <summary>
        /// The name of the parent client (must be a TorraNor.LandeFen.CardManagers.PrecisionPlanting.Client)
        /// </summary>
        public string ClientName
        {
            get
            {
                return _clientName;
            }

            set
            {
                // Stored as given, without the 30-character cut applied to Name.
                _clientName = value;
            }
        }
    }
}
