/*
 * Turns one AgLeader Versatile log file into card-reader data. The constructor and
 * SetFileProperties take the grower, farm, field, season, crop, device and date from one
 * qualifying data stream. Read then walks every log group, context and data stream and hands each
 * valid stream to ReadDetails. ReadDetails finds the region keyed by the stream's load object ID,
 * fills its op-region row through PopulateOpRegion, and writes or updates one FCD site per sample;
 * harvest streams record yield and moisture, other streams record per-area sensor rates. The
 * fields _currentMachineDefinition and _anhydrousConversionToM3 carry state from one stream to the
 * next, so streams are read in file order after the file properties are set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AgLeader.VersaComponent;
using AgLeader.VersaComponent.BaseTypes;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps;
using TorraNor.FieldOps.FCD;
using TorraNor.FieldOps.Enumerations;
using TorraNor.Geometry;
using TorraNor.GIS;
using TorraNor.Utilities;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UI;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManagers.AgLeaderVersatile
{
    /// <summary>
    /// A card file backed by one AgLeader log file: the ID given to the base is the log file's GUID
    /// as text, and the same GUID is kept in AgLeaderLogFileGuid.
    /// </summary>
    internal class VersaCardFile : mpnCardFile
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Linked-object kinds that GetMonitorModel skips when no management device is linked, so a
        /// grower, farm or field object's originating agent is never reported as the monitor model.
        /// </summary>
        private static readonly List<AgLVLogDataStreamObjectType> _growerFarmField = new List<AgLVLogDataStreamObjectType>()
        {
            AgLVLogDataStreamObjectType.Grower,
            AgLVLogDataStreamObjectType.Farm,
            AgLVLogDataStreamObjectType.Field
        };

        /// <summary>
        /// SetFileProperties may set Date, Grower, Crop and the source keys, but the harvest flags
        /// come from the first data stream passed in, not from the stream SetFileProperties picks.
        /// ActualHarvest sets IsGrainHarvest, Forage sets IsForageHarvest, and either makes
        /// IsHarvest true, which switches ReadDetails to its harvest path.
        /// </summary>
        public VersaCardFile(string agDataPath, AgLVLogFile agLeaderFile, AgLVLogDataStream firstLogDataStream, mpnCardReader reader) : base(agLeaderFile.FileGuid.ToString(), reader)
        {
            FullPath = agDataPath;
            FileInfo = new FileInfo(agDataPath);
            Selected = true;
            Name = Path.GetFileNameWithoutExtension(FullPath);
            SetFileProperties(agLeaderFile);
            AreaCovered = firstLogDataStream.AreaCovered;
            AgLeaderLogFileGuid = agLeaderFile.FileGuid;

            IsGrainHarvest = firstLogDataStream.OperationType == AgLVOperationType.ActualHarvest;
            IsForageHarvest = firstLogDataStream.OperationType == AgLVOperationType.Forage;
            IsHarvest = (IsGrainHarvest || IsForageHarvest);
        }

        internal FileInfo FileInfo { get; }

        public override DateTime? Date
        {
            // Falls back to the file's last write time on disk when no stream start time was taken
            // from the log, so a constructed file always has a date.
            get => base.Date ?? FileInfo.LastWriteTime;
        }

        /// <summary>
        /// Copied from the first data stream at construction; Read and ReadDetails do not change
        /// it.
        /// </summary>
        internal double AreaCovered { get; set; }

        internal Guid AgLeaderLogFileGuid { get; }

        /// <summary>
        /// Object IDs of the linked field, crop product and grower found by SetFileProperties; each
        /// stays null when that object is missing. SrcFieldKey and SrcCropKey become the op
        /// region's FieldXRef and CropXRef.
        /// </summary>
        internal Guid? SrcFieldKey { get; set; } = null;

        internal Guid? SrcCropKey { get; set; } = null;

        internal Guid? SrcTaskKey { get; set; } = null;

        internal Guid? SrcGrowerKey { get; set; } = null;

        /// <summary>
        /// Originating agent of the linked management device, set only when one is linked.
        /// </summary>
        internal string DeviceName { get; set; } = null;

        internal bool IsHarvest { get; set; }

        internal bool IsGrainHarvest { get; set; }
        internal bool IsForageHarvest { get; set; }

        /// <summary>
        /// True for any constructed instance, since FileInfo is assigned in the constructor and has
        /// no setter.
        /// </summary>
        internal bool IsValid => FileInfo != null;

        /// <summary>
        /// Scans groups, contexts and streams in order and takes metadata from the first stream
        /// whose load data object has no name and whose stream objects are valid, then returns. If
        /// no stream qualifies, nothing is set and Date falls back to the file time.
        /// </summary>
        private void SetFileProperties(AgLVLogFile agLeaderFile)
        {
            //Just grab stuff from the first dataStream
            foreach (AgLVLogGroup logGroup in agLeaderFile.LogGroupList)
            {
                foreach (AgLVLogContext logContext in logGroup.LogContextList)
                {
                    foreach (AgLVLogDataStream logDataStream in logContext.LogDataStreamList)
                    {
                        // A stream with no LoadDataObject passes this test too, because the
                        // null-conditional yields a null name.
                        if (string.IsNullOrEmpty(logDataStream.LoadDataObject?.Name) && logDataStream.StreamObjectsValid)
                        {
                            // This file-level start time is what ReadDetails formats into every op
                            // region's name.
                            Date = logDataStream.LogContext.StartTime;
                            var device = logDataStream.FindLinkedObject(AgLVLogDataStreamObjectType.MgmtDevice);
                            if (device != null)
                            {
                                AgLVObjMgmtDevice agDevice = device as AgLVObjMgmtDevice;
                                DeviceName = agDevice.OriginatingAgent;
                            }

                            var grower = logDataStream.FindLinkedObject(AgLVLogDataStreamObjectType.Grower);
                            if (grower != null)
                            {
                                Grower = grower.Name;
                                SrcGrowerKey = grower.ObjectID;
                            }

                            var farm = logDataStream.FindLinkedObject(AgLVLogDataStreamObjectType.Farm);
                            if (farm != null)
                            {
                                Farm = farm.Name;
                            }

                            var field = logDataStream.FindLinkedObject(AgLVLogDataStreamObjectType.Field);
                            if (field != null)
                            {
                                Field = field.Name;
                                SrcFieldKey = field.ObjectID;
                            }

                            var season = logDataStream.FindLinkedObject(AgLVLogDataStreamObjectType.Season);
                            if (season != null)
                            {
                                Properties.Set("Season", season.Name);
                            }

                            // Task is the operation type's enum name, for example the text
                            // ActualHarvest; ReadDetails passes it to GetRegion when a region is
                            // created.
                            Task = logDataStream.OperationType.ToString();

                            // Only harvested, planted and planted-treated products set Crop and
                            // SrcCropKey; any other linked product type leaves both unchanged.
                            var crop = logDataStream.FindLinkedObject(AgLVLogDataStreamObjectType.Product);
                            if (crop != null)
                            {
                                if (crop.ObjectType == AgLVObjectType.MgmtProductHarvested)
                                {
                                    AgLVObjMgmtProductHarvested productHarvested = crop as AgLVObjMgmtProductHarvested;
                                    Crop = productHarvested.CropType.ToString();
                                    SrcCropKey = crop.ObjectID;
                                }
                                else if (crop.ObjectType == AgLVObjectType.MgmtProductPlanted)
                                {
                                    AgLVObjMgmtProductPlanted planted = crop as AgLVObjMgmtProductPlanted;
                                    Crop = planted.CropType.ToString();
                                    SrcCropKey = crop.ObjectID;
                                }
                                else if (crop.ObjectType == AgLVObjectType.MgmtProductPlantedTreated)
                                {
                                    AgLVObjMgmtProductPlantedTreated plantedTreated = crop as AgLVObjMgmtProductPlantedTreated;
                                    Crop = plantedTreated.CropType.ToString();
                                    SrcCropKey = crop.ObjectID;
                                }
                            }

                            // Returning here stops after the first qualifying stream, so later
                            // streams never overwrite these values.
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Prefers the linked management device. Otherwise it takes the linked objects other than
        /// grower, farm and field, drops those with a blank originating agent, and picks the one
        /// whose agent string sorts highest. With no candidate, or a device with no agent, the
        /// result is Unknown.
        /// </summary>
        private static string GetMonitorModel(AgLVLogDataStream logDataStream)
        {
            AgLVObjBase device = logDataStream.FindLinkedObject(AgLVLogDataStreamObjectType.MgmtDevice);
            if (device == null)
            {
                device = logDataStream.ObjectLinkList.Where(kvp => !(_growerFarmField.Contains(kvp.Key))).Select((KeyValuePair<AgLVLogDataStreamObjectType, AgLVObjBase> kvp) => kvp.Value).Where(linked => linked.OriginatingAgent.IsNotNullOrWhiteSpace()).OrderByDescending(linked => linked.OriginatingAgent).FirstOrDefault();
            }

            return device?.OriginatingAgent ?? "Unknown";
        }

        /// <summary>
        /// Copies every mark from the reader's marks streams whose LoadID equals this stream's load
        /// object ID onto the region as longitude, latitude and note. ReadDetails uses the same ID
        /// as the region key, so marks land on the region for that load.
        /// </summary>
        private static void AddMarkers(mpnCardRegion region, AgLVLogDataStream logDataStream)
        {
            AgLVFileReader agLeaderReader = logDataStream.LogContext.LogGroup.LogFile.FileReader;
            Guid dataStreamID = logDataStream.LoadObject.ObjectID;

            foreach (AgLVLogMarksStream markStream in agLeaderReader.LogMarksData.MarksStreamList)
            {
                if (markStream.LoadID == dataStreamID)
                {
                    foreach (AgLVLogMarksSample mark in markStream.LogMarksSampleList)
                    {
                        region.AddMarker(mark.Position.Longitude, mark.Position.Latitude, mark.Note);
                    }
                }
            }
        }

        /// <summary>
        /// Reads every data stream with valid stream objects. Product-based streams reload the
        /// product list first. The first ReadDetails call that returns false ends the read with its
        /// exception; an exception paired with true is not passed on. Sparse regions are removed
        /// only after a full pass.
        /// </summary>
        internal (bool, Exception) Read(ImpnCallback cb, mpnFieldOpRow fieldOp, mpnCardRegions regions, AgLVLogFile agLeaderFile, mpnCardProducts products, mpnSensorClassification.SensorClassificationType classificationFilter)
        {
            bool cont = cb.Continue;
            regions = new mpnCardRegions(fieldOp);
            foreach (AgLVLogGroup agLeapLogGroup in agLeaderFile.LogGroupList)
            {
                // Maps each log stream ID to the site index where that stream's next samples
                // start, rebuilt for each log group. A first-seen ID starts at 0, which
                // ReadDetails compares with the region's existing site count to decide whether to
                // add sites or update existing ones.
                Dictionary<Guid, int> siteIndices = new Dictionary<Guid, int>();
                foreach (AgLVLogContext agLeapLogContext in agLeapLogGroup.LogContextList)
                {
                    foreach (AgLVLogDataStream agLeapLogDataStream in agLeapLogContext.LogDataStreamList)
                    {
                        if (!(siteIndices.ContainsKey(agLeapLogDataStream.LogStreamID)))
                        {
                            siteIndices.Add(agLeapLogDataStream.LogStreamID, 0);
                        }
                        if (agLeapLogDataStream.StreamObjectsValid)
                        {
                            if (agLeapLogDataStream.ProductBasedStream)
                            {
                                // Loading here lets GetCardProduct and mix-element lookups in
                                // ReadDetails find products defined anywhere in the file.
                                LoadProducts(products, agLeaderFile.FileReader);
                            }
                            (bool result, Exception exception) = ReadDetails(cb, fieldOp, regions, agLeapLogDataStream, products, siteIndices, classificationFilter);
                            cont = result;
                            if (!cont)
                            {
                                return (cont, exception);
                            }
                        }
                    }
                }
            }
            // Skipped when a stream stops the read early, because the loop returns before this
            // point.
            regions.DeleteSparseRegions();
            return (cont, null);
        }

        /// <summary>
        /// Reads one data stream into the region keyed by its load object ID. It sets up the op
        /// region and machine, writes or updates one site per sample, then turns the collected
        /// stats into sensor values, units and product-use totals. On success it returns the
        /// callback's Continue flag read on entry, with null.
        /// </summary>
        internal (bool, Exception) ReadDetails(ImpnCallback cb, mpnFieldOpRow fieldOp, mpnCardRegions regions, AgLVLogDataStream logDataStream, mpnCardProducts products, Dictionary<Guid, int> siteIndices, mpnSensorClassification.SensorClassificationType classificationFilter)
        {
            bool cont = cb.Continue;
            mpnFCDSites fcdSites = null;
            try
            {
                bool correctForAnhydrous = false;
                mpnCardProduct product = null;
                // A linked object that is not an AgLVObjMgmtProduct gives null here, leaving
                // product null.
                AgLVObjMgmtProduct agProduct = logDataStream.FindLinkedObject(AgLVLogDataStreamObjectType.Product) as AgLVObjMgmtProduct;
                if (agProduct != null)
                {
                    product = ResourceFactory.GetCardProduct(products, agProduct, logDataStream.LogContext.LogGroup.LogFile.FileReader);
                }

                string regionKey = logDataStream.LoadObject.ObjectID.ToString();
                mpnCardField cardField = CreateFieldFromGFFProperties();
                // Streams that share a load object share this region, so several streams can add
                // to one op region.
                mpnCardRegion region = regions.GetRegion(regionKey, 1, Task, cardField);
                mpnOpRegionRow opRow = region.OpRegionRow;
                fcdSites = region.FCDSites;

                string loadName = string.Empty;
                // Harvest regions get their machine from the crop and are populated only while
                // they have no product uses, so a later stream for the same region does not repeat
                // it. Non-harvest streams are populated every time and pass the previous machine
                // to GetMachine.
                if (IsHarvest)
                {
                    AgLVObjBase loadedBin = logDataStream.FindLinkedObject(AgLVLogDataStreamObjectType.Container);
                    if (loadedBin != null)
                    {
                        loadName = loadedBin.Name;
                    }
                    _currentMachineDefinition = ResourceFactory.GetHarvester(Crop, logDataStream, classificationFilter);
                    if (region.OpRegionRow.ProductUses.Count == 0) //product uses are added as the file is reader
                    {
                        PopulateOpRegion(region, _currentMachineDefinition, logDataStream, loadName);
                    }
                }
                else
                {
                    AgLVObjDataLoadData loadData = logDataStream.LoadDataObject;
                    if (loadData != null)
                    {
                        loadName = loadData.Name;
                    }
                    _currentMachineDefinition = ResourceFactory.GetMachine(logDataStream, regionKey, product, classificationFilter, _currentMachineDefinition);
                    PopulateOpRegion(region, _currentMachineDefinition, logDataStream, loadName);
                    // The anhydrous correction is turned on only for an applied mix whose default
                    // mix type is MixVolume and whose stream logs DDI 37. The matching product use
                    // is then switched to cubic metres, and cubic metres per hectare.
                    if (agProduct is AgLVObjMgmtProductAppliedMix dev && dev.DefaultMixType == AgLVProductAppliedMixDefaultType.MixVolume)
                    {
                        if (logDataStream.SampleValueInfoList.Any(s => s.MessageID.DDIValue == 37))
                        {
                            correctForAnhydrous = true;
                            mpnProductUseRow anhydrousUse = opRow.ProductUses.FindByResource(p => p.Code == product.Code);
                            if (anhydrousUse != null)
                            {
                                anhydrousUse.SrcQuantityUnit = mpnUnits.M3.ToString();
                                anhydrousUse.SrcRateUnit = mpnUOMConverter.CreateCompositeUnit(mpnUnits.M3, mpnUnits.Ha).ToString();
                            }
                        }
                    }
                    if (product != null) //other's handle sensor to product association
                    {
                        region.UpdateAsAppliedFieldOpByProductPrecedence(new List<mpnCardProduct>() { product }, fieldOp);
                    }
                }

                region.SmallAreaQualifierWidth = 20d;
                region.SmallAreaQualifierDistance = 2d;
                AddMarkers(region, logDataStream);

                double timeStamp = 0;
                bool isValid = false;

                _ = new mpnStats();
                double? swath = null;
                double totalSwathArea = 0;

                // Harvest sites are fed, one per sample, to a flow delay built with
                // timeDelayInMinutes = 6 and the region's flow and adjustment indices; it is
                // closed after the last sample.
                const double timeDelayInMinutes = 6;
                mpnHarvestFlowDelay flowDelay = null;
                if (IsHarvest)
                {
                    flowDelay = new mpnHarvestFlowDelay(timeDelayInMinutes, region.FlowIndex, region.AdjustmentIndex, fcdSites);
                }

                // appendingSites is true when the region's site count differs from this stream's
                // start index. Example: a new stream ID starts at 0 on a region that already holds
                // 120 sites, so each sample updates site 0, 1, 2 and so on instead of adding one,
                // and the time, position and width already on those sites are kept.
                int siteIndex = siteIndices[logDataStream.LogStreamID];
                bool appendingSites = siteIndex != fcdSites.RecordCount;
                foreach (AgLVLogDSSample agLapLogDSSample in logDataStream.SampleList)
                {
                    mpnFCDSites.FCDSite fcdSite = null;
                    bool isEngaged = false;
                    if (appendingSites)
                    {
                        fcdSite = fcdSites[siteIndex];
                    }
                    else
                    {
                        fcdSite = fcdSites.NewSite();
                        // UTC is stored as seconds since UnixEpochDate. The op row's start and end
                        // times widen to cover each new sample's timestamp.
                        timeStamp = (agLapLogDSSample.TimeStamp.Subtract(UnixEpochDate)).TotalSeconds;
                        fcdSite.UTC = timeStamp;
                        if (opRow.SafeStartTime > agLapLogDSSample.TimeStamp)
                        {
                            opRow.StartTime = agLapLogDSSample.TimeStamp;
                        }
                        if (opRow.SafeEndTime < agLapLogDSSample.TimeStamp)
                        {
                            opRow.EndTime = agLapLogDSSample.TimeStamp;
                        }
                        fcdSite.Longitude = agLapLogDSSample.Position.Longitude;
                        fcdSite.Latitude = agLapLogDSSample.Position.Latitude;
                        // duration
                        fcdSite.Duration = logDataStream.SampleInterval;
                        fcdSite.Heading = agLapLogDSSample.Track;
                        // Distance, elevation and width are multiplied by 100, matching the
                        // centimetre units of site area noted at the stats increment below.
                        // Harvest width is the active swath; other work uses the machine width.
                        fcdSite.Distance = agLapLogDSSample.Distance * 100;
                        fcdSite.Elevation = agLapLogDSSample.Position.Height * 100;
                        if (IsHarvest)
                        {
                            fcdSite.Width = agLapLogDSSample.ActiveSwathWidth * 100;
                        }
                        else
                        {
                            fcdSite.Width = _currentMachineDefinition.WidthInMeters * 100;
                        }
                    }
                    if (IsHarvest)
                    {
                        // A harvest sample counts as engaged when any swath is active. swath keeps
                        // the widest active swath seen, e.g. 9.1, 0 and 10.6 give 10.6, and that
                        // later becomes the first component use's width.
                        isEngaged = agLapLogDSSample.ActiveSwathWidth > 0;
                        if (!swath.HasValue || swath < agLapLogDSSample.ActiveSwathWidth)
                        {
                            swath = agLapLogDSSample.ActiveSwathWidth; //mostly not needed but just in case something trips us up on 0 length sections
                        }
                    }
                    else
                    {
                        // Other work is engaged only when the sample reports that it uses area.
                        isEngaged = agLapLogDSSample.AreaCount == AgLVLogAreaCountStatusType.UsesArea;
                    }
                    double? yield = null;
                    double? moisture = null;
                    if (IsHarvest)
                    {
                        //get the value and subvalue and populate that index and the adjust index
                        yield = 0.0;
                        moisture = 0.0;
                        foreach (AgLVLogDSSampleValueInfo svi in logDataStream.SampleValueInfoList)
                        {
                            // DDI 87 gives yield and DDI 99 gives moisture. A DDI 0 value goes to
                            // the FCD index of the first sensor value of the sensor use whose
                            // source object is this value info, and is counted unweighted in that
                            // index's stats.
                            if (svi.MessageID.DDIValue == 87)
                            {
                                yield = agLapLogDSSample.ActiveSwathSampleValue(svi);
                            }
                            else if (svi.MessageID.DDIValue == 99)
                            {
                                moisture = agLapLogDSSample.ActiveSwathSampleValue(svi);
                            }
                            else if (svi.MessageID.DDIValue == 0)
                            {
                                //find the container that these are in then take the rate and give it the site index.
                                mpnSensorUseRow su = opRow.SensorUses.FindByResource(s => s.SrcObject == svi);
                                if (su != null)
                                {
                                    mpnSensorValueRow sv = su.SensorValues[0];
                                    if (sv != null)
                                    {
                                        int idx = sv.FCDIndex;
                                        double val = agLapLogDSSample.ActiveSwathSampleValue(svi);
                                        fcdSite[idx] = val;
                                        region.StatsCollection[idx].Increment(val);
                                    }
                                }
                            }
                        }
                        // For example, a 10 m swath over 2 m of travel gives 20 m², which is 0.002
                        // ha. Moisture is weighted by this area, yield by the site duration.
                        double areaHectares = agLapLogDSSample.ActiveSwathWidth * agLapLogDSSample.Distance / 10000d; // m² to ha
                        totalSwathArea += areaHectares;
                        // Write values
                        fcdSite[region.AdjustmentIndex] = moisture;
                        region.MoistureStats.Increment(moisture.Value, areaHectares);

                        fcdSite[region.FlowIndex] = yield;
                        region.FlowStats.Increment(yield.Value, fcdSite.Duration);
                    }
                    else if (isEngaged)
                    {
                        // Once one engaged non-harvest sample is seen, isValid stays true for
                        // every later site of this stream passed to SetPass.
                        isValid = true;
                        foreach (var segment in agLapLogDSSample.SampleSegmentList)
                        {
                            // Each segment maps to a component use through its segment info. A
                            // section that is off, or that covers no area, is marked not engaged
                            // for this site.
                            mpnComponentUseRow compRow = opRow.ComponentUses.FindByResource(c => c.SrcObject == segment.SegmentInfo);
                            if (compRow != null)
                            {
                                double area = segment.ActiveSwathWidth * agLapLogDSSample.Distance;
                                if (segment.SectionReportedStatus == AgLVLogSectionStatusType.TurnedOn && area > 0)
                                {
                                    region.SetComponentUseEngaged(compRow, fcdSite, true);
                                    //get sensors and set the values
                                    foreach (mpnSensorUseRow sensorRow in compRow.GetSensorUses())
                                    {
                                        AgLVLogDSSampleValueInfo sampleValueInfo = sensorRow.CardSensor().SrcObject as AgLVLogDSSampleValueInfo;
                                        foreach (mpnSensorValueRow r in sensorRow.SensorValues)
                                        {
                                            AgLVLogDSSampleValue smpValue = null;
                                            if (r.SensorType == mpnSensorType.Sample)
                                            {
                                                smpValue = segment.FindSampleValue(sampleValueInfo);
                                            }
                                            else if (r.SensorType == mpnSensorType.SectionReported)
                                            {
                                                smpValue = segment.FindReportedSampleValue(sampleValueInfo);
                                            }
                                            else if (r.SensorType == mpnSensorType.SectionCommanded)
                                            {
                                                smpValue = segment.FindCommandedSampleValue(sampleValueInfo);
                                            }
                                            if (smpValue != null)
                                            {
                                                // The raw data value is converted by message ID,
                                                // corrected for anhydrous when needed, then divided
                                                // by the segment area to give a per-area rate. For
                                                // example, 6 over a 0.5 m by 2 m segment (1 m²)
                                                // gives 6, counted with a weight of 10000 cm².
                                                double value = MessageIDConverter.GetValue(smpValue.SampleValueInfo.MessageID, smpValue.DataValue);
                                                if (correctForAnhydrous)
                                                {
                                                    value = CorrectForAnhydrousDDI37(sensorRow, value, fcdSite);
                                                }
                                                value /= area;
                                                fcdSite[r.FCDIndex] = value;
                                                region.StatsCollection[r.FCDIndex].Increment(value, area * 10000d); // weighed by cm², the sites' area unit
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    region.SetComponentUseEngaged(compRow, fcdSite, false);
                                }
                            }
                        }
                    }
                    // Engaged is OR-ed, so updating an existing site never clears an engaged flag
                    // set by an earlier stream.
                    fcdSite.Engaged = fcdSite.Engaged || isEngaged;
                    fcdSite.Mappable = region.DetermineMappableState(fcdSite);
                    SetPass(fcdSite, isValid, region);
                    region.SetLastProperties(fcdSite);
                    // siteIndex advances once per sample in both modes, so when updating, sample n
                    // goes to site start + n.
                    ++siteIndex;
                    if (flowDelay != null)
                    {
                        flowDelay.Add(fcdSite);
                    }
                }

                if (flowDelay != null)
                {
                    flowDelay.Close();
                }

                //now set the widths
                if (swath != null) { opRow.ComponentUses[0].Width = (double)swath; }

                double? _timeZoneOffset = null;
                AgLVMessageIDLoadValueItem timeZoneValue = logDataStream.LoadMsgValueList.FirstOrDefault(l => l.MessageID.DDIValue == 99);
                if (timeZoneValue != null)
                {
                    _timeZoneOffset = timeZoneValue.LoadDataValue;
                }

                // Stores the site count, so a later context holding the same stream ID starts
                // adding new sites after the current ones instead of updating them.
                siteIndices[logDataStream.LogStreamID] = fcdSites.RecordCount;

                // Acres comes from the load object's coverage area in hectares, not from summed
                // site areas.
                opRow.Acres = mpnUOMConverter.ConvertUnits(logDataStream.LoadObject.CoverageArea, mpnUnits.Ha, mpnUnits.Acres);
                opRow.DateCreated = opRow.StartTime.GetValueOrDefault(DateTimeOffset.MinValue);
                // Date is file-level, so every region built from this file gets the same name.
                opRow.Name = Date?.ToString("MM/dd HH:mm");
                if (region.SensorValues != null)
                {
                    foreach (int index in region.SensorValues.Keys)
                    {
                        mpnStats stats = region.StatsCollection[index];
                        mpnSensorValueRow svRow = region.GetSensorValue(index);
                        // Each sensor value becomes its stats' weighted average, or 0 when that
                        // average is NaN.
                        svRow.Value = !double.IsNaN(stats.WeightedAverage) ? stats.WeightedAverage : 0d;
                        svRow.SrcValue = svRow.Value;
                        // When the stream has a load value with DDI 99 and the moisture stats sum
                        // to zero, that load value replaces the adjustment value on every site and
                        // becomes the sensor value's source value.
                        if (index == region.AdjustmentIndex && _timeZoneOffset != null && region.MoistureStats.Sum == 0)//no variation in moisture
                        {
                            foreach (mpnFCDSites.FCDSite site in opRow.FCD)
                            {
                                site[region.AdjustmentIndex] = _timeZoneOffset.Value;
                            }
                            svRow.SrcValue = _timeZoneOffset.Value;
                        }
                    }
                }
                //correct sensor unit for anhydrous let harvest figure things out
                if (correctForAnhydrous)
                {
                    // Every sensor use logging DDI 37 gets cubic metres per hectare as its unit,
                    // matching the per-site values converted in CorrectForAnhydrousDDI37.
                    foreach (mpnSensorUseRow su in opRow.SensorUses.Where(s => ((AgLVLogDSSampleValueInfo)s.CardSensor().SrcObject).MessageID.DDIValue == 37))
                    {
                        su.Unit = mpnUOMConverter.CreateCompositeUnit(mpnUnits.M3, mpnUnits.Ha).ToString();
                    }
                }
               
                if (IsHarvest)
                {
                    // Harvest uses the first product use row. Quantity is the duration-weighted
                    // yield sum, area is the summed swath area, and rate is quantity per acre: 400
                    // over 10 acres gives 40 per acre. With zero acres the rate is left unset.
                    mpnProductUseRow productUse = opRow.ProductUses[0];
                    productUse.SrcQuantity = region.FlowStats.WeightedSum;
                    productUse.Acres = mpnUOMConverter.ConvertUnits(totalSwathArea, mpnUnits.Ha, mpnUnits.Acres);
                    productUse.SrcArea = totalSwathArea;
                    productUse.SrcAreaUnit = mpnUnits.Ha.ToString();
                    if (productUse.Acres > 0)
                    {
                        double rate = productUse.SrcQuantity / productUse.Acres;
                        productUse.SrcRate = rate;
                        productUse.SrcRateUnit = mpnUOMConverter.CreateCompositeUnit(mpnUOM.GetUnit(productUse.SrcQuantityUnit), mpnUnits.Acres).ToString();
                    }
                }
                else if (product != null)
                {
                    //same thing as xcards zero out the product use row first, so we lose of the ones we ignored, as they are no longer part of the op
                    foreach (var zero in opRow.ProductUses.AllByResource(p => p.Code == product.Code || product.MixElements.EmptyIfNull().Any(e=>e.MixElementProduct != null && e.MixElementProduct.Code == p.Code)))
                    {
                        // Covers the product itself and every product named as one of its mix
                        // elements, before SetProductUseValues refills the values from this
                        // region.
                        zero.Acres = 0;
                        zero.SrcArea = 0;
                        zero.SrcRate = 0;
                        zero.SrcQuantity = 0;
                    }

                    // Values are set with hectares as the area unit and a factor of 1;
                    // AreAllSectionsInline comes from the machine chosen for this stream.
                    region.SetProductUseValues(product, _currentMachineDefinition.AreAllSectionsInline, false, mpnUnits.Ha, 1d);
                }
                // Update containers for product use measures
                region.PerformStatisticalFiltering(null);
            }
            catch (OutOfMemoryException oomE)
            {
                // Out of memory returns false so Read stops at once; the logged text asks the user
                // to upload a smaller subset.
                _logger.Error("Error reading AgLeader Versatile Applied data. Read failed with memory error. Please upload smaller subset of data." + oomE.Message, oomE);
                return (false, oomE);
            }
            catch (Exception e)
            {
                // Other errors return the entry Continue flag, so Read keeps going when it was
                // true and does not pass this exception on.
                _logger.Error("Error reading AgLeader Versatile Applied data: " + e.Message, e);
                return (cont, e);
            }
            return (cont, null);
        }

        /// <summary>
        /// Registers with the product list every applied product, then every product element, then
        /// every applied mix in the reader, skipping any that throw. A final pass links each mix
        /// element with no product to the product whose code equals its source object's text.
        /// </summary>
        protected void LoadProducts(mpnCardProducts products, AgLVFileReader agLeaderReader)
        {
            foreach (AgLVObjMgmtProductApplied agAppliedProduct in agLeaderReader.FindListOfObjects(AgLVObjectType.MgmtProductApplied))
            {
                try
                {
                    _ = ResourceFactory.GetCardProduct(products, agAppliedProduct, agLeaderReader);
                }
                catch
                {
                }
            }

            foreach (AgLVObjMgmtProductElement agProductElement in agLeaderReader.FindListOfObjects(AgLVObjectType.MgmtProductElement))
            {
                try
                {
                    _ = ResourceFactory.GetCardProduct(products, agProductElement, agLeaderReader);
                }
                catch
                {
                }
            }

            foreach (AgLVObjMgmtProductAppliedMix agMixProduct in agLeaderReader.FindListOfObjects(AgLVObjectType.MgmtProductAppliedMix))
            {
                try
                {
                    _ = ResourceFactory.GetCardProduct(products, agMixProduct, agLeaderReader);
                }
                catch
                {
                }
            }
            foreach (mpnCardProduct product in products)
            {
                foreach (mpnCardProductMixElement mixElement in product.MixElements)
                {
                    if (mixElement.MixElementProduct == null && mixElement.SrcObject != null)
                    {
                        // An element stays unlinked when no product has that code.
                        mixElement.MixElementProduct = products.FindByCode(mixElement.SrcObject.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Carried between streams: GetMachine receives the previous machine, and ReadDetails uses
        /// the current one for site width and section layout.
        /// </summary>
        private mpnCardMachine _currentMachineDefinition;

        /// <summary>
        /// Factor from one unit of the first anhydrous sensor's unit numerator to kilograms;
        /// computed once and reused for the rest of the file, with zero meaning not yet computed.
        /// </summary>
        private double _anhydrousConversionToM3;

        /// <summary>
        /// Fills the op region row with monitor, crop, field and season data from this file and
        /// builds the machine hierarchy. It then adds task properties from the stream's load
        /// attributes, its load data properties, the load name, and the file's grower, farm, field
        /// and crop.
        /// </summary>
        private void PopulateOpRegion(mpnCardRegion region, mpnCardMachine machine, AgLVLogDataStream logDataStream, string loadName)
        {
            mpnOpRegionRow opRegion = region.OpRegionRow;
            opRegion.Name = string.Empty;
            opRegion.Acres = 0.0;
            opRegion.SrcName = region.OpRegionRow.Name;

            // Monitor type
            opRegion.MonitorBrand = "AgLeader";
            opRegion.MonitorModel = GetMonitorModel(logDataStream);

            opRegion.CardManagerRef = base.CardReader.CardManager.Key;

            // Crop, Crop Year, Crop Harvest
            opRegion.SrcCropName = Crop;
            opRegion.DatePosted = DateTime.Now;
            opRegion.CropXRef = SrcCropKey;
            opRegion.FieldXRef = SrcFieldKey;
            // A missing or non-numeric season leaves SrcCropYear unchanged.
            if (int.TryParse(Season, out int cropYear))
            {
                opRegion.SrcCropYear = cropYear;
            }

            region.PopulateMachineUseHierarchy(machine);

            //Load-defining attributes
            foreach (AgLVObjDataLoadAttribute attribute in logDataStream.LoadAttributeList)
            {
                region.AddTaskPropertyUse(attribute.AttrType.ToString(), attribute.AttrValue.ValueAsString, false);
            }

            // Without load data, only the attributes above and the fixed properties below are
            // added.
            if (logDataStream.LoadDataObject != null)
            foreach (AgLVProperty prop in logDataStream.LoadDataObject.ObjectProperties.Values.ToList())
            {
                region.AddTaskPropertyUse(prop.Description, prop.PropValue.ValueAsString, false);
            }

            region.AddTaskPropertyUse("Load", loadName, false);
            region.AddTaskPropertyUse("LoadVar", loadName, true);
            region.AddTaskPropertyUse("Grower", Grower, false);
            region.AddTaskPropertyUse("Farm", Farm, false);
            region.AddTaskPropertyUse("Field", Field, false);
            region.AddTaskPropertyUse("Crop", Crop, false);
            var crop = logDataStream.FindLinkedObject(AgLVLogDataStreamObjectType.Product);
            // For harvest the commodity is the linked product's name; otherwise, or with no linked
            // product, it repeats the crop text.
            if (IsHarvest && crop != null)
            {
                region.AddTaskPropertyUse("Commodity", crop.Name, false);
            }
            else
            {
                region.AddTaskPropertyUse("Commodity", Crop, false);

            }
        }

        /// <summary>
        /// Turns a logged DDI 37 value into a volume by multiplying it by the site duration, the
        /// cached unit factor and the density of the sensor use's container product; e.g. with
        /// factor 1, value 5, duration 2 and density 0.6 gives 6. It also switches the sensor use,
        /// its master use and the matching product use to cubic metres per hectare.
        /// </summary>
        private double CorrectForAnhydrousDDI37(mpnSensorUseRow sensorUse, double value, mpnFCDSites.FCDSite site)
        {
            //we handle converting for vol instead of weight in the base read because we can expect the logger to do it
            string toUnit = mpnUOM.GetUOM(mpnUnits.M3, mpnUnits.Ha).Unit.ToString();
            if (_anhydrousConversionToM3 == 0)
            {
                mpnUnits anhydrousUnit = mpnUOM.GetUOM(sensorUse.Unit).Numerator;
                _anhydrousConversionToM3 = mpnUOMConverter.ConvertUnits(1, anhydrousUnit, mpnUnits.KG);
            }
            AgLVObjMgmtProduct product = (AgLVObjMgmtProduct)sensorUse.ContainerUse.CardContainer().Product.SrcObject;
            value *= site.Duration * _anhydrousConversionToM3 * product.Density;
            // Units change only on the first call for a sensor use, since later calls find it
            // already set.
            if (sensorUse.Unit != toUnit)
            {
                //make sure we update the masterus if existing
                sensorUse.Unit = toUnit;
                if (sensorUse.MasterUse != null && sensorUse.MasterUse.Unit != toUnit)
                {
                    sensorUse.MasterUse.Unit = toUnit;
                }
            }
            //update the productuse unit of m3, it already is m3
            mpnProductUseRow anhydrousUse = sensorUse.OpRegion.ProductUses.FindByResource(p => p.Code == product.ObjectID.ToString());
            if (anhydrousUse != null)
            {
                anhydrousUse.SrcQuantityUnit = mpnUnits.M3.ToString();
                anhydrousUse.SrcRateUnit = toUnit;
            }
            return value;
        }
    }
}
