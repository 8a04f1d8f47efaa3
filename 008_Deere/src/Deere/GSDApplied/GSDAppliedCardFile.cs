/*
 * Converts a GSD as-applied stream into card regions holding field-coverage sites, area and
 * weighted-average sensor values. ReadAsApplied walks the model from client down to task region
 * and passes each task region, with one shared regions collection and one products collection, to
 * ReadApplicationDetails. For each task region that method resolves a card region and fills its
 * static task properties while the region has no product uses. It then turns each point shape into
 * a site carrying time, position, width, distance and rate values, and finally writes
 * area-weighted averages back to the region's sensor values.
 */
using System;
using System.Linq;
using System.Reflection;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using JohnDeere.EIC.Models.GSx.Enums;
using JohnDeere.EIC.ModelsImpl.DataModels.GSD4.GSD;
using JohnDeere.EIC.SpatialTools;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.RepresentationSystem;
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Enumerations;
using TorraNor.FieldOps.FCD;
using TorraNor.Utilities;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UI;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManagers.Deere.GSDApplication
{
    /// <summary>
    /// Inherited members such as Stream, DeereGrower, DeereField, Task, Season, Name and
    /// UnixEpochDate supply the parsed stream and its domain context.
    /// </summary>
    internal class GSDAppliedCardFile : GSDBaseCardFile
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Fixed at true and never changed by the constructor, so region names come from the serial
        /// number and file name, and every task region in a file asks for the same region.
        /// </summary>
        private readonly bool _mergeRegions = true;

        public GSDAppliedCardFile(string key, System.IO.FileInfo fileInfo, GSDStream stream, string subFolder, mpnCardReader reader)
            : base(key, fileInfo, stream, subFolder, reader)
        { }

        /// <summary>
        /// Returns the continue flag from the last task region read, or cb.Continue when the model
        /// has no task regions; exceptions are logged rather than rethrown, so callers only see the
        /// flag.
        /// </summary>
        internal bool ReadAsApplied(ImpnCallback cb, int fileIndex, mpnFieldOpRow fieldOp)
        {
            bool bContinue = cb.Continue;
            mpnCardRegions regions = new mpnCardRegions(fieldOp);
            mpnCardProducts products = new mpnCardProducts();
            try
            {
                Stream.SetSpatialReferences(Stream);

                foreach (JohnDeere.EIC.Models.GSx.Import.Client client in Stream.Model.Client)
                {
                    foreach (JohnDeere.EIC.Models.GSx.Import.Farm farm in client.Farm)
                    {
                        foreach (JohnDeere.EIC.Models.GSx.Import.Field field in farm.Field)
                        {
                            foreach (JohnDeere.EIC.Models.GSx.Import.ProcSeason season in field.ProcSeason)
                            {
                                foreach (JohnDeere.EIC.Models.GSx.Import.Crop crop in season.Crop)
                                {
                                    foreach (JohnDeere.EIC.Models.GSx.Import.Task task in crop.Task)
                                    {
                                        foreach (JohnDeere.EIC.Models.GSx.Import.TaskRegion taskRegion in task.TaskRegion)
                                        {
                                            // The layer's shape count becomes the record count
                                            // that scales progress inside the detail reader.
                                            bContinue = ReadApplicationDetails(cb, fileIndex, taskRegion.SpatialLayer.ShapeCount, fieldOp, taskRegion, regions, products);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error reading GSD Applied file data: " + e.Message, e);
            }
            finally
            {
                // Runs whether the walk finished or threw, so the stream is released after a
                // partial read too.
                Stream.Release();
            }

            return bContinue;
        }

        /// <summary>
        /// Errors, including missing domain data, are caught and logged here; the method then
        /// returns the flag as it stood, so one bad task region does not stop the outer loops.
        /// </summary>
        private bool ReadApplicationDetails(ImpnCallback callback, int fileIndex, long recordCount, mpnFieldOpRow fieldOp,
            JohnDeere.EIC.Models.GSx.Import.TaskRegion taskRegion, mpnCardRegions regions, mpnCardProducts products)
        {
            bool bContinue = callback.Continue;
            mpnFCDSites fcd = null;
            try
            {
                mpnCardMachine gsMachine = GSResourceFactory.GetApplicationMachine(taskRegion, products);

                // Thrown before any region is created, so a stream without grower, farm or field
                // adds nothing to regions.
                if (DeereGrower == null || DeereFarm == null || DeereField == null)
                {
                    throw new ApplicationException("Domain data is missing from GSD Applied Card File");
                }

                mpnCardField agrField = mpnCardFile.CreateField(DeereGrower.Name, DeereFarm.Name, DeereField.Name);
                string serialNumber = "N/A";

                // Only the first machine of the first machine type is consulted; with none, the
                // name uses "N/A".
                if (Stream.Model.MachineType.Count > 0 && Stream.Model.MachineType[0].Machine.Count > 0)
                {
                    serialNumber = Stream.Model.MachineType[0].Machine[0].MappingProcessorSerialNumber;
                }

                string regionName = string.Empty;

                if (_mergeRegions == true)
                {
                    // For example, serial "123" and file name "abc" give "FieldDoc|123|abc".
                    regionName = "FieldDoc|" + serialNumber + "|" + this.Name;
                }
                else
                {
                    regionName = taskRegion.ID.ToString();
                }

                mpnCardRegion cardRegion = regions.GetRegion(regionName, 1, Task, agrField);

                mpnOpRegionRow opRegion = cardRegion.OpRegionRow;
                fcd = cardRegion.FCDSites;

                cardRegion.SmallAreaQualifierWidth = 30.48;   // 1 tree width is 100 ft.
                cardRegion.SmallAreaQualifierDistance = 30.48;	// 1 tree width is 100 ft.

                string distanceAbbreviation = string.Empty;
                string acreAbbreviation = string.Empty;

                // The first shape is read only to learn the layer's distance unit; "m" would give
                // "m2" as the area abbreviation. With no shapes both abbreviations stay empty.
                taskRegion.SpatialLayer.ResetShapeCursor();

                if (taskRegion.SpatialLayer.MoveToNextShape())
                {
                    distanceAbbreviation = taskRegion.SpatialLayer.Distance.TargetUnitOfMeasure.DomainID.GetUOM().Abbreviation;
                    acreAbbreviation = distanceAbbreviation + "2";
                }

                // set the static values
                if (cardRegion.OpRegionRow.ProductUses.Count == 0)
                {
                    // The guard above lets a merged region receive these properties only while it
                    // has no product uses. PopulateOpRegion also sets Acres to zero, so that reset
                    // happens before any area is added.
                    PopulateOpRegion(cardRegion, taskRegion, gsMachine);
                    cardRegion.AddTaskPropertyUse("SerialNumber", serialNumber, false);
                    cardRegion.AddTaskPropertyUse("Business", DeereGrower.Name, false);
                    cardRegion.AddTaskPropertyUse("Farm", DeereFarm.Name, false);
                    cardRegion.AddTaskPropertyUse("Field", DeereField.Name, false);
                    cardRegion.AddTaskPropertyUse("Commodity", GetCropName(DeereCrop.CropId), false);

                    if (Task.IsNotNullOrEmpty())
                    {
                        cardRegion.AddTaskPropertyUse("Task", Task, false);
                    }

                    if (taskRegion.Load != null)
                    {
                        // Both properties receive the same load number.
                        cardRegion.AddTaskPropertyUse("Load", taskRegion.Load.LoadNumber.ToString(), false);
                        cardRegion.AddTaskPropertyUse("LoadVar", taskRegion.Load.LoadNumber.ToString(), false);
                    }

                    cardRegion.AddTaskPropertyUse("AirTemp", taskRegion.AirTemp.SourceValue.ToString(), false);
                    cardRegion.AddTaskPropertyUse("WindDir", taskRegion.WindDir.EnumerationMember.Name, false);
                    cardRegion.AddTaskPropertyUse("WindSpeed", taskRegion.WindSpeed.SourceValue.ToString(), false);
                    cardRegion.AddTaskPropertyUse("SoilTem", taskRegion.SoilTemp.SourceValue.ToString(), false);
                    cardRegion.AddTaskPropertyUse("Sky", taskRegion.Sky.EnumerationMember.Name, false);
                }

                long index = 0;
                double currentTime = 0;

                // Width is converted into the layer's distance unit so that width times distance
                // below gives an area in that unit squared.
                double width = taskRegion.Width.SourceValue.ConvertUnits(taskRegion.Width.SourceUnitOfMeasure.DomainID.GetUOM().Unit, distanceAbbreviation);

                // Rewinds because the unit probe above already consumed the first shape.
                taskRegion.SpatialLayer.ResetShapeCursor();

                // The non-short-circuit & calls MoveToNextShape even after a cancel, moving the
                // cursor one more time before the loop exits.
                while (taskRegion.SpatialLayer.MoveToNextShape() & bContinue)
                {
                    // update the form every 100 records
                    if (callback != null)
                    {
                        // Post-increment means the check passes at counts 0, 100, 200 and so on,
                        // while the progress figure uses the already-incremented value 1, 101,
                        // 201.
                        if (0 == index++ % 100)
                        {
                            // Both operands are long, so the division truncates; with fileIndex 2,
                            // index 101 and 1000 records, 10100 / 1000 is 10 and progress is 12.
                            double progress = fileIndex + ((index * 100) / recordCount);
                            bContinue = callback.Progress(progress);
                        }
                    }

                    bool mappable = false;
                    // create the site
                    mpnFCDSites.FCDSite site = fcd.NewSite();

                    // get the UTC time in milliseconds since Jan 1, 1970 and convert to seconds
                    DateTime siteTime = taskRegion.StartTime.AddMilliseconds(taskRegion.SpatialLayer.DeltaTime.SourceValue);
                    // DeltaTime is an offset in milliseconds from the task start; the absolute
                    // time is stored as seconds since UnixEpochDate.
                    double seconds = siteTime.Subtract(UnixEpochDate).TotalSeconds;

                    site.UTC = seconds;

                    double duration = 1;
                    // Milliseconds since the previous shape, in seconds. A gap of 5000 to 7500
                    // gives 2.5 s; a gap of 5000 to 5400 gives 0.4 s, so the 1 s default stays.
                    double deltaTime = (taskRegion.SpatialLayer.DeltaTime.SourceValue - currentTime) / 1000;

                    if (deltaTime > 1)
                    {
                        duration = deltaTime;
                    }

                    // Remembers this shape's offset so the next shape's gap is measured from it;
                    // the first shape's gap is measured from zero.
                    currentTime = taskRegion.SpatialLayer.DeltaTime.SourceValue;

                    // Widens the region's time span to cover every site read so far.
                    if (opRegion.SafeStartTime > (System.DateTimeOffset)siteTime)
                    {
                        opRegion.StartTime = (System.DateTimeOffset)siteTime;
                    }

                    if (opRegion.SafeEndTime < (System.DateTimeOffset)siteTime)
                    {
                        opRegion.EndTime = (System.DateTimeOffset)siteTime;
                    }

                    IPointShape shape = (IPointShape)taskRegion.SpatialLayer.CurrentShape;
                    site.Longitude = shape.X.TargetValue;
                    site.Latitude = shape.Y.TargetValue;

                    // Site width and distance are stored in centimeters, whatever unit the layer
                    // uses.
                    site.Width = width.ConvertUnits(distanceAbbreviation, mpnUnits.Centimeter);

                    double distance = taskRegion.SpatialLayer.Distance.TargetValue;
                    site.Distance = distance.ConvertUnits(taskRegion.SpatialLayer.Distance.TargetUnitOfMeasure.DomainID.GetUOM().Unit, mpnUnits.Centimeter);
                    site.Heading = taskRegion.SpatialLayer.Heading.TargetValue;
                    site.Elevation = taskRegion.SpatialLayer.Elevation.TargetValue * 10;
                    site.Duration = duration;

                    // Distance is in centimeters and duration in seconds, so this flags sites
                    // moving faster than 1000 cm, or 10 m, per second.
                    if (site.Distance / site.Duration > 1000)
                    { mappable = true; }

                    // Uses the raw distance in the layer unit, not the centimeter value, to match
                    // width; 2 m times 12 m gives 24 m2, which is then converted to acres and
                    // added to the region.
                    double acres = distance * width;

                    opRegion.Acres += acres.ConvertUnits(acreAbbreviation, mpnUnits.Acres);

                    foreach (JohnDeere.EIC.Models.GSx.Import.Operation operation in taskRegion.Operation)
                    {
                        // Only product and actual-product operations supply rates; other operation
                        // types leave the site without rate values.
                        if (operation.OperType == OperType.Product || operation.OperType == OperType.ActualProduct)
                        {
                            foreach (JohnDeere.EIC.Models.GSx.Import.SectionRate sectionRate in operation.SectionRate)
                            {
                                if (sectionRate.LogRate != null)
                                {
                                    double rate = sectionRate.LogRate.SourceValue;

                                    if (operation.Status.EnumerationMember.DomainID == "dtiRecordingStatusOn")
                                    {
                                        // Set for each section rate with a logged rate, so the
                                        // last such section rate decides whether the site counts
                                        // as engaged.
                                        site.Engaged = true;
                                    }
                                    else
                                    {
                                        site.Engaged = false;
                                    }

                                    foreach (mpnSensorUseRow sensorUse in opRegion.SensorUses)
                                    {
                                        foreach (mpnSensorValueRow sensorValue in sensorUse.SensorValues)
                                        {
                                            // Each representation fills only its matching sensor
                                            // type: seeds actual goes to applied rate, seeds
                                            // control to commanded rate and seeds target to
                                            // desired rate. Stats are weighted by this site's
                                            // area.
                                            if (sensorValue.SensorType == mpnSensorType.RateApplied &&
                                                sectionRate.Representation.DomainID == "vrSeedRateSeedsActual")
                                            {
                                                site[sensorValue.FCDIndex] = rate;
                                                cardRegion.StatsCollection[sensorValue.FCDIndex].Increment(rate, acres);

                                                // The unit is taken from the first matching section
                                                // rate only while it still holds the string "0".
                                                if (sensorUse.Unit == 0.ToString())
                                                {
                                                    sensorUse.Unit = sectionRate.TargetUnitOfMeasure.DomainID.GetUOM().Unit.ToString();
                                                }
                                            }
                                            else if (sensorValue.SensorType == mpnSensorType.RateCommanded &&
                                                sectionRate.Representation.DomainID == "vrSeedRateSeedsControl")
                                            {
                                                site[sensorValue.FCDIndex] = rate;
                                                cardRegion.StatsCollection[sensorValue.FCDIndex].Increment(rate, acres);

                                                if (sensorUse.Unit == 0.ToString())
                                                {
                                                    sensorUse.Unit = sectionRate.TargetUnitOfMeasure.DomainID.GetUOM().Unit.ToString();
                                                }
                                            }
                                            else if (sensorValue.SensorType == mpnSensorType.RateDesired &&
                                                sectionRate.Representation.DomainID == "vrSeedRateSeedsTarget")
                                            {
                                                site[sensorValue.FCDIndex] = rate;
                                                cardRegion.StatsCollection[sensorValue.FCDIndex].Increment(rate, acres);

                                                if (sensorUse.Unit == 0.ToString())
                                                {
                                                    sensorUse.Unit = sectionRate.TargetUnitOfMeasure.DomainID.GetUOM().Unit.ToString();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (mappable)
                    {
                        // DetermineMappableState receives the site with this flag already set, and
                        // its result then replaces it.
                        site.Mappable = mpnMappableStates.DistanceLTEThreshold;
                    }

                    site.Mappable = cardRegion.DetermineMappableState(site);

                    // The pass is set from the engaged state before the region records this site
                    // as its last one.
                    SetPass(site, site.Engaged, cardRegion);
                    cardRegion.SetLastProperties(site);
                }

                // Falls back to DateTimeOffset.MinValue when no site set a start time.
                opRegion.DateCreated = opRegion.StartTime ?? System.DateTimeOffset.MinValue;

                // Each tracked sensor value gets its area-weighted average as both its value and
                // its source value.
                foreach (int key in cardRegion.SensorValues.Keys)
                {
                    mpnStats stats = cardRegion.StatsCollection[key];
                    mpnSensorValueRow sensorValue = cardRegion.GetSensorValue(key);

                    sensorValue.Value = stats.WeightedAverage;
                    sensorValue.SrcValue = stats.WeightedAverage;
                }

                // Only product uses with no MixKey get values here.
                foreach (mpnProductUseRow use in cardRegion.OpRegionRow.ProductUses.Where(p => p.MixKey == null))
                {
                    cardRegion.SetProductUseValues(use.CardProduct(), products.AreAllSectionsInline, false, acreAbbreviation.GetUnit());
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error reading GSD Applied detail data: " + e.Message, e);
            }

            return bContinue;
        }

        /// <summary>
        /// Prepares a newly used op region: the current name moves to SrcName, Name is cleared, and
        /// acres restart at zero before any sites add area.
        /// </summary>
        private void PopulateOpRegion(mpnCardRegion region, JohnDeere.EIC.Models.GSx.Import.TaskRegion taskRegion, mpnCardMachine machine)
        {
            mpnOpRegionRow opRegion = region.OpRegionRow;

            opRegion.SrcName = region.OpRegionRow.Name;
            opRegion.Name = string.Empty;
            opRegion.Acres = 0;
            opRegion.MonitorBrand = "Deere";
            opRegion.MonitorModel = "GS1";
            opRegion.CardManagerRef = base.CardReader.CardManager.Key;
            opRegion.DatePosted = System.DateTime.Now;

            int cropYear = 0;

            // The crop year is left unset when Season is not a whole number.
            if (int.TryParse(Season, out cropYear))
            {
                opRegion.SrcCropYear = cropYear;
            }

            region.PopulateMachineUseHierarchy(machine);
        }
    }
}
