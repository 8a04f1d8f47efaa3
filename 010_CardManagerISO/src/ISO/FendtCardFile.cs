/*
 * Reads Fendt harvest data from an ISO task using the Fendt time log format. ReadAsHarvestCore
 * visits every time log of the task, taking a yield delay from the log's header values before
 * reading its positions through the base ReadHarvestDetails. GetHarvestDataCore then turns each
 * logged position into a HarvestData sample with width in cm, moisture in points and flow in kg
 * per second.
 */
using System.Linq;
using TorraNor.LandeFen.CardManager.ISO;
using System.IO;
using TorraNor.LandeFen.CardManager.ISO.TaskData;
using TorraNor.LandeFen.CardManager;
using TorraNor.Utilities.UI;
using TorraNor.FieldOps;
using TorraNor.UOM;

namespace TorraNor.LandeFen.CardManagers.ISO
{
    class FendtCardFile:HarvestCardFile
    {
        #region Constructors

        public FendtCardFile(string key, FileInfo info, Task task)
            :base(key, info, task)
        {
            MonitorBrand = "AGCO Fendt";
        }

        #endregion

        #region Protected Properties

        /// <summary>
        /// TimeLog File format for Fendt. It is a custom format
        /// </summary>
        protected override TimeLogFormat TimeLogFormatCore
        {
            get
            {
                return TimeLogFormat.Fendt;
            }
        }

        #endregion

        #region internal methods

        internal override bool ReadAsHarvestCore(ImpnCallback cb, int fileIndex, mpnFieldOpRow fieldOp, mpnCardRegions regions)
        {
            bool cont = cb.Continue;

            regions = new mpnCardRegions(fieldOp);

            int index = 0;

            foreach (TimeLog timeLog in ISOTask.TimeLogs)
            {
                // The delay comes from the first matching value in the time log's header; a log
                // without one leaves the delay from the previous log in place.
                DataLogValue dlv = timeLog.Time.DataLogValues.FirstOrDefault(item => item.ProcessDataDDI == "E110");
                if(dlv != null)
                {
                    YieldDelay = dlv.Value;
                }

                // Index is the log's position in the task's list, starting at 0.
                ReadHarvestDetails(cb, fileIndex, fieldOp, regions, timeLog, index);

                index++;
            }

            regions.DeleteSparseRegions();

            return cont;
        }
        #endregion

        #region Protected Methods

        protected override HarvestData GetHarvestDataCore(TimeLog timeLog, LogDatum isoSite, double duration)
        {
            HarvestData coverage = new HarvestData();

            foreach (DataLogValue dlv in isoSite.DataValues)
            {
                string dataDDI = dlv.ProcessDataDDI;
                switch (dataDDI)
                {
                    case "0043":
                        mpnUnits widthUnit = dlv.SourceUnits;
                        // A width logged in inches is converted as if it were in feet.
                        if(widthUnit == mpnUnits.Inch)
                        {
                            widthUnit = mpnUnits.Feet;
                        }
                        coverage.Width = mpnUOMConverter.ConvertUnits(dlv.Value, widthUnit, mpnUnits.Cm);
                        break;

                    case "0063": //Crop Moisture (%)
                        // Moisture is always treated as percent, whatever unit was logged, and
                        // converted to points.
                        coverage.Moisture = mpnUOMConverter.ConvertUnits(dlv.Value, mpnUnits.Percent, mpnUnits.Points);
                        break;

                    case "0057":
                        coverage.Flow = mpnUOMConverter.ConvertUnits(dlv.Value, dlv.SourceUnits, mpnUOM.GetUOM(mpnUnits.Kilogram, mpnUnits.Second).Unit);
                        break;
            
                    case "008D":
                        // In work only when the raw process value is exactly 1; a sample without
                        // this code keeps the HarvestData default.
                        coverage.InWork = dlv.ProcessDataValue == 1;
                        break;

                    default:
                        break;
                }
            }

            return coverage;
        }

        #endregion
    }
}
