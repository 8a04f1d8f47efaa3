/*
 * Reads AGCO harvest data from an ISO task. The constructor picks which time logs to read,
 * ReadAsHarvestCore walks them in order through the base ReadHarvestDetails, and
 * GetHarvestDataCore turns each logged position's process values into a HarvestData sample. Yield
 * delay, lead and lag values found in any sample are written to instance properties rather than to
 * the sample, so they hold the last value read.
 */
using System.Collections.Generic;
using System.IO;
using TorraNor.LandeFen.CardManager.ISO;
using TorraNor.LandeFen.CardManager.ISO.TaskData;
using TorraNor.UOM;
using log4net;
using TorraNor.Utilities;
using TorraNor.LandeFen.CardManager;
using TorraNor.Utilities.UI;
using TorraNor.FieldOps;

namespace TorraNor.LandeFen.CardManagers.ISO
{
    class AgcoCardFile : HarvestCardFile
    {
        #region Fields

        /// <summary>
        /// Time logs to read, in the order ReadAsHarvestCore visits them; filled once by the
        /// constructor.
        /// </summary>
        private List<TimeLog> _timeLogs;

        #endregion

        #region Constructors

        public AgcoCardFile(string key, FileInfo info, Task task, TimeLog timeLog)
            :base(key, info, task)
        {
            _timeLogs = new List<TimeLog>();

            // A null log means read every time log of the task; otherwise only the one given is
            // read.
            if(timeLog == null)
            {
                _timeLogs.AddRange(task.TimeLogs);
            }
            else
            {
                _timeLogs.Add(timeLog);
            }

            MonitorBrand = "AGCO";
        }

        #endregion

        #region Protected Properties

        /// <summary>
        /// TimeLog File format for the Agco TimeLog
        /// </summary>
        protected override TimeLogFormat TimeLogFormatCore
        {
            get
            {
                return LogCardFile.GetAgcoTimeLogFormat(ISOTask.Parent);
            }
        }

        #endregion

        #region internal methods

        /// <summary>
        /// Builds fresh regions for the field operation and reads each time log with its position
        /// in the list as index (0, 1, 2 and so on). Sparse regions are dropped only after all logs
        /// are in. The result is the callback's Continue state as read on entry.
        /// </summary>
        internal override bool ReadAsHarvestCore(ImpnCallback cb, int fileIndex, mpnFieldOpRow fieldOp, mpnCardRegions regions)
        {
            bool cont = cb.Continue;

            regions = new mpnCardRegions(fieldOp);

            int index = 0;

            foreach (TimeLog timeLog in _timeLogs)
            {
                ReadHarvestDetails(cb, fileIndex, fieldOp, regions, timeLog, index);

                index++;
            }

            regions.DeleteSparseRegions();

            return cont;
        }

        /// <summary>
        /// Starts from a new HarvestData, so any value whose code is absent keeps its default;
        /// codes not listed below are ignored.
        /// </summary>
        protected override HarvestData GetHarvestDataCore(TimeLog timeLog, LogDatum isoSite, double duration)
        {
            HarvestData coverage = new HarvestData();

            foreach (DataLogValue dlv in isoSite.DataValues)
            {
                string dataDDI = dlv.ProcessDataDDI;
                switch (dataDDI)
                {
                    case "0043":
                        coverage.Width = mpnUOMConverter.ConvertUnits(dlv.Value, dlv.SourceUnits, mpnUnits.Cm);
                        break;

                    case "0063": //Crop Moisture (%)
                        coverage.Moisture = dlv.Value;
                        break;
                    case "E10C":
                        // The logged value is divided by the sample duration to give a rate: 30
                        // over a duration of 10 gives a flow of 3. A zero or negative duration
                        // yields 0 instead of a division by zero or a negative rate.
                        if (duration > 0)
                        {
                            coverage.Flow = dlv.Value / duration;
                        }
                        else
                        {
                            coverage.Flow = 0;
                        }
                        break;

                    case "E207":
                        // In work only when the raw process value is exactly 1.
                        coverage.InWork = dlv.ProcessDataValue == 1;
                        break;

                    // Delay, lead and lag set the card file's own properties, not the sample, so
                    // each overwrites the value from an earlier sample.
                    case "E110":
                        YieldDelay = dlv.Value;
                        break;

                    case "E111":
                        YieldLead = dlv.Value;
                        break;

                    case "E112":
                        YieldLag = dlv.Value;
                        break;

                    case "E11D": //Average Moisture (%)
                        coverage.AverageMoisture = dlv.Value;
                        break;

                    case "E11E": //Average Mass Flow (t/h)
                        coverage.AverageFlow = dlv.Value;
                        break;

                    case "E11C": //Average Yield Mass (t/ha)
                        coverage.AverageYield = dlv.Value;
                        break;
                    case "E118": //Speed
                        // Speed is converted from its logged unit to feet per second.
                        coverage.Speed = mpnUOMConverter.ConvertUnits(dlv.Value, dlv.SourceUnits, mpnUOM.GetUOM(mpnUnits.Feet, mpnUnits.Second).Unit);
                        break;
                    case "004B": //Total Harvest
                        coverage.TotalHarvest = dlv.Value;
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
