// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager.ISO.TaskData, the ISO 11783-10 TaskData model read from a TASKDATA.XML
// (customers, farms, part fields with guidance groups, crop types, workers, products, devices, tasks with their device allocations, times and time logs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TorraNor.GIS.GuidancePatterns;
using TorraNor.UOM;

namespace TorraNor.LandeFen.CardManager.ISO.TaskData
{
    public class TaskData
    {
        public string TaskDataPath { get; private set; }
        public int VersionMajor { get; private set; }
        public string TaskControllerManufacturer { get; private set; }
        public string TaskControllerVersion { get; private set; }
        public IsoElements<Customer> Customers { get; } = new IsoElements<Customer>();
        public IsoElements<Farm> Farms { get; } = new IsoElements<Farm>();
        public IsoElements<PartField> PartFields { get; } = new IsoElements<PartField>();
        public CropTypes CropTypes { get; } = new CropTypes();
        public IsoElements<Worker> Workers { get; } = new IsoElements<Worker>();
        public IsoElements<Product> Products { get; } = new IsoElements<Product>();
        public IsoElements<Device> Devices { get; } = new IsoElements<Device>();
        public List<Task> Tasks { get; } = new List<Task>();

        /// <summary>Reads a TASKDATA.XML (the elements of the file itself; external file references are not followed).</summary>
        public static TaskData FromXml(string path)
        {
            XElement root = XDocument.Load(path).Root;
            var data = new TaskData
            {
                TaskDataPath = Path.GetDirectoryName(Path.GetFullPath(path)),
                VersionMajor = (int)Iso.Long(root, "VersionMajor"),
                TaskControllerManufacturer = (string)root.Attribute("TaskControllerManufacturer") ?? "",
                TaskControllerVersion = (string)root.Attribute("TaskControllerVersion") ?? "",
            };
            foreach (XElement e in root.Elements("CTR"))
                data.Customers.Add(new Customer { CustomerId = Iso.Text(e, "A"), CustomerDesignator = Iso.Text(e, "B") });
            foreach (XElement e in root.Elements("FRM"))
                data.Farms.Add(new Farm { FarmId = Iso.Text(e, "A"), FarmDesignator = Iso.Text(e, "B"), CustomerIdRef = Iso.Text(e, "I") });
            foreach (XElement e in root.Elements("CTP"))
            {
                var cropType = new CropType { CropTypeId = Iso.Text(e, "A"), CropTypeDesignator = Iso.Text(e, "B") };
                foreach (XElement v in e.Elements("CVT"))
                    cropType.CropVarieties.Add(new CropVariety { CropVarietyId = Iso.Text(v, "A") });
                data.CropTypes.Add(cropType);
            }
            foreach (XElement e in root.Elements("PFD"))
                data.PartFields.Add(PartField.FromXml(e, data));
            foreach (XElement e in root.Elements("WKR"))
                data.Workers.Add(new Worker { WorkerId = Iso.Text(e, "A"), WorkerDesignator = Iso.Text(e, "B") });
            foreach (XElement e in root.Elements("PDT"))
                data.Products.Add(new Product { ProductId = Iso.Text(e, "A"), ProductDesignator = Iso.Text(e, "B") });
            foreach (XElement e in root.Elements("DVC"))
                data.Devices.Add(Device.FromXml(e));
            foreach (XElement e in root.Elements("TSK"))
                data.Tasks.Add(Task.FromXml(e, data));
            return data;
        }

        /// <summary>The device element of that id on any device, or null.</summary>
        internal DeviceElement FindDeviceElement(string id)
        {
            return Devices.SelectMany(d => d.DeviceElements).FirstOrDefault(e => e.DeviceElementId == id);
        }
    }

    /// <summary>Elements by position or by their id; an id not there gives null.</summary>
    public class IsoElements<T> : List<T> where T : IIsoElement
    {
        public T this[string id] => this.FirstOrDefault(e => e.Id == id);

        public bool Contains(string id)
        {
            return id != null && this.Any(e => e.Id == id);
        }
    }

    public interface IIsoElement
    {
        string Id { get; }
    }

    public class Customer : IIsoElement
    {
        public string CustomerId { get; set; }
        public string CustomerDesignator { get; set; }
        string IIsoElement.Id => CustomerId;
    }

