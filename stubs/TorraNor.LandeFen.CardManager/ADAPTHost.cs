// Stand-in for the LandeFen host: the pieces of TorraNor.LandeFen.CardManager the ADAPT card managers call besides the others':
// component keys, a component by parent, a sensor's parent and key, the best sensor value, the regions of a field op in turn,
// the directory size of a reader, and sensor classifications by ADAPT representation code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using TorraNor.Utilities.Data;

namespace TorraNor.LandeFen.CardManager
{
    public partial class mpnCardComponent
    {
        /// <summary>The card's key of the component (a section's UUID), or null.</summary>
        public Guid? SrcKey { get; set; }

        /// <summary>The component's key: its parent component's key and its code.</summary>
        public string Key => (Parent is mpnCardComponent parent ? parent.Key + "/" : string.Empty) + Code;

        /// <summary>The component of that code on the machine or component, added the first time; a component there already is left as it is.</summary>
        public static mpnCardComponent GetComponent(mpnFieldOpResource parent, string name, string code)
        {
            return GetOrAdd(parent, name, code);
        }
    }

    public partial class mpnCardSensor
    {
        /// <summary>The component the sensor is on.</summary>
        public mpnCardComponent Parent => Component;
    }

    public partial class mpnCardSensors
    {
        /// <summary>Removes the sensor of that key.</summary>
        public bool Remove(string key)
        {
            return RemoveAll(s => s.Key == key) > 0;
        }

        /// <summary>The sensors as a collection (the same sensors, not a copy).</summary>
        public static explicit operator Collection<mpnCardSensor>(mpnCardSensors sensors)
        {
            return new Collection<mpnCardSensor>(sensors);
        }
    }

    public partial class mpnCardMachineIdentifier
    {
        public string Make { get; set; }
    }

    public partial class mpnCardRegions : IEnumerable<mpnCardRegion>
    {
        public IEnumerator<mpnCardRegion> GetEnumerator()
        {
            return _regions.Values.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public partial class mpnCardRegion
    {
        /// <summary>As <see cref="PerformStatisticalFiltering(object)"/> with the default options.</summary>
        public void PerformStatisticalFiltering()
        {
            PerformStatisticalFiltering(null);
        }
    }

    public abstract partial class mpnFieldOpsCardReader
    {
        /// <summary>The bytes of the folder's files, subfolders included; of the file where it is one.</summary>
        public static long DirectorySize(string folder)
        {
            return File.Exists(folder) ? new FileInfo(folder).Length : DirectorySize(folder, "*");
        }
    }

    public static class mpnCardSensorValueExtensions
    {
        /// <summary>The value the sensor measured, else its first.</summary>
        public static mpnCardSensorValue GetBestValue(this mpnCardSensorValues values)
        {
            return values.FirstOrDefault(v => v.Type == mpnSensorType.Measured) ?? values.FirstOrDefault();
        }
    }

    /// <summary>Sensor classifications a reader may give a representation in place of the host's.</summary>
    public enum SensorTargetClassifications
    {
        Starch,
        Sugar,
    }

    /// <summary>A representation (by its code or description) that takes a classification of its own.</summary>
    public class RepresentationClassificationOverride
    {
        public RepresentationClassificationOverride(SensorTargetClassifications classification, string representation)
        {
            Classification = classification;
            Representation = representation;
        }

        public SensorTargetClassifications Classification { get; }
        public string Representation { get; }
    }

    public static class mpnSensorClassifications
    {
        // The host's classification of the ADAPT representations it knows.
        private static readonly Dictionary<string, string> _byRepresentation = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "vrYieldWetMassFlow", "GrainFlow" },
            { "vrForageWetMassFlow", "MassFlow" },
            { "vrCottonWetMassFlow", "CottonFlow" },
            { "vrHarvestMoisture", "GrainMoisture" },
        };

        /// <summary>The classification of a representation: an override's where one names it, the host's where it knows it, else the code itself.</summary>
        public static string GetSensorClassificationFromRepresentationCode(string representationCode, IEnumerable<RepresentationClassificationOverride> overrides = null)
        {
            RepresentationClassificationOverride match = overrides?.FirstOrDefault(o => string.Equals(o.Representation, representationCode, StringComparison.OrdinalIgnoreCase));
            if (match != null)
                return match.Classification.ToString();
            return representationCode != null && _byRepresentation.TryGetValue(representationCode, out string classification) ? classification : representationCode;
        }
    }
}
