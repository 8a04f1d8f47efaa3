using System;
using System.IO;
using System.Linq;

namespace TorraNor.LandeFen.CardManagers.PrecisionPlanting
{
    public class Fields : System.Collections.ObjectModel.KeyedCollection<Guid, Field>
    {
        /// <summary>
        /// Each row must keep the six header columns in order. The second column, field_number, is
        /// written empty. Acres use six decimals, so 12.5 becomes "12.500000". Always returns true.
        /// </summary>
        public bool WriteFields(StreamWriter sw)
        {
            sw.WriteLine("[Field Configurations]");
            sw.WriteLine("field_name\tfield_number\tfield_client_name\tfield_farm_name\tfield_size\tfield_boundary_name\t");

            foreach (Field field in this)
            {
                sw.WriteLine(field.Name + "\t" + "\t" + field.ClientName + "\t" + field.FarmName + "\t" + field.Acres.ToString("F6") + "\t" + field.FileName + "\t");
            }

            return true;
        }

        /// <summary>
        /// Keyed by Key, so a duplicate key on Add throws.
        /// </summary>
        protected override Guid GetKeyForItem(Field item)
        {
            return item.Key;
        }
    }

    public class Field
    {
        int _fieldNumber;
        double _acres;
        string _name = string.Empty;
        string _clientName = string.Empty;
        string _farmName = string.Empty;
        string _filename = string.Empty;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="key"></param>
        /// <param name="name"></param>
        /// <param name="fieldNumber"></param>
        /// <param name="clientName"></param>
        /// <param name="farmName"></param>
        /// <param name="acres"></param>
        /// <param name="filename"></param>
        public Field(Guid key, string name, int fieldNumber, string clientName, string farmName, double acres, string filename)
        {
            Name = name;
            ClientName = clientName;
            FieldNumber = fieldNumber;
            FarmName = farmName;
            Acres = acres;
            FileName = filename;
            Key = key;
        }

        /// <summary>
        /// The globally unique identifier key for this field
        /// </summary>
        public Guid Key { get; private set; }

        /// <summary>
        /// The unique name of the field (pilot file maximum length is 30 characters)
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
        /// The numeric identifier for this field.  It may start at 1 and increase sequentially. The numbers provided may
        /// not necessarily match the spreadsheet. Pilot configuration requires this to be unique per client.
        /// </summary>
        public int FieldNumber
        {
            get
            {
                return _fieldNumber;
            }

            set
            {
                _fieldNumber = value;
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
                _clientName = value;
            }
        }

        /// <summary>
        /// The name of the parent farm (must be a TorraNor.LandeFen.CardManagers.PrecisionPlanting.Farm)
        /// </summary>
        public string FarmName
        {
            get
            {
                return _farmName;
            }

            set
            {
                _farmName = value;
            }
        }

        /// <summary>
        /// Refer to the processed spreadsheet for this value. This will differ from the spreadsheet provide value.
        /// </summary>
        public double Acres
        {
            get
            {
                return _acres;
            }

            set
            {
                _acres = value;
            }
        }

        /// <summary>
        /// The filename of the included field boundary available in 20-20 format (if available)
        /// </summary>
        public string FileName
        {
            get
            {
                return _filename;
            }

            set
            {
                // Cut to 63 characters, unlike the 30 used for names. A null value throws.
                _filename = value.Length > 63 ? value.Substring(0, 63) : value;
            }
        }
    }
}
