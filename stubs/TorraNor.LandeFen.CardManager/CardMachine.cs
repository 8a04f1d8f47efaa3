// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager card machines, their components, containers, products and sensors.
using System.Collections.Generic;
using System.Linq;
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
        public List<mpnCardComponent> Components { get; } = new List<mpnCardComponent>();
        public List<mpnCardContainer> Containers { get; } = new List<mpnCardContainer>();

        public static mpnCardMachine GetMachine(string name, string model = null)
        {
            return new mpnCardMachine(name, model);
        }
    }

    public class mpnCardComponent
    {
        private mpnCardComponent(string name, string reference)
        {
            Name = name;
            Ref = reference;
        }

        public string Name { get; }
        public string Ref { get; }
        public mpnSourceModes WidthMode { get; set; }
        public mpnSourceModes EngagedMode { get; set; }
        public List<mpnCardSensor> Sensors { get; } = new List<mpnCardSensor>();

        /// <summary>The machine's component of that reference, added the first time.</summary>
        public static mpnCardComponent GetComponent(mpnCardMachine machine, string name, string reference)
        {
            mpnCardComponent component = machine.Components.FirstOrDefault(c => c.Ref == reference);
            if (component == null)
            {
                component = new mpnCardComponent(name, reference);
                machine.Components.Add(component);
            }
            return component;
        }
    }

    public class mpnCardProduct
    {
        public string Ref { get; set; }
        public string Name { get; set; }
        public mpnProductType ProductType { get; set; }
        public mpnProductForm ProductForm { get; set; }
        public mpnUnits Unit { get; set; }
        public double Density { get; set; }
    }

    public class mpnCardProducts : List<mpnCardProduct>
    {
        /// <summary>The product of that reference and name, added the first time.</summary>
        public mpnCardProduct GetCardProduct(string reference, string name, mpnProductType type, mpnProductForm form, mpnUnits unit, double density)
        {
            mpnCardProduct product = this.FirstOrDefault(p => p.Ref == reference && p.Name == name);
            if (product == null)
            {
                product = new mpnCardProduct { Ref = reference, Name = name, ProductType = type, ProductForm = form, Unit = unit, Density = density };
                Add(product);
            }
            return product;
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
        private mpnCardSensor(mpnCardContainer container, string reference, string name, string displayName, mpnUnits unit)
        {
            Container = container;
            Ref = reference;
            Name = name;
            DisplayName = displayName;
            Unit = unit;
        }

        /// <summary>The container the sensor measures into, or null.</summary>
        public mpnCardContainer Container { get; }
        public string Ref { get; }
        public string Name { get; }
        public string DisplayName { get; }
        public mpnUnits Unit { get; }
        public List<mpnCardSensorValue> Values { get; } = new List<mpnCardSensorValue>();

        /// <summary>The component's sensor of that reference, added the first time.</summary>
        public static mpnCardSensor GetCardSensor(mpnCardComponent component, mpnCardContainer container, string reference, string name, string displayName, mpnUnits unit, object tag = null)
        {
            mpnCardSensor sensor = component.Sensors.FirstOrDefault(s => s.Ref == reference);
            if (sensor == null)
            {
                sensor = new mpnCardSensor(container, reference, name, displayName, unit);
                component.Sensors.Add(sensor);
            }
            return sensor;
        }

        public void AddSensorValue(string name, mpnSensorType sensorType, object tag = null)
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
