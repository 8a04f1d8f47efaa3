/*
 * Describes one column of a record layout: a numeric reference code, a display name, a character
 * width, a decimal count, a raw text value and the expected data type. Assigning ReferenceNumber
 * runs a fixed lookup that overwrites both Name and DataType. For a known code, any Name or
 * DataType set earlier is replaced, so set them after ReferenceNumber to override the lookup.
 */
using System;

namespace TorraNor.LandeFen.CardManagers.Loup
{
    public class Column
    {
        private string _name = string.Empty;
        private int _refNumber;
        private int _numCharacters;
        private int _decimals;
        private string _value = string.Empty;
        /// <summary>
        /// Starts as String and is kept when a reference number has no entry in the lookup, so an
        /// unmapped column reads as text unless DataType was changed beforehand.
        /// </summary>
        private TypeCode _dataType = TypeCode.String;

        public string Name
        {
            get { return _name; }
            // Assigning ReferenceNumber afterwards replaces this value, even with an empty string
            // for an unmapped code.
            set { _name = value; }
        }

        public int ReferenceNumber
        {
            get { return _refNumber; }
            set
            {
                _refNumber = value;
                // The lookup also sets DataType as a side effect: assigning 201 leaves Name as
                // "Latitude" and DataType as Double, while assigning 15 gives "Crop Type Index
                // Number" and Int32.
                _name = GetColumnName(value);
            }
        }

        /// <summary>
        /// NumberOfCharacters and Decimals are plain storage; nothing in this class pads, truncates
        /// or rounds Value by them.
        /// </summary>
        public int NumberOfCharacters
        {
            get { return _numCharacters; }
            set { _numCharacters = value; }
        }

        public int Decimals
        {
            get { return _decimals; }
            set { _decimals = value; }
        }

        public string Value
        {
            // Value is kept as text whatever DataType says; converting it to that type is left to
            // the caller.
            get { return _value; }
            set { _value = value; }
        }

        public TypeCode DataType
        {
            get { return _dataType; }
            set { _dataType = value; }
        }

        /// <summary>
        /// Maps a reference code to its column name and writes the matching TypeCode through the
        /// DataType setter before returning, so calling it changes the object's state and does not
        /// only produce a string.
        /// </summary>
        private string GetColumnName(int refNumber)
        {
            switch (refNumber)
            {
                case 6:
                    DataType = TypeCode.Double;
                    return "CutterWidth";
                case 120:
                    DataType = TypeCode.Double;
                    return "Width";
                case 10:
                    DataType = TypeCode.Double;
                    return "Spot Yld/Area (T/Ha) Dry Corrected";
                case 11:
                    DataType = TypeCode.Double;
                    return "Grain Density (Kg/Hl)";
                case 12:
                    DataType = TypeCode.Double;
                    return "Grain Moisture (%)";
                case 13:
                    DataType = TypeCode.Double;
                    return "Log Yield (Tonne) Dry Corrected";
                case 14:
                    DataType = TypeCode.Double;
                    return "Crop Calibration Factor (cc/%dark)";
                case 15:
                    DataType = TypeCode.Int32;
                    return "Crop Type Index Number";
                case 16:
                    DataType = TypeCode.Double;
                    return "Spot Yld/Area (T/Ha) Wet";
                case 17:
                    DataType = TypeCode.Double;
                    return "Log Yield (tonne) Wet";
                case 18:
                    DataType = TypeCode.Double;
                    return "Cutter-sensor offset distance";
                case 19:
                    DataType = TypeCode.String;
                    return "Crop type name";
                case 20:
                    DataType = TypeCode.String;
                    return "Crop variety name";
                case 201:
                    DataType = TypeCode.Double;
                    return "Latitude";
                case 202:
                    DataType = TypeCode.Double;
                    return "Longitude";
                case 203:
                    DataType = TypeCode.Int32;
                    return "Fix Status";
                case 204:
                    DataType = TypeCode.Double;
                    return "Altitude";
                case 208:
                    DataType = TypeCode.Double;
                    return "UTC of Position (hhmmss.ss)";
                case 210:
                    DataType = TypeCode.Double;
                    return "UTC Date of Position (yyyymmdd)";
                //Reference numbers for manually entered toolbox data
                case 9000:
                    DataType = TypeCode.Int32;
                    return "Farm Number";
                case 9001:
                    DataType = TypeCode.String;
                    return "Farm Name";
                case 9002:
                    DataType = TypeCode.Int32;
                    return "Field Number";
                case 9003:
                    DataType = TypeCode.String;
                    return "Field Name";
                case 9004:
                    DataType = TypeCode.String;
                    return "Crop_Product Name";
                case 9005:
                    DataType = TypeCode.String;
                    return "Variety Name";
                case 9006:
                    DataType = TypeCode.Int32;
                    return "Machine ID Number";
            }//end switch
            // Codes with no case fall through to here: the name becomes empty and DataType keeps
            // whatever it already held, e.g. Int32 left over from an earlier assignment of 15.
            return "";
        }
    }
}
