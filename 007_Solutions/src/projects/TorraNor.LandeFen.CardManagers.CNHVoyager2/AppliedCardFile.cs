/*
 * Reads the harvest and application datasets of one card task into a map region. Each such dataset
 * becomes site records, per-section engaged states and sensor values, plus totals for area, time
 * span, weighted sensor averages and product use. Contact-marker datasets are handed to AddMarkers
 * instead. A dictionary keyed by sample ID is shared across all datasets, so samples with the same
 * ID merge into one site. The site table is committed and its mappable states reset in a finally
 * block, once the region has been fetched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CNHVoyager2;
using TorraNor.LandeFen.CardManager;
using TorraNor.Utilities;
using TorraNor.Utilities.UI;
using log4net;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Enumerations;
using TorraNor.FieldOps.FCD;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    /// <summary>
    /// Reader for the as-applied log file of one card task; the base class supplies the grower,
    /// farm, field, task, card and epoch values used here.
    /// </summary>
    internal class AppliedCardFile : LogCardFile
    {
        /// <summary>
        /// Logger name is "CNHVoyager2." plus this class's name, so these entries can be filtered
        /// apart from other card readers.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger("CNHVoyager2." + MethodBase.GetCurrentMethod().DeclaringType.Name);

        internal AppliedCardFile(string key, DirectoryInfo folder, ICNHV2Card card, ICNHV2Farm farm, ICNHV2Field field, ICNHV2Task task, mpnCardReader reader) : base(key, folder, card, farm, field, task, reader)
        {
        }

        /// <summary>
        /// Returns false when the progress callback asks to stop or memory runs out; other
        /// exceptions are logged and rethrown.
        /// </summary>
        internal bool ReadAsApplied(ImpnCallback cb, mpnFieldOpRow fieldOp,
                                    mpnCardRegions regions, mpnCardProducts cardProducts)
        {
            var success = true;
            // Counted across all datasets of the task and not reset per dataset, so progress
            // checks fire every 1000 samples overall.
            long lCurrentNumberOfSamples = 0;
            mpnFCDSites fcdSites = null;
            // Keeps a sample ID that repeats in a later dataset on the site created first, instead
            // of adding a new one.
            var sites = new Dictionary<uint, mpnFCDSites.FCDSite>();
            try
            {
                var cardField = CreateFieldFromGFFProperties();
                // Region index 0 is used, so all datasets of this log land in one region.
                var region = regions.GetRegion(LogName, 0, Task, cardField);
                fcdSites = region.FCDSites;
                var cardOpRegion = region.OpRegionRow;
                // Declared outside the loop so the machine built for one dataset is passed back in
                // when the next dataset is read.
                mpnCardMachine machine = null;
                foreach (ICNHV2Dataset dataSet in CNHTask.DatasetCollection)
                {
                    if (dataSet.Type == CNHV2DatasetType.eCNHV2DataSetContactMarkers)
                    {
                        AddMarkers(region, dataSet);
                    }
                    else if (dataSet.Type == CNHV2DatasetType.eCNHV2DataSetHarvest ||
                             dataSet.Type == CNHV2DatasetType.eCNHV2DataSetApplication)
                    {
                        // An empty dataset is logged and skipped, so it gets no machine,
                        // statistics or product use.
                        if (dataSet.DatasetSampleCollection.Count == 0)
                        {
                            var message = string.Format("{0}-{1}-{2}-{3} DataSet {4} contained no data.", Grower, Farm,
                                                        Field, Task, dataSet.ID);
                            _logger.Info(message);
                            continue;
                        }
                        string sUid = ResourceFactory.GetPropertyValue(dataSet, CNHV2PropertyType.eTPID);
                        ICNHV2Product cnhProduct = ResourceFactory.GetProductFromSUID(Card, sUid);

                        mpnCardProduct cardProduct = null;
                        // An application dataset with no product matched by its eTPID falls back
                        // to a lookup by the product name stored on the dataset.
                        if (cnhProduct == null && dataSet.Type == CNHV2DatasetType.eCNHV2DataSetApplication)
                        {
                            string sName = ResourceFactory.GetPropertyValue(dataSet, CNHV2PropertyType.eProdName);
                            string sMfg = ResourceFactory.GetPropertyValue(dataSet, CNHV2PropertyType.eTPID);
                            var fleProductForm = (CNHV2ProductForm)ResourceFactory.GetPropertyValue(dataSet, CNHV2PropertyType.eProductForm);
                            var menumProductUsage = (CNHV2ProductUsage)ResourceFactory.GetPropertyValue(dataSet, CNHV2PropertyType.eProductUsage);

                            if (sName.IsNotNullOrEmpty())
                            {
                                cardProduct = ResourceFactory.GetCardProduct(cardProducts, sName, sMfg, menumProductUsage, fleProductForm,
                                                                             Card);
                            }
                            else
                            {
                                var sMessage = string.Format("{0}-{1}-{2}-{3} DataSet {4} contained data, but no product was reported.", Grower, Farm,
                                                      Field, Task, dataSet.ID);
                                _logger.Info(sMessage);
                                // Without a product name the dataset cannot be tied to a product,
                                // so it is skipped after logging.
                                continue;
                            }
                        }
                        else
                        {
                            cardProduct = ResourceFactory.GetCardProduct(cardProducts, cnhProduct, Card);
                        }
                        machine = ResourceFactory.GetApplicationMachine(dataSet, CNHCrop, CNHTask, cardProduct, machine);
                        PopulateOpRegion(region, machine, dataSet);
                        double acres = 0.0;
                        int iTotalCounted = 0;
                        // Only component uses whose Section belongs to this dataset are kept, so
                        // other datasets' sections are not set on these sites.
                        var componentUsages =
                            cardOpRegion.ComponentUses.Where(c => IsComponentUseInDataset(dataSet, c)).ToList();
                        foreach (ICNHV2DatasetSample sample in dataSet.DatasetSampleCollection)
                        {
                            lCurrentNumberOfSamples++;
                            // The callback's return value is the continue flag; false stops this
                            // dataset's sample loop, and the dataset's totals are still written
                            // below.
                            if (lCurrentNumberOfSamples%1000 == 0)
                            {
                                success = cb.Progress(lCurrentNumberOfSamples*100.0/dataSet.DatasetSampleCollection.Count);
                                if (!success)
                                {
                                    break;
                                }
                            }
                            // Samples whose position falls inside this fixed longitude and
                            // latitude box are dropped before any site, area or statistics work.
                            if (!(sample.Longitude < -120.4 && sample.Longitude > -120.6 && sample.Latitude > 25.5 && sample.Latitude < 25.6))
                            {
                                mpnFCDSites.FCDSite site = null;
                                if (sites.ContainsKey(sample.ID))
                                {
                                    site = sites[sample.ID];
                                    // A repeated sample ID keeps the wider swath, e.g. 20 then 30
                                    // survey inches leaves the width near 76.2 cm.
                                    site.Width = Math.Max(site.Width,
                                        mpnUOMConverter.ConvertUnits(sample.Width, mpnUnits.uomInchesSurvey,
                                                                     mpnUnits.uomCentimeters));
                                }else
                                {
                                    site = fcdSites.NewSite();
                                    site.Longitude = sample.Longitude;
                                    site.Latitude = sample.Latitude;
                                    site.Duration = sample.SamplingInterval;
                                    site.Heading = sample.Heading;
                                    site.Width =
                                        mpnUOMConverter.ConvertUnits(sample.Width, mpnUnits.uomInchesSurvey,
                                                                     mpnUnits.uomCentimeters);
                                    // Measured from the region's last site, which
                                    // SetLastProperties updates at the end of each sample.
                                    site.Distance = region.GetDistanceFromPreviousSite(sample.Latitude, sample.Longitude);
                                    site.Elevation =
                                        mpnUOMConverter.ConvertUnits(sample.Elevation, mpnUnits.uomInchesSurvey,
                                                                     mpnUnits.uomCentimeters);
                                    sites.Add(sample.ID, site);
                                    var timestamp = sample.Timestamp;
                                    // UTC is stored as seconds since UnixEpochDate, so a timestamp
                                    // 90 seconds after it gives 90.
                                    var ts = timestamp.Subtract(UnixEpochDate);
                                    double utc = ts.TotalSeconds;
                                    site.UTC = utc;
                                    // Widens the region's time span: an earlier timestamp moves
                                    // the start back, a later one moves the end forward.
                                    if (cardOpRegion.SafeStartTime > timestamp)
                                        cardOpRegion.StartTime = timestamp;
                                    if (cardOpRegion.SafeEndTime < timestamp)
                                        cardOpRegion.EndTime = timestamp;
                                }
                                // Area is summed for every kept sample, repeated IDs included, as
                                // distance times width in centimeters; the total is converted to
                                // acres after the loop.
                                double dSiteArea = (site.Distance)*(site.Width);
                                acres += dSiteArea;

                                foreach (var cu in componentUsages)
                                {
                                    var secSelectedSection = (Section)cu.CardComponent().SrcObject;
                                    bool isSectionEnabled = secSelectedSection.GetIsSectionEnabled(sample);
                                    region.SetComponentUseEngaged(cu, site, isSectionEnabled);
                                    // Section width is scaled by 100 before being multiplied by
                                    // distance, giving the weight used for this section's
                                    // statistics.
                                    double siteProdArea = cu.Width * 100 * site.Distance;
                                    foreach (var su in cu.GetSensorUses())
                                    {
                                        foreach (var sv in su.SensorValues)
                                        {
                                            // The sensor value's source sensor holds the CNH
                                            // attribute type, which the section uses to pull that
                                            // attribute from the sample.
                                            CNHV2AttributeType attribute = (CNHV2AttributeType)sv.CardSensorValue().SrcSensor;
                                            var value = secSelectedSection.GetAttributeValue(sample, attribute);
                                            // A missing attribute leaves the site column unset and
                                            // adds nothing to the statistics.
                                            if (value != null)
                                            {
                                                site[sv.FCDIndex] = value.Value;
                                                region.StatsCollection[sv.FCDIndex].Increment(value.Value, siteProdArea);
                                            }
                                        }
                                    }
                                }
                                // ORed with the stored flag so a merged site stays engaged once
                                // any of its samples reported working.
                                bool currEngaged = site.Engaged || sample.WorkStatus == CNHV2WorkStatusType.eCNHV2WorkStatusWorking;
                                site.Engaged = currEngaged;      
                                if (sample.GPSFixStatus == CNHV2GPSFixStatus.eCNHV2GPSFixStatusNoFix)
                                    site.Mappable = mpnMappableStates.Unmappable;                                 
                                // The region's DetermineMappableState sets the site's final
                                // mappable value.
                                site.Mappable = region.DetermineMappableState(site);
                                SetPass(site, currEngaged, region);
                                region.SetLastProperties(site);                             
                                iTotalCounted++;
                            }
                            }   // end of for each sample in dataset                                      
                        cardOpRegion.Acres = mpnUOMConverter.ConvertUnits(acres, mpnUnits.SquareCentimeters, mpnUnits.uomAcres);
                        // A region that never got a start time is dated DateTimeOffset.MinValue.
                        cardOpRegion.DateCreated = cardOpRegion.StartTime ?? DateTimeOffset.MinValue;
                        if (region.SensorValues != null)
                        {
                            foreach (var iFCDIndex in region.SensorValues.Keys)
                            {
                                mpnStats stats = region.StatsCollection[iFCDIndex];
                                mpnSensorValueRow row = region.GetSensorValue(iFCDIndex);
                                // A NaN weighted average is stored as 0.0 so the row holds a
                                // number.
                                row.Value = double.IsNaN(stats.WeightedAverage) ? 0.0 : stats.WeightedAverage;
                                row.SrcValue = row.Value;
                            }
                        }
                        // Product use is written once per dataset, after all its sites, using the
                        // machine's inline-sections flag.
                        region.SetProductUseValues(cardProduct, machine.AreAllSectionsInline, false, mpnUnits.uomHectares, 1.0);
                        // Frees the dataset's samples once they are turned into sites.
                        dataSet.FreeSampleCollection();
                        region.PerformStatisticalFiltering(null);
                    }
                }
            }
            catch (OutOfMemoryException e)
            {
                // Memory failure is reported as a false result instead of an exception, so the
                // caller sees it like a cancelled read.
                _logger.Error("Error reading CNH Application data.   Read failed with memory error.  Please upload smaller subset of data." + e.Message, e);
                return false;
            }
            catch (Exception e)
            {
                _logger.Error("Error reading CNH Application data: " + e.Message, e);
                throw;
            }
            finally
            {
                // Runs on success, on a false return and on a rethrow, as long as the region's
                // site table was reached.
                if (fcdSites != null)
                {
                    fcdSites.AcceptChanges();
                    ResetFCDMappableState(fcdSites);
                }
            }
            return success;
        }

        /// <summary>
        /// A component whose source is not a Section yields a null ID, which never equals the
        /// dataset ID, so it is left out.
        /// </summary>
        private static bool IsComponentUseInDataset(ICNHV2Dataset dataSet, mpnComponentUseRow componentUse)
        {
            int? datasetId = (componentUse.CardComponent().SrcObject as Section)?.DataSetID;
            return datasetId == dataSet.ID;
        }
    }
}
