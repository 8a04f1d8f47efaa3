// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager card machines, their components, containers, products and sensors.
using System.Collections.Generic;
using System.Linq;
using TorraNor.FieldOps.Enumerations;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManager
{
    public class mpnCardMachine
    {
        private mpnCardMachine(string name, string model)
        {
            Name = name;
            Model = model;
        }

        public string Name { get; }
        public string Model { get; }
        public double WidthInMeters { get; set; }
        /// <summary>Every component, sections included, in the order added.</summary>
        public List<mpnCardComponent> Components { get; } = new List<mpnCardComponent>();
        public List<mpnCardContainer> Containers { get; } = new List<mpnCardContainer>();

        /// <summary>Whether no component sits ahead of or behind another.</summary>
        public bool AreAllSectionsInline => Components.All(c => c.InlineOffset == Components[0].InlineOffset);

        public static mpnCardMachine GetMachine(string name, string model = null)
        {
            return new mpnCardMachine(name, model);
        }
    }

    public class mpnCardComponent
    {
        private mpnCardComponent(mpnCardMachine machine, mpnCardComponent parent, string name, string reference)
        {
            Machine = machine;
            Parent = parent;
            Name = name;
            Ref = reference;
        }

        public mpnCardMachine Machine { get; }
        public mpnCardComponent Parent { get; }
        public string Name { get; }
        public string Ref { get; }
        /// <summary>Meters.</summary>
        public double Width { get; set; }
        /// <summary>Meters to the right of the machine's center line.</summary>
        public double LateralOffset { get; set; }
        /// <summary>Meters ahead of the machine's reference point.</summary>
        public double InlineOffset { get; set; }
        public double VerticalOffset { get; set; }
        public bool IsFixed { get; set; }
        public object Tag { get; set; }
        public mpnSourceModes WidthMode { get; set; }
        public mpnSourceModes EngagedMode { get; set; }
        public List<mpnCardSensor> Sensors { get; } = new List<mpnCardSensor>();

        /// <summary>The machine's component of that reference, added the first time.</summary>
        public static mpnCardComponent GetComponent(mpnCardMachine machine, string name, string reference)
        {
            return GetComponent(machine, null, name, reference);
        }

        public static mpnCardComponent GetComponent(mpnCardMachine machine, string name, string reference, double width, double lateralOffset, double inlineOffset, double verticalOffset, bool isFixed, object tag)
        {
            return Set(GetComponent(machine, null, name, reference), width, lateralOffset, inlineOffset, verticalOffset, isFixed, tag);
        }

        /// <summary>A section of the component, added the first time.</summary>
        public static mpnCardComponent GetComponent(mpnCardComponent parent, string name, string reference, double width, double lateralOffset, double inlineOffset, double verticalOffset, bool isFixed, object tag)
        {
            return Set(GetComponent(parent.Machine, parent, name, reference), width, lateralOffset, inlineOffset, verticalOffset, isFixed, tag);
        }

        private static mpnCardComponent GetComponent(mpnCardMachine machine, mpnCardComponent parent, string name, string reference)
        {
            mpnCardComponent component = machine.Components.FirstOrDefault(c => c.Ref == reference);
            if (component == null)
            {
                component = new mpnCardComponent(machine, parent, name, reference);
                machine.Components.Add(component);
            }
            return component;
        }

        public override string ToString()
        {
            return Name;
        }

        private static mpnCardComponent Set(mpnCardComponent component, double width, double lateralOffset, double inlineOffset, double verticalOffset, bool isFixed, object tag)
        {
            component.Width = width;
            component.LateralOffset = lateralOffset;
            component.InlineOffset = inlineOffset;
            component.VerticalOffset = verticalOffset;
            component.IsFixed = isFixed;
            component.Tag = tag;
            return component;
        }
    }

    public class mpnCardProduct
    {
        public mpnCardProduct(string name, string code)
        {
            Name = name;
            Code = code;
        }

        public string Name { get; set; }
        public string Code { get; set; }
        public mpnProductType Type { get; set; }
        public mpnProductForm Form { get; set; }
        public mpnUnits AppUnit { get; set; }
        /// <summary>Multiplies a logged rate into the application unit.</summary>
        public double AppUnitFactor { get; set; } = 1d;
        public double Density { get; set; }
        public mpnCardProduct Carrier { get; set; }
        public string CropName { get; set; }
        public List<mpnCardProduct> MixElements { get; } = new List<mpnCardProduct>();

        /// <summary>How a sensor of the product is classed: by the product's type.</summary>
        public static string GetSensorClassification(mpnCardProduct product)
        {
            return product.Type.ToString();
        }
    }

    public class mpnCardProducts : List<mpnCardProduct>
    {
        /// <summary>The product of that reference and name, added the first time.</summary>
        public mpnCardProduct GetCardProduct(string reference, string name, mpnProductType type, mpnProductForm form, mpnUnits unit, double density)
        {
            mpnCardProduct product = this.FirstOrDefault(p => p.Code == reference && p.Name == name);
            if (product == null)
            {
                product = new mpnCardProduct(name, reference) { Type = type, Form = form, AppUnit = unit, Density = density };
                Add(product);
            }
            return product;
        }

        public mpnCardProduct FindByCode(string code)
        {
            return this.FirstOrDefault(p => p.Code == code);
        }
    }

    public class mpnCardContainer
    {
        private mpnCardContainer(mpnCardProduct product, string reference, string name)
        {
            Product = product;
            Ref = reference;
            Name = name;
        }

        public mpnCardProduct Product { get; }
        public string Ref { get; }
        public string Name { get; }

        /// <summary>The machine's container of that reference, added the first time.</summary>
        public static mpnCardContainer GetContainer(mpnCardMachine machine, mpnCardProduct product, string reference, string name)
        {
            mpnCardContainer container = machine.Containers.FirstOrDefault(c => c.Ref == reference);
            if (container == null)
            {
                container = new mpnCardContainer(product, reference, name);
                machine.Containers.Add(container);
            }
            return container;
        }
    }

    public class mpnCardSensor
    {
        private mpnCardSensor(mpnCardContainer container, string reference, string name, string classification, mpnUnits unit, mpnCardSensor master)
        {
            Container = container;
            Ref = reference;
            Name = name;
            Classification = classification;
            Unit = unit;
            Master = master;
        }

        /// <summary>The container the sensor measures into, or null.</summary>
        public mpnCardContainer Container { get; }
        public string Ref { get; }
        public string Name { get; }
        public string Classification { get; }
        public mpnUnits Unit { get; }
        /// <summary>The sensor this one (a section's) reports to, or null.</summary>
        public mpnCardSensor Master { get; }
        public List<mpnCardSensorValue> Values { get; } = new List<mpnCardSensorValue>();

        /// <summary>The component's sensor of that reference, added the first time.</summary>
        public static mpnCardSensor GetCardSensor(mpnCardComponent component, mpnCardContainer container, string reference, string name, string classification, mpnUnits unit, mpnCardSensor master = null)
        {
            mpnCardSensor sensor = component.Sensors.FirstOrDefault(s => s.Ref == reference);
            if (sensor == null)
            {
                sensor = new mpnCardSensor(container, reference, name, classification, unit, master);
                component.Sensors.Add(sensor);
            }
            return sensor;
        }

        public void AddSensorValue(string name, mpnSensorType sensorType = default, object tag = null)
        {
            Values.Add(new mpnCardSensorValue { Name = name, SensorType = sensorType, Tag = tag });
        }
    }

    public class mpnCardSensorValue
    {
        public string Name { get; set; }
        public mpnSensorType SensorType { get; set; }
        public object Tag { get; set; }
    }
}
