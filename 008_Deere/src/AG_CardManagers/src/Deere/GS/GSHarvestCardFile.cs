/*
 * Reads the harvest data (grain, forage or cotton) of one card log file into a collection of card
 * regions filled with one sample per recorded position. ReadAsHarvest imports the log and
 * processes its spatial layers, then passes every block that has a harvest operation to
 * ReadHarvestDetails, sharing one region collection across those blocks; sparse regions are
 * dropped at the end and the log is released. ReadHarvestDetails gathers setup values into a
 * GSHarvestOpRegionParameters object and walks the block's shapes. For each sample it picks a
 * region through GetRegion, keyed by GetRegionKey, and writes the sample before summarizing each
 * region. GetRegion fills a new region once through PopulateOpRegion, which also sets the forage
 * sensor indices that later sample writes rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using log4net;
using TorraNor.LandeFen.CardManager;
using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.Models.RCD.Spatial;
using TorraNor.FieldOps;
using TorraNor.FieldOps.FCD;
using TorraNor.Utilities.UOM;
using JohnDeere.EIC.SpatialTools.Interfaces;
using TorraNor.Utilities;
using TorraNor.Utilities.UI;
using JohnDeere.EIC.ModelsImpl.DataModels.RCD.Displays.Common;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.RepresentationSystem;
using TorraNor.FieldOps.Enumerations;
using TorraNor.Utilities.Data;
using JohnDeere.EIC.Models.RCD;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    /// <summary>
    /// Harvest reader built on GSBaseCardFile; it uses the base members LogFile, MajorTaskType,
    /// SrcFieldKey, SrcCropKey, Season, Properties and SetPass.
    /// </summary>
    internal class GSHarvestCardFile : GSBaseCardFile
    {
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// FCD column indices for length of cut and inoculant dosing; they stay 0 until
        /// PopulateOpRegion finds the forage sensor uses, and ReadHarvestDetails writes samples
        /// through them.
        /// </summary>
        private int _lengthOfCutIndex = 0;
        private int _inoculantDosingIndex = 0;

        public GSHarvestCardFile(string key, FileInfo fileInfo, RCDLogFile logFile, string profile,
                          int greenStarVersion, IList<IFieldFlagStream> flagStreams,
                          mpnCardReader reader)
            : base(key, fileInfo, logFile, profile, greenStarVersion, flagStreams, reader)
        {
        }

        /// <summary>
        /// Returns false only when the callback asked to stop; errors are logged, not thrown, so
        /// the caller keeps its import going. A spatial-layer failure returns true, which skips
        /// this file but still lets the import go on.
        /// </summary>
        internal bool ReadAsHarvest(ImpnCallback cb, int fileIndex, mpnFieldOpRow fieldOp, GSCottonHIDDataManager cottonHIDManager = null)
        {
            // Starts from the callback's current state, so a stop that was already requested keeps
            // every block loop from doing work.
            bool returnValue = cb.Continue;
            bool hasHighNumberOfDeereRegions = false;
            mpnCardRegions cardRegions = new mpnCardRegions(fieldOp);

            try
            {
                // The log must be imported before its spatial layers or log blocks can be read,
                // and the finally block below releases it on every path.
                LogFile.Import();

                // The second flag is true only for grain harvest.
                EquipmentDynamicsInfo equipmentDynamicsInfo = new EquipmentDynamicsInfo(false, MajorTaskType == MajorTaskType.GrainHarvest);
                if (MajorTaskType != MajorTaskType.CottonHarvest)
                {
                    // Non-cotton harvests override yield and moisture delays with 14.0 in the unit
                    // EquipmentDynamicsInfo expects; cotton keeps its own delays.
                    equipmentDynamicsInfo.OverrideYieldDelay = 14.0;
                    equipmentDynamicsInfo.OverrideMoistureDelay = 14.0;
                }

                // Send it the yield and moisture delays.
                // To be safe and trap any exceptions in the other new DEERE interface, we try twice.
                try
                {
                    try
                    {
                        // The first attempt passes the delay settings, and if it throws, the
                        // overload with no arguments is tried. Only a failure of both attempts
                        // reaches the outer catch.
                        LogFile.ProcessSpatialLayers(equipmentDynamicsInfo);
                    }
                    catch
                    {
                        LogFile.ProcessSpatialLayers();
                    }
                }
                catch (Exception ex)
                {
                    // Strips the card root from the full path so the log message shows the file
                    // path relative to the card.
                    string bad_file = LogFile.FilePath.Substring(LogFile.CardPath.Length);
                    _logger.Error(string.Format("Error reading GS Harvest data - Deere exception processing spatial layers ({0}).  Data file {1} may be corrupted.  Please notify Deere for further assistance.", 
                                ex.Message, bad_file), ex);
                    // Returning here still runs the finally block, so the log is released before
                    // the method exits.
                    return true;
                }

                // Counts the shapes of all blocks; ReadHarvestDetails uses this total as the
                // denominator of its progress value.
                long recordCount = 0;
                foreach (ILogBlock block in LogFile.LogBlocks)
                {
                    ILogTaskRegion region = block.ConfigBlock.TaskRegion;
                    recordCount += region.SpatialLayer.ShapeCount;
                }

                // Integer division of shapes by blocks: 24 shapes in 3 blocks gives 8, which is
                // under 10, so the flag is set and variety names are later left out of region keys
                // so that small blocks merge into fewer regions.
                if (LogFile.LogBlocks.Count > 0 && (recordCount / LogFile.LogBlocks.Count < 10))
                {
                    hasHighNumberOfDeereRegions = true;
                }

                // Only blocks whose task region has an operation whose class text is "dtiHarvest"
                // are read; other blocks are passed over, but the stop check still runs for them.
                foreach (ILogBlock block in LogFile.LogBlocks)
                {
                    bool isHarvestLogBlock = false;
                    foreach (ILogOperation logOperation in block.ConfigBlock.TaskRegion.LogOperations)
                    {
                        if (logOperation.OperationClass.ToString().Equals("dtiHarvest"))
                        {
                            isHarvestLogBlock = true;
                            break;
                        }
                    }

                    if (isHarvestLogBlock)
                    {
                        // Every harvest block writes into the same cardRegions, so samples from
                        // different blocks with equal region keys build up in one region.
                        returnValue = ReadHarvestDetails(cb, fileIndex, recordCount, fieldOp, block, cardRegions, hasHighNumberOfDeereRegions, cottonHIDManager);
                    }

                    // Stops at the first block after the callback asked to stop.
                    if (!returnValue)
                    {
                        break;
                    }
                }
                // Runs once, after all blocks, so a region is judged sparse only on the data of
                // every block together.
                cardRegions.DeleteSparseRegions();
            }
            catch (Exception ex)
            {
                // Errors after the spatial layers have been processed are logged only; returnValue
                // keeps its last value.
                _logger.Error("Error reading GS Harvest file data: " + ex.Message, ex);
            }
            finally
            {
                LogFile.Release();
            }

            return returnValue;
        }

        /// <summary>
        /// Each value here feeds either the region key or the properties set on a new region in
        /// GetRegion.
        /// </summary>
        private class GSHarvestOpRegionParameters  // A little parameter object to make the GetRegion() signature easier.
        {
            public string LoadNumber { get; set; }
            public string VarietyName { get; set; }
            public RCDLogFile LogFile { get; set; }
            public string CropName { get; set; }
            public mpnCardField Field { get; set; }
            public ILogTaskRegion DeereTaskRegion { get; set; }
            public IMachine DeereHarvester { get; set; }
            public ICrop DeereCrop { get; set; }
            public ILogBlock LogBlock { get; set; }
            public string SerialNumber { get; set; }
            public IClient DeereGrower { get; set; }
            public string LoadName { get; set; }
            public double GrainCalibration { get; set; }
            public double MoistureCalibration { get; set; }
            public string CottonModuleName { get; set; }
            public string Destination { get; set; }

            /// <summary>
            /// Joins log name, farm, field, crop, variety and load number with "|", for example
            /// "log|farmA|field1|crop|var1|7". Samples with equal keys land in one region.
            /// </summary>
            public string GetRegionKey(DateTime utcTimeStamp, IEnumerable<AllocatedCottonModule> allocatedCottonModules)
            {
                // The following column values are used in computing the region key but are not module specific...
                string key = LogFile.Name + "|" + LogFile.Field.Farm.Name + "|" + LogFile.Field.Name + "|" + this.CropName + "|" + this.VarietyName + "|" + this.LoadNumber;
                // Without cotton module allocation, the key depends only on the per-block values.
                if (allocatedCottonModules == null) { return key; }
                // Cotton modules are used to build region key...
                AllocatedCottonModule allocatedModule = GSCottonHIDDataManager.GetAllocatedModule(utcTimeStamp, allocatedCottonModules);
                if (allocatedModule != null)
                {
                    // Adds the time window of the module whose allocation covers this timestamp,
                    // so samples that fall in different module windows go to different regions
                    // even within one load. No suffix is added when no module covers the time.
                    key += "|" + allocatedModule.StartTimeUTC.ToString() + "|" + allocatedModule.EndTimeUTC.ToString();
                }
                return key;
            }
        }

        /// <summary>
        /// Reads one harvest log block: first it gathers per-block setup values, then it turns each
        /// spatial shape into an FCD sample in a region chosen by GetRegion, and last it writes the
        /// weighted summaries of every region in the shared collection. Errors are logged and the
        /// callback's stop state is returned.
        /// </summary>
        private bool ReadHarvestDetails(ImpnCallback callback, int fileIndex, long recordCount, mpnFieldOpRow fieldOp, ILogBlock logBlock, mpnCardRegions regions, bool hasHighNumberOfDeereRegions, GSCottonHIDDataManager cottonHIDManager)
        {
            bool returnValue = callback.Continue;
            var loadNumber = "";
            string varietyName = "";
            string cropName = "";
            string harvesterName = "";
            string loadName = "";
            string destination = "";
            string cottonModuleName = "";
            ICrop deereCrop = null;
            ICropVariety deereVariety = null;

            try
            {
                ISetup setup = logBlock.ConfigBlock.Setup;
                ILogTaskRegion deereTaskRegion = logBlock.ConfigBlock.TaskRegion;
                // Only the first machine of the setup is taken as the harvester; null when the
                // setup has no machines.
                IMachine deereHarvester = setup.Machines.Count > 0 ? setup.Machines[0] : null;

                // yieldUnit and areaUnit are both read from the delta-distance unit, so widths and
                // distances share one length unit here.
                var yieldUnit = TorraNor.Utilities.UOM.mpnUOM.GetUOM(deereTaskRegion.SpatialLayer.DeltaDistance.SourceUnitOfMeasure.DomainID).Abbreviation;
                var areaUnit = TorraNor.Utilities.UOM.mpnUOM.GetUOM(deereTaskRegion.SpatialLayer.DeltaDistance.SourceUnitOfMeasure.DomainID).Abbreviation;
                var elevUnit = TorraNor.Utilities.UOM.mpnUOM.GetUOM(deereTaskRegion.SpatialLayer.Elevation.SourceUnitOfMeasure.DomainID).Abbreviation;

                // Each factor is the number of centimetres in one source unit; a unit of "m" gives
                // 100, and sample widths, distances and elevations are multiplied by these
                // factors.
                Double distanceConversionFactor = mpnUOMConverter.ConvertUnits(1.0, yieldUnit, "cm");
                Double widthConversionFactor = mpnUOMConverter.ConvertUnits(1.0, areaUnit, "cm");
                Double elevationConversionFactor = mpnUOMConverter.ConvertUnits(1.0, elevUnit, "cm");
                // Area unit built by squaring the length abbreviation, for example "m" gives "m2";
                // sample areas are distance times width in this unit.
                string massPerAreaUom = yieldUnit + "2";
                double calibrationUnconverted = 0.0;
                double moisture = 0;
                string serialNumber = "N/A";
                // Uses the serial number when it is non-blank after trimming and the machine name
                // otherwise; "N/A" remains when there is no machine.
                if (setup.Machines.Count > 0)
                {
                    serialNumber = setup.Machines[0].SerialNumber.Trim().Length > 0 ? setup.Machines[0].SerialNumber : setup.Machines[0].Name;
                }

                // When the block has several operations, later operations overwrite load, variety,
                // crop, module and calibration values, so the last non-null value of each wins.
                foreach (ILogOperation logOperation in deereTaskRegion.LogOperations)
                {
                    if (!returnValue)
                        break;

                    // Load number and name are taken only from operations that have a load; the
                    // destination is set only when the load names one.
                    if (logOperation.Load != null)
                    {
                        loadNumber = logOperation.Load.Number.ToString();
                        loadName = logOperation.Load.Name.ToString();
                        if (logOperation.Load.LoadDestination != null)
                        {
                            destination = logOperation.Load.LoadDestination.Name.ToString();
                        }
                    }

                    if (logOperation.CropVariety != null)
                    {
                        deereVariety = logOperation.CropVariety;
                        if (deereVariety != null)
                        {
                            varietyName = deereVariety.Name;
                        }
                    }

                    // The crop is assigned even when it is null, while cropName and SrcCropKey
                    // keep the last non-null crop.
                    deereCrop = logOperation.Crop;
                    if (deereCrop != null)
                    {
                        cropName = deereCrop.Name;
                        SrcCropKey = deereCrop.HostID;
                    }

                    // The module ID is read only for cotton, so other tasks keep an empty module
                    // name.
                    if (MajorTaskType == MajorTaskType.CottonHarvest)
                    {
                        cottonModuleName = logOperation.ModuleID; // In legacy module numbering this will be a letter suffix
                    }

                    foreach (IMeter meter in logOperation.Meters)
                    {
                        if (meter.MeasuredElement != null)
                        {
                            IMeasuredElement measureElement = meter.MeasuredElement;

                            if (measureElement.VRColumn != null)
                            {
                                // Calibration comes from the wet-mass, forage wet-mass or, for
                                // cotton, mass yield column. Moisture comes from the harvest
                                // moisture column or, for cotton, from the turnout value.
                                if (measureElement.VRColumn.RepresentationDomainId == "vrYieldWetMass")
                                {
                                    calibrationUnconverted = measureElement.Calibration;
                                }
                                else if (measureElement.VRColumn.RepresentationDomainId == "vrYieldWetMassForage")
                                {
                                    calibrationUnconverted = measureElement.Calibration;
                                }
                                else if (measureElement.VRColumn.RepresentationDomainId == "vrHarvestMoisture")
                                {
                                    moisture = measureElement.Calibration;
                                }
                                else if (MajorTaskType == MajorTaskType.CottonHarvest && measureElement.VRColumn.RepresentationDomainId == "vrYieldMass")
                                {
                                    calibrationUnconverted = measureElement.Calibration; // These are OFL files in GreenStar 4 format (all cotton?)
                                    if (measureElement.Turnout != null)
                                    {
                                        moisture = measureElement.Turnout.SourceValue; // Note, not outputting this into unit task line anymore but turnout is a spatial value...
                                    }
                                }
                            }
                        }
                    }
                    // Negative calibration is clamped to 0. Negative moisture falls back to 37 for
                    // cotton and 0 for other crops.
                    if (calibrationUnconverted < 0)
                    {
                        calibrationUnconverted = 0;
                    }
                    if (moisture < 0)
                    {
                        if (MajorTaskType == MajorTaskType.CottonHarvest)
                        { 
                            moisture = 37;
                        }
                        else
                        {
                            moisture = 0.0;
                        }
                    }
                }

                mpnCardField field = null;
                IClient deereGrower = null;

                // Only the first client is used as grower; without one, no field is created even
                // when the setup has a field.
                if (setup.Clients.Count > 0)
                {
                    deereGrower = setup.Clients[0];
                }

                // A card field is created only when the first setup field, its farm and the grower
                // are all present; otherwise field stays null and regions get no field reference.
                if (logBlock.ConfigBlock.Setup.Fields != null && logBlock.ConfigBlock.Setup.Fields.Count > 0)
                {
                    IField deereField = logBlock.ConfigBlock.Setup.Fields[0];
                    if(deereField != null && deereField.Farm != null && deereGrower != null)
                    {
                        field = mpnCardFile.CreateField(deereGrower.Name, deereField.Farm.Name, deereField.Name);
                        field.SrcKey = this.SrcFieldKey;
                    }
                }

                IEnumerable<AllocatedCottonModule> allocatedCottonModules = null;
                // Cotton modules are allocated only when the HID manager has modules and reports
                // that they fit this field's task region; otherwise allocatedCottonModules stays
                // null and region keys carry no module window.
                if(MajorTaskType == MajorTaskType.CottonHarvest && cottonHIDManager != null && cottonHIDManager.ComprehensiveModuleList != null && cottonHIDManager.ComprehensiveModuleList.Any() && cottonHIDManager.CanFitDataToTaskRegion(LogFile.Field.Name, deereTaskRegion))
                {
                    allocatedCottonModules = cottonHIDManager.AllocateModules(LogFile.Field.Name, deereTaskRegion); // This allocates a sequence of allocated cotton modules
                }

                // if load number is empty, just use the variety
                // Still rolling this in to key for task-regions.  Yip.
                if (loadNumber.Length == 0)
                {
                    // Done before the variety is cleared below, so with load number "" and variety
                    // "V1" the key still holds "V1" in its load slot.
                    loadNumber = varietyName;
                }

                // Under the high-region mode set in ReadAsHarvest the variety slot of the key
                // becomes empty, so regions split only by load number, which may itself hold the
                // variety.
                if (hasHighNumberOfDeereRegions)
                {
                    varietyName = string.Empty;
                }

                // Passed by reference to GetRegion for each sample.
                int regionSequenceNumber = 1;
                var parameters = new GSHarvestOpRegionParameters();
                parameters.LoadNumber = loadNumber;
                parameters.LogFile = LogFile;
                parameters.CropName = cropName;
                parameters.VarietyName = varietyName;
                parameters.Field = field;
                parameters.DeereTaskRegion = deereTaskRegion;
                parameters.DeereHarvester = deereHarvester;
                parameters.DeereCrop = deereCrop;
                parameters.LogBlock = logBlock;
                parameters.DeereGrower = deereGrower;
                parameters.SerialNumber = serialNumber;
                parameters.LoadName = loadName;
                parameters.MoistureCalibration = moisture;
                parameters.GrainCalibration = calibrationUnconverted;
                parameters.CottonModuleName = cottonModuleName;
                parameters.Destination = destination;

                // These sample values live outside the shape loop. A shape with no matching meter
                // keeps the previous shape's values, and engaged starts true until a yield meter
                // sets it.
                double secondsFromEpoch = 0.0;
                Int64 counter = 0;
                double totalWidth = 0.0;
                double yield = 0.0;
                double harvestMoisture = 0.0;
                bool engaged = true;
                double maximumWidth = 0.0;
                double lengthOfCut = 0.0;
                double inoculantDosing = 0.0;
                mpnCardRegion region = null;

                // Rewinds the shape cursor so the walk starts at the first shape of this block.
                deereTaskRegion.SpatialLayer.ResetShapeCursor();
                while (deereTaskRegion.SpatialLayer.MoveToNextShape() && returnValue)
                {
                    if (callback != null)
                    {
                        // Reports progress on the 1st, 101st, 201st sample and so on; a false
                        // return stops the loop and is passed up to the caller.
                        if (counter++ % 100 == 0)
                        {
                            // With fileIndex 2, counter 101 and 1000 records this gives 2 + 10100
                            // / 1000 = 12, using integer division.
                            var progressBasis = fileIndex + (counter * 100) / recordCount;
                            returnValue = callback.Progress(progressBasis);
                        }
                    }

                    // Checking zero distance is probably not needed in the Deere world... they seem to
                    // handle zero distance all right even after the Sanitize converts to cm.  
                    if (deereTaskRegion.SpatialLayer.DeltaDistance.Number != null)
                    {
                        // Shapes without a delta distance number are skipped, so they add no
                        // sample and no area.
                        totalWidth = 0.0;
                        bool legacyClearMessageApplied = false;

                        // May have more than one operation per log block.  Sum up widths that are being recorded.
                        foreach (ILogOperation logOperation in deereTaskRegion.LogOperations)
                        {
                            foreach (IMeter meter in logOperation.Meters)
                            {
                                // Only meters with rates and a spatial column value give sample
                                // values.
                                if (meter.HasRates && meter.MeasuredElement != null && meter.MeasuredElement.VRColumn != null && meter.MeasuredElement.VRSpatialColumn.Value != null)
                                {
                                    VariableRepresentationColumn col = meter.MeasuredElement.VRSpatialColumn;
                                    ISpatialValueRepresentationNumber numberValue = meter.MeasuredElement.VRSpatialColumn.Value as ISpatialValueRepresentationNumber;
                                    // A yield meter decides engagement: the sample counts as
                                    // engaged only when at least one of its sections is recording,
                                    // and only recording sections add to the width.
                                    if (col.RepresentationDomainId.Equals("vrYieldWetMass") || col.RepresentationDomainId.Equals("vrYieldMass") || col.RepresentationDomainId.Equals("vrYieldWetMassForage"))
                                    {
                                        engaged = false;

                                        foreach (ISection section in meter.Sections)
                                        {
                                            if (section.RecordingState == RecordingState.Record)
                                            {
                                                engaged = true;
                                                // Section widths are summed in yieldUnit; a section
                                                // in another unit is converted first, so a 100 cm
                                                // section with yieldUnit "m" adds 1.
                                                if (section.Width.SourceUnitOfMeasure.DomainID.Equals(yieldUnit))
                                                {
                                                    totalWidth += section.Width.SourceValue;
                                                }
                                                else
                                                {
                                                    totalWidth += mpnUOMConverter.ConvertUnits(section.Width.SourceValue, mpnUOM.GetUOM(section.Width.SourceUnitOfMeasure.DomainID).Unit, yieldUnit);
                                                }
                                            }
                                        }

                                        // A missing yield value records 0 and marks the sample
                                        // with the legacy clear state; the other columns below
                                        // follow the same rule.
                                        if (numberValue.Value != null)
                                        {
                                            yield = numberValue.Value.SourceValue;
                                        }
                                        else
                                        {
                                            yield = 0.0;
                                            legacyClearMessageApplied = true;
                                        }
                                    }
                                    else if (col.RepresentationDomainId.Equals("vrHarvestMoisture"))
                                    {
                                        if (numberValue.Value != null)
                                        {
                                            harvestMoisture = numberValue.Value.SourceValue;
                                        }
                                        else
                                        {
                                            harvestMoisture = 0.0;
                                            legacyClearMessageApplied = true;
                                        }
                                    }
                                    else if (col.RepresentationDomainId.Equals("vrLengthOfCut"))
                                    {
                                        if (numberValue.Value != null)
                                        {
                                            // Length of cut is converted from metres to
                                            // centimetres, so 0.02 becomes 2.
                                            lengthOfCut = mpnUOMConverter.ConvertUnits( numberValue.Value.SourceValue, mpnUnits.METERS, mpnUnits.CENTIMETERS);
                                        }
                                        else
                                        {
                                            lengthOfCut = 0.0;
                                            legacyClearMessageApplied = true;
                                        }
                                    }
                                    else if (col.RepresentationDomainId.Equals("vrInoculantDosing"))
                                    {
                                        if (numberValue.Value != null)
                                        {
                                            inoculantDosing = numberValue.Value.SourceValue;
                                        }
                                        else
                                        {
                                            inoculantDosing = 0.0;
                                            legacyClearMessageApplied = true;
                                        }
                                    }
                                }
                            }
                        }

                        // The region is chosen by the shape's UTC time, which is used to match a
                        // cotton module window.
                        region = GetRegion(regions, ref regionSequenceNumber, parameters, deereTaskRegion.SpatialLayer.UtcTime, allocatedCottonModules);
                        mpnOpRegionRow opRegion = region.OpRegionRow;

                        var fcdSites = region.FCDSites;
                        mpnFCDSites.FCDSite fcd = fcdSites.NewSite();
                        {
                            // fcd.UTC holds seconds since the Unix epoch as set in GSBaseCardFile.
                            DateTime UTC = deereTaskRegion.SpatialLayer.Time;
                            TimeSpan seconds = UTC.Subtract(GSBaseCardFile.UnixEpochDate);
                            secondsFromEpoch = seconds.TotalSeconds;
                            fcd.UTC = secondsFromEpoch;
                            // Widens the region's start and end times so they cover every sample
                            // added to it.
                            if (opRegion.SafeStartTime > UTC)
                            {
                                opRegion.StartTime = UTC;
                            }

                            if (opRegion.SafeEndTime < UTC)
                            {
                                opRegion.EndTime = UTC;
                            }

                            // The widest recorded swath of this block; the summary uses it as the
                            // machine width of each region.
                            if (maximumWidth < totalWidth)
                            {
                                maximumWidth = totalWidth;
                            }

                            // Point for this sample
                            IPointShape point = (IPointShape)deereTaskRegion.SpatialLayer.CurrentShape;
                            // Target values of the point are stored as the sample's longitude and
                            // latitude.
                            fcd.Longitude = point.X.TargetValue;
                            fcd.Latitude = point.Y.TargetValue;
                            fcd.Duration = 1; // 1 second
                            // The cast to short drops any fraction of the heading.
                            fcd.Heading = (short)deereTaskRegion.SpatialLayer.Heading.Number.TargetValue;
                            fcd.Engaged = engaged;

                            // Width and distance are kept in source units for the area, then
                            // converted to centimetres for the stored sample.
                            double distance = deereTaskRegion.SpatialLayer.DeltaDistance.Number.SourceValue;
                            fcd.Width = totalWidth * widthConversionFactor;
                            fcd.Distance = distance * distanceConversionFactor;
                            fcd.Elevation = deereTaskRegion.SpatialLayer.Elevation.Number.SourceValue * elevationConversionFactor;

                            // Compute the area of this sample
                            double area = distance * totalWidth;

                            // Each sample's yield, and below its moisture or turnout, is passed to
                            // the region statistics together with the sample area (distance times
                            // width), so a sample with zero width or distance adds zero area.
                            fcd[region.FlowIndex] = yield;
                            region.FlowStats.Increment(yield, area);

                            // Cotton stores the block's turnout setting in the moisture column for
                            // every sample; other crops store the measured moisture.
                            if (MajorTaskType != MajorTaskType.CottonHarvest)
                            {
                                fcd[region.AdjustmentIndex] = harvestMoisture;
                                region.MoistureStats.Increment(harvestMoisture, area);
                            }
                            else
                            {
                                fcd[region.AdjustmentIndex] = moisture; // NOTE: We are storing off moisture AND calibration in use TURNOUT column so the ADF is proper
                                region.MoistureStats.Increment(moisture, area);
                            }

                            // Forage samples also write length of cut and inoculant dosing,
                            // through the indices that PopulateOpRegion set when the region was
                            // first filled.
                            if (MajorTaskType == MajorTaskType.ForageHarvest)
                            {
                                fcd[_lengthOfCutIndex] = lengthOfCut;
                                region.StatsCollection[_lengthOfCutIndex].Increment(lengthOfCut, area);
                                fcd[_inoculantDosingIndex] = inoculantDosing;
                                region.StatsCollection[_inoculantDosingIndex].Increment(inoculantDosing, area);
                            }

                            // The legacy clear state is set before DetermineMappableState, which
                            // receives the sample and whose result becomes the final mappable
                            // state.
                            if (legacyClearMessageApplied)
                            {
                                fcd.Mappable = mpnMappableStates.LegacyClearMessage;
                            }

                            fcd.Mappable = region.DetermineMappableState(fcd);
                            // SetPass and SetLastProperties run only after every column of the
                            // sample is filled.
                            SetPass(fcd, engaged, region);

                            region.SetLastProperties(fcd);
                        }
                    }
                }

                // Set the op row data for each operation and write it out
                foreach (mpnCardRegion cardRegion in regions)
                {
                    // Set the region summary fields
                    mpnOpRegionRow opRegion = cardRegion.OpRegionRow;

                    // Loops over every region in the shared collection, including regions filled
                    // by earlier blocks, and rewrites their summaries. Acres is the total
                    // statistic weight (the summed sample area), converted from the squared length
                    // unit to acres.
                    opRegion.Acres = mpnUOMConverter.ConvertUnits(cardRegion.FlowStats.Weight, massPerAreaUom, mpnUnits.ACRES);
                    // Regions without a start time get DateTimeOffset.MinValue as their creation
                    // date.
                    opRegion.DateCreated = opRegion.StartTime ?? DateTimeOffset.MinValue;
                    // Converts this block's maximum width from the length unit to metres.
                    opRegion.ComponentUses[0].Width = mpnUOMConverter.ConvertUnits(maximumWidth, areaUnit, mpnUnits.METERS);

                    // Yield Moisture
                    mpnSensorValueRow sensoreValue = cardRegion.GetSensorValue(cardRegion.AdjustmentIndex);
                    // Moisture and yield sensor values are the area-weighted averages of the
                    // samples.
                    sensoreValue.Value = cardRegion.MoistureStats.WeightedAverage;
                    sensoreValue.SrcValue = cardRegion.MoistureStats.WeightedAverage;

                    // Yield
                    sensoreValue = cardRegion.GetSensorValue(cardRegion.FlowIndex);
                    sensoreValue.Value = cardRegion.FlowStats.WeightedAverage;
                    sensoreValue.SrcValue = cardRegion.FlowStats.WeightedAverage;

                    if (MajorTaskType == MajorTaskType.ForageHarvest)
                    {
                        sensoreValue = cardRegion.GetSensorValue(_lengthOfCutIndex);
                        sensoreValue.Value = cardRegion.StatsCollection[_lengthOfCutIndex].WeightedAverage;
                        sensoreValue.SrcValue = cardRegion.StatsCollection[_lengthOfCutIndex].WeightedAverage;

                        sensoreValue = cardRegion.GetSensorValue(_inoculantDosingIndex);
                        sensoreValue.Value = cardRegion.StatsCollection[_inoculantDosingIndex].WeightedAverage;
                        sensoreValue.SrcValue = cardRegion.StatsCollection[_inoculantDosingIndex].WeightedAverage;
                    }

                    // Product use
                    mpnProductUseRow productUse = opRegion.ProductUses[0];
                    // The product rate unit is bushels per acre. SrcRate is computed only when
                    // SrcArea is positive, which avoids dividing by zero acres.
                    productUse.SrcQuantity = mpnUOMConverter.ConvertUnits(cardRegion.FlowStats.WeightedSum, massPerAreaUom, mpnUnits.ACRES);
                    productUse.Acres = mpnUOMConverter.ConvertUnits(cardRegion.FlowStats.Weight, massPerAreaUom, mpnUnits.ACRES);
                    productUse.SrcArea = cardRegion.FlowStats.Weight;
                    productUse.SrcAreaUnit = massPerAreaUom;
                    productUse.SrcRateUnit = mpnUOMConverter.CreateCompositeUnit(mpnUnits.BUSHELS, mpnUnits.ACRES).ToString();
                    if (productUse.SrcArea > 0)
                    {
                        double avgYield = productUse.SrcQuantity / productUse.Acres;

                        productUse.SrcRate = avgYield;
                    }

                    // Next-module properties are added only when module allocation ran for this
                    // block.
                    if (allocatedCottonModules != null)
                    {
                        // A region that already has a ModuleID property gets no next-module
                        // properties.
                        if (!opRegion.TaskPropertyUses.Any(tpu => tpu.Name == "ModuleID")) // There might already be a "ModuleID" if the regions accumulation storage bucket was reused from last operation/load...
                        {
                            // When there is no following module, the ?. operators pass null values
                            // to these properties.
                            CottonModule nextModule = cottonHIDManager.GetFollowingModule(allocatedCottonModules);
                            cardRegion.AddTaskPropertyUse("NextModuleID", nextModule?.Module_ID.Trim(), false);
                            cardRegion.AddTaskPropertyUse("ModuleRFID", nextModule?.Module_RFID.Trim(), false);
                            cardRegion.AddTaskPropertyUse("NextSeasonTotalIndex", nextModule?.Season_Total.ToString(), false);
                        }
                    }

                    // Runs statistical filtering on each region after its summary has been
                    // written.
                    cardRegion.PerformStatisticalFiltering(null);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged only; returnValue keeps the callback state from before the
                // error.
                _logger.Error("Error reading GS Harvest detail data: " + ex.Message, ex);
            }

            return returnValue;
        }

        private mpnCardRegion GetRegion(mpnCardRegions regions, ref int regionSequenceNumber, GSHarvestOpRegionParameters parameters, DateTime utcTimeStamp, IEnumerable<AllocatedCottonModule> cottonModules)
        {
            // The collection finds or creates the region for the key under the task name and
            // field.
            mpnCardRegion region = regions.GetRegion(parameters.GetRegionKey(utcTimeStamp, cottonModules), regionSequenceNumber, parameters.LogFile.Task.Name, parameters.Field);
            // Notes are written on every call, cut to 99 characters, or made empty when there is
            // no comment.
            region.OpRegionRow.Notes = (parameters.DeereTaskRegion.Comment != null) ? parameters.DeereTaskRegion.Comment.Left(99) : string.Empty;
            mpnCardMachine mpnCardMachine = null;
            // A region without product uses is taken to be new, so machine, crop and task
            // properties are set only once, on the first sample that reaches it.
            if (region.OpRegionRow.ProductUses.Count == 0)
            {
                // Without a harvester, the machine is named "Harvester" and gets no source key.
                mpnCardMachine = GSResourceFactory.GetHarvester(parameters.DeereHarvester != null ? parameters.DeereHarvester.Name : "Harvester",
                                                                this.MajorTaskType,
                                                                parameters.DeereCrop,
                                                                parameters.LogBlock);
                if (null != parameters.DeereHarvester)
                {
                    mpnCardMachine.SrcKey = parameters.DeereHarvester.ID;
                }
                // Must run before the task properties are added; it also sets the forage column
                // indices used by later samples.
                this.PopulateOpRegion(region, mpnCardMachine, parameters.DeereCrop, parameters.Field);

                // Grower properties become null when there is no grower.
                region.AddTaskPropertyUse("SerialNumber", parameters.SerialNumber, false);
                region.AddTaskPropertyUse("Grower", parameters.DeereGrower?.Name, false);
                region.AddTaskPropertyUse("Farm", LogFile.Field.Farm.Name, false);
                region.AddTaskPropertyUse("Field", LogFile.Field.Name, false);
                region.AddTaskPropertyUse("GrowerKey", parameters.DeereGrower?.ID.ToString(), false);
                region.AddTaskPropertyUse("FarmKey", LogFile.Field.Farm.ID.ToString(), false);
                region.AddTaskPropertyUse("FieldKey", LogFile.Field.ID.ToString(), false);

                if (parameters.DeereCrop != null)
                {
                    region.AddTaskPropertyUse("Commodity", parameters.DeereCrop.Name, false);
                }
                region.AddTaskPropertyUse("Variety", parameters.VarietyName, false);
                string calibrationUomName = "Calibration";
                // Grain gives "GrainCalibration", forage gives "MassCalibration", and other tasks
                // such as cotton keep "Calibration".
                if (MajorTaskType == MajorTaskType.GrainHarvest)
                {
                    calibrationUomName = "GrainCalibration";
                }
                else if (MajorTaskType == MajorTaskType.ForageHarvest)
                {
                    calibrationUomName = "MassCalibration";
                }
                // "N0" rounds to a whole number and adds group separators by the current culture,
                // so 1234.6 becomes "1,235" in en-US.
                region.AddTaskPropertyUse(calibrationUomName, parameters.GrainCalibration.ToString("N0"), false);

                // Cotton uses 'Turnout' for moisture
                if (MajorTaskType != MajorTaskType.CottonHarvest)
                {
                    // The moisture calibration value goes under "Turnout" for cotton and under
                    // "MoistureCalibration" for other crops.
                    region.AddTaskPropertyUse("MoistureCalibration", parameters.MoistureCalibration.ToString("N0"), false);
                }
                else
                {
                    region.AddTaskPropertyUse("Turnout", parameters.MoistureCalibration.ToString("N0"), false);
                    region.AddTaskPropertyUse("Module", parameters.CottonModuleName, false);
                }

                region.AddTaskPropertyUse("Load", parameters.LoadName, false);
                region.AddTaskPropertyUse("LoadNumber", parameters.LoadNumber, false);
                // Uses the variety when it is present and the load number otherwise; with the
                // variety cleared for many small regions this is always the load number.
                region.AddTaskPropertyUse("LoadVar", parameters.VarietyName.Length > 0 ? parameters.VarietyName : parameters.LoadNumber, false);
                region.AddTaskPropertyUse("Filename", this.Name, false);
                region.AddTaskPropertyUse("Destination", parameters.Destination, false);
                // add crop season
                region.AddTaskPropertyUse("Season", parameters.DeereTaskRegion.CropSeason.ToString(), false);
                // The profile property is added only when the card file has one.
                if (this.Properties["Profile"] != null)
                {
                    region.AddTaskPropertyUse("Profile", Properties["Profile"].ToString(), false);
                }
                // Module details describe the module whose window covers the sample that created
                // the region.
                if (cottonModules != null)
                {
                    AllocatedCottonModule allocatedModule = GSCottonHIDDataManager.GetAllocatedModule(utcTimeStamp, cottonModules); // This converts the sequence quickly to a staight module list - cacheable before sending to mpnCardRegions?
                    if (allocatedModule != null)
                    {
                        CottonModule module = allocatedModule.Module;
                        region.AddTaskPropertyUse("ModuleID", module.Module_ID.Trim(), false);
                        region.AddTaskPropertyUse("ModuleRFID", module.Module_RFID.Trim(), false);
                        region.AddTaskPropertyUse("ModuleSerial", module.Module_SN.Trim(), false);
                        region.AddTaskPropertyUse("ModuleLat", module.Lat.ToString().Trim(), false);
                        region.AddTaskPropertyUse("ModuleLon", module.Lon.ToString().Trim(), false);
                        region.AddTaskPropertyUse("ModuleDropLat", module.Drop_Lat.ToString(), false);
                        region.AddTaskPropertyUse("ModuleDropLon", module.Drop_Lon.ToString(), false);
                        region.AddTaskPropertyUse("ModuleDiameterCm", module.Diameter_Cm.ToString(), false);
                        region.AddTaskPropertyUse("ModuleWeightKg", module.Weight_kg.ToString(), false);
                        region.AddTaskPropertyUse("ModuleMoisture", module.Moisture.ToString(), false);
                        region.AddTaskPropertyUse("ModuleGinID", module.Gin_ID.Trim(), false);
                        region.AddTaskPropertyUse("ModuleIncrementalAreaM2", module.Incremental_Area_Sq_M.ToString(), false);
                        region.AddTaskPropertyUse("ModuleFieldTotal", module.Field_Total.ToString(), false);
                        region.AddTaskPropertyUse("ModuleComment", module.Comment, false);
                        region.AddTaskPropertyUse("ModuleSeasonTotalIndex", module.Season_Total.ToString(), false);
                        region.AddTaskPropertyUse("ModuleVariety", module.Variety.Trim(), false);

                        // Compares by reference with the first allocated module to mark the first
                        // module on the field.
                        if(allocatedModule == cottonModules.First()) // Questionable way to find out if this is the first one...
                        {
                            region.AddTaskPropertyUse("ModuleIsFirstOnField", "true", false);
                        }
                    }
                }
            }

            return region;
        }

        /// <summary>
        /// If this op region is a new one, populate the values
        /// </summary>
        /// <param name="region"></param>
        /// <param name="cardMachine"></param>
        /// <param name="crop"></param>
        private void PopulateOpRegion(mpnCardRegion region, mpnCardMachine cardMachine, ICrop crop, mpnCardField field)
        {
            // Resets the summary fields of a new region and fills its monitor, crop, field and
            // machine data.
            mpnOpRegionRow opRegion = region.OpRegionRow;
            opRegion.Name = String.Empty;
            opRegion.Acres = 0.0;
            // Copies the name that was just set to empty, so SrcName starts empty as well.
            opRegion.SrcName = region.OpRegionRow.Name;
            opRegion.MonitorBrand = "Deere";
            // GreenStar version 4 gives "GS4".
            opRegion.MonitorModel = "GS" + GreenStarVersion.ToString();  // GS4_4600 in .trk file
            opRegion.CardManagerRef = this.CardReader.CardManager.Key;

            if (crop != null)
            {
                opRegion.SrcCropName = crop.Name;
                opRegion.CropXRef = crop.HostID;
            }

            if (field != null)
            {
                opRegion.FieldXRef = field.SrcKey;
            }
            // Posting time is local time, not UTC.
            opRegion.DatePosted = DateTime.Now;

            int srcCropYear = 0;
            // The crop year is set only when Season parses as an integer; otherwise SrcCropYear is
            // left unchanged.
            if(int.TryParse(Season, out srcCropYear))
            {
                opRegion.SrcCropYear = srcCropYear;
            }

            // Creates the machine use hierarchy, which holds the sensor uses read just below, so
            // this order must be kept.
            region.PopulateMachineUseHierarchy(cardMachine);

            if (MajorTaskType == MajorTaskType.ForageHarvest)
            {
                // Stores the flow-value FCD index of each forage sensor; when a sensor is missing,
                // the earlier index, 0 at first, stays in place.
                var byPass = region.OpRegionRow.SensorUses.FirstOrDefault(s => s.Name == "LengthOfCut");
                if(byPass != null)
                _lengthOfCutIndex = byPass.SensorValues[mpnSensorType.FlowValue].FCDIndex;
                
                byPass = region.OpRegionRow.SensorUses.FirstOrDefault(s => s.Name == "InoculantDosing");
                if(byPass != null)
                _inoculantDosingIndex = byPass.SensorValues[mpnSensorType.FlowValue].FCDIndex;
            }
        }
    }
}
