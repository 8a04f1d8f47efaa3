/*
 * Parses one comma-separated line of an AgLeader Advanced ASCII export into typed values for a
 * single logged point. A line is accepted only with exactly 15 or 17 fields, and the count picks
 * the column layout; only the 17-field layout carries GPS status and PDOP. CreateAsciiSite and
 * SetValues give null or false at the first field that fails to parse. IsHeader recognises the
 * column-name row so callers can skip it before parsing data. The unit properties report fixed
 * units that the importer uses to convert the raw numbers.
 */
using System;
using System.Globalization;

using TorraNor.Utilities;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManagers.AgLeaderAscii
{
    /// <summary>
    /// Import format for AgLeader Advanced ASCII files
    /// </summary>
    /// <remarks>
    ///        There are two documented formats for this file, the
    ///        "Simple" format includes 15 columns of data,
    ///        while the "Original Verbose" format includes 17 columns (with GPSStatus and PDOP).
    ///        
    ///        This is the order of the columns:
    ///        "Longitude"
    ///    , "Latitude"
    ///    , "FLow"
    ///    , "Time"
    ///    , "Cycles"
    ///    , "Distance"
    ///    , "Swath"
    ///    , "Moisture"
    ///    , "Header"
    ///    , "Pass"
    ///    , "Serial"
    ///    , "FieldID"
    ///    , "LoadID"
    ///    , "Grain"
    ///    , "GPSStatus"
    ///    , "PDOP"
    ///    , "Elevation"
    ///    
    /// </remarks>
    /// 
    class AsciiSite
    {
        /// <summary>
        /// Expected header names for the 15-field layout, in field order. Its Length (15) is also
        /// the field count that selects this layout in IsHeader and SetValues.
        /// </summary>
        private readonly static string[] Columns = new string[] {
            /*  1 */ "Longitude" , 
            /*  2 */ "Latitude" , 
            /*  3 */ "FLow" , 
            /*  4 */ "Time" , 
            /*  5 */ "Cycles" , 
            /*  6 */ "Distance" , 
            /*  7 */ "Swath" , 
            /*  8 */ "Moisture" , 
            /*  9 */ "Header" ,
            /* 10 */ "Pass" ,
            /* 11 */ "Serial" , 
            /* 12 */ "FieldID" ,
            /* 13 */ "LoadID" ,
            /* 14 */ "Grain" ,
            /* 15 */ "Elevation"
        };

        /// <summary>
        /// Expected header names for the 17-field layout, which adds GPSStatus and PDOP before
        /// Elevation. Its Length (17) is the other accepted field count.
        /// </summary>
        private readonly static string[] AllColumns = new string[] {
            /*  1 */ "Longitude" , 
            /*  2 */ "Latitude" , 
            /*  3 */ "FLow" , 
            /*  4 */ "Time" , 
            /*  5 */ "Cycles" , 
            /*  6 */ "Distance" , 
            /*  7 */ "Swath" , 
            /*  8 */ "Moisture" , 
            /*  9 */ "Header" ,
            /* 10 */ "Pass" ,
            /* 11 */ "Serial" , 
            /* 12 */ "FieldID" ,
            /* 13 */ "LoadID" ,
            /* 14 */ "Grain" ,
            /* 15 */ "GPSStatus" ,
            /* 16 */ "PDOP" ,
            /* 17 */ "Elevation"
        };

        /// <summary>
        /// Strips surrounding double quotes from header names and text fields, so "Longitude" with
        /// quotes compares equal to Longitude.
        /// </summary>
        private readonly static char[] _trim = new char[] { '"' };

        /// <summary>
        /// Parse targets, filled in column order by SetValues. If a later field fails, the ones
        /// parsed before it keep their new values, so a failed instance should be discarded.
        /// </summary>
        private double _longitude;
        private double _latitude;
        private double _flow;
        private double _time;
        private double _cycles;
        private double _distance;
        private double _swath;
        private double _moisture;
        private int _header;
        private int _pass;

        private String _serial;
        private String _fieldID;
        private String _loadID;
        private String _grain;
        /// <summary>
        /// Written only for 17-field lines; after a 15-field line they keep their previous value,
        /// which is 0 on a fresh instance.
        /// </summary>
        private int _gpsStatus;
        private int _pdop;

        private double _elevation;

        /// <summary>
        /// Returns the parsed site, or null when the line is empty, has a field count other than 15
        /// or 17, or any field fails to parse. The half-filled instance is dropped in that case.
        /// </summary>
        public static AsciiSite CreateAsciiSite(string textLine)
        {
            AsciiSite site = new AsciiSite();
            return (site.SetValues(textLine) ? site : null);
        }

        /// <summary>
        /// Returns true only when the field count is 15 or 17 and every field, with its quotes
        /// trimmed, equals the matching column name ignoring case. A data line fails because its
        /// first field is a number, not "Longitude".
        /// </summary>
        public static bool IsHeader( string textLine )
        {
            string[] values = textLine.SplitCsv();
            string[] columns = null;

            if (values == null || values.Length == 0)
            {
                return false;
            }
            else if (values.Length == Columns.Length)
            {
                columns = Columns;
            }
            else if (values.Length == AllColumns.Length)
            {
                columns = AllColumns;
            }
            else
                return false;

            for (int i = 0; i < columns.Length; i++)
            {
                // Ordinal, case-insensitive comparison, so "flow" matches the listed "FLow".
                if (!values[i].Trim(_trim).Equals(columns[i], System.StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Fields are read by fixed position. Indexes 0 to 13 mean the same thing in both layouts;
        /// only the tail differs. Returns false at the first failure and leaves the fields parsed
        /// so far set.
        /// </summary>
        public bool SetValues(string textLine)
        {
            if (string.IsNullOrEmpty(textLine))
                return false;

            string[] values = textLine.SplitCsv();
            string[] columns = null;

            if (values.Length == Columns.Length)
            {
                columns = Columns;
            }
            else if ( values.Length == AllColumns.Length )
            {
                columns = AllColumns;
            }
            else
                return false;

            // Real-valued fields use invariant culture with Float and AllowThousands, so "1,580.5"
            // parses as 1580.5 whatever the machine locale. The int fields below (Header, Pass,
            // GPSStatus, PDOP) use the default int.TryParse overload instead.
            if ( !double.TryParse(values[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _longitude) )
                return false;

            if ( !double.TryParse(values[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _latitude) )
                return false;

            //Flow in MT/hr
            //Default Flow Units for Harvest on File Properties Task Tray
            if ( !double.TryParse(values[2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _flow) )
                return false;

            //Column3 = "1337195380"
            if ( !double.TryParse(values[3], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _time) )
                return false;

            //Column4 = "0"
            if ( !double.TryParse(values[4], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _cycles) )
                return false;

            //Column5 = "0"
            if ( !double.TryParse(values[5], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _distance) )
                return false;

            //Column6 = "9.0907"
            if ( !double.TryParse(values[6], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _swath) )
                return false;

            //Column7 = "12.9965"
            if ( !double.TryParse(values[7], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _moisture) )
                return false;

            //Column8 = "0"
            if ( !int.TryParse(values[8], out _header) )
                return false;

            //Column9 = "0"
            if ( !int.TryParse(values[9], out _pass) )
                return false;

            // The empty check runs before the quotes are trimmed. A field holding only quote
            // characters passes it and is stored as an empty string.
            if (string.IsNullOrEmpty(values[10]))
                return false;
            else
                _serial = values[10].Trim( _trim ).Trim();

            //Column11 = "26"
            if (string.IsNullOrEmpty(values[11]))
                return false;
            else
                _fieldID = values[11].Trim( _trim ).Trim();

            // LoadID becomes part of the region key in CardFile, so sites are grouped by this
            // trimmed value.
            if (string.IsNullOrEmpty(values[12]))
                return false;
            else
                _loadID = values[12].Trim( _trim ).Trim();

            //Column13 = "C/R"
            if (string.IsNullOrEmpty(values[13]))
                return false;
            else
                _grain = values[13].Trim( _trim ).Trim();

            // Reference comparison against the static array chosen above identifies the 17-field
            // layout. Elevation is then read from the last field in either layout: index 14 for 15
            // fields and index 16 for 17 fields.
            if (columns == AllColumns)
            {
                //Column14 = "0"
                if ( !int.TryParse(values[14], out _gpsStatus) )
                    return false;

                //Column15 = "0"
                if ( !int.TryParse(values[15], out _pdop) )
                    return false;
            }

            //Column16 = "1580.0"
            if ( !double.TryParse(values[values.Length - 1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _elevation))
                return false;

            // Reached only when every field in the chosen layout parsed.
            return true;
        }
        
        public double Longitude { get { return _longitude; } }
        public double Latitude { get { return _latitude; } }

        public double Flow { get { return _flow; } }

        /// <summary>
        /// Flow is reported as a composite mass-per-time unit built from the generic Mass and Time
        /// units.
        /// </summary>
        public mpnUnits FlowUnits
        {
            get { return mpnUOMConverter.CreateCompositeUnit(mpnUnits.Mass, mpnUnits.Time); }
        }

        public double Time { get { return _time; } }

        public double Cycles { get { return _cycles; } }

        /// <summary>
        /// Cycles is treated as a time span. CardFile converts it to Time to set each site's
        /// Duration.
        /// </summary>
        public mpnUnits CyclesUnits
        {
            get { return mpnUnits.Time; }
        }

        /// <summary>
        /// Both Distance and Swath use this unit when CardFile converts them to centimeters.
        /// </summary>
        public mpnUnits DistanceUnits
        {
            get { return mpnUnits.Distance; }
        }

        public double Distance { get { return _distance; } }

        public double Swath { get { return _swath; } }

        public double Moisture { get { return _moisture; } }

        public mpnUnits MoistureUnits
        {
            get { return mpnUnits.Percent; }
        }

        public int Header { get { return _header; } }

        public int Pass  { get { return _pass; } }

        public String Serial { get { return _serial; } }

        public String FieldID { get { return _fieldID; } }

        public String LoadID { get { return _loadID; } }

        public String Grain { get { return _grain; } }

        /// <summary>
        /// Meaningful only for 17-field lines; see _gpsStatus.
        /// </summary>
        public int GPSStatus { get { return _gpsStatus; } }

        public int PDOP { get { return _pdop; } }

        public double Elevation { get { return _elevation; } }

        /// <summary>
        /// Elevation is reported in feet, and CardFile converts it to centimeters.
        /// </summary>
        public mpnUnits ElevationUnit
        {
            get { return mpnUnits.FeetFractional; }
        }


    }
}
