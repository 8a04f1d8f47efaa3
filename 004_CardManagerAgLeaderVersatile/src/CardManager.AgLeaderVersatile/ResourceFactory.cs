using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AgLeader.VersaComponent;
using AgLeader.VersaComponent.BaseTypes;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManagers.AgLeaderVersatile
{
    /// <summary>
    /// The card products and machines of Versa data streams: a product per management product (code: its object ID), and a machine
    /// per stream whose sections (components) and sensors hold the SDK's segment and value descriptions as their source objects.
    /// </summary>
    internal static class ResourceFactory
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Products

        /// <summary>The card product of the management product, added the first time; a mix gets its elements, found in the reader.</summary>
        public static mpnCardProduct GetCardProduct(mpnCardProducts products, AgLVObjMgmtProduct agProduct, AgLVFileReader reader)
        {
            string code = agProduct.ObjectID.ToString();
            mpnCardProduct product = products.FindByCode(code);
            if (product != null)
            {
                return product;
            }

            mpnUnits unit = mpnUOM.GetUnit(agProduct.RateUnit);
            product = products.GetCardProduct(code, agProduct.Name, GetProductType(agProduct), GetProductForm(unit), unit, agProduct.Density);
            product.SrcObject = agProduct;
            product.CropName = (agProduct as AgLVObjMgmtProductHarvested)?.CropType ?? (agProduct as AgLVObjMgmtProductPlanted)?.CropType;

            if (agProduct is AgLVObjMgmtProductAppliedMix mix)
            {
                foreach (AgLVMixElement element in mix.MixElementList)
                {
                    AgLVObjMgmtProduct elementProduct = reader?.FindObject(element.ProductID) as AgLVObjMgmtProduct;
                    product.MixElements.Add(new mpnCardProductMixElement
                    {
                        MixElementProduct = elementProduct != null ? GetCardProduct(products, elementProduct, reader) : null,
                        SolutionRate = element.Rate,
                        SolutionRateUnit = mpnUOM.GetUnit(element.RateUnit),
                        SrcObject = element.ProductID,
                    });
                }
            }
            return product;
        }

        private static mpnProductType GetProductType(AgLVObjMgmtProduct agProduct)
        {
            switch (agProduct.ObjectType)
            {
                case AgLVObjectType.MgmtProductHarvested:
                    return mpnProductType.Grain;
                case AgLVObjectType.MgmtProductPlanted:
                case AgLVObjectType.MgmtProductPlantedTreated:
                    return mpnProductType.Seed;
                case AgLVObjectType.MgmtProductAppliedMix:
                    return mpnProductType.Mix;
                default:
                    return mpnProductType.Fertilizer;
            }
        }

        /// <summary>Liquid for a volume rate, dry for a mass rate, seed for a count.</summary>
        private static mpnProductForm GetProductForm(mpnUnits rateUnit)
        {
            switch (mpnUOM.GetNumerator(rateUnit))
            {
                case mpnUnits.LiquidVolume:
                    return mpnProductForm.Liquid;
                case mpnUnits.Mass:
                    return mpnProductForm.Dry;
                case mpnUnits.SeedWeightMass:
                    return mpnProductForm.Seed;
                default:
                    return mpnProductForm.Unspecified;
            }
        }

        #endregion Products

        #region Machines

        /// <summary>
        /// A combine for the harvest stream: its header as wide as the widest swath logged, the yield flow (DDI 87) filling the
        /// harvested product's tank, the moisture (DDI 99), and a sensor for each other value of DDI 0.
        /// </summary>
        public static mpnCardMachine GetHarvester(string crop, AgLVLogDataStream logDataStream, mpnSensorClassification.SensorClassificationType classificationFilter)
        {
            mpnCardMachine machine = CreateMachine(logDataStream, "Combine");
            machine.WidthInMeters = logDataStream.SampleList.Select(s => s.ActiveSwathWidth).DefaultIfEmpty().Max();
            mpnCardComponent header = mpnCardComponent.GetComponent(machine, "Header", "Header", machine.WidthInMeters, 0d, 0d, 0d);

            AgLVObjBase harvested = logDataStream.FindLinkedObject(AgLVLogDataStreamObjectType.Product);
            var product = new mpnCardProduct(harvested?.Name ?? crop, harvested?.ObjectID.ToString() ?? crop) { Type = mpnProductType.Grain, CropName = crop, SrcObject = harvested };
            AgLVObjBase bin = logDataStream.FindLinkedObject(AgLVLogDataStreamObjectType.Container);
            mpnCardContainer tank = mpnCardContainer.GetContainer(machine, product, bin?.Name ?? "Grain Tank", bin?.ObjectID.ToString() ?? "Tank");

            IEnumerable<AgLVLogDSSampleValueInfo> flows = logDataStream.SampleValueInfoList.Where(v => v.MessageID.DDIValue == 87);
            IEnumerable<AgLVLogDSSampleValueInfo> moistures = logDataStream.SampleValueInfoList.Where(v => v.MessageID.DDIValue == 99);
            IEnumerable<AgLVLogDSSampleValueInfo> others = logDataStream.SampleValueInfoList.Where(v => v.MessageID.DDIValue == 0);
            foreach (AgLVLogDSSampleValueInfo info in flows.Take(1).Concat(moistures.Take(1)).Concat(others))
            {
                // the harvest values are read as logged, in the SDK's (metric) units
                AddSensor(header, info.MessageID.DDIValue == 87 ? tank : null, info, GetUnit(info.MessageID, true), mpnSensorType.Sample);
            }
            return machine;
        }

        /// <summary>
        /// The applicator of the stream: an implement with a section per segment of the stream, each with a sensor per value its
        /// segments log (the actual values filling the product's container), with the kinds of value they log (sample, reported,
        /// commanded). The previous machine is the stream's when it was made for it.
        /// </summary>
        public static mpnCardMachine GetMachine(AgLVLogDataStream logDataStream, string key, mpnCardProduct product, mpnSensorClassification.SensorClassificationType classificationFilter, mpnCardMachine prevMachine)
        {
            if (prevMachine != null && prevMachine.SrcObject == logDataStream)
            {
                return prevMachine;
            }

            mpnCardMachine machine = CreateMachine(logDataStream, "Applicator");
            machine.WidthInMeters = logDataStream.SegmentInfoList.Sum(s => s.Width);
            mpnCardComponent implement = mpnCardComponent.GetComponent(machine, "Implement", key, machine.WidthInMeters, 0d, 0d, 0d);
            mpnCardContainer container = product != null ? mpnCardContainer.GetContainer(machine, product, product.Name, product.Code) : null;

            List<AgLVLogDSSampleSegment> segments = logDataStream.SampleList.SelectMany(s => s.SampleSegmentList).ToList();
            foreach (AgLVLogDSSegmentInfo segmentInfo in logDataStream.SegmentInfoList)
            {
                string name = segmentInfo.Name ?? "Section " + segmentInfo.ElementNumber;
                mpnCardComponent section = mpnCardComponent.GetComponent(implement, name, segmentInfo.ElementNumber.ToString(), segmentInfo.Width, segmentInfo.Offset, 0d, 0d, segmentInfo);
                List<AgLVLogDSSampleSegment> sectionSegments = segments.Where(s => s.SegmentInfo == segmentInfo).ToList();
                foreach (AgLVLogDSSampleValueInfo info in logDataStream.SampleValueInfoList)
                {
                    var types = new List<mpnSensorType>();
                    if (sectionSegments.Any(s => s.FindSampleValue(info) != null)) types.Add(mpnSensorType.Sample);
                    if (sectionSegments.Any(s => s.FindReportedSampleValue(info) != null)) types.Add(mpnSensorType.SectionReported);
                    if (sectionSegments.Any(s => s.FindCommandedSampleValue(info) != null)) types.Add(mpnSensorType.SectionCommanded);
                    if (types.Any())
                    {
                        AddSensor(section, info.MessageID.MessageType == AgLVMessageIDType.Act ? container : null, info, GetUnit(info.MessageID, UnitsConverter.InMetricMode), types.ToArray());
                    }
                }
            }
            return machine;
        }

        private static mpnCardMachine CreateMachine(AgLVLogDataStream logDataStream, string kind)
        {
            AgLVObjBase device = logDataStream.FindLinkedObject(AgLVLogDataStreamObjectType.MgmtDevice);
            mpnCardMachine machine = mpnCardMachine.GetMachine(device?.Name ?? kind, device?.OriginatingAgent);
            machine.SrcObject = logDataStream;
            return machine;
        }

        /// <summary>A sensor of the value on the component, its source object the value's description, with a sensor value of each type.</summary>
        private static mpnCardSensor AddSensor(mpnCardComponent component, mpnCardContainer container, AgLVLogDSSampleValueInfo info, mpnUnits unit, params mpnSensorType[] types)
        {
            string name = info.Name ?? MessageIDConverter.GetDescription(info.MessageID);
            mpnCardSensor sensor = mpnCardSensor.GetCardSensor(component, container, name, info.MessageID.ToString(), MessageIDConverter.GetDescription(info.MessageID), unit);
            sensor.SrcObject = info;
            foreach (mpnSensorType type in types)
            {
                sensor.AddSensorValue(type == mpnSensorType.Sample ? name : name + " " + type, type, info);
            }
            return sensor;
        }

        /// <summary>The unit of the value's dimension, metric or US (as MessageIDConverter gives it).</summary>
        private static mpnUnits GetUnit(AgLVMessageID messageID, bool metric)
        {
            MessageIDConverter.GetConversionValues(messageID, out UnitsConverter.DimensionType dimension, out double scaleFactor);
            switch (dimension)
            {
                case UnitsConverter.DimensionType.Mass: return metric ? mpnUnits.Kilogram : mpnUnits.Pounds;
                case UnitsConverter.DimensionType.VolumeLiquid: return metric ? mpnUnits.Liter : mpnUnits.USFluidGallons;
                case UnitsConverter.DimensionType.MassPerArea: return metric ? mpnUnits.KilogramsPerHectare : mpnUnits.PoundsPerAcre;
                case UnitsConverter.DimensionType.VolumeLiquidPerArea: return metric ? mpnUnits.LitersPerHectare : mpnUnits.GallonsPerAcre;
                case UnitsConverter.DimensionType.MassPerTime: return metric ? mpnUnits.KilogramsPerSecond : mpnUnits.PoundsPerSecond;
                case UnitsConverter.DimensionType.Percentage: return mpnUnits.Percent;
                default: return mpnUnits.Custom;
            }
        }

        #endregion Machines
    }
}
