// Stand-in for AgLeader.VersaComponent (AgLeader's proprietary Versa SDK): the plain JSON form this stand-in reads .agdata and
// .agsetup files in and writes setup cards in, in place of AgLeader's own format (see the README, "The AgLeader Versa form").
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AgLeader.VersaComponent
{
    internal class PlainCard
    {
        public string MonitorCompatibility { get; set; }
        public List<PlainObject> Objects { get; set; } = new List<PlainObject>();
        public List<PlainLogFile> LogFiles { get; set; } = new List<PlainLogFile>();
        public List<PlainMarks> Marks { get; set; } = new List<PlainMarks>();
        public List<PlainPattern> Patterns { get; set; } = new List<PlainPattern>();
        public List<PlainPatternGroup> PatternGroups { get; set; } = new List<PlainPatternGroup>();
        public List<PlainReference> References { get; set; } = new List<PlainReference>();

        private static readonly JsonSerializerOptions _options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true,
        };

        public static PlainCard Read(Stream stream)
        {
            return JsonSerializer.Deserialize<PlainCard>(stream, _options) ?? throw new InvalidDataException("The file holds no card");
        }

        public void Write(string path)
        {
            File.WriteAllText(path, JsonSerializer.Serialize(this, _options));
        }
    }

    /// <summary>A management object; its type's other fields as it has them.</summary>
    internal class PlainObject
    {
        public string Type { get; set; }
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Agent { get; set; }
        public Guid? GrowerId { get; set; }
        public Guid? FarmId { get; set; }
        public string CropType { get; set; }
        public double? Density { get; set; }
        public string RateUnit { get; set; }
        public string ReferenceNumber { get; set; }
        public string MixType { get; set; }
        public List<AgLVMixElement> Elements { get; set; }
    }

    internal class PlainLogFile
    {
        public Guid FileGuid { get; set; }
        public List<PlainGroup> Groups { get; set; } = new List<PlainGroup>();
    }

    internal class PlainGroup
    {
        public List<PlainContext> Contexts { get; set; } = new List<PlainContext>();
    }

    internal class PlainContext
    {
        public DateTime StartTime { get; set; }
        public List<PlainStream> Streams { get; set; } = new List<PlainStream>();
    }

    internal class PlainStream
    {
        public Guid Id { get; set; }
        public string Operation { get; set; }
        public double SampleInterval { get; set; } = 1d;
        /// <summary>Link (Grower, Farm, Field, Season, MgmtDevice, Product, Container, Operator) to object ID.</summary>
        public Dictionary<string, Guid> Links { get; set; } = new Dictionary<string, Guid>();
        public PlainLoad Load { get; set; } = new PlainLoad();
        public List<PlainMessage> LoadValues { get; set; } = new List<PlainMessage>();
        /// <summary>What the samples' values are, in order.</summary>
        public List<PlainMessage> Values { get; set; } = new List<PlainMessage>();
        public List<AgLVLogDSSegmentInfo> Sections { get; set; } = new List<AgLVLogDSSegmentInfo>();
        public List<PlainSample> Samples { get; set; } = new List<PlainSample>();
    }

    internal class PlainLoad
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        /// <summary>Hectares.</summary>
        public double CoverageArea { get; set; }
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>A message ID ("Act", "Tgt" with a DDI, or "Legacy" with a legacy value type), with a value where it is a load value.</summary>
    internal class PlainMessage
    {
        public string Type { get; set; }
        public int Ddi { get; set; }
        public string Legacy { get; set; }
        public int Element { get; set; }
        public string Name { get; set; }
        public double Value { get; set; }
    }

    internal class PlainSample
    {
        public DateTime Time { get; set; }
        public double Lat { get; set; }
        public double Lon { get; set; }
        public double Height { get; set; }
        public double Track { get; set; }
        public double Distance { get; set; }
        public double Width { get; set; }
        public string Area { get; set; } = "UsesArea";
        /// <summary>A value (or null) for each of the stream's values.</summary>
        public List<double?> Values { get; set; } = new List<double?>();
        /// <summary>For each of the stream's sections.</summary>
        public List<PlainSegment> Sections { get; set; } = new List<PlainSegment>();
    }

    internal class PlainSegment
    {
        public double Width { get; set; }
        public string Status { get; set; } = "TurnedOn";
        public List<double?> Values { get; set; } = new List<double?>();
        public List<double?> Reported { get; set; } = new List<double?>();
        public List<double?> Commanded { get; set; } = new List<double?>();
    }

    internal class PlainMarks
    {
        public Guid LoadId { get; set; }
        public List<PlainMark> Marks { get; set; } = new List<PlainMark>();
    }

    internal class PlainMark
    {
        public double Lat { get; set; }
        public double Lon { get; set; }
        public string Note { get; set; }
    }

    /// <summary>A guidance pattern; points are [longitude, latitude].</summary>
    internal class PlainPattern
    {
        public Guid Id { get; set; }
        public string Description { get; set; }
        public Guid? FieldId { get; set; }
        public string Kind { get; set; }
        public double[] A { get; set; }
        public double[] B { get; set; }
        public double[] Center { get; set; }
        public double? Radius { get; set; }
        public string Direction { get; set; }
        public List<double[]> Points { get; set; }
    }

    internal class PlainPatternGroup
    {
        public Guid FieldId { get; set; }
        public List<Guid> Patterns { get; set; } = new List<Guid>();
    }

    /// <summary>A grid of a field: a prescription (rates of products) or a variety locator (a planted product per cell); rows from the south.</summary>
    internal class PlainReference
    {
        public Guid Id { get; set; }
        public string Description { get; set; }
        public Guid FieldId { get; set; }
        public double[] Origin { get; set; }
        public double CellWidth { get; set; }
        public double CellHeight { get; set; }
        public int Rows { get; set; }
        public int Columns { get; set; }
        public List<PlainRxProduct> Products { get; set; }
        public List<List<Guid?>> Varieties { get; set; }
    }

    internal class PlainRxProduct
    {
        public Guid ProductId { get; set; }
        public string RateUnit { get; set; }
        public List<List<double?>> Rates { get; set; }
    }
}
