using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using JohnDeere.EIC.Models.RCD.Log;
using log4net;
using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    /// <summary>
    /// A cotton module a picker wrapped and dropped, as the GS3 card lists it in its HID*.TXT files: comma-separated text whose first line
    /// names the columns (Module_ID, Module_SN, Module_RFID, Time_UTC, Field, Variety, Lat, Lon, Drop_Lat, Drop_Lon, Diameter_Cm, Weight_kg,
    /// Moisture, Gin_ID, Incremental_Area_Sq_M, Field_Total, Season_Total, Comment), one module a line.
    /// </summary>
    internal class CottonModule
    {
        public string Module_ID { get; set; } = string.Empty;
        public string Module_SN { get; set; } = string.Empty;
        public string Module_RFID { get; set; } = string.Empty;
        /// <summary>When the module was wrapped: it holds the cotton picked since the module before it.</summary>
        public DateTime TimeUTC { get; set; }
        public string Field { get; set; } = string.Empty;
        public string Variety { get; set; } = string.Empty;
        public double Lat { get; set; }
        public double Lon { get; set; }
        public double Drop_Lat { get; set; }
        public double Drop_Lon { get; set; }
        public double Diameter_Cm { get; set; }
        public double Weight_kg { get; set; }
        public double Moisture { get; set; }
        public string Gin_ID { get; set; } = string.Empty;
        public double Incremental_Area_Sq_M { get; set; }
        /// <summary>The modules wrapped in the field so far.</summary>
        public double Field_Total { get; set; }
        /// <summary>The modules wrapped in the season so far.</summary>
        public int Season_Total { get; set; }
        public string Comment { get; set; } = string.Empty;
    }

    /// <summary>A module with the times of the cotton it holds: picked from <see cref="StartTimeUTC"/> up to <see cref="EndTimeUTC"/>.</summary>
    internal class AllocatedCottonModule
    {
        public AllocatedCottonModule(CottonModule module, DateTime startTimeUTC, DateTime endTimeUTC)
        {
            Module = module;
            StartTimeUTC = startTimeUTC;
            EndTimeUTC = endTimeUTC;
        }

        public CottonModule Module { get; }
        public DateTime StartTimeUTC { get; }
        public DateTime EndTimeUTC { get; }
    }

    /// <summary>The cotton modules of a card (its HID*.TXT files), and which module the cotton of each time of a task region went into.</summary>
    internal class GSCottonHIDDataManager
    {
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly string _baseFolder;

        public GSCottonHIDDataManager(string baseFolder)
        {
            _baseFolder = baseFolder;
        }

        /// <summary>The modules of all the HID files, in the order they were wrapped.</summary>
        public List<CottonModule> ComprehensiveModuleList { get; private set; }

        public bool HasHIDFiles()
        {
            return GetHIDFiles().Any();
        }

        public void ReadHIDFiles()
        {
            var modules = new List<CottonModule>();
            foreach (string file in GetHIDFiles())
            {
                try
                {
                    modules.AddRange(ReadHIDFile(file));
                }
                catch (Exception e)
                {
                    _logger.Error($"Error reading cotton module file {file}: {e.Message}", e);
                }
            }

            ComprehensiveModuleList = modules
                .GroupBy(m => (m.Module_ID, m.TimeUTC))
                .Select(g => g.First())
                .OrderBy(m => m.TimeUTC)
                .ToList();
        }

        /// <summary>Whether modules of the field were wrapped while the task region was picked.</summary>
        public bool CanFitDataToTaskRegion(string fieldName, ILogTaskRegion taskRegion)
        {
            return AllocateModules(fieldName, taskRegion).Any();
        }

        /// <summary>The field's modules whose cotton was picked in the task region: each from the wrapping of the module before it
        /// (or the region's start) to its own.</summary>
        public IEnumerable<AllocatedCottonModule> AllocateModules(string fieldName, ILogTaskRegion taskRegion)
        {
            var allocated = new List<AllocatedCottonModule>();
            if (!GetTimeSpan(taskRegion, out DateTime start, out DateTime end))
            {
                return allocated;
            }

            DateTime previous = DateTime.MinValue;
            foreach (CottonModule module in GetFieldModules(fieldName))
            {
                if (previous < end && module.TimeUTC > start)
                {
                    allocated.Add(new AllocatedCottonModule(module, previous == DateTime.MinValue ? start : previous, module.TimeUTC));
                }
                previous = module.TimeUTC;
            }

            return allocated;
        }

        /// <summary>The field's module wrapped after the last of those given, or null.</summary>
        public CottonModule GetFollowingModule(IEnumerable<AllocatedCottonModule> allocatedModules)
        {
            AllocatedCottonModule last = allocatedModules?.LastOrDefault();
            if (last == null)
            {
                return null;
            }

            return GetFieldModules(last.Module.Field).FirstOrDefault(m => m.TimeUTC > last.EndTimeUTC);
        }

        /// <summary>The module the cotton picked at that time went into (the first, where one was wrapped at that time), or null.</summary>
        public static AllocatedCottonModule GetAllocatedModule(DateTime utcTimeStamp, IEnumerable<AllocatedCottonModule> allocatedModules)
        {
            return allocatedModules?.FirstOrDefault(m => m.StartTimeUTC <= utcTimeStamp && utcTimeStamp <= m.EndTimeUTC);
        }

        private IEnumerable<CottonModule> GetFieldModules(string fieldName)
        {
            return (ComprehensiveModuleList ?? new List<CottonModule>())
                .Where(m => m.Field.Length == 0 || string.Equals(m.Field, fieldName, StringComparison.OrdinalIgnoreCase));
        }

        private IEnumerable<string> GetHIDFiles()
        {
            return mpnCardReader.EnumerateValidFiles(_baseFolder, "HID*.TXT", SearchOption.AllDirectories);
        }

        private static bool GetTimeSpan(ILogTaskRegion taskRegion, out DateTime start, out DateTime end)
        {
            start = DateTime.MaxValue;
            end = DateTime.MinValue;
            taskRegion.SpatialLayer.ResetShapeCursor();
            while (taskRegion.SpatialLayer.MoveToNextShape())
            {
                DateTime time = taskRegion.SpatialLayer.UtcTime;
                if (time < start) start = time;
                if (time > end) end = time;
            }
            taskRegion.SpatialLayer.ResetShapeCursor();
            return start <= end;
        }

        private static IEnumerable<CottonModule> ReadHIDFile(string file)
        {
            string[] lines = File.ReadAllLines(file).Where(l => l.Trim().Length > 0).ToArray();
            if (lines.Length == 0)
            {
                yield break;
            }

            string[] names = lines[0].Split(',').Select(n => n.Trim()).ToArray();
            foreach (string line in lines.Skip(1))
            {
                string[] values = line.Split(',');
                string Text(string column)
                {
                    int index = Array.FindIndex(names, n => n.Equals(column, StringComparison.OrdinalIgnoreCase));
                    return index >= 0 && index < values.Length ? values[index].Trim() : string.Empty;
                }
                double Number(string column) => double.TryParse(Text(column), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : 0d;

                yield return new CottonModule
                {
                    Module_ID = Text("Module_ID"),
                    Module_SN = Text("Module_SN"),
                    Module_RFID = Text("Module_RFID"),
                    TimeUTC = DateTime.Parse(Text("Time_UTC"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
                    Field = Text("Field"),
                    Variety = Text("Variety"),
                    Lat = Number("Lat"),
                    Lon = Number("Lon"),
                    Drop_Lat = Number("Drop_Lat"),
                    Drop_Lon = Number("Drop_Lon"),
                    Diameter_Cm = Number("Diameter_Cm"),
                    Weight_kg = Number("Weight_kg"),
                    Moisture = Number("Moisture"),
                    Gin_ID = Text("Gin_ID"),
                    Incremental_Area_Sq_M = Number("Incremental_Area_Sq_M"),
                    Field_Total = Number("Field_Total"),
                    Season_Total = (int)Number("Season_Total"),
                    Comment = Text("Comment"),
                };
            }
        }
    }
}