    public class Farm : IIsoElement
    {
        public string FarmId { get; set; }
        public string FarmDesignator { get; set; }
        public string CustomerIdRef { get; set; }
        string IIsoElement.Id => FarmId;
    }

    public class Worker : IIsoElement
    {
        public string WorkerId { get; set; }
        public string WorkerDesignator { get; set; }
        string IIsoElement.Id => WorkerId;
    }

    public class Product : IIsoElement
    {
        public string ProductId { get; set; }
        public string ProductDesignator { get; set; }
        string IIsoElement.Id => ProductId;
    }

    public class CropType : IIsoElement
    {
        public string CropTypeId { get; set; }
        public string CropTypeDesignator { get; set; }
        public List<CropVariety> CropVarieties { get; } = new List<CropVariety>();
        string IIsoElement.Id => CropTypeId;
    }

    public class CropVariety
    {
        public string CropVarietyId { get; set; }
    }

    public class CropTypes : IsoElements<CropType>
    {
        /// <summary>The designator of the crop type that holds the variety, or null.</summary>
        public string GetCropTypeFromCropVarietyID(string cropVarietyId)
        {
            return this.FirstOrDefault(t => t.CropVarieties.Any(v => v.CropVarietyId == cropVarietyId))?.CropTypeDesignator;
        }
    }

    public class PartField : IIsoElement
    {
        public string PartfieldId { get; set; }
        public string PartfieldDesignator { get; set; }
        public string CustomerIdRef { get; set; }
        public string FarmIdRef { get; set; }
        public CropType CropType { get; set; }
        public CropVariety CropVariety { get; set; }
        public List<GuidanceGroup> GuidanceGroups { get; } = new List<GuidanceGroup>();
        string IIsoElement.Id => PartfieldId;

        internal static PartField FromXml(XElement e, TaskData data)
        {
            var field = new PartField
            {
                PartfieldId = Iso.Text(e, "A"),
                PartfieldDesignator = Iso.Text(e, "C"),
                CustomerIdRef = Iso.Text(e, "E"),
                FarmIdRef = Iso.Text(e, "F"),
                CropType = data.CropTypes[Iso.Text(e, "G")],
            };
            field.CropVariety = data.CropTypes.SelectMany(t => t.CropVarieties).FirstOrDefault(v => v.CropVarietyId == Iso.Text(e, "H"));
            foreach (XElement g in e.Elements("GGP"))
            {
                var group = new GuidanceGroup { GuidanceGroupId = Iso.Text(g, "A") };
                foreach (XElement p in g.Elements("GPN"))
                    group.GuidancePatterns.Add(GuidancePattern.FromXml(p));
                field.GuidanceGroups.Add(group);
            }
            return field;
        }
    }

    public class GuidanceGroup
    {
        public string GuidanceGroupId { get; set; }
        public List<GuidancePattern> GuidancePatterns { get; } = new List<GuidancePattern>();
    }

    /// <summary>A GPN: its type (C: 1 AB, 2 A+, 3 curve, 4 pivot, 5 spiral) and the points of its line string.</summary>
    public class GuidancePattern
    {
        private static readonly Dictionary<int, mpnGuidancePatternType> _types = new Dictionary<int, mpnGuidancePatternType>
        {
            { 1, mpnGuidancePatternType.AB }, { 2, mpnGuidancePatternType.APlus }, { 3, mpnGuidancePatternType.Curve },
            { 4, mpnGuidancePatternType.Pivot }, { 5, mpnGuidancePatternType.Spiral },
        };

        public string GuidancePatternDesignator { get; set; }
        public mpnGuidancePatternType GuidancePatternType { get; set; }
        /// <summary>D, of a pivot: 1 clockwise, 2 counter-clockwise, 3 full circle.</summary>
        public int GuidancePatternOptions { get; set; }
        /// <summary>E: 1 both directions, 2 left only, 3 right only, 4 none.</summary>
        public int GuidancePatternPropagationDirection { get; set; }
        /// <summary>G: degrees.</summary>
        public double GuidancePatternHeading { get; set; }
        /// <summary>H: millimeters.</summary>
        public double GuidancePatternRadius { get; set; }
        public LineString LineString { get; set; } = new LineString();

