/*
 * Converts values held in base metric units into display values and unit labels for either metric
 * or imperial mode. A single static InMetricMode flag chooses the mode for all callers. The core
 * ConvertToMode with a double out parameter does every conversion. The other overloads wrap it to
 * return only the unit, only the number, a formatted string, or a "value unit" string.
 * FormatNumber picks a format pattern from the value's magnitude and applies the current UI
 * culture.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace TorraNor.LandeFen.CardManagers.AgLeaderVersatile
{
    public static class UnitsConverter
    {
        /// <summary>
        /// Imperial mode is the default until a caller sets InMetricMode.
        /// </summary>
        static UnitsConverter()
        {
            InMetricMode = false;
        }

        /// <summary>
        /// The setting is process-wide, so changing it affects every later conversion in any
        /// caller.
        /// </summary>
        public static bool InMetricMode { get; set; }
        
		#region Public Static Members

		/// <summary>
		/// Members have explicit numbers, so reordering them does not change their integer values.
		/// </summary>
		public enum DimensionType
        {
            Length = 0,
            Area = 1,
            Volume = 2,
            VolumeLiquid = 3,
            Velocity = 4,
            Temperature = 5,
            Mass = 6,
            Density = 7,
            Pressure = 8,
            MassPerArea = 9,
            VolumePerArea = 10,
            VolumeLiquidPerArea = 11,
            SeedCount = 12,
            SeedCountPerTime = 13,
            SeedCountPerArea = 14,
            MassPerTime = 15,
            VolumePerTime = 16,
            VolumeLiquidPerTime = 17,
            Percentage = 18,
            AngularVelocity = 19,
	        Dimensionless = 20,
            PlaneAngle = 21,
            Force = 22,
            ForcePerTime = 23
        } 


		#endregion Public Static Members 

        /// <summary>
        /// The value and an empty unit are set first, so cases that only set a unit pass the value
        /// through unchanged. A dimType outside the listed members returns the input with an empty
        /// unit string.
        /// </summary>
        public static void ConvertToMode(DimensionType dimType, double mksValue, out double retVal, out string retUnits)
        {
            retVal = mksValue;
            retUnits = "";

            switch (dimType)
            {
                case DimensionType.Length:
                    if (InMetricMode)
                    {
                        retUnits = "m";
                    }
                    else
                    {
                        // Example: 10 m in imperial mode gives 32.8084 ft.
                        retVal = mksValue * 3.28084;
                        retUnits = "ft";
                    }
                    break;

                case DimensionType.Area:
                    if (InMetricMode)
                    {
                        // Example: 25000 in metric mode gives 2.5 ha; in imperial mode 4046.87
                        // gives 1 acre.
                        retVal = mksValue / 10000.0;
                        retUnits = "ha";
                    }
                    else
                    {
                        retVal = mksValue / 4046.87;
                        retUnits = "acre";
                    }
                    break;

                case DimensionType.Volume:
                    if (InMetricMode)
                    {
                        // Example: 1000 gives 1 m³ in metric mode and 28.3776 bu in imperial mode.
                        retVal = mksValue * 0.001;
                        retUnits = "m³";
                    }
                    else
                    {
                        retVal = mksValue * 0.0283776;
                        retUnits = "bu";
                    }
                    break;

                case DimensionType.VolumeLiquid:
                    if (InMetricMode)
                    {
                        retUnits = "L";
                    }
                    else
                    {
                        // Metric mode keeps the value as litres; in imperial mode 10 gives 2.64172
                        // gal.
                        retVal = mksValue * 0.264172;
                        retUnits = "gal";
                    }
                    break;

                case DimensionType.Velocity:
                    if (InMetricMode)
                    {
                        retUnits = "m/sec";
                    }
                    else
                    {
                        retVal = mksValue * 3.28084;
                        retUnits = "ft/sec";
                    }
                    break;

                case DimensionType.Temperature:
                    if (InMetricMode)
                    {
                        retUnits = "°C";
                    }
                    else
                    {
                        // Example: 100 °C gives 212 °F and 0 °C gives 32 °F.
                        retVal = mksValue * 9.0 / 5.0 + 32.0;
                        retUnits = "°F";
                    }
                    break;

                case DimensionType.Mass:
                    if (InMetricMode)
                    {
                        retUnits = "kg";
                    }
                    else
                    {
                        // Example: 1 kg gives 2.20462 lb.
                        retVal = mksValue * 2.20462;
                        retUnits = "lb";
                    }
                    break;

                case DimensionType.Density:
                    if (InMetricMode)
                        retUnits = "kg/m³";
                    else
                    {
                        retVal = mksValue * 0.0776889;
                        retUnits = "lb/bu";
                    }
                    break;

                case DimensionType.Pressure:
                    if (InMetricMode)
                    {
                        retUnits = "Pa";
                    }
                    else
                    {
                        // Example: 6894.76 Pa gives 1 psi.
                        retVal = mksValue / 6894.76;
                        retUnits = "psi";
                    }
                    break;

                case DimensionType.MassPerArea:
                    if (InMetricMode)
                    {
                        retUnits = "kg/ha";
                    }
                    else
                    {
                        // Example: 100 kg/ha gives 89.2183 lb/acre.
                        retVal = mksValue * 0.892183;
                        retUnits = "lb/acre";
                    }
                    break;

                case DimensionType.VolumePerArea:
                    if (InMetricMode)
                    {
                        retUnits = "L/ha";
                    }
                    else
                    {
                        retVal = mksValue * 0.0114841;
                        retUnits = "bu/acre";
                    }
                    break;

                case DimensionType.VolumeLiquidPerArea:
                    if (InMetricMode)
                    {
                        retUnits = "L/ha";
                    }
                    else
                    {
                        retVal = mksValue * 0.106907;
                        retUnits = "gal/acre";
                    }
                    break;

                // SeedCount and SeedCountPerTime ignore the mode: the value passes through, and
                // the label is the same in both modes.
                case DimensionType.SeedCount:
                    retUnits = "seeds/m2";
                    break;

                case DimensionType.SeedCountPerTime:
                    retUnits = "seeds/sec";
                    break;

                case DimensionType.SeedCountPerArea:
                    if (InMetricMode)
                    {
                        retUnits = "seed/ha";
                    }
                    else
                    {
                        // Example: 100000 seed/ha gives 40468.7 seeds/acre.
                        retVal = mksValue * 0.404687;
                        retUnits = "seeds/acre";
                    }
                    break;

                case DimensionType.MassPerTime:
                    if (InMetricMode)
                    {
                        retUnits = "kg/sec";
                    }
                    else
                    {
                        retVal = mksValue * 2.20462;
                        retUnits = "lb/sec";
                    }
                    break;

                case DimensionType.VolumePerTime:
                    if (InMetricMode)
                    {
                        retUnits = "L/sec";
                    }
                    else
                    {
                        retVal = mksValue * 0.264172;
                        retUnits = "gal/sec";
                    }
                    break;

                case DimensionType.VolumeLiquidPerTime:
                    if (InMetricMode)
                    {
                        retUnits = "L/sec";
                    }
                    else
                    {
                        retVal = mksValue * 0.264172;
                        retUnits = "gal/sec";
                    }
                    break;

                // Percentage through PlaneAngle ignore the mode and only attach a label.
                case DimensionType.Percentage:
                    retUnits = "%";
                    break;
                case DimensionType.AngularVelocity:
                    retUnits = "rpm";
                    break;
                case DimensionType.Dimensionless:
                    retUnits = "1";
                    break;
                case DimensionType.PlaneAngle:
                    retUnits = "°";
                    break;
                case DimensionType.Force:
                    if (InMetricMode)
                    {
                        retUnits = "N";
                    }
                    else
                    {
                        // Force and ForcePerTime share one factor; for example, 100 N gives
                        // 22.4809 lbf.
                        retVal = mksValue * 0.224809;
                        retUnits = "lbf";
                    }
                    break;
                case DimensionType.ForcePerTime:
                    if (InMetricMode)
                    {
                        retUnits = "N/sec";
                    }
                    else
                    {
                        retVal = mksValue * 0.224809;
                        retUnits = "lbf/sec";
                    }
                    break;

                default:
                    break;
            }
        }


        /// <summary>
        /// Converts 1.0 and drops the number, so only the current mode's unit label is returned.
        /// </summary>
        public static string GetModeUnits(DimensionType dimType)
        {
            double retVal;
            string retUnits;
            ConvertToMode(dimType, 1.0, out retVal, out retUnits);
            return retUnits;
        }


        /// <summary>
        /// Same conversion as the numeric overload, with the number formatted by FormatNumber in
        /// the current UI culture.
        /// </summary>
        public static void ConvertToMode(DimensionType dimType, double mksValue, out string retValStr, out string retUnits)
        {
            double retVal;
            ConvertToMode(dimType, mksValue, out retVal, out retUnits);
            retValStr = FormatNumber(retVal);
        }

        /// <summary>
        /// Example: Length 10 in imperial mode gives 32.8084, which is at least 10 and so uses the
        /// "00.00" pattern, producing "32.81 ft". The decimal separator follows the culture.
        /// </summary>
        public static string ConvertToModeWUnits(DimensionType dimType, double mksValue)
        {
            double retVal;
            string retUnits;
            ConvertToMode(dimType, mksValue, out retVal, out retUnits);
            return string.Format("{0} {1}",FormatNumber(retVal), retUnits);
        }

        /// <summary>
        /// Numeric result only; the unit label is dropped.
        /// </summary>
        public static double ConvertToMode(DimensionType dimType, double mksValue)
        {
            double retVal;
            string retUnits;
            ConvertToMode(dimType, mksValue, out retVal, out retUnits);
            return retVal;
        }

        public static string ConvertToModeStr(DimensionType dimType, double mksValue)
        {
            double retVal;
            string retUnits;
            ConvertToMode(dimType, mksValue, out retVal, out retUnits);
            return FormatNumber(retVal);
        }

        /// <summary>
        /// The caller's format string replaces the magnitude-based choice, and the current UI
        /// culture is still applied.
        /// </summary>
        public static string ConvertToModeStr(DimensionType dimType, double mksValue, String formatStr)
        {
            double retVal;
            string retUnits;
            ConvertToMode(dimType, mksValue, out retVal, out retUnits);
            return retVal.ToString(formatStr, System.Globalization.CultureInfo.CurrentUICulture);
        }

        /// <summary>
        /// Chooses a pattern by absolute magnitude, so the sign never changes the choice. Examples:
        /// 0 gives "0.00", 123456 gives "0.000e+00" and prints 1.235e+05, 12345 prints 12,345, 5.5
        /// prints 5.50, 0.05 prints 0.050, and 0.00005 prints 5.00e-05. NaN fails every comparison
        /// and reaches the last branch.
        /// </summary>
        public static string FormatStrForNumber(double numValue, System.Globalization.CultureInfo cultInfo)
        {
            string formatStr;
            if (numValue == 0.0)
            {
                formatStr = "0.00";
            }
            else
            {
                double numValueAbs = Math.Abs(numValue);
                if (numValueAbs >= 100000.0)
                    formatStr = "0.000e+00";
                else if (numValueAbs >= 10000.0)
                    formatStr = "##,###"; 
                else if (numValueAbs >= 1000.0)
                    formatStr = "####";
                else if (numValueAbs >= 100.0)
                    formatStr = "###.#";
                else if (numValueAbs >= 10.0)
                    formatStr = "00.00";
                else if (numValueAbs >= 1.0)
                    formatStr = "0.00";
                else if (numValueAbs >= 0.01)
                    formatStr = "0.000";
                else if (numValueAbs >= 0.001)
                    formatStr = "0.000";
                else if (numValueAbs >= 0.0001)
                    formatStr = "0.0000";
                else
                    formatStr = "0.00e+00";
            }
            return formatStr;
        }

        /// <summary>
        /// Both the pattern choice and the output use CurrentUICulture, so separators follow the UI
        /// language.
        /// </summary>
        public static string FormatNumber(double numValue)
        {
            return numValue.ToString(FormatStrForNumber(numValue, System.Globalization.CultureInfo.CurrentUICulture), System.Globalization.CultureInfo.CurrentUICulture);
        }
    }
}
