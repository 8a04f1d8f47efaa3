/*
 * Reads Claas harvest samples from an ISO task, marking every sample as in work and taking width,
 * moisture and flow from each logged position, with flow reported in the composite unit given by
 * FlowUnitCore.
 */
using TorraNor.LandeFen.CardManager.ISO;
using System.IO;
using TorraNor.LandeFen.CardManager.ISO.TaskData;
using TorraNor.UOM;

namespace TorraNor.LandeFen.CardManagers.ISO
{
    class ClaasCardFile:HarvestCardFile
    {
        public ClaasCardFile(string key, FileInfo info, Task task)
            :base(key, info, task)
        {
            MonitorBrand = "Claas";
        }

        /// <summary>
        /// Flow unit is a composite of kg per second and tonnes per hectare, built by the
        /// converter.
        /// </summary>
        protected override mpnUnits FlowUnitCore
        {
            get
            {
                return mpnUOMConverter.CreateCompositeUnit(mpnUnits.KgPerSecond, mpnUnits.TonPerHectare);
            }
        }

        protected override HarvestData GetHarvestDataCore(TimeLog timeLog, LogDatum isoSite, double duration)
        {
            HarvestData coverage = new HarvestData();
            // No in-work code is read here, so each sample counts as in work.
            coverage.InWork = true;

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

                    case "0057":
                        // Flow is stored as logged, with no unit conversion.
                        coverage.Flow = dlv.Value;
                        break;

                    default:
                        break;
                }
            }

            return coverage;
        }
    }
}
