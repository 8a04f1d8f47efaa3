/*
 * Maps one field-operation shapefile and its metadata onto a card that records grower, farm,
 * field, crop, season, task and product, and reads per-point values from shapefile features
 * through static helpers keyed by fixed column names. The constructor copies the identity fields
 * from the metadata, then looks up the units of the distance, width and elevation attributes. It
 * stores a centimeter conversion factor for each of those three, so later code can scale raw
 * column values by multiplication. The date falls back to the file's last write time whenever the
 * base card has none.
 */
using TorraNor.LandeFen.CardManager;
using TorraNor.Utilities.UOM;
using System;
using System.IO;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    public class FieldOperationsCardFile: mpnCardFile
    {
        /// <summary>
        /// Used as a key into the card's Properties bag; it holds the same text as ProductColumn,
        /// which names the feature column instead.
        /// </summary>
        internal const string ProductPropertyName = "Product";
        internal const string DistanceColumn = "DISTANCE";
        internal const string WidthColumn = "SWATHWIDTH";
        internal const string ElevationColumn = "Elevation";
        internal const string SectionColumn = "SECTIONID";
        internal const string CropColumn = "CropId";
        internal const string MoistureColumn = "Moisture";
        internal const string HarvestMassPerAreaColumn = "WetMass";
        internal const string TimestampColumn = "IsoTime";
        internal const string HeadingColumn = "Heading";
        internal const string VarietyColumn = "Variety";
        internal const string ImplementColumn = "TillType";
        internal const string AppliedRateColumn = "AppliedRate";
        internal const string TargetRateColumn = "TargetRate";
        internal const string ControlRateColumn = "ControlRate";
        internal const string AppliedDepthColumn = "ApplDepth";
        internal const string TargetDepthColumn = "TrgtDepth";
        internal const string ControlDepthColumn = "CtrlDepth";
        internal const string ProductColumn = "Product";
        internal const string MachineIDColumn = "Machine";
        internal const string CottonBaleColumn = "VRYIELDBAL";
        internal const string AlternateHarvestMassPerAreaColumn = "VRYIELDMAS";

        /// <summary>
        /// Centimeters per one source unit, fixed once in the constructor; multiply a raw column
        /// value by the matching factor to get centimeters.
        /// </summary>
        protected double _distanceConversion,
            _widthConversion,
            _elevationConversion;


        #region Static
        static double? TryToDouble(object o)
        {
            return o != null ? (double?)Convert.ToDouble(o) : default;
        }

        /// <summary>
        /// Helpers that end in "?? 0" turn an absent value into zero, so a real zero cannot be told
        /// apart from a missing one; the nullable helpers keep that difference.
        /// </summary>
        internal static double GetDistance(Lanvolio.Shapefile.Net.Shapefile.Feature f)
        {
            return f[DistanceColumn]?.ToDouble() ?? 0;
        }

        internal static double GetWidth(Lanvolio.Shapefile.Net.Shapefile.Feature f)
        {
            return f[WidthColumn]?.ToDouble() ?? 0;
        }

        internal static double GetElevation(Lanvolio.Shapefile.Net.Shapefile.Feature f)
        {
            // Elevation, crop, moisture, alternate mass and machine are read through TryGetValue,
            // while the other columns go through the indexer.
            return f.TryGetValue(ElevationColumn)?.ToDouble() ?? 0;
        }

        internal static int GetSection(Lanvolio.Shapefile.Net.Shapefile.Feature f)
        {
            return f[SectionColumn]?.ToInt32() ?? 0;
        }

        internal static string GetCrop(Lanvolio.Shapefile.Net.Shapefile.Feature f)
        {
            return f.TryGetValue(CropColumn)?.ToString();
        }

        internal static double? GetMoisture(Lanvolio.Shapefile.Net.Shapefile.Feature f)
        {
            return f.TryGetValue(MoistureColumn)?.ToDouble();
        }

        internal static double? GetWetMass(Lanvolio.Shapefile.Net.Shapefile.Feature f)
        {
            return f[HarvestMassPerAreaColumn]?.ToDouble();
        }

        internal static double? GetCottonBaleAmount(Lanvolio.Shapefile.Net.Shapefile.Feature f)
        {
            return f[CottonBaleColumn]?.ToDouble();
        }

        internal static double? GetAlternateMass(Lanvolio.Shapefile.Net.Shapefile.Feature f)
        {
            return f.TryGetValue(AlternateHarvestMassPerAreaColumn)?.ToDouble();
        }
        /// <summary>
        /// Unlike the other helpers, this one has no null-conditional and no fallback value.
        /// </summary>
        internal static DateTime GetTimestamp(Lanvolio.Shapefile.Net.Shapefile.Feature f)
        {
            return f[TimestampColumn].ToDateTime();
        }

        internal static double GetHeading(Lanvolio.Shapefile.Net.Shapefile.Feature f)
        {
            return f[HeadingColumn]?.ToDouble() ?? 0;
        }

        internal static string GetVariety(Lanvolio.Shapefile.Net.Shapefile.Feature f)
        {
            return f[VarietyColumn]?.ToString();
        }

        internal static double? GetAppliedRate(Lanvolio.Shapefile.Net.Shapefile.Feature f)
        {
            return f[AppliedRateColumn]?.ToDouble();
        }

        internal static double? GetTargetRate(Lanvolio.Shapefile.Net.Shapefile.Feature f)
        {
            return f[TargetRateColumn]?.ToDouble();
        }

        internal static double? GetControlRate(Lanvolio.Shapefile.Net.Shapefile.Feature f)
        {
            return f[ControlRateColumn]?.ToDouble();
        }

        internal static string GetProduct(Lanvolio.Shapefile.Net.Shapefile.Feature f)
        {
            return f[ProductColumn]?.ToString();
        }

        internal static int GetMachine(Lanvolio.Shapefile.Net.Shapefile.Feature f)
        {
            // A missing machine value yields 0.
            return f.TryGetValue(MachineIDColumn)?.ToInt32() ?? 0;           
        }

        #endregion

        public FieldOperationsCardFile(string key,
            FileInfo fileInfo,
            DateTime time,
            string cropName,
            FieldOpMetadata metadata,
            mpnCardReader reader) : base(key, reader)
        {
            string path = Path.GetDirectoryName(fileInfo.FullName);
            FileInfo = fileInfo;

            this.FullPath = this.FileInfo.FullName;

            this.Selected = true;
            this.Name = Path.GetFileNameWithoutExtension(this.FullPath);
            this.Grower = metadata.ClientName;
            this.Farm = metadata.FarmName;
            this.Field = metadata.FieldName;
            this.Date = time;
            this.Crop = cropName;
            // A metadata record without a product stores an empty string here rather than null.
            this.Properties[ProductPropertyName] = metadata.Product != null ? metadata.Product.ProductName : string.Empty;
            this.Season = metadata.CropSeason.ToString();
            this.MetaData = metadata;

            // Reads the MetaData property, so it must run after MetaData is assigned above; the
            // unit lookups below depend on the same order.
            base.Task = MetaData.Operation;

            // An attribute lookup that yields null falls back to mpnUnits.Unknown.
            mpnUnits distanceUnit = MetaData.DataAttributes[DistanceColumn]?.Unit ?? mpnUnits.Unknown;
            mpnUnits widthUnit = MetaData.DataAttributes[WidthColumn]?.Unit ?? mpnUnits.Unknown;
            mpnUnits elevationUnit = MetaData.DataAttributes[ElevationColumn]?.Unit ?? mpnUnits.Unknown;



            // Each call converts a single unit, giving a scale factor; for example, if the
            // distance unit were meters the factor would be 100, so a raw distance of 2.5 becomes
            // 250 centimeters.
            _distanceConversion = mpnUOMConverter.ConvertUnits(1, distanceUnit, mpnUnits.Centimeters);
            _widthConversion = mpnUOMConverter.ConvertUnits(1, widthUnit, mpnUnits.Centimeters);
            _elevationConversion = mpnUOMConverter.ConvertUnits(1, elevationUnit, mpnUnits.Centimeters);
        }

        /// <summary>
        /// A fixed three-minute span.
        /// </summary>
        internal readonly static TimeSpan MaximumTimeGap = TimeSpan.FromMinutes(3);


        internal FileInfo FileInfo { get; }







        public override DateTime? Date
        {
            // Returns the date passed to the constructor when the base holds one; otherwise it
            // returns the file's last write time.
            get => base.Date ?? FileInfo.LastWriteTime;
        }


        public override DateTime DefaultDate => FileInfo.LastWriteTime;



        internal int CropID
        {
            get;
            set;
        }


        internal FieldOperationsFileType FileType
        {
            get;
            set;
        }

        internal FieldOpMetadata MetaData
        {
            get;
            private set;
        }


        /// <summary>
        /// Depends only on whether a FileInfo was supplied; it does not check that the file exists.
        /// </summary>
        internal bool IsValid
        {
            get => FileInfo != null;
        }
    }
}
