// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager card machines, their components, containers, products and sensors.
using System.Collections.Generic;
using System.Linq;
using TorraNor.FieldOps.Enumerations;
using TorraNor.Utilities;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManager
{
    /// <summary>A machine, component or sensor: its name, code and the reader's object; components hang from machines and components.</summary>
    public abstract class mpnFieldOpResource
    {
        public string Name { get; protected set; }
        public string Code { get; protected set; }
        /// <summary>The reader's own data behind the resource.</summary>
        public virtual object SrcObject { get; set; }
        internal abstract mpnCardMachine OwnerMachine { get; }
        internal abstract mpnCardComponents Children { get; }
    }

    public partial class mpnCardMachine : mpnFieldOpResource
    {
        private mpnCardMachine(string name, string model)
        {
            Name = name;
            Model = model;
        }

        public string Model { get; }
        public double WidthInMeters { get; set; }
        public List<mpnCardMachineIdentifier> IdentifierData { get; set; }
        /// <summary>The components on the machine itself; sections hang from them.</summary>
        public mpnCardComponents Components { get; } = new mpnCardComponents();
        public mpnCardContainers Containers { get; } = new mpnCardContainers();
        internal override mpnCardMachine OwnerMachine => this;
        internal override mpnCardComponents Children => Components;

        /// <summary>Every component, sections included.</summary>
        public IEnumerable<mpnCardComponent> AllComponents => Components.SelectMany(c => c.SelfAndDescendants);

        public IEnumerable<mpnCardSensor> AllSensors => AllComponents.SelectMany(c => c.Sensors);

        public IEnumerable<mpnCardSensorValue> AllSensorValues => AllComponents.SelectMany(c => c.Sensors).SelectMany(s => s.SensorValues);

        public mpnCardProducts Products => Containers.Select(c => c.Product).Distinct().ToList(new mpnCardProducts());

        /// <summary>Whether no component sits ahead of or behind another.</summary>
        public bool AreAllSectionsInline => AllComponents.Select(c => c.InlineOffset).Distinct().Count() <= 1;

        public IEnumerable<mpnCardComponent> GetAllComponents() => AllComponents;

        public static mpnCardMachine GetMachine(string name, string model = null)
        {
            return new mpnCardMachine(name, model);
        }
    }

    public partial class mpnCardMachineIdentifier
    {
        public enum mpnCardMachineIdentifierType
        {
            Serial,
            ProductIdentificationNumber,
            Machine,
            Implement,
            /// <summary>The name the monitor gives the machine.</summary>
            Name,
            SerialNumber = Serial,
            Vehicle = Machine,
        }

        public mpnCardMachineIdentifier(mpnCardMachineIdentifierType type)
        {
            Type = type;
        }

        public mpnCardMachineIdentifierType Type { get; }
        /// <summary>The identifier's value.</summary>
        public string Name { get; set; }
        public string SerialNumber { get; set; }
    }

    public class mpnCardComponents : List<mpnCardComponent>
    {
        /// <summary>The component of that code, or null.</summary>
        public mpnCardComponent TryGetValue(string code)
        {
            return this.FirstOrDefault(c => c.Code == code);
        }
    }

    public partial class mpnCardComponent : mpnFieldOpResource
    {
        private mpnCardComponent(mpnCardMachine machine, string name, string code)
        {
            Machine = machine;
            Name = name;
            Code = code;
        }

        public mpnCardMachine Machine { get; }
        /// <summary>The machine or component the component hangs from.</summary>
        public mpnFieldOpResource Parent { get; set; }
        /// <summary>Meters.</summary>
        public double Width { get; set; }
        /// <summary>Meters to the right of the machine's center line.</summary>
        public double LateralOffset { get; set; }
        /// <summary>Meters ahead of the machine's reference point.</summary>
        public double InlineOffset { get; set; }
        /// <summary>Meters above the machine's reference point.</summary>
        public double VerticalOffset { get; set; }
        public object Tag { get; set; }
        /// <summary>The reader's own data behind the component: its tag.</summary>
        public override object SrcObject { get => Tag; set => Tag = value; }
        public mpnSourceModes WidthMode { get; set; }
        public mpnSourceModes EngagedMode { get; set; }
        public mpnCardComponents ChildComponents { get; set; } = new mpnCardComponents();
        public mpnCardSensors Sensors { get; } = new mpnCardSensors();
        internal override mpnCardMachine OwnerMachine => Machine;
        internal override mpnCardComponents Children => ChildComponents;

        internal IEnumerable<mpnCardComponent> SelfAndDescendants => new[] { this }.Concat(ChildComponents.SelectMany(c => c.SelfAndDescendants));

        /// <summary>The component of that code on the machine, or a section of that code on the component, added the first time.</summary>
        public static mpnCardComponent GetComponent(mpnFieldOpResource parent, string name, string code, double width, double lateralOffset, double inlineOffset, double verticalOffset, bool isFixed, object tag)
        {
            mpnCardComponent component = GetOrAdd(parent, name, code);
            component.Width = width;
            component.LateralOffset = lateralOffset;
            component.InlineOffset = inlineOffset;
            component.VerticalOffset = verticalOffset;
            component.Tag = tag;
            return component;
        }

        /// <summary>As the form above; a width or offset the reader does not know is 0.</summary>
        public static mpnCardComponent GetComponent(mpnFieldOpResource parent, string name, string code, double? width, double? lateralOffset, double inlineOffset, double verticalOffset, bool isFixed, object tag)
        {
            return GetComponent(parent, name, code, width ?? 0d, lateralOffset ?? 0d, inlineOffset, verticalOffset, isFixed, tag);
        }

        /// <summary>The component of that code on the machine or component, added the first time, with its offsets and the reader's object.</summary>
        public static mpnCardComponent GetComponent(mpnFieldOpResource parent, string name, string code, double width, double lateralOffset, double verticalOffset, double inlineOffset, object srcObject = null)
        {
            mpnCardComponent component = GetOrAdd(parent, name, code);
            component.Width = width;
            component.LateralOffset = lateralOffset;
            component.VerticalOffset = verticalOffset;
            component.InlineOffset = inlineOffset;
            component.SrcObject = srcObject;
            return component;
        }

        private static mpnCardComponent GetOrAdd(mpnFieldOpResource parent, string name, string code)
        {
            mpnCardComponent component = parent.Children.TryGetValue(code);
            if (component == null)
            {
                component = new mpnCardComponent(parent.OwnerMachine, name, code) { Parent = parent };
                parent.Children.Add(component);
            }
            return component;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>An element of a tank mix: its product and rate in the solution.</summary>
    public class mpnCardProductMixElement
    {
        public mpnCardProduct MixElementProduct { get; set; }
        public double SolutionRate { get; set; }
        public mpnUnits SolutionRateUnit { get; set; }
        public mpnUnits CarrierRateUnit { get; set; }
        /// <summary>The element's rate per unit of the carrier's.</summary>
        public double MixCompositionFactor { get; set; }
        /// <summary>The reader's own data behind the element.</summary>
        public object SrcObject { get; set; }
    }

    public partial class mpnCardProduct
    {
        public mpnCardProduct(string name, string code)
        {
            Name = name;
            Code = code;
        }

        public string Name { get; set; }
        public string Code { get; set; }
        public mpnProductType Type { get; set; }
        /// <summary>The product's key: its code.</summary>
        public string Key => Code;
        public mpnProductForm Form { get; set; }
        public mpnUnits AppUnit { get; set; }
        /// <summary>Multiplies a logged rate into the application unit.</summary>
        public double AppUnitFactor { get; set; } = 1d;
        public double Density { get; set; }
        public mpnCardProductMixElement Carrier { get; set; }
        public string CropName { get; set; }
        /// <summary>The reader's own data behind the product.</summary>
        public object SrcObject { get; set; }
        public List<mpnCardProductMixElement> MixElements { get; } = new List<mpnCardProductMixElement>();

        /// <summary>How a sensor of the product is classed: by the product's type.</summary>
        public static string GetSensorClassification(mpnCardProduct product)
        {
            return product.Type.ToString();
        }
    }

    public partial class mpnCardProducts : List<mpnCardProduct>
    {
        /// <summary>The product of that code and name, added the first time.</summary>
        public mpnCardProduct GetCardProduct(string code, string name, mpnProductType type, mpnProductForm form, mpnUnits unit, double density = 0d)
        {
            mpnCardProduct product = this.FirstOrDefault(p => p.Code == code && p.Name == name);
            if (product == null)
            {
                product = new mpnCardProduct(name, code) { Type = type, Form = form, AppUnit = unit, Density = density };
                Add(product);
            }
            return product;
        }

        public mpnCardProduct FindByCode(string code)
        {
            return this.FirstOrDefault(p => p.Code == code);
        }
    }

    /// <summary>A container (tank, hopper) of a machine, or of another container.</summary>
    public partial class mpnCardContainer : mpnFieldOpResource
    {
        private mpnCardContainer(mpnCardProduct product, string name, string code)
        {
            Product = product;
            Name = name;
            Code = code;
        }

        public mpnCardProduct Product { get; set; }

        /// <summary>The machine's container of that code, added the first time.</summary>
        public static mpnCardContainer GetContainer(mpnCardMachine machine, mpnCardProduct product, string name, string code)
        {
            mpnCardContainer container = machine.Containers.FirstOrDefault(c => c.Code == code);
            if (container == null)
            {
                container = new mpnCardContainer(product, name, code) { Parent = machine, Machine = machine };
                machine.Containers.Add(container);
            }
            return container;
        }
    }

    public partial class mpnCardSensors : List<mpnCardSensor>
    {
        /// <summary>The sensor of that code, or null.</summary>
        public mpnCardSensor TryGetValue(string code)
        {
            return this.FirstOrDefault(s => s.Code == code);
        }
    }

    public partial class mpnCardSensor : mpnFieldOpResource
    {
        private mpnCardComponent _component;

        private mpnCardSensor(mpnCardComponent component, mpnCardContainer container, string name, string code, string classification, mpnUnits unit, mpnCardSensor master)
        {
            _component = component;
            Container = container;
            Name = name;
            Code = code;
            Classification = classification;
            Unit = unit;
            Master = master;
        }

        /// <summary>The component the sensor is on; setting it moves the sensor there.</summary>
        public mpnCardComponent Component
        {
            get { return _component; }
            set
            {
                _component.Sensors.Remove(this);
                value.Sensors.Add(this);
                _component = value;
            }
        }

        /// <summary>The container the sensor measures into, or null.</summary>
        public mpnCardContainer Container { get; set; }
        public string Classification { get; set; }
        public mpnUnits Unit { get; }
        /// <summary>The sensor this one (a section's) reports to, or null.</summary>
        public mpnCardSensor Master { get; }
        public mpnCardSensor MasterSensor => Master;
        /// <summary>The sensor's key: its component's code and its own.</summary>
        public string Key => _component.Code + "/" + Code;
        /// <summary>The sensors (a section's) that report to this one.</summary>
        public List<mpnCardSensor> SlaveSensors { get; } = new List<mpnCardSensor>();
        internal override mpnCardMachine OwnerMachine => _component.Machine;
        /// <summary>A sensor holds no components.</summary>
        internal override mpnCardComponents Children => null;
        public mpnCardSensorValues SensorValues { get; } = new mpnCardSensorValues();

        /// <summary>The component's sensor of that code, added the first time.</summary>
        public static mpnCardSensor GetCardSensor(mpnCardComponent component, mpnCardContainer container, string name, string code, string classification, mpnUnits unit, mpnCardSensor master = null)
        {
            mpnCardSensor sensor = component.Sensors.TryGetValue(code);
            if (sensor == null)
            {
                sensor = new mpnCardSensor(component, container, name, code, classification, unit, master);
                component.Sensors.Add(sensor);
                master?.SlaveSensors.Add(sensor);
            }
            return sensor;
        }

        public mpnCardSensorValue AddSensorValue(string name, mpnSensorType sensorType = default, object tag = null)
        {
            var value = new mpnCardSensorValue { Sensor = this, Name = name, Type = sensorType, Tag = tag };
            SensorValues.Add(value);
            return value;
        }
    }

    public class mpnCardSensorValues : List<mpnCardSensorValue>
    {
        /// <summary>The value of that type, or null.</summary>
        public mpnCardSensorValue TryGetValue(mpnSensorType type)
        {
            return this.FirstOrDefault(v => v.Type == type);
        }
    }

    public class mpnCardSensorValue
    {
        public mpnCardSensor Sensor { get; set; }
        public string Name { get; set; }
        public mpnSensorType Type { get; set; }
        public object Tag { get; set; }
        /// <summary>The reader's own data behind the value: its tag.</summary>
        public dynamic SrcSensor => Tag;
    }
}