        internal static GuidancePattern FromXml(XElement e)
        {
            var pattern = new GuidancePattern
            {
                GuidancePatternDesignator = Iso.Text(e, "B"),
                GuidancePatternType = _types.TryGetValue((int)Iso.Long(e, "C"), out mpnGuidancePatternType type) ? type : (mpnGuidancePatternType)(-1),
                GuidancePatternOptions = (int)Iso.Long(e, "D"),
                GuidancePatternPropagationDirection = (int)Iso.Long(e, "E"),
                GuidancePatternHeading = Iso.Double(e, "G"),
                GuidancePatternRadius = Iso.Double(e, "H"),
            };
            foreach (XElement p in e.Elements("LSG").Take(1).Elements("PNT"))
                pattern.LineString.Points.Add(new Point { PointNorth = Iso.Double(p, "C"), PointEast = Iso.Double(p, "D") });
            return pattern;
        }
    }

    public class LineString
    {
        public List<Point> Points { get; } = new List<Point>();
    }

    /// <summary>A PNT: north (latitude) and east (longitude) in degrees.</summary>
    public class Point
    {
        public double PointNorth { get; set; }
        public double PointEast { get; set; }
    }

    public class Device : IIsoElement
    {
        public string DeviceId { get; set; }
        public string DeviceDesignator { get; set; }
        public string DeviceSerialNumber { get; set; }
        public List<DeviceElement> DeviceElements { get; } = new List<DeviceElement>();
        public List<DeviceProcessData> DeviceProcessDatas { get; } = new List<DeviceProcessData>();
        public List<DeviceProperty> DeviceProperties { get; } = new List<DeviceProperty>();
        string IIsoElement.Id => DeviceId;

        internal static Device FromXml(XElement e)
        {
            var device = new Device { DeviceId = Iso.Text(e, "A"), DeviceDesignator = Iso.Text(e, "B"), DeviceSerialNumber = Iso.Text(e, "E") };
            Dictionary<long, DeviceValuePresentation> presentations = e.Elements("DVP").ToDictionary(v => Iso.Long(v, "A"), v => new DeviceValuePresentation
            {
                Offset = Iso.Long(v, "B"),
                Scale = Iso.Double(v, "C", 1),
                UnitDesignator = Iso.Text(v, "E"),
            });
            DeviceValuePresentation Presentation(XElement x) => presentations.GetValueOrDefault(Iso.Long(x, x.Name == "DPD" ? "F" : "E"));
            foreach (XElement d in e.Elements("DPD"))
                device.DeviceProcessDatas.Add(new DeviceProcessData { ObjectId = Iso.Long(d, "A"), DeviceProcessDataDDI = Iso.Ddi(d, "B"), DeviceProcessDataDesignator = Iso.Text(d, "E"), ValuePresentation = Presentation(d) });
            foreach (XElement d in e.Elements("DPT"))
                device.DeviceProperties.Add(new DeviceProperty { ObjectId = Iso.Long(d, "A"), DevicePropertyDDI = Iso.Ddi(d, "B"), DevicePropertyValue = Iso.Long(d, "C"), ValuePresentation = Presentation(d) });
            foreach (XElement d in e.Elements("DET"))
            {
                var element = new DeviceElement
                {
                    DeviceElementId = Iso.Text(d, "A"),
                    DeviceElementObjectId = Iso.Long(d, "B"),
                    DeviceElementType = (int)Iso.Long(d, "C"),
                    DeviceElementDesignator = Iso.Text(d, "D"),
                    ParentObjectId = Iso.Long(d, "F"),
                };
                foreach (XElement r in d.Elements("DOR"))
                {
                    long objectId = Iso.Long(r, "A");
                    element.DeviceObjectReferences.Add(new DeviceObjectReference
                    {
                        DeviceProcessData = device.DeviceProcessDatas.FirstOrDefault(p => p.ObjectId == objectId),
                        DeviceProperty = device.DeviceProperties.FirstOrDefault(p => p.ObjectId == objectId),
                    });
                }
                device.DeviceElements.Add(element);
            }
            return device;
        }
    }

    /// <summary>A DET: C is its type (1 device, 2 function, 3 bin, 4 section, 5 unit, 6 connector, 7 navigation); F its parent's object id.</summary>
    public class DeviceElement
    {
        public string DeviceElementId { get; set; }
        public long DeviceElementObjectId { get; set; }
        public int DeviceElementType { get; set; }
        public string DeviceElementDesignator { get; set; }
        public long ParentObjectId { get; set; }
        public List<DeviceObjectReference> DeviceObjectReferences { get; } = new List<DeviceObjectReference>();

