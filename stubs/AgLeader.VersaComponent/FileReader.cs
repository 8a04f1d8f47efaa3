// Stand-in for AgLeader.VersaComponent (AgLeader's proprietary Versa SDK): the reader of .agdata and .agsetup files (here in the
// plain JSON form of PlainForm.cs), the repository a card's objects are synced into, and the temporary directory a file is read in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AgLeader.VersaComponent.BaseTypes;

namespace AgLeader.VersaComponent
{
    /// <summary>A folder the reader may unpack a file into (a file of the plain form needs none).</summary>
    public class AgLVTemporaryDirectory
    {
        public AgLVTemporaryDirectory(bool deleteOnDispose, string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    /// <summary>The objects of the cards read into it, kept in its folder (objects.json).</summary>
    public class AgLVRepository
    {
        private readonly Dictionary<Guid, AgLVObjBase> _objects = new Dictionary<Guid, AgLVObjBase>();

        public AgLVRepository(string folder)
        {
            Folder = folder;
            Directory.CreateDirectory(folder);
        }

        public string Folder { get; }

        /// <summary>The object of that ID, or null.</summary>
        public AgLVObjBase FindObject(Guid objectID, bool includeDeleted)
        {
            return _objects.TryGetValue(objectID, out AgLVObjBase obj) ? obj : null;
        }

        internal void Sync(IEnumerable<AgLVObjBase> objects)
        {
            foreach (AgLVObjBase obj in objects)
                _objects[obj.ObjectID] = obj;
            var card = new PlainCard();
            card.Objects.AddRange(_objects.Values.Select(AgLVSetupCard.ToPlain));
            card.Write(System.IO.Path.Combine(Folder, "objects.json"));
        }
    }

    /// <summary>Reads a card file: its objects, logs, marks, guidance patterns and reference (grid) files.</summary>
    public class AgLVFileReader : IDisposable
    {
        private Stream _stream;
        private readonly Dictionary<Guid, AgLVObjBase> _objects = new Dictionary<Guid, AgLVObjBase>();

        public AgLVFileReader(Stream stream)
        {
            _stream = stream;
        }

        public bool ReadSuccessful { get; private set; }
        public List<AgLVErrorItem> ReadFileErrorList { get; } = new List<AgLVErrorItem>();
        public List<AgLVLogFile> LogFileList { get; } = new List<AgLVLogFile>();
        public List<AgLVPatternFile> PatternFileList { get; } = new List<AgLVPatternFile>();
        public List<AgLVSetupReferenceFile> ReferenceFileList { get; } = new List<AgLVSetupReferenceFile>();
        public AgLVLogMarksData LogMarksData { get; } = new AgLVLogMarksData();
        /// <summary>The monitors the card was written for; null for a card of logs.</summary>
        public AgLVMonitorCompatibilityType? MonitorCompatibility { get; private set; }

        /// <summary>Reads the file; <see cref="ReadSuccessful"/> tells whether it could, <see cref="ReadFileErrorList"/> why not.</summary>
        public void ReadFile(CancellationToken token, AgLVTemporaryDirectory tempDirectory)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                Load(PlainCard.Read(_stream));
            }
            catch (Exception e) when (e is System.Text.Json.JsonException || e is InvalidDataException || e is ArgumentException || e is FormatException)
            {
                ReadFileErrorList.Add(new AgLVErrorItem($"Not a Versa file: {e.Message}"));
            }
            ReadSuccessful = ReadFileErrorList.Count == 0;
        }

        /// <summary>Reads the file and syncs its objects into the repository.</summary>
        public void ReadFileAndSync(AgLVRepository repository, CancellationToken token, AgLVTemporaryDirectory tempDirectory)
        {
            ReadFile(token, tempDirectory);
            if (ReadSuccessful)
                repository.Sync(_objects.Values);
        }

        public AgLVLogFile FindLogFileByFileID(Guid fileID)
        {
            return LogFileList.FirstOrDefault(f => f.FileGuid == fileID);
        }

        public AgLVObjBase FindObject(Guid objectID)
        {
            return _objects.TryGetValue(objectID, out AgLVObjBase obj) ? obj : null;
        }

        /// <summary>The objects of the type, in the order of the file.</summary>
        public List<AgLVObjBase> FindListOfObjects(AgLVObjectType type)
        {
            return _objects.Values.Where(o => o.ObjectType == type).ToList();
        }

        public void Dispose()
        {
            _stream = null;
        }

