/*
 * Builds an implement model for the field card from one ADAPT operation: it groups the operation's
 * device element uses by ISOBUS device, works out section widths and offsets, and keeps only the
 * sections of the device whose working data includes a product rate sensor code. The constructor
 * then links parent and child sections, sorts each section's working data into FCD and non-FCD
 * maps, and fills in missing widths from spatial records, parent widths or sibling sums. For
 * harvest operations it attaches derived yield and moisture data. The overrides later read these
 * maps per spatial record to decide whether a section is engaged and how wide it worked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.Common;
using AgGateway.ADAPT.ApplicationDataModel.Documents;
using AgGateway.ADAPT.ApplicationDataModel.Equipment;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using AgGateway.ADAPT.ApplicationDataModel.Representations;
using TorraNor.LandeFen.CardManager;
using TorraNor.Utilities.UOM;
using AgGateway.ADAPT.ISOv4Plugin.ExtensionMethods;
using AgGateway.ADAPT.ISOv4Plugin;
using static TorraNor.LandeFen.CardManager.ADAPTDerivedData;
using static TorraNor.Utilities.UOM.mpnUOMConverter;

namespace TorraNor.LandeFen.CardManagers.ISO
{
    /// <summary>
    /// Provides common shared structure of naked ADAPT object model used to provide information for sections/implements in the field card interface.
    /// </summary>
    public class ISOImplementData : ADAPTImplement
    {
        public const string LateralOffsetWorkingDataCode = "vrLateralOffset";
        public const string InlineOffsetWorkingDataCode = "vrInlineOffset";
        public const string WidthWorkingDataCode = "vrWorkingWidthActual";
        public const string YieldByTimeCode = "vrYieldWetMassFlow";
        public const string YieldByTimeCodeAlt = "0057";
        public const string YieldByAreaCode = "vrYieldWetMassPerArea";
        /// <summary>
        /// Target units for the width derivation in GetEngagedWidth: mass flow in mg/s divided by
        /// yield in mg/m² and by distance in m gives metres.
        /// </summary>
        public readonly mpnUnits _mgPerSecond = mpnUOM.GetUOM(mpnUnits.Milligrams, mpnUnits.Seconds).Unit;
        public readonly mpnUnits _mgPerM2 =  mpnUOM.GetUOM(mpnUnits.Milligrams, mpnUnits.SquareMeters).Unit;

        /// <summary>
        /// The order of steps matters: widths and offsets must be set before the depth-zero width
        /// fill and the parent links, and the FCD map must be filled before the harvest
        /// derivations, which read it.
        /// </summary>
        public ISOImplementData(OperationData operation, LoggedData loggedData, ADAPTCardFile cardFile, ISOResourceFactory resourceFactory, ApplicationDataModel model) : base()
        {
            // Depth runs from 0 to MaxDepth inclusive. Every device element use at every depth is
            // collected under the device it belongs to.
            Name = cardFile.ImplementName;
            Dictionary<string, List<ADAPTSection>> devices = new Dictionary<string, List<ADAPTSection>>();

            for (int depth = 0; depth <= operation.MaxDepth; depth++)
            {
                //Go through all the DeviceElementUses in the Operation
                foreach (DeviceElementUse def in operation.GetDeviceElementUses(depth))
                {
                    ADAPTSection section = new ADAPTSection(def, model.Catalog);
                    // The device key is the device model's unique id from the ISOBUS dictionary
                    // source. Elements without a device model or without such an id get a null key
                    // and are dropped.
                    string deviceKey = section.DeviceModel?.Id.UniqueIds.FirstOrDefault(i => i.Source == "http://dictionary.isobus.net/isobus/")?.Id;
                    if (deviceKey != null)
                    {
                        if (!devices.ContainsKey(deviceKey)) { devices.Add(deviceKey, new List<ADAPTSection>()); }
                        devices[deviceKey].Add(section);
                    }
                }
            }

            var offsetX = new Dictionary<string, double>();
            var offsetY = new Dictionary<string, double>();
            var deviceWidths = new Dictionary<string, double>();
            string productIndexOfDeviceWithProductRate = null;

            // Per device, sections are grouped by depth and sorted by Order. Offsets then
            // accumulate in that order, so the running X and Y totals depend on it.
            var sectionsByDepthByDevice = new Dictionary<string, Dictionary<int, List<ADAPTSection>>>();
            foreach (string deviceKey in devices.Keys)
            {
                for (int depth = 0; depth <= operation.MaxDepth; depth++)
                {
                    if (!sectionsByDepthByDevice.ContainsKey(deviceKey)) { sectionsByDepthByDevice.Add(deviceKey, new Dictionary<int, List<ADAPTSection>>()); }
                    if (!sectionsByDepthByDevice[deviceKey].ContainsKey(depth)) { sectionsByDepthByDevice[deviceKey].Add(depth, devices[deviceKey].Where(s => s.Depth == depth).OrderBy(i => i.Order).ToList()); }

                    // Sum of the section widths at this one depth. Only the largest sum across
                    // depths is kept as the device width.
                    double deviceWidth = 0;
                    foreach (ADAPTSection section in sectionsByDepthByDevice[deviceKey][depth])
                    {
                        //Get the section width and offset
                        if (section.DeviceElementConfiguration != null)
                        {
                            if (section.DeviceElementConfiguration is MachineConfiguration mConfig)
                            {
                                if (!offsetX.ContainsKey(deviceKey)) { offsetX.Add(deviceKey, 0); }
                                // A GPS receiver X offset from a machine configuration goes into
                                // the same running inline total as implement inline offsets, so
                                // later section offsets are measured relative to it.
                                offsetX[deviceKey] += Convert(mConfig.GpsReceiverXOffset, "m");
                            }
                            else if (section.DeviceElementConfiguration is ImplementConfiguration config)
                            {
                                // PhysicalWidth is used in preference to Width. Both are converted
                                // to the factory's offset unit. If neither is set, the section
                                // keeps its existing width.
                                if (config.PhysicalWidth != null) { section.Width = mpnUOMConverter.ConvertUnits(config.PhysicalWidth.Value.Value, config.PhysicalWidth.Value.UnitOfMeasure.Code, ADAPTResourceFactory.OffsetUnit); }
                                else if (config.Width != null) { section.Width = mpnUOMConverter.ConvertUnits(config.Width.Value.Value, config.Width.Value.UnitOfMeasure.Code, ADAPTResourceFactory.OffsetUnit); }

                                var inlineOffsetRep = config.Offsets.FirstOrDefault(o => o.Representation.Code == InlineOffsetWorkingDataCode);
                                if (inlineOffsetRep != null)
                                {
                                    var offset = Convert(inlineOffsetRep, "m");
                                    if (!offsetX.ContainsKey(deviceKey)) { offsetX.Add(deviceKey, 0); }
                                    offsetX[deviceKey] += offset;
                                    // The absolute inline offset is the running sum for this
                                    // device. For example, a receiver offset of 1.0 m followed by
                                    // an implement offset of 0.5 m gives 1.5 m.
                                    section.InlineOffsetAbsolute = offsetX[deviceKey];
                                }

                                var lateralOffsetRep = config.Offsets.FirstOrDefault(o => o.Representation.Code == LateralOffsetWorkingDataCode);
                                if (lateralOffsetRep != null)
                                {
                                    var offset = Convert(lateralOffsetRep, "m");
                                    if (!offsetY.ContainsKey(deviceKey)) { offsetY.Add(deviceKey, 0); }

                                    offsetY[deviceKey] += offset;
                                    // The lateral offset accumulates in the same way, and the
                                    // running total becomes the section's centre offset.
                                    section.CenterOffset = offsetY[deviceKey];
                                }
                            }
                            else if (section.DeviceElementConfiguration is SectionConfiguration sConfig)
                            {
                                if (sConfig.SectionWidth != null) { section.Width = Convert(sConfig.SectionWidth, "m"); }
                                if (sConfig.InlineOffset != null)
                                {
                                    var offset = Convert(sConfig.InlineOffset, "m");
                                    // When a total is already known it is subtracted. For example,
                                    // a section inline offset of 4.0 m with an accumulated 1.5 m
                                    // gives 2.5 m.
                                    if (offsetX.ContainsKey(deviceKey)) { section.InlineOffsetAbsolute = offset - offsetX[deviceKey]; } //We have the total calculated
                                    else { section.InlineOffsetAbsolute = offset; } //We dont know the total
                                }
                                if (sConfig.LateralOffset != null)
                                {
                                    var offset = Convert(sConfig.LateralOffset, "m");
                                    if (offsetY.ContainsKey(deviceKey)) { section.CenterOffset = offset - offsetY[deviceKey]; }
                                    else { section.CenterOffset = offset; }
                                }
                            }
                        }

                        // A section whose configuration gives no width adds nothing here, so it
                        // may keep a width of 0 until the later fill-in steps.
                        deviceWidth += section.Width;

                        //Find the device that records a product rate
                        foreach (var data in section.DeviceElementUse.GetWorkingDatas().ToList())
                        {
                            if (resourceFactory.GetRateSensorCodes().Contains(data.Representation.Code))
                            {
                                // The key is overwritten on every match, so if several devices
                                // carry a rate sensor code, the last one visited is the one whose
                                // sections are kept.
                                productIndexOfDeviceWithProductRate = deviceKey;
                            }
                        }
                    }

                    //Some device trees are mapped at the bottom depth only, so we remove the intermediate sections without data
                    if (sectionsByDepthByDevice[deviceKey][depth].Where(s => s.DeviceElement.DeviceElementType == DeviceElementTypeEnum.Section).Any(s => s.Width > 0))
                    { sectionsByDepthByDevice[deviceKey][depth].Where(s => s.DeviceElement.DeviceElementType != DeviceElementTypeEnum.Section).ToList().ForEach(ns => sectionsByDepthByDevice[deviceKey][depth].Remove(ns)); }

                    if (!deviceWidths.ContainsKey(deviceKey)) { deviceWidths.Add(deviceKey, deviceWidth); }
                    else
                    {
                        //In case of multiple depths, we want to capture the total width of the device - which may have multiple "sections" to map
                        if (deviceWidth > deviceWidths[deviceKey]) { deviceWidths[deviceKey] = deviceWidth; }
                    }
                }
            }

            // If no device records a product rate, Width keeps its default, Sections stays empty,
            // and the later section loops do nothing.
            if (productIndexOfDeviceWithProductRate != null)
            {
                Width = deviceWidths[productIndexOfDeviceWithProductRate];
            }

            Sections = new List<ADAPTSection>();
            if (productIndexOfDeviceWithProductRate != null)
            {
                foreach (int depth in sectionsByDepthByDevice[productIndexOfDeviceWithProductRate].Keys)
                {
                    Sections.AddRange(sectionsByDepthByDevice[productIndexOfDeviceWithProductRate][depth]);
                }
                // A top-level section with no width of its own takes the whole device width. This
                // lets the child-splitting step further down use it.
                var topSection = Sections.FirstOrDefault(s => s.Depth == 0);
                if (topSection != null && topSection.Width == 0)
                {
                    topSection.Width = deviceWidths[productIndexOfDeviceWithProductRate];
                }
            }

            //Link parent/child relationships between sections
            foreach (ADAPTSection section in Sections)
            {
                if (section.DeviceElement != null)
                {
                    // Parents are looked up only among the kept sections, by matching the
                    // element's reference id to ParentDeviceId. A parent from another device is
                    // never linked.
                    section.ParentSection = Sections.FirstOrDefault(s => s.DeviceElement.Id.ReferenceId == section.DeviceElement.ParentDeviceId);
                    if (section.ParentSection != null) { section.ParentSection.ChildSections.Add(section); }
                }
            }
            foreach (ADAPTSection section in Sections)
            {
                var wData = section.DeviceElementUse.GetWorkingDatas().ToList();
                // Stays null when no working data has the product index code or when that data is
                // not numeric.
                section.ProductIndexWorkingData = wData.FirstOrDefault(w => w.Representation != null && w.Representation.Code == "vrProductIndex") as NumericWorkingData;

                foreach (var data in wData)
                {
                    if (IncludeDataOnSection(data, section))
                    {
                        if (data is NumericWorkingData d)
                        {
                            // The listed codes are positional or auxiliary readings and go to
                            // NonFCDData. Every other numeric code goes to FCDData, and
                            // non-numeric data always goes to NonFCDData. For a repeated code, the
                            // first working data wins.
                            if (d.Representation.Code == "vrDistanceTraveled" ||
                                d.Representation.Code == "vrHeading" ||
                                d.Representation.Code == "vrProductIndex" ||
                                d.Representation.Code == "vrVehicleSpeed" ||
                                d.Representation.Code == WidthWorkingDataCode ||
                                d.Representation.Code == WidthWorkingDataCode ||
                                d.Representation.Code == LateralOffsetWorkingDataCode ||
                                d.Representation.Code == InlineOffsetWorkingDataCode)
                            {
                                if (!section.NonFCDData.ContainsKey(d.Representation.Code))
                                {
                                    section.NonFCDData.Add(d.Representation.Code, data);
                                }
                            }
                            else
                            {
                                if (!section.FCDData.ContainsKey(d.Representation.Code))
                                {
                                    section.FCDData.Add(d.Representation.Code, data);
                                }
                            }
                        }
                        else
                        {
                            if (!section.NonFCDData.ContainsKey(data.Representation.Code)) { section.NonFCDData.Add(data.Representation.Code, data); }
                        }
                    }
                }

                // Some recorders do not create width data for the master section
                // Get the max width over all the spatial records
                if (section.Width == 0 && section.NonFCDData.TryGetValue(WidthWorkingDataCode, out var widthData) && operation.GetSpatialRecords().Any())
                {
                    // Takes the largest recorded width over all spatial records, counting missing
                    // values as 0. It divides by 1000 with the same millimetre-to-metre scaling
                    // used in GetEngagedWidth.
                    section.Width =  operation.GetSpatialRecords().Select(r => ((NumericRepresentationValue)r.GetMeterValue(widthData))?.Value?.Value ?? 0).Max() / 1000;
                }
            }

            foreach (int depth in Sections.Select(s => s.Depth).Distinct())
            {
                IEnumerable<ADAPTSection> sectionsByDepth = Sections.Where(s => s.Depth == depth);
                // Only when every section at a depth has no width is the width split from a
                // parent. Otherwise the parent's width is left alone.
                if (sectionsByDepth.All(s => s.Width == 0))
                {
                    //The width of the sections may be zero.
                    //If the width of the parent is populated then each child section will have a width equal to the parent / number of children
                    //These are often planter/seeder units where a single implement part is used for both rows and hoppers
                    var implements = sectionsByDepth.Where(s => s.ParentSection != null && s.ParentSection.Width > 0).Select(s => s.ParentSection).Distinct();
                    foreach (var implement in implements)
                    {
                        // Even split. For example, a 12 m parent with 24 children gives each child
                        // 0.5 m, whatever depth those children are at.
                        var childWidth = implement.Width / implement.ChildSections.Count;
                        foreach (var childSection in implement.ChildSections.ToList())
                        {
                            childSection.Width = childWidth;
                        }
                    }
                //if the sections at this depth have width, the implement width is at least their sum
                }
                else if (Width < sectionsByDepth.Sum(s => s.Width))
                {
                    Width = sectionsByDepth.Sum(s => s.Width);
                }
            }

            // Derive results
            if (operation.OperationType == OperationTypeEnum.Harvesting ||
                operation.OperationType == OperationTypeEnum.ForageHarvesting)
            {
                // Forage harvesting yields are expressed as mass flow, and other harvesting as
                // grain flow.
                string targetUOM = operation.OperationType == OperationTypeEnum.ForageHarvesting ? "MassFlow" : "GrainFlow";

                // Mass per time values that do not require moisture to derive below:
                // Calculate from instantaneous mass per time work rates (if present)
                if (!Sections.Any(IsMassPerTimeSection))
                {
                    foreach (var section in Sections)
                    {
                        if (section.FCDData.ContainsKey("vrYieldWetMass"))
                        {
                            var derivedYield = new ADAPTDerivedData("DerivedGrainFlow", (NumericWorkingData)section.FCDData["vrYieldWetMass"], DerivationType.Multiply, targetUOM);
                            section.DerivedData.Add(derivedYield);
                        }
                        if (section.FCDData.ContainsKey("E10C")) // Wet mass flow rate
                        {
                            var derivedYield = new ADAPTDerivedData("DerivedGrainFlow", (NumericWorkingData)section.FCDData["E10C"], DerivationType.Multiply, targetUOM);
                            section.DerivedData.Add(derivedYield);
                        }
                        if (section.FCDData.ContainsKey(YieldByAreaCode)) // vrYieldWetMassPerArea
                        {
                            // Yield per area is divided rather than multiplied to reach a per-time
                            // flow, unlike the two wet mass codes above.
                            var derivedYield = new ADAPTDerivedData("DerivedGrainFlow", (NumericWorkingData)section.FCDData[YieldByAreaCode], DerivationType.Divide, targetUOM);
                            section.DerivedData.Add(derivedYield);
                        }
                    }
                }

                // ADAPT data only, moisture may be fixed in Summary
                // Could not derive instantaneous mass per time rate values above
                var massPerTimeSections = Sections.Where(s => IsMassPerTimeSection(s) && !s.HasMoisture);
                if (massPerTimeSections.Any())
                {
                    // Derive ADAPT moisture-corrected instantaneous mass flow rate = wet mass flow / (1 - moisture content)
                    if (massPerTimeSections.All(s => s.FCDData.ContainsKey("013A"))) // 013A = Harvest Moisture
                    {
                        foreach (var section in massPerTimeSections)
                        {
                            var derivedMoisture = new ADAPTDerivedData("DerivedMoisture", (NumericWorkingData)section.FCDData["013A"], DerivationType.CorrectForMoisture, "Moisture");
                            section.DerivedData.Add(derivedMoisture);
                        }
                    }
                    else
                    {
                        NumericValue harvestMoisture = null;
                        if (loggedData.SummaryId.HasValue)
                        {
                            // Derive Summary moisture-corrected instantaneous mass flow rate = wet mass flow / (1 - moisture content)
                            Summary summary = model.Documents.Summaries.FirstOrDefault(s => s.Id.ReferenceId == loggedData.SummaryId);
                            if (summary != null)
                            {
                                // Only the first summary data entry is read. The moisture value is
                                // preferred, the total moisture value is the fallback, and if
                                // neither is found harvestMoisture stays null and no moisture
                                // correction is added.
                                harvestMoisture = summary.SummaryData?.FirstOrDefault()?.Values?.Select(v => v.Value).OfType<NumericRepresentationValue>().Where(v => v.Representation.Code == "vrHarvestMoisture").Select(m => m.Value).FirstOrDefault() ??
                                                  summary.SummaryData?.FirstOrDefault()?.Values?.Select(v => v.Value).OfType<NumericRepresentationValue>().Where(v => v.Representation.Code == "vrHarvestMoistureTotal").Select(m => m.Value).FirstOrDefault() ??
                                                  null;
                            }
                        }

                        if (harvestMoisture != null)
                        {
                            foreach (var section in massPerTimeSections)
                            {
                                // First() cannot fail here, because every section in this set
                                // passed IsMassPerTimeSection. The fixed summary moisture is
                                // paired with that section's mass flow as a ratio.
                                var derivedMoisture = new ADAPTDerivedData("FixedMoisture", (NumericWorkingData)section.FCDData.First(f => MassPerTimeCodes.Contains(f.Key)).Value, harvestMoisture, mpnUnits.Ratio, "Moisture");
                                section.DerivedData.Add(derivedMoisture);
                            }
                        }
                    }
                }
            }
        }

        internal bool IsMassPerTimeSection(ADAPTSection section)
        {
            // True when the section's FCD data holds either mass-per-time code.
            return section.FCDData.Any(f => MassPerTimeCodes.Contains(f.Key));
        }

        /// <summary>
        /// A new list is built on each access.
        /// </summary>
        internal static List<string> MassPerTimeCodes =>
            new List<string>() { YieldByTimeCode, YieldByTimeCodeAlt };

        public static double Convert(NumericRepresentationValue value, string targetUnitCode)
        {
            // A value that cannot be converted becomes 0, so a missing offset or width adds
            // nothing to the running totals.
            return value.AsConvertedDouble(targetUnitCode).GetValueOrDefault();
        }

        /// <summary>
        /// Gets the distance from the specified record to the previous record.
        /// </summary>
        /// <param name="record">The record.</param>
        /// <param name="rawDuration">The time in seconds between the previous record and specified record.</param>
        /// <returns>Distance in centimeters</returns>
        public override double? GetDistance(SpatialRecord record, double rawDuration)
        {
            // Always null. This implement computes no distance of its own.
            return null;
        }

        /// <summary>
        /// Gets whether the implement is engaged/enabled.
        /// </summary>
        public override bool GetIsEngaged(ADAPTSection section, SpatialRecord record, bool evaluateChildren = true)
        {
            // Fallback used only when neither the section nor any child has engaged data. The
            // checks run in order: a Unit-type section with a parent defers to that parent, then
            // the E207 reading is checked, then a recorded width.
            if (section.EngagedData == null && section.ChildSections.All(s => s.EngagedData == null))
            {
                if(section.DeviceElement.DeviceElementType == DeviceElementTypeEnum.Unit && section.ParentSection != null)
                {
                    // evaluateChildren is false, so the parent's own result is used without
                    // looking further at its children.
                    return GetIsEngaged(section.ParentSection, record, false);
                }
                else if (section.NonFCDData.ContainsKey("E207"))
                {
                    var value = record.GetMeterValue(section.NonFCDData["E207"]);
                    if(value != null)
                        return ((NumericRepresentationValue)value).Value?.Value == 1;
                    else
                        return false;
                }
                else if (section.NonFCDData.ContainsKey(WidthWorkingDataCode))
                {
                    var value = record.GetMeterValue(section.NonFCDData[WidthWorkingDataCode]);
                    // Any positive recorded width counts as engaged. A missing value is not
                    // greater than 0, so it returns false.
                    if(value != null)
                        return ((NumericRepresentationValue)value).Value?.Value > 0;
                    else
                        return false;
                }

                // A section with no engagement source at all is treated as always engaged.
                return true;
            }

            return base.GetIsEngaged(section, record, evaluateChildren);
        }

        public override double GetEngagedWidth(ADAPTSection section, SpatialRecord record, double distanceCM, double durationSec)
        {
            // First test whether the width was provided directly
            if (section.NonFCDData.ContainsKey(WidthWorkingDataCode))
            {
                // If the width code exists but this record has no value, the derivation branch is
                // skipped and the base result is returned at the end.
                var value = (record.GetMeterValue(section.NonFCDData[WidthWorkingDataCode]) as
                    NumericRepresentationValue)?.Value?.Value;
                if (value.HasValue) { return value.Value / 1000; } // widthmm ==> m
            }
            // Then derive from mass flow & yield per area
            else if (section.Width == 0 && distanceCM > 0 && durationSec > 0
                && section.FCDData.ContainsKey(YieldByAreaCode)
                && (section.FCDData.ContainsKey(YieldByTimeCode) ||
                section.FCDData.ContainsKey(YieldByTimeCodeAlt)))
            {
                var areaVal = (NumericRepresentationValue)record.GetMeterValue(section.FCDData[YieldByAreaCode]);
                NumericRepresentationValue massFlowVal;
                if (section.FCDData.ContainsKey(YieldByTimeCode))
                {
                    // The named mass flow code is preferred over the alternate code when both are
                    // present.
                    massFlowVal = (NumericRepresentationValue)record.GetMeterValue(section.FCDData[YieldByTimeCode]);
                }
                else
                {
                    massFlowVal = (NumericRepresentationValue)record.GetMeterValue(section.FCDData[YieldByTimeCodeAlt]);
                }
                // If either reading is missing for this record, the base width is used instead.
                if (areaVal?.Value == null || massFlowVal?.Value == null) { return base.GetEngagedWidth(section, record, distanceCM, durationSec); }
                var massFlow = mpnUOMConverter.ConvertUnits(massFlowVal.Value.Value, massFlowVal.Value.UnitOfMeasure.Code, _mgPerSecond);
                var area = mpnUOMConverter.ConvertUnits(areaVal.Value.Value, areaVal.Value.UnitOfMeasure.Code, _mgPerM2);
                // Harvested mass divided by yield per area over the distance travelled. For
                // example, 5,000,000 mg/s over 2 s is 10,000,000 mg; at 1,000,000 mg/m² over 500
                // cm (5 m) this gives 2 m.
                var widthM = massFlow * durationSec / (area * (distanceCM/100));
                // A yield per area of 0 gives an infinite or NaN result, which is reported as 0
                // width.
                var widthOut = double.IsNaN(widthM) || double.IsInfinity(widthM) ? 0 : widthM;
                // The first positive derived width marks the implement as using derived widths.
                // The flag is never reset here.
                if(widthOut > 0 && !WidthsAreDerived) { WidthsAreDerived = true;  }
                return widthOut;
            }

            // Nothing = zero
            return base.GetEngagedWidth(section, record, distanceCM, durationSec);
        }
    }
}
