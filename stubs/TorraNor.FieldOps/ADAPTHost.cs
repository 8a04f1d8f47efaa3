// Stand-in for the LandeFen host: the pieces of TorraNor.FieldOps the ADAPT card managers call besides the others': the op region
// count of field ops, uses by key, and the sensor use of a sensor value.
using System;
using System.Linq;

namespace TorraNor.FieldOps
{
    public partial class mpnFieldOps
    {
        public int OpRegionCount => GetAllOpRegions().Count();
    }

    public partial class mpnOpRegionUses<T>
    {
        /// <summary>The use of that key, or null.</summary>
        public T this[Guid key] => this.FirstOrDefault(use => use.Key == key);
    }

    public partial class mpnContainerProductUses
    {
        /// <summary>Removes the row of that key.</summary>
        public bool Remove(Guid key)
        {
            return RemoveAll(row => row.Key == key) > 0;
        }
    }

    public partial class mpnSensorUseRow
    {
        /// <summary>Whether the sensor measures a product into a container.</summary>
        public bool IsProductSensor => ContainerUse != null;
    }

    public partial class mpnSensorValueRow
    {
        /// <summary>The sensor use the value is of.</summary>
        public mpnSensorUseRow SensorUse { get; set; }
        public Guid SensorUseKey => SensorUse?.Key ?? Guid.Empty;
    }
}
