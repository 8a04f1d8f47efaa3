// Stand-in for AgLeader.VersaComponent (AgLeader's proprietary Versa SDK): the logs of an .agdata file: log files of groups of
// contexts of data streams, each with its linked objects, load, value and section (segment) descriptions and samples; and the marks.
using System;
using System.Collections.Generic;
using System.Linq;
using AgLeader.VersaComponent.BaseTypes;

namespace AgLeader.VersaComponent
{
    public enum AgLVOperationType
    {
        Undefined,
        ActualHarvest,
        Forage,
        Application,
    }

    /// <summary>How a data stream's linked object is linked.</summary>
    public enum AgLVLogDataStreamObjectType
    {
        Grower,
        Farm,
        Field,
        Season,
        MgmtDevice,
        Product,
        Container,
    }

    public enum AgLVLogAreaCountStatusType
    {
        Undefined,
        UsesArea,
        NoArea,
    }

    public enum AgLVLogSectionStatusType
    {
        Undefined,
        TurnedOn,
        TurnedOff,
    }

    public class AgLVLogFile
    {
        public Guid FileGuid { get; set; }
        public List<AgLVLogGroup> LogGroupList { get; } = new List<AgLVLogGroup>();
        public AgLVFileReader FileReader { get; internal set; }
    }

    public class AgLVLogGroup
    {
        public List<AgLVLogContext> LogContextList { get; } = new List<AgLVLogContext>();
        public AgLVLogFile LogFile { get; internal set; }
    }

    public class AgLVLogContext
    {
        public DateTime StartTime { get; set; }
        public List<AgLVLogDataStream> LogDataStreamList { get; } = new List<AgLVLogDataStream>();
        public AgLVLogGroup LogGroup { get; internal set; }
    }

    public class AgLVLogDataStream
    {
        public Guid LogStreamID { get; set; }
        public AgLVOperationType OperationType { get; set; }
        /// <summary>Seconds between samples.</summary>
        public double SampleInterval { get; set; }
        public AgLVLogContext LogContext { get; internal set; }
        /// <summary>The objects the stream is linked to (grower, farm, field, device, product...).</summary>
        public Dictionary<AgLVLogDataStreamObjectType, AgLVObjBase> ObjectLinkList { get; } = new Dictionary<AgLVLogDataStreamObjectType, AgLVObjBase>();
        /// <summary>Whether every object the stream links to is on the card.</summary>
        public bool StreamObjectsValid { get; internal set; }
        /// <summary>Whether the stream logs the application of a product.</summary>
        public bool ProductBasedStream => ObjectLinkList.ContainsKey(AgLVLogDataStreamObjectType.Product);
        public AgLVObjDataLoad LoadObject { get; set; }
        public AgLVObjDataLoadData LoadDataObject { get; set; }
        public List<AgLVObjDataLoadAttribute> LoadAttributeList { get; } = new List<AgLVObjDataLoadAttribute>();
        public List<AgLVMessageIDLoadValueItem> LoadMsgValueList { get; } = new List<AgLVMessageIDLoadValueItem>();
        /// <summary>What each sample's values are.</summary>
        public List<AgLVLogDSSampleValueInfo> SampleValueInfoList { get; } = new List<AgLVLogDSSampleValueInfo>();
        /// <summary>The sections (segments) of the machine.</summary>
        public List<AgLVLogDSSegmentInfo> SegmentInfoList { get; } = new List<AgLVLogDSSegmentInfo>();
        public List<AgLVLogDSSample> SampleList { get; } = new List<AgLVLogDSSample>();

        /// <summary>Square meters covered: active swath width times distance of the samples that count area.</summary>
        public double AreaCovered => SampleList.Where(s => s.AreaCount == AgLVLogAreaCountStatusType.UsesArea).Sum(s => s.ActiveSwathWidth * s.Distance);