        private void Load(PlainCard card)
        {
            foreach (PlainObject plain in card.Objects)
                _objects[plain.Id] = FromPlain(plain);
            if (card.MonitorCompatibility != null)
                MonitorCompatibility = Enum.Parse<AgLVMonitorCompatibilityType>(card.MonitorCompatibility);

            foreach (PlainLogFile plainFile in card.LogFiles)
            {
                var logFile = new AgLVLogFile { FileGuid = plainFile.FileGuid, FileReader = this };
                foreach (PlainGroup plainGroup in plainFile.Groups)
                {
                    var group = new AgLVLogGroup { LogFile = logFile };
                    foreach (PlainContext plainContext in plainGroup.Contexts)
                    {
                        var context = new AgLVLogContext { StartTime = plainContext.StartTime, LogGroup = group };
                        context.LogDataStreamList.AddRange(plainContext.Streams.Select(s => ReadStream(s, context)));
                        group.LogContextList.Add(context);
                    }
                    logFile.LogGroupList.Add(group);
                }
                LogFileList.Add(logFile);
            }

            foreach (PlainMarks plainMarks in card.Marks)
            {
                var stream = new AgLVLogMarksStream { LoadID = plainMarks.LoadId };
                stream.LogMarksSampleList.AddRange(plainMarks.Marks.Select(m => new AgLVLogMarksSample { Position = new AgLVGeodeticPoint(m.Lon, m.Lat, 0), Note = m.Note }));
                LogMarksData.MarksStreamList.Add(stream);
            }

            foreach (PlainPattern plain in card.Patterns)
            {
                var field = plain.FieldId.HasValue ? FindObject(plain.FieldId.Value) as AgLVObjMgmtField : null;
                PatternFileList.Add(new AgLVPatternFile
                {
                    FileGuid = plain.Id,
                    Description = plain.Description,
                    FieldObject = field,
                    DepObjectType = field != null ? AgLVObjectType.Field : AgLVObjectType.Undefined,
                    PatternData = ReadPatternData(plain),
                });
            }

            foreach (PlainReference plain in card.References)
                ReferenceFileList.Add(ReadReference(plain));
        }

        private AgLVLogDataStream ReadStream(PlainStream plain, AgLVLogContext context)
        {
            var stream = new AgLVLogDataStream
            {
                LogStreamID = plain.Id,
                OperationType = Enum.Parse<AgLVOperationType>(plain.Operation ?? "Undefined"),
                SampleInterval = plain.SampleInterval,
                LogContext = context,
                LoadObject = new AgLVObjDataLoad { ObjectID = plain.Load.Id, Name = plain.Load.Name, CoverageArea = plain.Load.CoverageArea },
                LoadDataObject = new AgLVObjDataLoadData { ObjectID = plain.Load.Id, Name = plain.Load.Name },
            };
            bool valid = true;
            foreach (KeyValuePair<string, Guid> link in plain.Links)
            {
                AgLVObjBase linked = FindObject(link.Value);
                if (linked != null)
                    stream.ObjectLinkList[Enum.Parse<AgLVLogDataStreamObjectType>(link.Key)] = linked;
                valid &= linked != null;
            }
            stream.StreamObjectsValid = valid;
            foreach (KeyValuePair<string, string> property in plain.Load.Properties)
                stream.LoadDataObject.ObjectProperties[property.Key] = new AgLVProperty { Description = property.Key, PropValue = new AgLVVariant(property.Value) };
            foreach (KeyValuePair<string, string> attribute in plain.Load.Attributes)
                stream.LoadAttributeList.Add(new AgLVObjDataLoadAttribute { AttrType = attribute.Key, AttrValue = new AgLVVariant(attribute.Value) });
            foreach (PlainMessage value in plain.LoadValues)
                stream.LoadMsgValueList.Add(new AgLVMessageIDLoadValueItem { MessageID = ReadMessageID(value), LoadDataValue = value.Value });
            foreach (PlainMessage value in plain.Values)
                stream.SampleValueInfoList.Add(new AgLVLogDSSampleValueInfo { MessageID = ReadMessageID(value), Name = value.Name });
            stream.SegmentInfoList.AddRange(plain.Sections);

            foreach (PlainSample plainSample in plain.Samples)
            {
                var sample = new AgLVLogDSSample
                {
                    TimeStamp = plainSample.Time,
                    Position = new AgLVGeodeticPoint(plainSample.Lon, plainSample.Lat, plainSample.Height),
                    Track = plainSample.Track,
                    Distance = plainSample.Distance,
                    ActiveSwathWidth = plainSample.Width,
                    AreaCount = Enum.Parse<AgLVLogAreaCountStatusType>(plainSample.Area),
                };
                sample.SampleValueList.AddRange(ReadValues(stream, plainSample.Values));
                for (int i = 0; i < plainSample.Sections.Count && i < stream.SegmentInfoList.Count; i++)
                {
                    PlainSegment plainSegment = plainSample.Sections[i];
                    var segment = new AgLVLogDSSampleSegment
                    {
                        SegmentInfo = stream.SegmentInfoList[i],
                        ActiveSwathWidth = plainSegment.Width,
                        SectionReportedStatus = Enum.Parse<AgLVLogSectionStatusType>(plainSegment.Status),
                    };
                    segment.SampleValueList.AddRange(ReadValues(stream, plainSegment.Values));
                    segment.ReportedValueList.AddRange(ReadValues(stream, plainSegment.Reported));
                    segment.CommandedValueList.AddRange(ReadValues(stream, plainSegment.Commanded));
                    sample.SampleSegmentList.Add(segment);
                }
                stream.SampleList.Add(sample);
            }
            return stream;
        }

