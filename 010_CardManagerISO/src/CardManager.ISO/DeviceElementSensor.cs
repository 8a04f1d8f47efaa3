using TorraNor.LandeFen.CardManager.ISO.TaskData;
using TorraNor.LandeFen.CardManagers;

namespace TorraNor.LandeFen.CardManagers.ISO
{
    // This represents a device dlement (bin) and records which sensor names this bin lines up with as well as their 
    // identifiers.  I don't know of a much better way to do this, since at this time arbitrary names are being used 
    // to identify similar sensors in the As-Applied data and the same as-applied value can be used for multiple sensors,
    // specifically target rate sensors because they're not populated on most implementations.
    class DeviceElementSensor
    {
        /// <summary>
        /// ActualDPD and TargetDPD are the process data chosen for the element in DET; either may
        /// be unset.
        /// </summary>
        public DeviceProcessData ActualDPD { get; set; }      // whether recorded could be multiple options
        public DeviceProcessData TargetDPD { get; set; }      // whether recorded could be multiple options
        public DeviceElement DET { get; set; }
    }
}
