using System.Collections.Generic;
using System.Linq;
using TorraNor.LandeFen.CardManager;
using TorraNor.LandeFen.CardManager.ISO.TaskData;
using TorraNor.Utilities.Data;
using IsoUnits = TorraNor.UOM.mpnUnits;
using IsoConverter = TorraNor.UOM.mpnUOMConverter;
using mpnUnits = TorraNor.Utilities.UOM.mpnUnits;
using mpnUOM = TorraNor.Utilities.UOM.mpnUOM;

namespace TorraNor.LandeFen.CardManagers.ISO
{
    // The card resources of an ISO TaskData task: its products, the machine its device allocation names (components from
    // the device elements, sensors from their rate process data) and the harvester of a harvest task.
    internal static class ResourceFactory
    {
        #region Process Data
        // Setpoint rates (volume, mass, count per area; spacing; per volume, per mass, per time); each actual rate is the DDI after.
        private static readonly string[] TargetRateDDIs = { "0001", "0006", "000B", "0010", "0015", "001A", "001F", "0024", "0029", "002E" };

        private const string WidthDDI = "0046";
        private const string LateralOffsetDDI = "0087";
        private const string InlineOffsetDDI = "0086";
        private const int FunctionType = 2;
        private const int SectionType = 4;

        internal static bool IsTargetRateSensor(string ddi)
        {
            return TargetRateDDIs.Contains(ddi);
        }

        private static bool IsActualRateSensor(string ddi)
        {
            return TargetRateDDIs.Contains(ActualOf(ddi, -1));
        }

        private static string ActualOf(string ddi, int step = 1)
        {
            return int.TryParse(ddi, System.Globalization.NumberStyles.HexNumber, null, out int value) ? (value + step).ToString("X4") : ddi;
        }

        /// <summary>Whether the sensor is on the device element and logs the DDI, or the DDI is the target of its actual rate.</summary>
        internal static bool IsSensorMatch(mpnCardSensor sensor, string deviceElementIdRef, string ddi)
        {
            return sensor != null && sensor.Component.SrcObject is DeviceElement element && element.DeviceElementId == deviceElementIdRef
                && (sensor.Code == ddi || IsTargetRateSensor(ddi) && sensor.Code == ActualOf(ddi));
        }
        #endregion Process Data

        #region Resources
        /// <summary>A card product for each PDT of the task data.</summary>
        internal static mpnCardProducts GetCardProducts(TaskData taskData)
        {
            var products = new mpnCardProducts();
            foreach (Product product in taskData.Products)
                products.GetCardProduct(product.ProductId, product.ProductDesignator, mpnProductType.Unspecified, mpnProductForm.Unspecified, mpnUnits.Custom);
            return products;
        }

        /// <summary>The machine of the task's first allocated device: a component for each function and, under it, each section
        /// (widths and offsets from their DPTs 0046, 0087 and 0086), and a sensor for each actual rate the elements log, with its
        /// as-applied and target (RX) values; a top sensor fills a container of the product allocated (PAN) to its element.</summary>
        internal static mpnCardMachine GetMachine(Task task, mpnCardProducts products)
        {
            Device device = task.DeviceAllocations.Select(d => task.Parent.Devices[d.DeviceIDRef]).FirstOrDefault(d => d != null);
            mpnCardMachine machine = mpnCardMachine.GetMachine(device?.DeviceDesignator ?? task.TaskDesignator, device?.DeviceSerialNumber);
            machine.SrcObject = device;
            if (device == null)
                return machine;

            var components = new Dictionary<DeviceElement, mpnCardComponent>();
            var sensors = new Dictionary<DeviceElement, mpnCardSensor>();
            List<DeviceElement> elements = device.DeviceElements.Where(e => e.DeviceElementType == FunctionType || e.DeviceElementType == SectionType).ToList();
            foreach (DeviceElement element in elements.Any() ? elements : device.DeviceElements)
            {
                DeviceElement parent = Parent(device, element);
                mpnFieldOpResource owner = parent != null && components.TryGetValue(parent, out mpnCardComponent parentComponent) ? parentComponent : (mpnFieldOpResource)machine;
                components[element] = mpnCardComponent.GetComponent(owner, element.DeviceElementDesignator ?? element.DeviceElementId, element.DeviceElementId,
                    Meters(element, WidthDDI), Meters(element, LateralOffsetDDI), Meters(element, InlineOffsetDDI), 0, true, element);
            }
            foreach (mpnCardComponent component in machine.Components.Where(c => c.Width == 0))
                component.Width = component.ChildComponents.Sum(c => c.Width);
            machine.WidthInMeters = machine.Components.Sum(c => c.Width);

            foreach (var pair in components)
            {
                foreach (DeviceProcessData rate in pair.Key.DeviceProcessDatas.Where(p => IsActualRateSensor(p.DeviceProcessDataDDI)))
                {
                    DeviceElement parent = Parent(device, pair.Key);
                    mpnCardSensor master = parent != null && sensors.TryGetValue(parent, out mpnCardSensor m) ? m : null;
                    mpnCardProduct product = GetAllocatedProduct(task, pair.Key, products);
                    mpnCardContainer container = master == null ? mpnCardContainer.GetContainer(machine, product, product.Name, product.Code) : null;
                    mpnUnits unit = mpnUOM.GetUnit(rate.ValuePresentation?.UnitDesignator);
                    mpnCardSensor sensor = mpnCardSensor.GetCardSensor(pair.Value, container, rate.DeviceProcessDataDesignator ?? rate.DeviceProcessDataDDI, rate.DeviceProcessDataDDI,
                        mpnCardProduct.GetSensorClassification(product), unit, master);
                    sensor.AddSensorValue(sensor.Name, mpnSensorType.As_Applied);
                    sensor.AddSensorValue(sensor.Name + " target", mpnSensorType.RX);
                    sensors[pair.Key] = sensor;
                }
            }
            return machine;
        }