        /// <summary>The values given, each of the stream's value of the same place.</summary>
        private static IEnumerable<AgLVLogDSSampleValue> ReadValues(AgLVLogDataStream stream, List<double?> values)
        {
            for (int i = 0; i < values.Count && i < stream.SampleValueInfoList.Count; i++)
            {
                if (values[i].HasValue)
                    yield return new AgLVLogDSSampleValue { SampleValueInfo = stream.SampleValueInfoList[i], DataValue = values[i].Value };
            }
        }

        private static AgLVMessageID ReadMessageID(PlainMessage plain)
        {
            return new AgLVMessageID
            {
                MessageType = Enum.Parse<AgLVMessageIDType>(plain.Type ?? "Act"),
                DDIValue = plain.Ddi,
                MessageValueType = Enum.Parse<AgLVLegacyMessageValueType>(plain.Legacy ?? "Undefined"),
                ElementNumber = plain.Element,
            };
        }

        private static AgLVGeodeticPoint Point(double[] lonLat)
        {
            return lonLat == null ? null : new AgLVGeodeticPoint(lonLat[0], lonLat[1], 0);
        }

        private static AgLVPatternData ReadPatternData(PlainPattern plain)
        {
            switch (plain.Kind)
            {
                case "ABLine":
                    return new AgLVPatternDataABLine { PointA = Point(plain.A), PointB = Point(plain.B) };
                case "Pivot":
                    return new AgLVPatternDataPivot
                    {
                        PointA = Point(plain.A),
                        PointB = Point(plain.B),
                        Center = Point(plain.Center),
                        Radius = plain.Radius ?? 0d,
                        PivotDirection = Enum.Parse<AgLVPatternPivotDirection>(plain.Direction ?? "Undefined"),
                    };
                case "Curve":
                    var curve = new AgLVPatternDataCurve();
                    curve.PointList.AddRange(plain.Points.Select(Point));
                    return curve;
                default:
                    return null;
            }
        }

        private AgLVSetupReferenceFile ReadReference(PlainReference plain)
        {
            var file = new AgLVSetupReferenceFile(FindObject(plain.FieldId) as AgLVObjMgmtField)
            {
                FileGuid = plain.Id,
                Description = plain.Description,
                ReferenceLocation = Point(plain.Origin),
                CellWidth = plain.CellWidth,
                CellHeight = plain.CellHeight,
            };
            var errors = new List<AgLVErrorItem>();
            if (plain.Varieties != null)
            {
                var data = new AgLVSetupReferenceDataPltProduct((ushort)plain.Rows, (ushort)plain.Columns);
                for (int row = 0; row < plain.Rows; row++)
                    for (int column = 0; column < plain.Columns; column++)
                        data.Cells[row, column] = plain.Varieties[row][column];
                file.SetReferenceData(data, errors);
            }
            else
            {
                var data = new AgLVSetupReferenceDataRx((ushort)plain.Rows, (ushort)plain.Columns);
                foreach (PlainRxProduct product in plain.Products ?? new List<PlainRxProduct>())
                {
                    int index = data.AddProduct((AgLVObjMgmtProduct)FindObject(product.ProductId), product.RateUnit);
                    for (int row = 0; row < plain.Rows; row++)
                        for (int column = 0; column < plain.Columns; column++)
                            data.Rates[index][row, column] = product.Rates[row][column];
                }
                file.SetReferenceData(data, errors);
            }
            ReadFileErrorList.AddRange(errors);
            return file;
        }

        private static AgLVObjBase FromPlain(PlainObject plain)
        {
            AgLVObjBase obj = AgLVObjBase.Create(Enum.Parse<AgLVObjectType>(plain.Type));
            obj.ObjectID = plain.Id;
            obj.Name = plain.Name;
            obj.OriginatingAgent = plain.Agent;
            switch (obj)
            {
                case AgLVObjMgmtFarm farm:
                    farm.GrowerID = plain.GrowerId ?? Guid.Empty;
                    break;
                case AgLVObjMgmtField field:
                    field.FarmID = plain.FarmId ?? Guid.Empty;
                    break;
                case AgLVObjMgmtProduct product:
                    product.Density = plain.Density ?? 0d;
                    product.RateUnit = plain.RateUnit;
                    if (product is AgLVObjMgmtProductHarvested harvested)
                        harvested.CropType = plain.CropType;
                    if (product is AgLVObjMgmtProductPlanted planted)
                    {
                        planted.CropType = plain.CropType;
                        planted.ReferenceNumber = plain.ReferenceNumber;
                    }
                    if (product is AgLVObjMgmtProductAppliedMix mix)
                    {
                        mix.DefaultMixType = Enum.Parse<AgLVProductAppliedMixDefaultType>(plain.MixType ?? "Undefined");
                        mix.MixElementList.AddRange(plain.Elements ?? new List<AgLVMixElement>());
                    }
                    break;
            }
            return obj;
        }
    }
}
