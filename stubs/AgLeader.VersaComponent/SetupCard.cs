// Stand-in for AgLeader.VersaComponent (AgLeader's proprietary Versa SDK): the image of a setup card (its objects, guidance
// pattern and group files, and reference files), written as an .agsetup file in the plain JSON form of PlainForm.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using AgLeader.VersaComponent.BaseTypes;

namespace AgLeader.VersaComponent
{
    public class AgLVSetupCard
    {
        private readonly List<AgLVObjBase> _objects = new List<AgLVObjBase>();
        private readonly List<AgLVPatternFile> _patternFiles = new List<AgLVPatternFile>();
        private readonly List<AgLVSetupPatternGroupFile> _groupFiles = new List<AgLVSetupPatternGroupFile>();
        private readonly List<AgLVSetupReferenceFile> _referenceFiles = new List<AgLVSetupReferenceFile>();

        public AgLVMonitorCompatibilityType MonitorCompatibility { get; set; }

        /// <summary>Adds the object; an object of the same ID is an error.</summary>
        public void AddObject(AgLVObjBase obj, List<AgLVErrorItem> errors)
        {
            if (_objects.Any(o => o.ObjectID == obj.ObjectID))
                errors.Add(new AgLVErrorItem($"{obj} is on the card already"));
            else
                _objects.Add(obj);
        }

        /// <summary>The object of that ID and type, or null.</summary>
        public AgLVObjBase FindObject(Guid objectID, AgLVObjectType type)
        {
            return _objects.FirstOrDefault(o => o.ObjectID == objectID && o.ObjectType == type);
        }

        public List<AgLVObjBase> FindListOfObjects(AgLVObjectType type)
        {
            return _objects.Where(o => o.ObjectType == type).ToList();
        }

        /// <summary>Adds the pattern; gives it as the card holds it, or null (with an error) when it has no data or its field is not on the card.</summary>
        public AgLVPatternFile AddPatternFile(AgLVSetupPatternFile patternFile, List<AgLVErrorItem> errors)
        {
            if (patternFile.PatternData == null || patternFile.Field == null || !_objects.Contains(patternFile.Field))
            {
                errors.Add(new AgLVErrorItem($"Pattern '{patternFile.Description}' has no data or its field is not on the card"));
                return null;
            }
            var added = new AgLVPatternFile { Description = patternFile.Description, DepObjectType = AgLVObjectType.Field, FieldObject = patternFile.Field, PatternData = patternFile.PatternData };
            _patternFiles.Add(added);
            return added;
        }

        public void AddPatternGroupFile(AgLVSetupPatternGroupFile groupFile, List<AgLVErrorItem> errors)
        {
            _groupFiles.Add(groupFile);
        }

        public void AddReferenceFile(AgLVSetupReferenceFile referenceFile, List<AgLVErrorItem> errors)
        {
            if (referenceFile.ReferenceData == null)
                errors.Add(new AgLVErrorItem($"Reference file '{referenceFile.Description}' has no data"));
            else
                _referenceFiles.Add(referenceFile);
        }

        /// <summary>Writes the card image to the file.</summary>
        public void WriteFile(string path, List<AgLVErrorItem> errors)
        {
            var card = new PlainCard { MonitorCompatibility = MonitorCompatibility.ToString() };
            card.Objects.AddRange(_objects.Select(ToPlain));
            card.Patterns.AddRange(_patternFiles.Select(ToPlain));
            card.PatternGroups.AddRange(_groupFiles.Select(g => new PlainPatternGroup { FieldId = g.Field.ObjectID, Patterns = g.PatternFileList.Select(p => p.FileGuid).ToList() }));
            card.References.AddRange(_referenceFiles.Select(ToPlain));
            try
            {
                card.Write(path);
            }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
            {
                errors.Add(new AgLVErrorItem($"Cannot write {path}: {e.Message}"));
            }
        }

        /// <summary>The type's first name (not an alias of it).</summary>
        private static string NameOf(AgLVObjectType type)
        {
            return typeof(AgLVObjectType).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).First(f => (AgLVObjectType)f.GetValue(null) == type).Name;
        }

        private static double[] Point(AgLVGeodeticPoint point)
        {
            return point == null ? null : new[] { point.Longitude, point.Latitude };
        }

        internal static PlainObject ToPlain(AgLVObjBase obj)
        {
            var plain = new PlainObject { Type = NameOf(obj.ObjectType), Id = obj.ObjectID, Name = obj.Name, Agent = obj.OriginatingAgent };
            switch (obj)
            {
                case AgLVObjMgmtFarm farm:
                    plain.GrowerId = farm.GrowerID;
                    break;
                case AgLVObjMgmtField field:
                    plain.FarmId = field.FarmID;
                    break;
                case AgLVObjMgmtProduct product:
                    plain.Density = product.Density == 0 ? (double?)null : product.Density;
                    plain.RateUnit = product.RateUnit;
                    plain.CropType = (product as AgLVObjMgmtProductHarvested)?.CropType ?? (product as AgLVObjMgmtProductPlanted)?.CropType;
                    plain.ReferenceNumber = (product as AgLVObjMgmtProductPlanted)?.ReferenceNumber;
                    if (product is AgLVObjMgmtProductAppliedMix mix)
                    {
                        plain.MixType = mix.DefaultMixType.ToString();
                        plain.Elements = mix.MixElementList;
                    }
                    break;
            }
            return plain;
        }

        private static PlainPattern ToPlain(AgLVPatternFile file)
        {
            var plain = new PlainPattern { Id = file.FileGuid, Description = file.Description, FieldId = file.FieldObject?.ObjectID };
            switch (file.PatternData)
            {
                case AgLVPatternDataABLine line:
                    plain.Kind = "ABLine";
                    plain.A = Point(line.PointA);
                    plain.B = Point(line.PointB);
                    break;
                case AgLVPatternDataPivot pivot:
                    plain.Kind = "Pivot";
                    plain.A = Point(pivot.PointA);
                    plain.B = Point(pivot.PointB);
                    plain.Center = Point(pivot.Center);
                    plain.Radius = pivot.Radius;
                    plain.Direction = pivot.PivotDirection.ToString();
                    break;
                case AgLVPatternDataCurve curve:
                    plain.Kind = "Curve";
                    plain.Points = curve.PointList.Select(Point).ToList();
                    break;
            }
            return plain;
        }

        private static PlainReference ToPlain(AgLVSetupReferenceFile file)
        {
            AgLVSetupReferenceData data = file.ReferenceData;
            var plain = new PlainReference
            {
                Id = file.FileGuid,
                Description = file.Description,
                FieldId = file.Field?.ObjectID ?? Guid.Empty,
                Origin = Point(file.ReferenceLocation),
                CellWidth = file.CellWidth,
                CellHeight = file.CellHeight,
                Rows = data.Rows,
                Columns = data.Columns,
            };
            IEnumerable<int> rows = Enumerable.Range(0, data.Rows), columns = Enumerable.Range(0, data.Columns);
            if (data is AgLVSetupReferenceDataPltProduct varieties)
                plain.Varieties = rows.Select(r => columns.Select(c => varieties.Cells[r, c]).ToList()).ToList();
            if (data is AgLVSetupReferenceDataRx rx)
            {
                plain.Products = rx.ProductIDs.Select((id, i) => new PlainRxProduct
                {
                    ProductId = id,
                    RateUnit = rx.RateUnits[i],
                    Rates = rows.Select(r => columns.Select(c => rx.Rates[i][r, c]).ToList()).ToList(),
                }).ToList();
            }
            return plain;
        }
    }
}
