/*
 * Wraps one split line of a tab file and gives its fields by position: column 0 is a key, 1 the
 * timestamp, 2 latitude, 3 longitude, 4 elevation, 5 heading and 6 speed. Doubles are parsed with
 * the invariant culture; the timestamp and integers use the current culture. Malformed text throws
 * a format exception, and an index outside the row, including -1, throws IndexOutOfRangeException.
 */
using System;
using System.Globalization;
namespace TorraNor.LandeFen.CardManagers.Raven
{
    public class TabFileRow
    {
        private readonly string[] _row;
        public TabFileRow(string[] row)
        {
            _row = row;
        }
        #region Interface
        public double GetRowValueAsDouble(int columnIndex)
        {
            return double.Parse(_row[columnIndex], CultureInfo.InvariantCulture);
        }
        public int GetRowValueAsInt(int columnIndex)
        {
            return int.Parse(_row[columnIndex]);
        }
        #endregion
        #region Properties
        public string LegacyOpRegionKey
        {
            get
            {
                return _row[0];
            }
        }
        /// <summary>
        /// Each property parses the text again on every access, since nothing is cached.
        /// </summary>
        public DateTime Timestamp
        {
            get
            {
                return DateTime.Parse(_row[1]);
            }
        }
        public double Longitude
        {
            get
            {
                return double.Parse(_row[3], CultureInfo.InvariantCulture);
            }
        }
        public double Latitude
        {
            get
            {
                return double.Parse(_row[2], CultureInfo.InvariantCulture);
            }
        }
        public double Elevation
        {
            get
            {
                return double.Parse(_row[4], CultureInfo.InvariantCulture);
            }
        }
        public double Heading
        {
            get
            {
                return double.Parse(_row[5], CultureInfo.InvariantCulture);
            }
        }
        public double Speed
        {
            get
            {
                return double.Parse(_row[6], CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Gives the raw text of any column, including ones with no typed property.
        /// </summary>
        public string this[int index]
        {
            get
            {
                return _row[index];
            }
        }
        #endregion
    }
}