        /// <summary>The object linked as that, or null.</summary>
        public AgLVObjBase FindLinkedObject(AgLVLogDataStreamObjectType type)
        {
            return ObjectLinkList.TryGetValue(type, out AgLVObjBase linked) ? linked : null;
        }
    }

    public class AgLVLogDSSampleValueInfo
    {
        public AgLVMessageID MessageID { get; set; }
        public string Name { get; set; }
    }

    /// <summary>A section of the machine: its element number, width and lateral offset (meters, right positive).</summary>
    public class AgLVLogDSSegmentInfo
    {
        public int ElementNumber { get; set; }
        public string Name { get; set; }
        public double Width { get; set; }
        public double Offset { get; set; }
    }

    public class AgLVLogDSSampleValue
    {
        public AgLVLogDSSampleValueInfo SampleValueInfo { get; set; }
        public double DataValue { get; set; }
    }

    /// <summary>One sample: time, position, heading (degrees), distance and active swath width (meters), and its values.</summary>
    public class AgLVLogDSSample
    {
        public DateTime TimeStamp { get; set; }
        public AgLVGeodeticPoint Position { get; set; }
        public double Track { get; set; }
        public double Distance { get; set; }
        public double ActiveSwathWidth { get; set; }
        public AgLVLogAreaCountStatusType AreaCount { get; set; }
        public List<AgLVLogDSSampleValue> SampleValueList { get; } = new List<AgLVLogDSSampleValue>();
        public List<AgLVLogDSSampleSegment> SampleSegmentList { get; } = new List<AgLVLogDSSampleSegment>();

        /// <summary>The sample's value over its active swath: its own, else the sum of its sections' (0 when none has one).</summary>
        public double ActiveSwathSampleValue(AgLVLogDSSampleValueInfo info)
        {
            AgLVLogDSSampleValue value = SampleValueList.FirstOrDefault(v => v.SampleValueInfo == info);
            return value?.DataValue ?? SampleSegmentList.Select(s => s.FindSampleValue(info)).Where(v => v != null).Sum(v => v.DataValue);
        }
    }

    /// <summary>A section's part of a sample: its active width, whether it reported itself on, and its logged, reported and commanded values.</summary>
    public class AgLVLogDSSampleSegment
    {
        public AgLVLogDSSegmentInfo SegmentInfo { get; set; }
        public double ActiveSwathWidth { get; set; }
        public AgLVLogSectionStatusType SectionReportedStatus { get; set; }
        public List<AgLVLogDSSampleValue> SampleValueList { get; } = new List<AgLVLogDSSampleValue>();
        public List<AgLVLogDSSampleValue> ReportedValueList { get; } = new List<AgLVLogDSSampleValue>();
        public List<AgLVLogDSSampleValue> CommandedValueList { get; } = new List<AgLVLogDSSampleValue>();

        public AgLVLogDSSampleValue FindSampleValue(AgLVLogDSSampleValueInfo info) => SampleValueList.FirstOrDefault(v => v.SampleValueInfo == info);

        public AgLVLogDSSampleValue FindReportedSampleValue(AgLVLogDSSampleValueInfo info) => ReportedValueList.FirstOrDefault(v => v.SampleValueInfo == info);

        public AgLVLogDSSampleValue FindCommandedSampleValue(AgLVLogDSSampleValueInfo info) => CommandedValueList.FirstOrDefault(v => v.SampleValueInfo == info);
    }

    public class AgLVLogMarksData
    {
        public List<AgLVLogMarksStream> MarksStreamList { get; } = new List<AgLVLogMarksStream>();
    }

    /// <summary>The marks (flags) set while a load was logged.</summary>
    public class AgLVLogMarksStream
    {
        public Guid LoadID { get; set; }
        public List<AgLVLogMarksSample> LogMarksSampleList { get; } = new List<AgLVLogMarksSample>();
    }

    public class AgLVLogMarksSample
    {
        public AgLVGeodeticPoint Position { get; set; }
        public string Note { get; set; }
    }
}
