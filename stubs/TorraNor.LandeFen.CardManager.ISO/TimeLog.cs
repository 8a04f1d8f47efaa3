// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager.ISO.TaskData time logs and TorraNor.LandeFen.CardManager.ISO.LogDatum, the TLGnnnnn.BIN records read as their TLGnnnnn.XML header describes them (ISO 11783-10).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TorraNor.LandeFen.CardManager.ISO;

namespace TorraNor.LandeFen.CardManager.ISO.TaskData
{
    /// <summary>The time log formats the host tells apart by task controller; this stand-in reads each as the ISO 11783-10 binary layout.</summary>
    public enum TimeLogFormat
    {
        Normal_LogFiles_WITH_PTO_Channels,
        Apparent_LogFiles_WITH_PTO_Channels,
        FendtCeres_LogFiles_WITH_PTO_Channels,
        CNH_XML,
        Binary,
        Fendt,
    }

    /// <summary>A TLG of a task: the header TIM in &lt;Filename&gt;.XML and the records in &lt;Filename&gt;.BIN beside the TASKDATA.XML.</summary>
    public class TimeLog
    {
        private Time _time;

        public TimeLog(Task task, string filename)
        {
            Task = task;
            Filename = filename;
        }

        public Task Task { get; }
        /// <summary>The name without extension ("TLG00001").</summary>
        public string Filename { get; }

        /// <summary>The header: its PTN and DLV attributes with no value are logged in each record.</summary>
        public Time Time => _time ??= Time.FromXml(Header(XDocument.Load(GetPath(".XML")).Root), Task.Parent);

        /// <summary>The records: TimeStart (ms since midnight, uint32; days since 1980-01-01, uint16), the header's PTN values with no value
        /// (north, east: int32 × 1e-7 degrees; up: int32 mm; status: byte; PDOP, HDOP: uint16; satellites: byte; GPS UTC time: uint32 ms, date: uint16 days),
        /// then a byte count of DLVs and (DLV index byte, int32 value) pairs. A DLV keeps its last value until logged again; one the header gives a value is that value throughout.</summary>
        public List<LogDatum> ReadLogData(TimeLogFormat format)
        {
            XElement ptn = Time.Position;
            bool Logged(string name) => ptn?.Attribute(name) != null && ptn.Attribute(name).Value.Length == 0;
            double? Fixed(string name) => ptn == null || Logged(name) || ptn.Attribute(name) == null ? (double?)null : Iso.Double(ptn, name);

            var data = new List<LogDatum>();
            var current = Time.DataLogValues.Select(v => v.Logged ? null : v).ToArray();
            using (var reader = new BinaryReader(File.OpenRead(GetPath(".BIN"))))
            {
                long length = reader.BaseStream.Length;
                while (reader.BaseStream.Position < length)
                {
                    var datum = new LogDatum { TimeStamp = new DateTime(1980, 1, 1).AddDays(ReadUInt16After(reader, out uint ms)).AddMilliseconds(ms) };
                    datum.Latitude = Logged("A") ? reader.ReadInt32() * 1e-7 : Fixed("A") ?? 0;
                    datum.Longitude = Logged("B") ? reader.ReadInt32() * 1e-7 : Fixed("B") ?? 0;
                    datum.ElevationInMeters = Logged("C") ? reader.ReadInt32() / 1000d : Fixed("C") / 1000d ?? int.MaxValue;
                    if (Logged("D")) reader.ReadByte();
                    if (Logged("E")) reader.ReadUInt16();
                    if (Logged("F")) reader.ReadUInt16();
                    if (Logged("G")) reader.ReadByte();
                    DateTime? gpsUtc = null;
                    if (Logged("H") && Logged("I"))
                    {
                        uint gpsMs = reader.ReadUInt32();
                        gpsUtc = new DateTime(1980, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(reader.ReadUInt16()).AddMilliseconds(gpsMs);
                    }
                    int count = reader.ReadByte();
                    for (int i = 0; i < count; i++)
                    {
                        int index = reader.ReadByte();
                        int value = reader.ReadInt32();
                        if (index < current.Length)
                            current[index] = Time.DataLogValues[index].WithValue(value);
                    }
                    datum.UTC = ((gpsUtc ?? DateTime.SpecifyKind(datum.TimeStamp, DateTimeKind.Utc)) - DateTime.UnixEpoch).TotalSeconds;
                    datum.DataValues.AddRange(current.Where(v => v != null));
                    data.Add(datum);
                }
            }
            return data;
        }

        /// <summary>The TIM: the file's root, or its child.</summary>
        private static XElement Header(XElement root)
        {
            return root.Name == "TIM" ? root : root.Element("TIM");
        }

        private static ushort ReadUInt16After(BinaryReader reader, out uint milliseconds)
        {
            milliseconds = reader.ReadUInt32();
            return reader.ReadUInt16();
        }

        /// <summary>The file of the log with that extension beside the TASKDATA.XML, in any case.</summary>
        private string GetPath(string extension)
        {
            string name = Filename + extension;
            return Directory.EnumerateFiles(Task.Parent.TaskDataPath).FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase))
                ?? Path.Combine(Task.Parent.TaskDataPath, name);
        }
    }

}

namespace TorraNor.LandeFen.CardManager.ISO
{
    using TorraNor.LandeFen.CardManager.ISO.TaskData;

    /// <summary>One record of a time log (in the SDK's ISO namespace, where the readers name it).</summary>
    public class LogDatum
    {
        /// <summary>The time the task controller logged.</summary>
        public DateTime TimeStamp { get; set; }
        /// <summary>Seconds since 1970-01-01 UTC: the GPS UTC time where logged, else the logged time taken as UTC.</summary>
        public double UTC { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        /// <summary>int.MaxValue where no height is logged.</summary>
        public double ElevationInMeters { get; set; }
        /// <summary>The values of the header's DLVs logged so far, each at its last value.</summary>
        public List<DataLogValue> DataValues { get; } = new List<DataLogValue>();
    }
}
