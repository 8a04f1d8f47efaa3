using AgLeader.VersaComponent;
using AgLeader.VersaComponent.BaseTypes;
using log4net;
using log4net.Core;
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Enumerations;
using TorraNor.FieldOps.FCD;
using TorraNor.Utilities.UI;
using TorraNor.Utilities.UOM;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorraNor.LandeFen.CardManagers.AgLeaderVersatile
{
    /// <summary>
    /// AgLeader VersaComponent(tm) Applied Card File type
    /// </summary>
    class AppliedCardFile : LogCardFile
    {
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        // Machine & header information - Machine definition can change between passes - this keeps the state of the current pass
        private mpnCardMachine _currentMachineDefinition;
        private double _anhydrousConversionToM3;


        /// <summary>
        /// Constructs an AppliedCardFile object from the specified info and VersaComponent log
        /// </summary>
        /// <param name="fileInfo">The file information of the VersaComponent log</param>
        /// <param name="agLeaderFile">The corresponding VersaComponent Log object</param>
        /// <param name="areaCovered">The covered area of the Log</param>
        public AppliedCardFile(System.IO.FileInfo fileInfo, AgLVLogFile agLeaderFile, double areaCovered)
            : base(fileInfo, agLeaderFile, areaCovered)
        {
        }

        /// <summary>
        /// Fills the list of Products (based on the product resource, the list may already be partially
        /// filled with Products read from other locations such as a load).
        /// </summary>
        /// <param name="products">The list of Product resources, currently containing all Products
        /// found in the external resources and/or load file.</param>
        /// <param name="agLeaderReader">The agLeader reader</param>
        protected void LoadProducts(mpnCardProducts products, AgLVFileReader agLeaderReader)
        {
            var productDefinitions = agLeaderReader.FindListOfObjects(AgLVObjectType.ProductApplied);
            foreach (AgLVObjMgmtProductApplied productDefinition in productDefinitions)
            {
                // A definition that throws is skipped, so one bad product does not stop the others
                // from loading.
                try
                {
                    var product = ResourceFactory.GetCardProduct(products, productDefinition, agLeaderReader);
                }
                catch
                {
                    // Continue on to next 
                }
            }

            productDefinitions = agLeaderReader.FindListOfObjects(AgLVObjectType.ProductElement);
            foreach (AgLVObjMgmtProductElement productDefinition in productDefinitions)
            {
                try
                {
                    var product = ResourceFactory.GetCardProduct(products, productDefinition, agLeaderReader);
                }
                catch
                {
                    // Continue on to next 
                }
            }

            productDefinitions = agLeaderReader.FindListOfObjects(AgLVObjectType.ProductAppliedMix);
            foreach (AgLVObjMgmtProductAppliedMix productDefinition in productDefinitions)
            {
                try
                {
                    var product = ResourceFactory.GetCardProduct(products, productDefinition, agLeaderReader);
                }
                catch
                {
                    // Continue on to next 
                }
            }

            // Runs after all three product kinds are loaded, so a mix whose elements could not be
            // linked when it was created can still find them by code.
            foreach (var p in products)
            {
                foreach (var e in p.MixElements)
                {
                    if (e.MixElementProduct == null && e.SrcObject != null)
                    {
                        e.MixElementProduct = products.FindByCode(e.SrcObject.ToString());
                    }
                }
            }

        }

        #region Reading

        /// <summary>
        ///     Read the contents of this as applied card file.
        /// </summary>
        /// <param name="cb">The callback to check and update status.</param>
        /// <param name="fileIndex">Index of the file.</param>
        /// <param name="fieldOp">The field op to read into.</param>
        /// <param name="regions">The region to update.</param>
        /// <param name="agLeaderFile">The agleader file to read from.</param>
        /// <param name="products">The list of products.</param>
        /// <param name="classificationFilter">The classification of the file.</param>
        /// <returns>True if the read operation completed.</returns>
        internal (bool Success, Exception? Exception) ReadAsApplied(ImpnCallback cb, int fileIndex, mpnFieldOpRow fieldOp, mpnCardRegions regions, AgLVLogFile agLeaderFile, mpnCardProducts products, mpnSensorClassification.SensorClassificationType classificationFilter)
        {
            var success = cb.Continue;
            regions = new mpnCardRegions(fieldOp);

            foreach (AgLVLogGroup logGroup in agLeaderFile.LogGroupList)
            {
                // Per stream ID, this records how many sites that stream has already reached in
                // its region. It is rebuilt for each log group, so the counts never carry across
                // groups.
                var siteIndices = new Dictionary<Guid, int>();
                foreach (AgLVLogContext logContext in logGroup.LogContextList)
                {
                    foreach (AgLVLogDataStream logDataStream in logContext.LogDataStreamList)
                    {
                        if (!siteIndices.ContainsKey(logDataStream.LogStreamID))
                        {
                            siteIndices.Add(logDataStream.LogStreamID, 0);
                        }

                        if (logDataStream.StreamObjectsValid)
                        {

                            if (logDataStream.ProductBasedStream)
                            {
                                // Runs for every product-based stream, each time reading into the
                                // same products list.
                                LoadProducts(products, agLeaderFile.FileReader);
                            }

                            (success, var ex) = ReadAppliedDetails(cb, fileIndex, fieldOp, regions, logDataStream, products, siteIndices, classificationFilter);
                            // The first failing stream ends the read, and sparse regions are then
                            // left in place.
                            if (!success)
                            {
                                return (success, ex);
                            }
                        }
                    }
                }
            }
            // Runs once, only after every group and stream has been read.
            regions.DeleteSparseRegions();
            return (success, null);
        }

        /// <summary>
        ///     Read applied details into the regions.
        /// </summary>
        /// <param name="cb">The callback to check and update status.</param>
        /// <param name="fileIndex">Index of the file.</param>
        /// <param name="fieldOp">The field operation to read into.</param>
        /// <param name="regions">The regions to update.</param>
        /// <param name="logDataStream">The log datastream to read from.</param>
        /// <param name="products">The list of products.</param>
        /// <param name="siteIndices">The index of the resulting FCD sites collection.</param>
        /// <param name="classificationFilter">The classification filter to apply when determining appropriate sensors.</param>
        /// <returns>True if the operation completed, otherwise, false.</returns>
        internal (bool Success, Exception? Exception) ReadAppliedDetails(ImpnCallback cb, int fileIndex, mpnFieldOpRow fieldOp, mpnCardRegions regions, AgLVLogDataStream logDataStream, mpnCardProducts products, Dictionary<Guid, int> siteIndices, mpnSensorClassification.SensorClassificationType classificationFilter)
        {
            var success = cb.Continue;
            mpnFCDSites sites = null;

            try
            {
                var derivedProductAvailable = false;
                mpnCardProduct product = null;
                // Product stays null when the linked object is missing or is not a product, and
                // the rate overwrite further down is then skipped.
                var objproduct = logDataStream.FindLinkedObject(AgLVLogDataStreamObjectType.Product) as AgLVObjMgmtProduct;
                if (objproduct != null)
                {
                    product = ResourceFactory.GetCardProduct(products, objproduct, logDataStream.LogContext.LogGroup.LogFile.FileReader);
                }

                // Regions are keyed by the load object ID, so every stream for the same load
                // shares one region and one site list.
                var key = logDataStream.LoadObject.ObjectID.ToString();
                var field = CreateField(Grower, Farm, Field);
                var region = regions.GetRegion(key, 1, Task, field);
                var opRegion = region.OpRegionRow;
                sites = region.FCDSites;
                // The previous definition is passed in, so machine state carries from one pass to
                // the next.
                _currentMachineDefinition = ResourceFactory.GetMachine(logDataStream, key, product, classificationFilter, _currentMachineDefinition);

                // Update the state of the op region (and issue a brand name change if necessary)
                PopulateOpRegion(region, _currentMachineDefinition, logDataStream);

                // Only an internal mix qualifies. The unit switch is applied only when the stream
                // also carries DDI 37 samples.
                if (objproduct is AgLVObjMgmtProductAppliedMix checkMix && checkMix.DefaultMixType == AgLVProductAppliedMixDefaultType.Internal)
                {
                    // If we find DDI 37 in the sample values info list, and the mix is internal to the planter, we will assume that we are dry booming Anhydrous
                    if (logDataStream.SampleValueInfoList.Any(s => s.MessageID.DDIValue == 37))
                    {
                        derivedProductAvailable = true;
                        var productUse = opRegion.ProductUses.FindByResource(p => p.Code == product.Code);
                        if (productUse != null)
                        {
                            productUse.SrcQuantityUnit = mpnUnits.atpac_v16_tank_quantitiesLiter.ToString();
                            productUse.SrcRateUnit = mpnUOMConverter.CreateCompositeUnit(mpnUnits.atpac_v16_tank_quantitiesLiter, mpnUnits.atpac_v16_areaSquareMeters).ToString();
                        }
                    }
                }

                // Call OpRegion to update whatever was successfully assigned from the Task and Machine Definition
                // level. Update the region based on Product Precendence (the first Product wins as FCDProductArea uses the
                // first Product assigned
                region.UpdateAsAppliedFieldOpByProductPrecedence(products, fieldOp);
                region.SmallAreaQualifierWidth = 20;
                region.SmallAreaQualifierDistance = 2;

                AddMarkers(region, logDataStream);

                var duration = 0.0;
                var pass = false;

                var siteIndex = siteIndices[logDataStream.LogStreamID];
                // Streams that share a region also share its sites. The first stream for a region
                // appends new sites. A stream with a new ID then starts at index 0 and writes onto
                // those existing sites. Example: stream A writes 100 sites, so RecordCount is 100.
                // Stream B starts at 0, and 0 != 100, so it fills sites 0..99. A later context of
                // A starts at 100, which equals 100, so it appends.
                var currentLine = siteIndex != sites.RecordCount;
                foreach (AgLVLogDSSample logDataSample in logDataStream.SampleList)
                {
                    mpnFCDSites.FCDSite site = null;
                    if (currentLine)
                    {
                        site = sites[siteIndex];
                    }
                    else
                    {
                        site = sites.NewSite();

                        var currentTimeUponLastPoint = logDataSample.TimeStamp;
                        // UTC is stored as whole and fractional seconds since UnixEpochDate.
                        duration = currentTimeUponLastPoint.Subtract(UnixEpochDate).TotalSeconds;

                        site.UTC = duration;

                        // Widens the region's time span so that it covers every newly added
                        // sample.
                        if (opRegion.SafeStartTime > logDataSample.TimeStamp)
                        {
                            opRegion.StartTime = logDataSample.TimeStamp;
                        }

                        if (opRegion.SafeEndTime < logDataSample.TimeStamp)
                        {
                            opRegion.EndTime = logDataSample.TimeStamp;
                        }

                        // Position, heading and scale are set only on new sites. Sites being
                        // revisited keep the values from the stream that created them.
                        site.Longitude = logDataSample.Position.Longitude;
                        site.Latitude = logDataSample.Position.Latitude;
                        site.Duration = logDataStream.SampleInterval;
                        site.Heading = logDataSample.Track;

                        // Updated before calling UpdateState
                        site.Width = _currentMachineDefinition.WidthInMeters * 100.0;
                        site.Distance = logDataSample.Distance * 100.0;
                        site.Elevation = logDataSample.Position.Height * 100.0;
                    }

                    // Samples that are not counted still produce a site, but no sensor values, and
                    // they are off pass.
                    if (logDataSample.AreaCount != AgLVLogAreaCountStatusType.Counted)
                    {
                        pass = false;
                    }
                    else
                    {
                        pass = true;

                        foreach (var segment in logDataSample.SampleSegmentList)
                        {
                            // Matched by reference identity, so only the exact segment info object
                            // used to build the component use will match.
                            var componentUse = opRegion.ComponentUses.FindByResource(c => ReferenceEquals(c.SrcObject, segment.SegmentInfo));
                            if (componentUse != null)
                            {
                                // Example: a swath width of 0.76 and a distance of 2.0 give an
                                // active area of 1.52.
                                var activeArea = segment.ActiveSwathWidth * logDataSample.Distance;

                                // Segments with zero or negative area are marked disengaged. This
                                // also keeps the division by area below from seeing zero.
                                if (segment.SectionReportedStatus == AgLVLogSectionStatusType.Reported && activeArea > 0)
                                {
                                    region.SetComponentUseEngaged(componentUse, site, true);

                                    var sensorsUses = componentUse.GetSensorUses();

                                    foreach (var sensorUse in sensorsUses)
                                    {
                                        var sensor = sensorUse.CardSensor().SrcObject as AgLVLogDSSampleValueInfo;

                                        foreach (var sensorValue in sensorUse.SensorValues)
                                        {
                                            AgLVLogDSSampleValue sampleValue = null;

                                            // Any sensor type other than these three leaves
                                            // sampleValue null and is skipped.
                                            if (sensorValue.SensorType == mpnSensorType.Actual)
                                            {
                                                sampleValue = segment.FindSampleValue(sensor);
                                            }
                                            else if (sensorValue.SensorType == mpnSensorType.Reported)
                                            {
                                                sampleValue = segment.FindReportedSampleValue(sensor);
                                            }
                                            else if (sensorValue.SensorType == mpnSensorType.Commanded)
                                            {
                                                sampleValue = segment.FindCommandedSampleValue(sensor);
                                            }

                                            if (sampleValue != null)
                                            {
                                                var value = MessageIDConverter.GetValue(sampleValue.SampleValueInfo.MessageID, sampleValue.DataValue);

                                                if (derivedProductAvailable)
                                                {
                                                    // The density correction must come before the
                                                    // division by area, because it scales the raw
                                                    // per-sample amount.
                                                    value = CorrectForAnhydrousDDI37(sensorUse, value, site);
                                                }

                                                // Converts the amount into a rate over the active
                                                // area. Example: 3.0 over 1.52 gives about 1.97.
                                                // activeArea is always positive here because of the
                                                // check above.
                                                value /= activeArea;

                                                site[sensorValue.FCDIndex] = value;
                                                // Statistics are weighted by active area, so the
                                                // final sensor value is an area-weighted average.
                                                region.StatsCollection[sensorValue.FCDIndex].Increment(value, activeArea);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    region.SetComponentUseEngaged(componentUse, site, false);
                                }
                            }
                        }
                    }

                    // Engaged or Mappable implies pass state regardless of connection state
                    site.Engaged = site.Engaged || pass;
                    
                    // Computed after Engaged because the mappable state is derived from the site.
                    site.Mappable = region.DetermineMappableState(site);

                    // Pass must be set prior to call as the update is not complete until this call returns
                    SetPass(site, pass, region);

                    region.SetLastProperties(site);

                    ++siteIndex;
                }

                // The stored count is the full record count, so the next context of this stream
                // appends instead of overwriting.
                siteIndices[logDataStream.LogStreamID] = sites.RecordCount;

                // Taken from the load's coverage area and overwritten by each stream, so the last
                // stream for a region wins.
                opRegion.Acres = mpnUOMConverter.ConvertUnits(logDataStream.LoadObject.CoverageArea, mpnUnits.atpac_v16_areaSquareMeters, mpnUnits.atpac_v16_areaAcres);
                opRegion.DateCreated = opRegion.StartTime ?? DateTimeOffset.MinValue;
                opRegion.Name = Date.ToString("MM/dd HH:mm");

                // Finish the optimized sensor-value propagation and set the SensorValue rows
                // Only set the field if it has data
                if (region.SensorValues != null)
                {
                    foreach (var index in region.SensorValues.Keys)
                    {
                        var sv = region.StatsCollection[index];
                        var svr = region.GetSensorValue(index);
                        // NaN means no weighted data was collected, and it is stored as zero.
                        svr.Value = !double.IsNaN(sv.WeightedAverage) ? sv.WeightedAverage : 0;
                        svr.SrcValue = svr.Value;
                    }
                }

                if (derivedProductAvailable)
                {
                    // If we updated the product quantities for DDI 37, we also need to update meter values SrcUnit
                    foreach (var sensorUse in opRegion.SensorUses.Where(s => ((AgLVLogDSSampleValueInfo)s.CardSensor().SrcObject).MessageID.DDIValue == 37))
                    {
                        sensorUse.Unit = mpnUOMConverter.CreateCompositeUnit(mpnUnits.atpac_v16_tank_quantitiesLiter, mpnUnits.atpac_v16_areaSquareMeters).ToString();
                    }

                }

                // Overwrite the rates for the product to be calculated based on SensorValue = 0 as the reference value for area.
                if (product != null)
                {
                    // The product and its mix elements are cleared first so SetProductUseValues
                    // rebuilds their totals from scratch.
                    foreach (var productUse in opRegion.ProductUses.AllByResource((p => p.Code == product.Code || product.MixElements.EmptyIfNull().Any(e => e.MixElementProduct != null && e.MixElementProduct.Code == p.Code))))
                    {
                        productUse.Acres = 0;
                        productUse.SrcArea = 0;
                        productUse.SrcRate = 0;
                        productUse.SrcQuantity = 0;
                    }

                    region.SetProductUseValues(product, _currentMachineDefinition.AreAllSectionsInline, false, mpnUnits.atpac_v16_areaSquareMeters, 1.0);
                
                }
                // Process any accumulated data (may be none)
                // NOTE: Moved after processing of products - Statistical Filtering assumes some basic data is in place (like product, etc.)
                region.PerformStatisticalFiltering();
            }
            catch (OutOfMemoryException exception)
            {
                _logger.Error("Error reading AgLeader Versatile Applied data. Read failed with memory error. Please upload smaller subset of data." + exception.Message, exception);
                return (false, exception);
            }
            catch (Exception exception)
            {
                _logger.Error("Error reading AgLeader Versatile Applied data: " + exception.Message, exception);
                return (success, exception);
            }

            return (success, null);
        }
        #endregion

        #region Card Manufacturing

        private void PopulateOpRegion(mpnCardRegion region, mpnCardMachine machine, AgLVLogDataStream logDataStream)
        {
            var opRegion = region.OpRegionRow;

            opRegion.Name = String.Empty;
            opRegion.Acres = 0;
            opRegion.SrcName = region.OpRegionRow.Name;

            opRegion.MonitorBrand = "AgLeader";
            opRegion.MonitorModel = GetMonitorModel(logDataStream);
            opRegion.SrcCropName = "";
            opRegion.DatePosted = DateTime.Now;
            opRegion.CropXRef = SrcCropKey;
            opRegion.FieldXRef = SrcFieldKey;
            
             // A Season that is not numeric leaves SrcCropYear unchanged.
             if (int.TryParse(Season, out var year))
             {
                opRegion.SrcCropYear = year;
             }

             region.PopulateMachineUseHierarchy(machine);

             foreach (var attr in logDataStream.LoadAttributeList)
             {
                region.AddTaskPropertyUse(attr.AttrType.ToString(), attr.AttrValue.ValueAsString);
             }

            // Add section (property) and section (attribute) dependent info from the log file
             if (logDataStream.LoadDataObject != null)
             foreach (var property in logDataStream.LoadDataObject.ObjectProperties.Values.ToList())
             {
                 region.AddTaskPropertyUse(property.Description, property.PropValue.ValueAsString);
             }

            var loadData = logDataStream.LoadDataObject;
            if (loadData != null)
            {
                region.AddTaskPropertyUse("Load", loadData.Name);
                region.AddTaskPropertyUse("LoadVar", loadData.Name, true);
                    
            }

            region.AddTaskPropertyUse(GrowerPropertyName, Grower);
            region.AddTaskPropertyUse(FarmPropertyName, Farm);
            region.AddTaskPropertyUse(FieldPropertyName, Field);
            // Crop is recorded under both Commodity and the crop property name.
            region.AddTaskPropertyUse("Commodity", Crop);
            region.AddTaskPropertyUse(CropPropertyName, Crop);
        }

        #endregion

        /// <summary>
        /// Correct a DDI 37 (Ammonia) application value for the product density and set the sensor and product units to liters per area.
        /// </summary>
        /// <param name="sensorUse">The sensor use to operate on.</param>
        /// <param name="value">The <c>double</c> DDI 37 Anhydrous Ammonia application value to convert.</param>
        /// <param name="site">The site to operate on.</param>
        /// <returns>The converted value.</returns>
        private double CorrectForAnhydrousDDI37(mpnSensorUseRow sensorUse, double value, mpnFCDSites.FCDSite site)
        {
            var targetUnit = mpnUOM.GetUOM(mpnUnits.atpac_v16_tank_quantitiesLiter, mpnUnits.atpac_v16_areaSquareMeters).Unit.ToString();

            // Zero means the factor has not been computed yet. It is taken from the first sensor's
            // unit numerator and then reused. It must be read before the unit is rewritten below,
            // because after that the sensor unit is already liters per square meter.
            if (_anhydrousConversionToM3 == 0.0)
            {
                var sourceUnits = mpnUOM.GetUOM(sensorUse.Unit).Numerator;
                _anhydrousConversionToM3 = mpnUOMConverter.ConvertUnits(1.0, sourceUnits, mpnUnits.metricSystemVolumeCubicMeters);
            }

            var product = (AgLVObjMgmtProduct) sensorUse.ContainerUse.CardContainer().Product.SrcObject;

            // Correct the <c>value</c> for Density:
            value *= site.Duration * _anhydrousConversionToM3 * product.Density;

            if (sensorUse.Unit != targetUnit)
            {
                sensorUse.Unit = targetUnit;

                if (sensorUse.MasterUse != null && sensorUse.MasterUse.Unit != targetUnit)
                {
                    sensorUse.MasterUse.Unit = targetUnit;
                }
            }

            // Matched by the product's object ID string, whereas the earlier match uses
            // product.Code.
            var productUse = sensorUse.OpRegion.ProductUses.FindByResource(p => p.Code == product.ObjectID.ToString());

            if (productUse != null)
            {
                productUse.SrcQuantityUnit = mpnUnits.atpac_v16_tank_quantitiesLiter.ToString();
                productUse.SrcRateUnit = targetUnit;
            }

            return value;
        }

    }
}