        public IEnumerable<DeviceProcessData> DeviceProcessDatas => DeviceObjectReferences.Select(r => r.DeviceProcessData).Where(p => p != null);
        public IEnumerable<DeviceProperty> DeviceProperties => DeviceObjectReferences.Select(r => r.DeviceProperty).Where(p => p != null);
    }

    public class DeviceObjectReference
    {
        /// <summary>The DPD the reference names, or null (for a DPT).</summary>
        public DeviceProcessData DeviceProcessData { get; set; }
        public DeviceProperty DeviceProperty { get; set; }
    }

    public class DeviceProcessData
    {
        public long ObjectId { get; set; }
        /// <summary>Four hex digits, upper case ("0063").</summary>
        public string DeviceProcessDataDDI { get; set; }
        public string DeviceProcessDataDesignator { get; set; }
        public DeviceValuePresentation ValuePresentation { get; set; }
    }

    public class DeviceProperty
    {
        public long ObjectId { get; set; }
        public string DevicePropertyDDI { get; set; }
        public long DevicePropertyValue { get; set; }
        public DeviceValuePresentation ValuePresentation { get; set; }

        /// <summary>The value as presented, and its unit.</summary>
        public double Value => DeviceValuePresentation.Present(ValuePresentation, DevicePropertyValue);
        public mpnUnits Units => DeviceValuePresentation.GetUnits(ValuePresentation, DevicePropertyDDI);
    }

    /// <summary>A DVP: a value is shown as (value + offset) × scale in the unit.</summary>
    public class DeviceValuePresentation
    {
        public long Offset { get; set; }
        public double Scale { get; set; } = 1;
        public string UnitDesignator { get; set; }

        internal static double Present(DeviceValuePresentation presentation, long value)
        {
            return presentation == null ? value : (value + presentation.Offset) * presentation.Scale;
        }

        /// <summary>The presentation's unit, or without one the DDI's own unit where it is a length (mm).</summary>
        internal static mpnUnits GetUnits(DeviceValuePresentation presentation, string ddi)
        {
            if (presentation != null)
                return mpnUOM.GetUnit(presentation.UnitDesignator);
            return ddi == "0043" || ddi == "0044" || ddi == "0046" || ddi == "0086" || ddi == "0087" || ddi == "0088" ? mpnUnits.Mm : mpnUnits.Unknown;
        }
    }

    /// <summary>A PAN: the product (A) allocated to a device element (E).</summary>
    public class ProductAllocation
    {
        public string ProductIdRef { get; set; }
        public string DeviceElementIdRef { get; set; }
    }

    public class DeviceAllocation
    {
        /// <summary>C: the allocated device.</summary>
        public string DeviceIDRef { get; set; }
    }

    public class Task
    {
        public TaskData Parent { get; private set; }
        public string TaskId { get; set; }
        public string TaskDesignator { get; set; }
        public string CustomerIdRef { get; set; }
        public string FarmIdRef { get; set; }
        public string PartfieldIdRef { get; set; }
        public string ResponsibleWorkerIdRef { get; set; }
        public List<DeviceAllocation> DeviceAllocations { get; } = new List<DeviceAllocation>();
        public List<ProductAllocation> ProductAllocations { get; } = new List<ProductAllocation>();
        public List<Time> Times { get; } = new List<Time>();
        public List<TimeLog> TimeLogs { get; } = new List<TimeLog>();

        public PartField Field => Parent.PartFields[PartfieldIdRef];
        public Worker Worker => Parent.Workers[ResponsibleWorkerIdRef];