        /// <summary>The harvester of a harvest task: its header (the first function, or the device) with its width, a hopper of the crop,
        /// a yield flow sensor (0057) filling the hopper in the flow unit, a moisture sensor (0063) and, for forage, a length of cut sensor (00B1).</summary>
        internal static mpnCardMachine GetHarvester(Task task, string crop, bool isForage, IsoUnits flowUnit)
        {
            Device device = task.DeviceAllocations.Select(d => task.Parent.Devices[d.DeviceIDRef]).FirstOrDefault(d => d != null);
            mpnCardMachine harvester = mpnCardMachine.GetMachine(device?.DeviceDesignator ?? "Harvester", device?.DeviceSerialNumber);
            harvester.SrcObject = device;
            DeviceElement header = device?.DeviceElements.FirstOrDefault(e => e.DeviceElementType == FunctionType) ?? device?.DeviceElements.FirstOrDefault();
            mpnCardComponent component = mpnCardComponent.GetComponent(harvester, header?.DeviceElementDesignator ?? "Header", header?.DeviceElementId ?? "Header",
                header == null ? 0 : Meters(header, WidthDDI), 0, 0, 0, true, header);
            harvester.WidthInMeters = component.Width;

            string cropName = string.IsNullOrEmpty(crop) ? "Unknown Crop" : crop;
            mpnUnits unit = flowUnit == IsoUnits.LbPerSecond ? mpnUnits.PoundsPerSecond : flowUnit == IsoUnits.KgPerSecond ? mpnUnits.MassPerTime : mpnUnits.Custom;
            var products = new mpnCardProducts();
            mpnCardProduct product = products.GetCardProduct(cropName, cropName, mpnProductType.Grain, mpnProductForm.Solid, unit);
            mpnCardContainer hopper = mpnCardContainer.GetContainer(harvester, product, "Hopper", "Hopper");
            mpnCardSensor.GetCardSensor(component, hopper, "Yield", "0057", "Yield", unit).AddSensorValue("Yield", mpnSensorType.Double);
            mpnCardSensor.GetCardSensor(component, null, "Moisture", "0063", "Moisture", mpnUnits.Percent).AddSensorValue("Moisture", mpnSensorType.Double);
            if (isForage)
                mpnCardSensor.GetCardSensor(component, null, "LengthOfCut", "00B1", "LengthOfCut", mpnUnits.Millimeter).AddSensorValue("LengthOfCut", mpnSensorType.Default);
            return harvester;
        }
        #endregion Resources

        #region Private Methods
        private static DeviceElement Parent(Device device, DeviceElement element)
        {
            return element.ParentObjectId == element.DeviceElementObjectId ? null : device.DeviceElements.FirstOrDefault(e => e.DeviceElementObjectId == element.ParentObjectId);
        }

        /// <summary>The element's property of the DDI in meters; 0 when it has none.</summary>
        private static double Meters(DeviceElement element, string ddi)
        {
            DeviceProperty property = element.DeviceProperties.FirstOrDefault(p => p.DevicePropertyDDI == ddi);
            return property == null ? 0 : IsoConverter.ConvertUnits(property.Value, property.Units == IsoUnits.Unknown ? IsoUnits.Mm : property.Units, IsoUnits.M);
        }

        /// <summary>The product the task allocates (PAN) to the element or, failing that, its first, else the card's first, else an unknown product.</summary>
        private static mpnCardProduct GetAllocatedProduct(Task task, DeviceElement element, mpnCardProducts products)
        {
            ProductAllocation allocation = task.ProductAllocations.FirstOrDefault(p => p.DeviceElementIdRef == element.DeviceElementId) ?? task.ProductAllocations.FirstOrDefault();
            return (allocation == null ? null : products.FindByCode(allocation.ProductIdRef)) ?? products.FirstOrDefault()
                ?? products.GetCardProduct("Unknown", "Unknown Product", mpnProductType.Unspecified, mpnProductForm.Unspecified, mpnUnits.Custom);
        }
        #endregion Private Methods
    }
}
