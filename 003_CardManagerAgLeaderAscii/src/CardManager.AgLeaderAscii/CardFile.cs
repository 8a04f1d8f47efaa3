/*
 * Reads one AgLeader-style ASCII text file into harvest regions of a field operation. The
 * constructor records the file's path and size and marks it as selected harvest data.
 * ReadAsHarvest parses each line into an AsciiSite, sorts the records by time, and appends one FCD
 * site per record to a region keyed by file name and load ID. PopulateOpRegion fills a region's
 * machine, operation fields and task properties only while the region has no product uses. Parsing
 * and region building sit in separate try blocks, so records parsed before a read error are still
 * loaded.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using TorraNor.LandeFen.CardManager;
using TorraNor.Utilities.UOM;
using TorraNor.FieldOps.FCD;
using TorraNor.FieldOps.Editors;
using TorraNor.Utilities.UI;
using TorraNor.FieldOps;

using log4net;
using System.Reflection;


namespace TorraNor.LandeFen.CardManagers.AgLeaderAscii
{
    internal class CardFile : mpnCardFile
    {

        #region Private Declarations

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion Private Declarations

        #region Constructors

        /// <summary>
        /// fileInfo is dereferenced straight away, so a null FileInfo throws here.
        /// </summary>
        internal CardFile(string key, FileInfo fileInfo, mpnCardReader reader)
            : base(key, reader)
        {
            FileInfo = fileInfo;
            base.FullPath = FileInfo.FullName;
            base.Selected = true;
            base.Task = "Harvest";
            // Integer division truncates the size, so a 2,559-byte file is shown as "2 KB" and
            // anything under 1,024 bytes as "0 KB".
            base.Properties.Set("FileSize", string.Format("{0} KB", fileInfo.Length / 1024));
        }

        #endregion Constructors

        #region Internal Properties

        internal FileInfo FileInfo { get; private set; }
        internal bool IsValid { get { return FileInfo != null; } }

        #endregion Internal Properties

        #region Methods
        /// <summary>
        /// Reads a file using additional tags as harvest data.
        /// </summary>
        /// <param name="cb">The callback object to set the import progress.</param>
        /// <param name="fieldOp">The field operation that receives the regions.</param>
        /// <returns>Returns True if the procedure succeeds.</returns>
        internal bool ReadAsHarvest(ImpnCallback cb, mpnFieldOpRow fieldOp)
        {
            // Stays true unless one of the two try blocks catches an exception; a file that does
            // not exist leaves the list empty and still returns true.
            bool success = true;
            mpnFCDSites fcd = null;
            List<mpnFCDSites> fcdList = new List<mpnFCDSites>();
            mpnCardRegions regions = new mpnCardRegions(fieldOp);
            List<AsciiSite> list = new List<AsciiSite>();

            try
            {
                if (File.Exists(FullPath))
                {
                    using (StreamReader reader = File.OpenText(FullPath))
                    {
                        bool firstSite = false;

                        // Peek returns -1 at end of stream, which ends the loop.
                        while (reader.Peek() > 0)
                        {
                            string textLine = reader.ReadLine();

                            // Only the very first line is tested as a header; any later line goes
                            // straight to SetValues.
                            if (!firstSite)
                            {
                                firstSite = true;

                                //Skip this line if the it is the header as we will be using header names for match
                                if (AsciiSite.IsHeader(textLine))
                                {
                                    continue;
                                }
                            }

                            AsciiSite site = new AsciiSite();

                            // Lines that SetValues rejects are dropped without logging.
                            if (site.SetValues(textLine))
                            {
                                list.Add(site);
                            }
                        }//end while (reader.Peek() > 0)
                    }//end using (StreamReader reader = File.OpenText(FullName))
                }//end if
            }//end try
            catch (Exception ex)
            {
                _logger.Error("Error reading AgLeader ASCII Harvest Data", ex);
                success = false;
            }//end catch

            try
            {
                // We need to order by time and add new sites as they
                // come, the old ASCII stuff did not do that.

                mpnCardRegion region = null;

                // OrderBy is a stable sort, so records with equal Time keep their file order.
                foreach (AsciiSite asciiSite in list.OrderBy(a => a.Time))
                {
                    // Each load in each file gets its own region; a file "Field7.txt" with load
                    // "L2" gives the key "Field7|L2".
                    string key = Path.GetFileNameWithoutExtension(FullPath) + "|" + asciiSite.LoadID;

                    region = regions.GetRegion(key, -1, "Harvest", null);

                    region.MaximumGrainFlow = 500d;
                    region.MaximumGrainMoisture = 70d;
                    region.SmallAreaQualifierWidth = 30.48;
                    region.SmallAreaQualifierDistance = 30.48;

                    // fcdList keeps each distinct FCD site set once, so the finally block below
                    // accepts changes on every set this file touched.
                    fcd = region.FCDSites;
                    if (!fcdList.Contains(fcd))
                        fcdList.Add(fcd);

                    mpnOpRegionRow operRow = region.OpRegionRow;

                    // An empty ProductUses list marks a region that has not been populated yet;
                    // the summary step below reads ProductUses[0] and ComponentUses[0].
                    if (region.OpRegionRow.ProductUses.Count == 0)
                    {
                        // No producs/sesors added yet, we can create the sensor from file information.
                        mpnCardMachine cardMachine = ResourceFactory.GetHarvester(asciiSite);

                        PopulateOpRegion(asciiSite, region, cardMachine);
                    }//End if

                    //! Always start a new site even if the time is the same.
                    mpnFCDSites.FCDSite newSite = fcd.NewSite();

                    newSite.Longitude = asciiSite.Longitude;
                    newSite.Latitude = asciiSite.Latitude;
                    newSite.UTC = asciiSite.Time;
                    newSite.Duration = mpnUOMConverter.ConvertUnits(asciiSite.Cycles
                                                                  , asciiSite.CyclesUnits
                                                                  , mpnUnits.Time);

                    // Time is taken as seconds after UnixEpochDate, so a Time of 86400 is one day
                    // after that epoch.
                    DateTime dTm = UnixEpochDate.AddSeconds(asciiSite.Time);

                    // Widens the operation's time range whenever this record falls before
                    // SafeStartTime or after SafeEndTime.
                    if (operRow.SafeStartTime > dTm)
                    {
                        operRow.StartTime = dTm;
                    }

                    if (operRow.SafeEndTime < dTm)
                    {
                        operRow.EndTime = dTm;
                    }

                    newSite.Heading = region.GetHeadingFromPreviousSite();

                    double width = asciiSite.Swath;
                    double dist = asciiSite.Distance;

                    newSite.Width = mpnUOMConverter.ConvertUnits(width
                                                               , asciiSite.DistanceUnits, mpnUnits.Centimeters);
                    newSite.Distance = mpnUOMConverter.ConvertUnits(dist
                                                               , asciiSite.DistanceUnits, mpnUnits.Centimeters);

                    newSite.Elevation = mpnUOMConverter.ConvertUnits(asciiSite.Elevation,
                                                                     asciiSite.ElevationUnit, mpnUnits.Centimeters);
                    // Area is the product of the raw file values, taken before the centimetre
                    // conversion above; it weights both the moisture and flow averages.
                    double area = dist * width;

                    double adjustment = mpnUOMConverter.ConvertUnits(asciiSite.Moisture,
                                                                     asciiSite.MoistureUnits,
                                                                     mpnUnits.Percent);
                    newSite[region.AdjustmentIndex] = adjustment;
                    region.MoistureStats.Increment(adjustment, area);

                    newSite[region.FlowIndex] = asciiSite.Flow;
                    // Throughput is flow multiplied by the converted duration, so a flow of 10
                    // over a duration of 2 adds 20, weighted by this record's area.
                    double throughput = asciiSite.Flow * newSite.Duration;
                    region.FlowStats.Increment(throughput, area);
                    newSite.Engaged = true;
                    // Mappability is decided only after every other value on the site has been
                    // set.
                    newSite.Mappable = region.DetermineMappableState(newSite);
                    newSite.Pass = asciiSite.Pass;

                    region.SetLastProperties(newSite);

                    // Summaries

                    operRow.Acres = mpnUOMConverter.ConvertUnits(region.FlowStats.Weight
                                                               , mpnUnits.SquareMeters
                                                               , mpnUnits.Acres);

                    // Falls back to DateTimeOffset.MinValue when no start time has been set.
                    operRow.DateCreated = operRow.StartTime ?? DateTimeOffset.MinValue;

                    // Don't overwrite implement width.
                    if (operRow.ComponentUses[0].Width < asciiSite.Swath)
                        operRow.ComponentUses[0].Width = asciiSite.Swath / 100;

                    mpnSensorValueRow moistSv = region.GetSensorValue(region.AdjustmentIndex);
                    moistSv.Value = region.MoistureStats.WeightedAverage;
                    moistSv.SrcValue = region.MoistureStats.WeightedAverage;

                    mpnSensorValueRow flowSv = region.GetSensorValue(region.FlowIndex);
                    flowSv.Value = region.FlowStats.WeightedAverage;
                    flowSv.SrcValue = region.FlowStats.WeightedAverage;

                    mpnProductUseRow productUse = operRow.ProductUses[0];
                    productUse.SrcAreaUnit = "m2";
                    productUse.SrcQuantity = region.FlowStats.Sum;
                    productUse.Acres = mpnUOMConverter.ConvertUnits(region.FlowStats.Weight,
                                                                    mpnUnits.SquareMeters, mpnUnits.Acres);
                    productUse.SrcArea = region.FlowStats.Weight;
                    // The guard skips the rate while no area has accumulated, which avoids
                    // dividing by zero.
                    if (productUse.SrcArea > 0)
                    {
                        productUse.SrcRate = productUse.SrcQuantity / productUse.SrcArea;
                    }
                    

                }//end foreach (AsciiSite site in list.OrderBy(a => a.Time))
            }//end try
            catch (Exception ex)
            {
                _logger.Error("Error reading AgLeader ASCII Harvest Data", ex);
                success = false;
            }//end catch
            finally
            {
                // Runs after success or failure, so the sites that were added are always accepted
                // and their mappable state reset.
                foreach (mpnFCDSites sites in fcdList)
                {
                    sites.AcceptChanges();
                    ResetFCDMappableState(sites);
                }
            }//end finally

            // False if either the reading phase or the region-building phase threw.
            return success;
        }//end internal bool ReadAsHarvest(ImpnCallback cb, mpnFieldOpRow fieldOp)

        /// <summary>
        /// Fills a new region once, using the first (earliest) record of its load; later records of
        /// that load do not change these fields.
        /// </summary>
        private void PopulateOpRegion(AsciiSite asciiSite, mpnCardRegion region, mpnCardMachine cardMachine)
        {
            mpnOpRegionRow operRow = region.OpRegionRow;

            // A record with an empty or null LoadID names the region "Unknown Load".
            operRow.Name = string.IsNullOrEmpty(asciiSite.LoadID) ? "Unknown Load" : asciiSite.LoadID;
            operRow.Acres = 0;
            operRow.DatePosted = DateTime.Now;
            operRow.SrcCropName = asciiSite.Grain;
            // Copies the Name assigned just above, including the "Unknown Load" fallback.
            operRow.SrcName = region.OpRegionRow.Name;
            operRow.MonitorBrand = "AgLeader";
            operRow.MonitorModel = "Advanced ASCII";
            operRow.CardManagerRef = CardReader.CardManager.Key;


            int cropYear = 0;

            // A Season that is not an integer leaves SrcCropYear unchanged.
            if (int.TryParse(Season, out cropYear))
            {
                operRow.SrcCropYear = cropYear;
            }

            region.PopulateMachineUseHierarchy(cardMachine);

            // Grower and farm come as fixed placeholder text, because these values are not taken
            // from the record.
            region.AddTaskPropertyUse("Grower", "Unknown Grower", false);
            region.AddTaskPropertyUse("Farm", "Unknown Farm", false);
            region.AddTaskPropertyUse("Field", asciiSite.FieldID, false);

            region.AddTaskPropertyUse("Farm Number", "", false);
            region.AddTaskPropertyUse("MachineID", asciiSite.Serial, false);
            region.AddTaskPropertyUse("Field Number", "", false);

            region.AddTaskPropertyUse("Crop", asciiSite.Grain, false);
            region.AddTaskPropertyUse("Variety", "", false); 

            // Only the Load and LoadVar properties pass true as the last argument.
            region.AddTaskPropertyUse("Load", asciiSite.LoadID, true);
            region.AddTaskPropertyUse("LoadVar", asciiSite.LoadID, true);
        }//end private void PopulateOpRegion(AsciiSite asciiSite, mpnCardRegion region, mpnCardMachine cardMachine)

        #endregion Methods
    }
}
