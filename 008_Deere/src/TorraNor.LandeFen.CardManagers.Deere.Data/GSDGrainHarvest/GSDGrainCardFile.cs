/*
 * Reads a GSD grain card stream into card regions, per-site field data records and summary rows.
 * ReadAsHarvest walks the client, farm, field, season, crop, task and task-region tree of the
 * stream's model and hands each qualifying task region to ReadHarvestDetails. ReadHarvestDetails
 * finds or creates a card region, fills its properties once, then turns each point shape into one
 * site with time, position, width, distance, moisture and flow. After the shapes it writes area,
 * weighted averages and rates back to the region's rows. Both methods share the stream, the
 * regions collection and the continue flag returned by the progress callback.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Reflection;
using JohnDeere.EIC.Models.GSx.Enums;
using JohnDeere.EIC.Models.GSx.Import;
using JohnDeere.EIC.ModelsImpl.DataModels;
using JohnDeere.EIC.ModelsImpl.DataModels.GSD4.GSD;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.RepresentationSystem;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Enumerations;
using TorraNor.FieldOps.FCD;
using TorraNor.Utilities.UI;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManagers.Deere.GSDGrainHarvest
{
    internal class GSDGrainCardFile : GSDBaseCardFile
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Constant true: task regions from the same machine and file share one card region key
        /// instead of each using its own task region ID.
        /// </summary>
        private readonly bool _mergeRegions = true;
        /// <summary>
        /// Constant true: the load number is blanked before it goes into the region key, so
        /// different loads do not split the merged region.
        /// </summary>
        private readonly bool _ignoreLoads = true;

        public GSDGrainCardFile(string key, FileInfo fileInfo, GSDStream stream, string subFolder, mpnCardReader reader) : base(key, fileInfo, stream, subFolder, reader)
        {
        }

        /// <summary>
        /// Returns the last continue flag from the callback, or its initial Continue value if no
        /// region qualified. Exceptions are logged and swallowed, and the stream is released in
        /// every case.
        /// </summary>
        internal bool ReadAsHarvest(ImpnCallback cb, int fileIndex, mpnFieldOpRow fieldOp)
        {
            var progressWithContinue = cb.Continue;
            var regions = new mpnCardRegions(fieldOp);
            var products = new mpnCardProducts();

            try
            {
                // Spatial references are set on the stream before any shape is read, because
                // ReadHarvestDetails reads target coordinates from the shapes.
                Stream.SetSpatialReferences(Stream);

                // A running total, not a per-region count. Each call to ReadHarvestDetails
                // receives the shapes of all regions visited so far, including its own, as the
                // progress denominator.
                long recordCount = 0;
                // This list is passed down to ReadHarvestDetails but is not read or written there.
                var regionKeys = new SortedList();

                foreach (var client in Stream.Model.Client)
                foreach (var farm in client.Farm)
                foreach (var field in farm.Field)
                foreach (var procSeason in field.ProcSeason)
                foreach (var crop in procSeason.Crop)
                foreach (var task in crop.Task)
                foreach (var taskRegion in task.TaskRegion)
                {
                    recordCount += taskRegion.SpatialLayer.ShapeCount;

                    foreach (var operation in taskRegion.Operation)
                    {
                        // Only operations whose type is Planted start a read. A task region with
                        // several Planted operations is read once for each of them.
                        if (operation.OperType == OperType.Planted)
                        {
                            progressWithContinue = ReadHarvestDetails(cb, fileIndex, recordCount, fieldOp, taskRegion, regionKeys, regions, products);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error reading GSD Harvest file data: " + e.Message, e);
            }
            finally
            {
                Stream.Release();
            }
            
            return progressWithContinue;
        }

        /// <summary>
        /// Reads one task region into its card region and returns whether processing should
        /// continue. Any exception is logged and caught here, so the caller goes on to the next
        /// task region. In that case the card region may be left partly filled.
        /// </summary>
        private bool ReadHarvestDetails(ImpnCallback callback, int fileIndex, long recordCount, mpnFieldOpRow fieldOp, TaskRegion taskRegion, SortedList regionKeys, mpnCardRegions regions, mpnCardProducts products)
        {
            var progressWithContinue = callback.Continue;

            var productId = string.Empty;
            var loadNumber = string.Empty;
            var loadVar = string.Empty;
            var grainCalibration = string.Empty;
            var moistureCalibration = string.Empty;
            var turnout = string.Empty;
            mpnFCDSites fcdSites = null;

            try
            {
                // Falls back to "N/A" when the model lists no machine type, or no machine under
                // the first type.
                string serialNumber = "N/A";
                if (Stream.Model.MachineType.Count > 0 && Stream.Model.MachineType[0].Machine.Count > 0)
                {
                    serialNumber = Stream.Model.MachineType[0].Machine[0].MappingProcessorSerialNumber;
                }

                // productIdInt is reused as a scratch integer for the load number, the product ID,
                // the calibrations and the region ID.
                int productIdInt = taskRegion.Load.LoadNumber;
                loadNumber = productIdInt.ToString();
                // loadVar keeps the original load number, because loadNumber is blanked below
                // while _ignoreLoads is set.
                loadVar = loadNumber;
                productIdInt = taskRegion.Operation[0].Product.ProductId;
                productId = productIdInt.ToString();

                var machine = GSResourceFactory.GetHarvester(DeereMachine.Name, taskRegion.Parent.Parent as Crop);
                
                foreach (var operation in taskRegion.Operation)
                {
                    // Only the first section rate of each operation is examined. Planted
                    // operations supply the grain calibration and Harvested operations the
                    // moisture calibration. The cast to int drops any fraction, so 98.7 becomes
                    // "98".
                    if (operation.SectionRate.Count > 0)
                    {
                        SectionRate sectionRate = operation.SectionRate[0];

                        if (sectionRate.CalibrationSpecified)
                        {
                            if (operation.OperType == OperType.Planted)
                            {
                                productIdInt = (int)sectionRate.Calibration;
                                grainCalibration = productIdInt.ToString();
                            }
                            else if (operation.OperType == OperType.Harvested)
                            {
                                productIdInt = (int)sectionRate.Calibration;
                                moistureCalibration = productIdInt.ToString();
                            }
                        }

                        if (sectionRate.Turnout != null)
                        {
                            turnout = sectionRate.Turnout.SourceValue.ToString();
                        }
                    }
                }

                // Domain data is checked before any region is created, so a missing grower, farm
                // or field leaves the regions untouched.
                if (DeereGrower == null || DeereFarm == null || DeereField == null)
                {
                    throw new ApplicationException("Domain data is missing from GSD Grain Card File");
                }

                var cardField = mpnCardFile.CreateField(DeereGrower.Name, DeereFarm.Name, DeereField.Name);

                if (_ignoreLoads)
                {
                    loadNumber = string.Empty;
                }
                else
                {
                    if (loadNumber.Length == 0) loadNumber = productId;
                }

                string cardRegionKey = string.Empty;
                if (_mergeRegions)
                {
                    cardRegionKey = $@"FieldDoc|{serialNumber}|{Name}|{loadNumber}";
                }
                else
                {
                    productIdInt = taskRegion.ID;
                    cardRegionKey = productIdInt.ToString();
                }

                var taskName = (taskRegion.Parent as Task).Name;
                var cardRegion = regions.GetRegion(cardRegionKey, 1, taskName, cardField);
                
                var fieldOpRegion = cardRegion.OpRegionRow;
                fcdSites = cardRegion.FCDSites;

                cardRegion.SmallAreaQualifierWidth = 30.48; // in meters. Equal to 100 feet. Using metric to maintain full precision
                cardRegion.SmallAreaQualifierDistance = 30.48; // in meters. Equal to 100 feet. Using metric to maintain full precision

                // Defaults used when the layer has no shapes. Otherwise the unit of the first
                // shape's distance becomes the linear unit, and the area unit is that abbreviation
                // with "2" appended.
                string uomDistanceAbbr = "cm";
                string uomAreaAbbr = "cm2";

                taskRegion.SpatialLayer.ResetShapeCursor();
                if (taskRegion.SpatialLayer.MoveToNextShape())
                {
                    uomDistanceAbbr = mpnUOM.GetUOM(taskRegion.SpatialLayer.Distance.SourceUnitOfMeasure.DomainID).Abbreviation;
                    uomAreaAbbr = uomDistanceAbbr + "2";
                }

                // Only a newly created region has no product uses. Properties are therefore
                // written once, from the first task region merged into it, and later task regions
                // only add sites.
                if (cardRegion.OpRegionRow.ProductUses.Count == 0)
                {
                    PopulateOpRegion(cardRegion, machine);

                    cardRegion.AddTaskPropertyUse("SerialNumber", serialNumber, false);
                    cardRegion.AddTaskPropertyUse("Grower", DeereGrower.Name, false);
                    cardRegion.AddTaskPropertyUse("Farm", DeereFarm.Name, false);
                    cardRegion.AddTaskPropertyUse("Field", DeereField.Name, false);
                    var commodityName = GSResourceFactory.GetGSDCropName(DeereCrop);
                    if (commodityName.IsNotNullOrEmpty())
                    {
                        cardRegion.AddTaskPropertyUse("Commodity", commodityName, false);
                    }

                    cardRegion.AddTaskPropertyUse("Variety", productId, false);
                    cardRegion.AddTaskPropertyUse("Load", loadVar, false);
                    if (!_ignoreLoads)
                    {
                        cardRegion.AddTaskPropertyUse("LoadNumber", loadNumber, false);
                    }

                    // Uses the product ID when one exists. Because productId is always set from an
                    // integer above, this is the product ID in practice.
                    cardRegion.AddTaskPropertyUse("LoadVar", (productId.Length > 0 ? productId : loadNumber), false);
                    cardRegion.AddTaskPropertyUse("Filename", Name, false);

                    if (grainCalibration.IsNotNullOrEmpty())
                    {
                        cardRegion.AddTaskPropertyUse("GrainCalibration", grainCalibration, false);
                    }

                    if (moistureCalibration.IsNotNullOrEmpty())
                    {
                        cardRegion.AddTaskPropertyUse("MoistureCalibration", moistureCalibration, false);
                    }

                    if (turnout.IsNotNullOrEmpty())
                    {
                        cardRegion.AddTaskPropertyUse("Turnout", turnout, false);
                    }
                }

                long shapeCount = 0;
                var grainWeight = 0.0;
                var moisture = 0.0;
                var prevFlowEngaged = true;
                var maxMachWidth = 0.0;
                double previousDeltaTime = 0;

                taskRegion.SpatialLayer.ResetShapeCursor();
                // The single & evaluates both operands on every pass. The loop stops when the
                // shapes run out or the callback asks to stop.
                while (taskRegion.SpatialLayer.MoveToNextShape() & progressWithContinue)
                {
                    if (callback != null)
                    {
                        // Progress is reported on shapes 1, 101, 201 and so on, using integer
                        // division. For example, with fileIndex 0 and recordCount 500, the 101st
                        // shape reports 0 + 10100/500 = 20.
                        if (shapeCount++ % 100 == 0)
                        {
                            var percent = fileIndex + ((shapeCount*100) / recordCount);
                            progressWithContinue = callback.Progress(percent);
                        }
                    }

                    // Moisture and grain weight keep the previous shape's values unless this
                    // shape's operation supplies new ones. A missing log rate resets the value to
                    // zero and flags the site.
                    bool hasBadSensorValue = false;
                    foreach (var operation in taskRegion.Operation)
                    {
                        if (operation.SectionRate.Count > 0)
                        {
                            var sectionRate = operation.SectionRate[0];

                            prevFlowEngaged = operation.Status.EnumerationMember.DomainID == "dtiRecordingStatusOn";

                            if (sectionRate.Representation.DomainID == "vrYieldWetMass")
                            {
                                if (sectionRate.LogRate != null)
                                {
                                    // Wet mass is converted into the quantity unit of the region's
                                    // first product use, so the flow totals share that unit.
                                    grainWeight = mpnUOMConverter.ConvertUnits(sectionRate.LogRate.SourceValue, mpnUOM.GetUnit(sectionRate.LogRate.SourceUnitOfMeasure.DomainID), fieldOpRegion.ProductUses[0].SrcQuantityUnit);
                                }
                                else
                                {
                                    grainWeight = 0;
                                    hasBadSensorValue = true;
                                }
                            }
                            else if (sectionRate.Representation.DomainID == "vrHarvestMoisture")
                            {
                                if (sectionRate.LogRate != null)
                                {
                                    // The logged moisture is divided by 100, so a logged 15.5 is
                                    // stored as 0.155.
                                    moisture = sectionRate.LogRate.SourceValue/100;
                                }
                                else
                                {
                                    moisture = 0;
                                    hasBadSensorValue = true;
                                }
                            }
                        }
                    }

                    var fcdSite = fcdSites.NewSite();
                    // DeltaTime is a millisecond offset from the task region's start time. UTC is
                    // stored as seconds since the Unix epoch.
                    var shapeTime = taskRegion.StartTime.AddMilliseconds(taskRegion.SpatialLayer.DeltaTime.SourceValue);
                    var fcdTime = shapeTime.Subtract(UnixEpochDate);
                    fcdSite.UTC = fcdTime.TotalSeconds;

                    // Duration calculation cannot be less than one second b/c files must be backward compatible.
                    double duration = 1;
                    // Seconds since the previous shape, floored at one. For example, offsets of
                    // 2000 and 4500 ms give 2.5 s, and a gap of 800 ms gives 1 s. The first shape
                    // is measured from an offset of zero.
                    double recordingSecondsDelta = (taskRegion.SpatialLayer.DeltaTime.SourceValue - previousDeltaTime)/1000;
                    if (recordingSecondsDelta > 1)
                    {
                        duration = recordingSecondsDelta;
                    }
                    previousDeltaTime = taskRegion.SpatialLayer.DeltaTime.SourceValue;

                    // The field-op region's time span grows to cover every shape of every merged
                    // task region.
                    if (fieldOpRegion.SafeStartTime > shapeTime)
                    {
                        fieldOpRegion.StartTime = shapeTime;
                    }

                    if (fieldOpRegion.SafeEndTime < shapeTime)
                    {
                        fieldOpRegion.EndTime = shapeTime;
                    }

                    var ipoint = (IPointShape)taskRegion.SpatialLayer.CurrentShape;
                    fcdSite.Longitude = ipoint.X.TargetValue;
                    fcdSite.Latitude = ipoint.Y.TargetValue;

                    // Width is first converted to the layer's distance unit, so that the area
                    // product below uses one consistent unit. The widest value is kept for the
                    // machine component, and the site itself stores centimeters.
                    double convWidth = mpnUOMConverter.ConvertUnits(taskRegion.Width.SourceValue, mpnUOM.GetUOM(taskRegion.Width.SourceUnitOfMeasure.DomainID).Unit, uomDistanceAbbr);
                    if (maxMachWidth < convWidth) maxMachWidth = convWidth;
                    fcdSite.Width = mpnUOMConverter.ConvertUnits(convWidth, uomDistanceAbbr, mpnUnits.Centimeter);

                    fcdSite.Duration = duration; //Sec

                    var distance = taskRegion.SpatialLayer.Distance.SourceValue;
                    fcdSite.Distance = mpnUOMConverter.ConvertUnits(distance, mpnUOM.GetUOM(taskRegion.SpatialLayer.Distance.SourceUnitOfMeasure.DomainID).Unit, mpnUnits.Centimeter);

                    fcdSite.Heading = taskRegion.SpatialLayer.Heading.SourceValue;
                    fcdSite.Elevation = taskRegion.SpatialLayer.Elevation.TargetValue * 10;
                    fcdSite.Engaged = prevFlowEngaged;

                    // Each site's area is its distance times its width, both in the layer's
                    // distance unit. This area weights the moisture and flow statistics.
                    var segArea = distance * convWidth; // cm2
                    fcdSite[cardRegion.AdjustmentIndex] = moisture;
                    cardRegion.MoistureStats.Increment(moisture, segArea);
                    fcdSite[cardRegion.FlowIndex] = grainWeight;
                    cardRegion.FlowStats.Increment(grainWeight, segArea);

                    if (hasBadSensorValue)
                    {
                        fcdSite.Mappable = mpnMappableStates.IsMappableFalse;
                    }

                    // The result of DetermineMappableState replaces the value assigned just above.
                    // SetPass runs after that, and SetLastProperties is given the finished site
                    // last.
                    fcdSite.Mappable = cardRegion.DetermineMappableState(fcdSite);
                    SetPass(fcdSite, prevFlowEngaged, cardRegion);

                    cardRegion.SetLastProperties(fcdSite);
                }

                // FlowStats.Weight is the summed site area in the layer's area unit, converted
                // here to acres. DateCreated takes the earliest shape time.
                fieldOpRegion.Acres = mpnUOMConverter.ConvertUnits(cardRegion.FlowStats.Weight, uomAreaAbbr, mpnUnits.Acres);
                fieldOpRegion.DateCreated = fieldOpRegion.SafeStartTime;
                fieldOpRegion.ComponentUses[0].Width = maxMachWidth; // Set to max machine width

                // The region's sensor rows receive area-weighted averages, so larger sites count
                // more than small ones.
                var sensorRow = cardRegion.GetSensorValue(cardRegion.AdjustmentIndex);
                sensorRow.Value = cardRegion.MoistureStats.WeightedAverage;
                sensorRow.SrcValue = cardRegion.MoistureStats.WeightedAverage;

                var sensorRow2 = cardRegion.GetSensorValue(cardRegion.FlowIndex);
                sensorRow2.Value = cardRegion.FlowStats.WeightedAverage;
                sensorRow2.SrcValue = cardRegion.FlowStats.WeightedAverage;

                var productRow = fieldOpRegion.ProductUses[0];
                // The area-weighted flow sum is passed through the same area-to-acres conversion,
                // giving the source quantity.
                productRow.SrcQuantity = mpnUOMConverter.ConvertUnits(cardRegion.FlowStats.WeightedSum, uomAreaAbbr, mpnUnits.Acres);
                productRow.Acres = mpnUOMConverter.ConvertUnits(cardRegion.FlowStats.Weight, uomAreaAbbr, mpnUnits.Acres);
                productRow.SrcArea = cardRegion.FlowStats.Weight;
                productRow.SrcAreaUnit = uomAreaAbbr;
                // The rate is computed only when some area was recorded. An empty layer therefore
                // leaves SrcRate unset instead of dividing by zero acres.
                if (productRow.SrcArea > 0)
                {
                    var quantityPerAreaAcums = productRow.SrcQuantity/productRow.Acres;
                    productRow.SrcRate = quantityPerAreaAcums;
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error reading GSD Harvest detail data: " + e.Message, e);
            }

            return progressWithContinue;
        }

        /// <summary>
        /// Initializes a newly created op region. The current name is moved to SrcName and then
        /// cleared, and acres start at zero before the site totals are written. The crop year is
        /// set only when Season parses as an integer; otherwise it is left as it was. The machine
        /// hierarchy is attached last.
        /// </summary>
        private void PopulateOpRegion(mpnCardRegion region, mpnCardMachine machine)
        {
            var tmp = region.OpRegionRow;
            tmp.SrcName = region.OpRegionRow.Name;
            tmp.Name = string.Empty;

            tmp.Acres = 0;

            tmp.MonitorBrand = "Deere";
            tmp.MonitorModel = $@"GS1";

            tmp.CardManagerRef = CardReader.CardManager.Key;
            tmp.SrcCropName = GSResourceFactory.GetGSDCropName(DeereCrop);

            tmp.DatePosted = DateTime.Now;

            int yearInt;
            if (int.TryParse(Season, out yearInt))
            {
                tmp.SrcCropYear = yearInt;
            }

            region.PopulateMachineUseHierarchy(machine);
        }
    }
}
