using TorraNor.LandeFen.CardManager;
using System;
using System.IO;

namespace TorraNor.LandeFen.CardManagers.PrecisionPlanting
{
    public class Clients : System.Collections.ObjectModel.KeyedCollection<Guid, Client>
    {
        /// <summary>
        /// Writes the section header and column row, then one tab-terminated name per client.
        /// Always returns true.
        /// </summary>
        public bool WriteClients(StreamWriter sw)
        {
            sw.WriteLine("[Client Configurations]");
            sw.WriteLine("client_name\t");

            foreach (Client client in this)
            {
                sw.WriteLine(client.Name + "\t");
            }

            return true;
        }

        /// <summary>
        /// Keyed by Key, so adding a second client with the same key throws.
        /// </summary>
        protected override Guid GetKeyForItem(Client item)
        {
            return item.Key;
        }
    }

    public class Client
    {
        string _name = string.Empty;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="key"></param>
        /// <param name="name"></param>
        public Client(Guid key, string name)
        {
            Name = name;
            Key = key;
        }

        /// <summary>
        /// The globally unique identifier key for this client
        /// </summary>
        public Guid Key { get; private set; }

        /// <summary>
        /// The unique name of the client (pilot file maximum length is 30 characters)
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }

            set
            {
                // Names longer than 30 characters are cut. For example, a 35-character name keeps
                // its first 30. A null value throws.
                _name = value.Length > 30 ? value.Substring(0, 30) : value;
            }
        }
    }
}
