/*
 * Holds the values read for one harvest point, all set through plain properties: farm and field
 * identifiers, the machine number, GPS position and fix quality, yield, moisture and density
 * readings, and crop names. The only derived value is DateTimeStamp, which builds a DateTime from
 * the numeric DateStamp and TimeStamp. For any part whose stamp is zero or less, it falls back to
 * the file date given to the constructor. When parsing or building that DateTime fails, the
 * current local time is returned instead.
 */
using System;

namespace TorraNor.LandeFen.CardManagers.Loup
{
    public class HarvestRecord
    {
        private DateTime _fileDate;
        private int _farmNumber;
        private string _farmName = string.Empty;
        private int _fieldNumber;
        private string _fieldName = string.Empty;
        private int _machineID;
        private double _lat;
        private double _lon;
        private double _timeStamp;
        private double _dateStamp;
        private double _elv;
        private double _grainDensity, _dryYield, _wetYield, _dryLogYield, _wetLogYield, _mc, _width;
        private string _gpsQuality = string.Empty;
        private string _tagStatus = string.Empty;
        private int _cropTypeIndex;
        private string _cropName = string.Empty;
        private string _varietyName = string.Empty;

        /// <summary>
        /// The file date is used only by DateTimeStamp, as the fallback for year, month, day, hour,
        /// minute and second.
        /// </summary>
        public HarvestRecord(DateTime fileDate)
        {
            _fileDate = fileDate;
        }

        public int FarmNumber
        {
            get { return _farmNumber; }
            set { _farmNumber = value; }
        }
        public string FarmName
        {
            get { return _farmName; }
            set { _farmName = value; }
        }
        public int FieldNumber
        {
            get { return _fieldNumber; }
            set { _fieldNumber = value; }
        }
        public string FieldName
        {
            get { return _fieldName; }
            set { _fieldName = value; }
        }
        public int MachineID
        {
            get { return _machineID; }
            set { _machineID = value; }
        }
        public double Latitude
        {
            get { return _lat; }
            set { _lat = value; }
        }
        public double Longitude
        {
            get { return _lon; }
            set { _lon = value; }
        }
        public double TimeStamp
        {
            get { return _timeStamp; }
            set { _timeStamp = value; }
        }
        /// <summary>
        /// DateStamp holds a date written as digits in the order year, month, day; DateTimeStamp
        /// reads it back through its text form.
        /// </summary>
        public double DateStamp
        {
            get { return _dateStamp; }
            set { _dateStamp = value; }
        }
        public DateTime DateTimeStamp
        {
            get
            {
                try
                {
                    int year = this._fileDate.Year;
                    int month = this._fileDate.Month;
                    int day = this._fileDate.Day;
                    int hour = this._fileDate.Hour;
                    int minute = this._fileDate.Minute;
                    int second = this._fileDate.Second;

                    // The text must have at least seven characters: four for the year, two for the
                    // month and the rest for the day. Shorter text makes Substring or int.Parse
                    // throw and sends control to the catch.
                    if (DateStamp > 0)
                    {
                        year = int.Parse(_dateStamp.ToString().Substring(0, 4));
                        month = int.Parse(_dateStamp.ToString().Substring(4, 2));
                        // Month and day are clamped only into 1..12 and 1..31. A day that does not
                        // exist in the month, such as 31 in a 30-day month, still makes the
                        // DateTime constructor throw.
                        if (month > 12) month = 12;
                        if (month < 1) month = 1;

                        day = int.Parse(_dateStamp.ToString().Substring(6));
                        if (day > 31) day = 31;
                        if (day < 1) day = 1;
                    }

                    if (TimeStamp > 0)
                    {
                        // The "000000" format drops the fraction and pads to six digits, so
                        // 93045.25 becomes "093045" and gives hour 9, minute 30, second 45.
                        hour = int.Parse(_timeStamp.ToString("000000").Substring(0, 2));
                        if (hour > 23) hour = 23;
                        if (hour < 0) hour = 0;

                        minute = int.Parse(_timeStamp.ToString("000000").Substring(2, 2));
                        if (minute > 59) minute = 59;
                        if (minute < 0) minute = 0;

                        second = int.Parse(_timeStamp.ToString("000000").Substring(4, 2));
                        if (second > 59) second = 59;
                        if (second < 0) second = 0;
                    }

                    // When only one stamp is positive, the other half of the result comes from the
                    // file date; e.g. a zero DateStamp keeps the file date's year, month and day.
                    return new DateTime(year, month, day, hour, minute, second);
                }
                catch 
                {
                    // Any failure in the steps above returns the current local time, so the result
                    // can differ between reads of the same record.
                    return DateTime.Now;
                }
            }
        }
        public double Elevation
        {
            get { return _elv; }
            set { _elv = value; }
        }
        public double GrainDensity
        {
            get { return _grainDensity; }
            set { _grainDensity = value; }
        }
        public double DryYield
        {
            get { return _dryYield; }
            set { _dryYield = value; }
        }
        public double WetYield
        {
            get { return _wetYield; }
            set { _wetYield = value; }
        }
        public double DryLogYield
        {
            get { return _dryLogYield; }
            set { _dryLogYield = value; }
        }
        public double WetLogYield
        {
            get { return _wetLogYield; }
            set { _wetLogYield = value; }
        }
        public double MoistureContent
        {
            get { return _mc; }
            set { _mc = value; }
        }
        public double Width
        {
            get { return _width; }
            set { _width = value; }
        }
        public string GPSQuality
        {
            get { return _gpsQuality; }
            set { _gpsQuality = value; }
        }
        public string TagStatus
        {
            get { return _tagStatus; }
            set { _tagStatus = value; }
        }
        public int CropTypeIndex
        {
            get { return _cropTypeIndex; }
            set { _cropTypeIndex = value; }
        }
        public string CropName
        {
            get { return _cropName; }
            set { _cropName = value; }
        }
        public string VarietyName
        {
            get { return _varietyName; }
            set { _varietyName = value; }
        }
    }
}