        internal static Task FromXml(XElement e, TaskData data)
        {
            var task = new Task
            {
                Parent = data,
                TaskId = Iso.Text(e, "A"),
                TaskDesignator = Iso.Text(e, "B") ?? "",
                CustomerIdRef = Iso.Text(e, "C"),
                FarmIdRef = Iso.Text(e, "D"),
                PartfieldIdRef = Iso.Text(e, "E"),
                ResponsibleWorkerIdRef = Iso.Text(e, "F"),
            };
            foreach (XElement d in e.Elements("DAN"))
                task.DeviceAllocations.Add(new DeviceAllocation { DeviceIDRef = Iso.Text(d, "C") });
            foreach (XElement p in e.Elements("PAN"))
                task.ProductAllocations.Add(new ProductAllocation { ProductIdRef = Iso.Text(p, "A"), DeviceElementIdRef = Iso.Text(p, "E") });
            foreach (XElement t in e.Elements("TIM"))
                task.Times.Add(Time.FromXml(t, data));
            foreach (XElement t in e.Elements("TLG"))
                task.TimeLogs.Add(new TimeLog(task, Iso.Text(t, "A")));
            return task;
        }
    }

    /// <summary>TIM D: A3 is effective (4), the time in work; the other types (planned 1, preliminary 2, ineffective 5, repair 6, clearing 7,
    /// powered down 8) are kept as their numbers.</summary>
    public enum TimeType
    {
        A3 = 4,
    }

    /// <summary>A TIM: start, type, its position (PTN) and data log values (DLV); in a time log's header the values with no B are logged in the binary file.</summary>
    public class Time
    {
        public DateTime Start { get; set; }
        public TimeType Type { get; set; }
        internal XElement Position { get; set; }
        public List<DataLogValue> DataLogValues { get; } = new List<DataLogValue>();

        internal static Time FromXml(XElement e, TaskData data)
        {
            var time = new Time
            {
                Start = Iso.Date(e, "A") ?? DateTime.MinValue,
                Type = (TimeType)Iso.Long(e, "D"),
                Position = e.Element("PTN"),
            };
            foreach (XElement d in e.Elements("DLV"))
                time.DataLogValues.Add(new DataLogValue(Iso.Ddi(d, "A"), Iso.Text(d, "C"), data, Iso.Long(d, "B")) { Logged = d.Attribute("B")?.Value.Length == 0 });
            return time;
        }
    }

    /// <summary>A DLV: a process data value of a device element, as logged (ProcessDataValue) and as presented (Value, in SourceUnits).</summary>
    public class DataLogValue
    {
        internal DataLogValue(string ddi, string deviceElementIdRef, TaskData data, long value)
        {
            ProcessDataDDI = ddi;
            DeviceElementIdRef = deviceElementIdRef;
            DeviceElement = data.FindDeviceElement(deviceElementIdRef);
            DeviceProcessData = DeviceElement?.DeviceProcessDatas.FirstOrDefault(p => p.DeviceProcessDataDDI == ddi);
            ProcessDataValue = value;
        }

        public string ProcessDataDDI { get; }
        public string DeviceElementIdRef { get; }
        public DeviceElement DeviceElement { get; }
        /// <summary>The DPD of the DDI on the device element, or null.</summary>
        public DeviceProcessData DeviceProcessData { get; }
        public long ProcessDataValue { get; internal set; }
        /// <summary>In a time log's header: the value is logged in the records (B is empty).</summary>
        internal bool Logged { get; set; }
        public double Value => DeviceValuePresentation.Present(DeviceProcessData?.ValuePresentation, ProcessDataValue);
        public mpnUnits SourceUnits => DeviceValuePresentation.GetUnits(DeviceProcessData?.ValuePresentation, ProcessDataDDI);

        internal DataLogValue WithValue(long value)
        {
            var copy = (DataLogValue)MemberwiseClone();
            copy.ProcessDataValue = value;
            return copy;
        }
    }

    /// <summary>Attribute helpers: a missing or empty attribute is null or 0.</summary>
    internal static class Iso
    {
        public static string Text(XElement e, string name)
        {
            string value = (string)e.Attribute(name);
            return string.IsNullOrEmpty(value) ? null : value;
        }

        public static long Long(XElement e, string name)
        {
            return long.TryParse(Text(e, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ? value : 0;
        }

        public static double Double(XElement e, string name, double missing = 0)
        {
            return double.TryParse(Text(e, name), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : missing;
        }

        /// <summary>A DDI as four upper-case hex digits.</summary>
        public static string Ddi(XElement e, string name)
        {
            return (Text(e, name) ?? "").ToUpperInvariant().PadLeft(4, '0');
        }

        public static DateTime? Date(XElement e, string name)
        {
            return DateTime.TryParse(Text(e, name), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value) ? value : (DateTime?)null;
        }
    }
}
