// Stand-in for AgLeader.VersaComponent (AgLeader's proprietary Versa SDK): guidance patterns as read from a card, and the pattern,
// pattern group and reference (prescription and variety locator grid) files a setup card is written with.
using System;
using System.Collections.Generic;
using AgLeader.VersaComponent.BaseTypes;

namespace AgLeader.VersaComponent
{
    public enum AgLVPatternPivotDirection
    {
        Undefined,
        Clockwise,
        Counterclockwise,
        CCWAvoidObstacle,
    }

    public abstract class AgLVPatternData
    {
    }

    public class AgLVPatternDataABLine : AgLVPatternData
    {
        public AgLVGeodeticPoint PointA { get; set; }
        public AgLVGeodeticPoint PointB { get; set; }
    }

    public class AgLVPatternDataPivot : AgLVPatternData
    {
        public AgLVGeodeticPoint PointA { get; set; }
        public AgLVGeodeticPoint PointB { get; set; }
        public AgLVGeodeticPoint Center { get; set; }
        /// <summary>Meters.</summary>
        public double Radius { get; set; }
        public AgLVPatternPivotDirection PivotDirection { get; set; }
    }

    public class AgLVPatternDataCurve : AgLVPatternData
    {
        public List<AgLVGeodeticPoint> PointList { get; } = new List<AgLVGeodeticPoint>();
    }

    /// <summary>A guidance pattern of a card: its description, the object it belongs to (a field) and its data.</summary>
    public class AgLVPatternFile
    {
        public Guid FileGuid { get; set; } = Guid.NewGuid();
        public string Description { get; set; }
        public AgLVObjectType DepObjectType { get; set; }
        public AgLVObjMgmtField FieldObject { get; set; }
        public AgLVPatternData PatternData { get; set; }
    }

    /// <summary>A guidance pattern to write to a setup card, for a field.</summary>
    public class AgLVSetupPatternFile
    {
        public AgLVSetupPatternFile(AgLVObjMgmtField field)
        {
            Field = field;
        }

        public AgLVObjMgmtField Field { get; }
        public string Description { get; set; }
        public AgLVPatternData PatternData { get; private set; }

        public void SetPatternData(AgLVSetupPatternData data, List<AgLVErrorItem> errors)
        {
            PatternData = data.GetPatternData(errors);
        }
    }

    public abstract class AgLVSetupPatternData
    {
        /// <summary>The pattern, or null (with an error) when its values are not set.</summary>
        internal abstract AgLVPatternData GetPatternData(List<AgLVErrorItem> errors);
    }

    public class AgLVSetupPatternDataABLine : AgLVSetupPatternData
    {
        private AgLVPatternDataABLine _line;

        public void SetLineValues(AgLVGeodeticPoint pointA, AgLVGeodeticPoint pointB, List<AgLVErrorItem> errors)
        {
            _line = new AgLVPatternDataABLine { PointA = pointA, PointB = pointB };
        }

        internal override AgLVPatternData GetPatternData(List<AgLVErrorItem> errors)
        {
            if (_line == null)
                errors.Add(new AgLVErrorItem("AB line without points"));
            return _line;
        }
    }

    public class AgLVSetupPatternDataCurve : AgLVSetupPatternData
    {
        private readonly AgLVPatternDataCurve _curve = new AgLVPatternDataCurve();

        public void AddCurvePoint(AgLVGeodeticPoint point, List<AgLVErrorItem> errors)
        {
            _curve.PointList.Add(point);
        }

        internal override AgLVPatternData GetPatternData(List<AgLVErrorItem> errors)
        {
            if (_curve.PointList.Count >= 2)
                return _curve;
            errors.Add(new AgLVErrorItem("Curve of fewer than 2 points"));
            return null;
        }
    }

    public class AgLVSetupPatternDataPivot : AgLVSetupPatternData
    {
        private AgLVPatternDataPivot _pivot;

        public AgLVPatternPivotDirection PivotDirection { get; set; }

        public void SetPivotValues(AgLVGeodeticPoint pointA, AgLVGeodeticPoint pointB, AgLVGeodeticPoint center, double radius, List<AgLVErrorItem> errors)
        {
            _pivot = new AgLVPatternDataPivot { PointA = pointA, PointB = pointB, Center = center, Radius = radius };
        }

        internal override AgLVPatternData GetPatternData(List<AgLVErrorItem> errors)
        {
            if (_pivot == null)
                errors.Add(new AgLVErrorItem("Pivot without points"));
            else
                _pivot.PivotDirection = PivotDirection;
            return _pivot;
        }
    }

    /// <summary>The guidance patterns of a field, as the monitor groups them.</summary>
    public class AgLVSetupPatternGroupFile
    {
        public AgLVSetupPatternGroupFile(AgLVObjMgmtField field)
        {
            Field = field;
        }

        public AgLVObjMgmtField Field { get; }
        public List<AgLVPatternFile> PatternFileList { get; } = new List<AgLVPatternFile>();

        public void AddPatternFile(AgLVPatternFile patternFile, List<AgLVErrorItem> errors)
        {
            if (patternFile == null)
                errors.Add(new AgLVErrorItem("No pattern file to add to the group of field " + Field?.Name));
            else
                PatternFileList.Add(patternFile);
        }
    }

    /// <summary>The grid of a reference file: its rows and columns of cells, row 0 in the south.</summary>
    public abstract class AgLVSetupReferenceData
    {
        protected AgLVSetupReferenceData(ushort rows, ushort columns)
        {
            Rows = rows;
            Columns = columns;
        }

        public ushort Rows { get; }
        public ushort Columns { get; }

        protected bool IsInGrid(ushort row, ushort column, List<AgLVErrorItem> errors)
        {
            if (row < Rows && column < Columns)
                return true;
            errors.Add(new AgLVErrorItem($"Cell {row},{column} is outside the {Rows} x {Columns} grid"));
            return false;
        }
    }

    /// <summary>A variety locator: the planted product of each cell, or none.</summary>
    public class AgLVSetupReferenceDataPltProduct : AgLVSetupReferenceData
    {
        public AgLVSetupReferenceDataPltProduct(ushort rows, ushort columns) : base(rows, columns)
        {
            Cells = new Guid?[rows, columns];
        }

        public Guid?[,] Cells { get; }

        public void SetRasterGridValue(ushort row, ushort column, AgLVIObjMgmtReferencePltProduct product, List<AgLVErrorItem> errors)
        {
            if (IsInGrid(row, column, errors))
                Cells[row, column] = product?.ObjectID;
        }
    }

    /// <summary>A prescription: for each product (its ID and rate unit), the rate of each cell, or none.</summary>
    public class AgLVSetupReferenceDataRx : AgLVSetupReferenceData
    {
        public AgLVSetupReferenceDataRx(ushort rows, ushort columns) : base(rows, columns)
        {
        }

        public List<Guid> ProductIDs { get; } = new List<Guid>();
        public List<string> RateUnits { get; } = new List<string>();
        public List<double?[,]> Rates { get; } = new List<double?[,]>();

        /// <summary>Adds a product's layer of rates; gives its index.</summary>
        public int AddProduct(AgLVObjMgmtProduct product, string rateUnit)
        {
            ProductIDs.Add(product.ObjectID);
            RateUnits.Add(rateUnit);
            Rates.Add(new double?[Rows, Columns]);
            return ProductIDs.Count - 1;
        }

        public void SetRasterGridValue(ushort row, ushort column, int productIndex, double? rate, List<AgLVErrorItem> errors)
        {
            if (IsInGrid(row, column, errors))
                Rates[productIndex][row, column] = rate;
        }
    }

    /// <summary>A grid file of a field: its south-west corner, cell size (degrees) and data.</summary>
    public class AgLVSetupReferenceFile
    {
        public AgLVSetupReferenceFile(AgLVObjMgmtField field)
        {
            Field = field;
        }

        public Guid FileGuid { get; set; } = Guid.NewGuid();
        public string Description { get; set; }
        public AgLVObjMgmtField Field { get; }
        public AgLVGeodeticPoint ReferenceLocation { get; set; }
        public double CellHeight { get; set; }
        public double CellWidth { get; set; }
        public AgLVSetupReferenceData ReferenceData { get; private set; }

        public void SetReferenceData(AgLVSetupReferenceData data, List<AgLVErrorItem> errors)
        {
            ReferenceData = data;
        }
    }

    /// <summary>The monitors and firmware a setup card is written for.</summary>
    public enum AgLVMonitorCompatibilityType
    {
        _10_1,
        _10_2,
        _10_3,
        _10_4,
        _10_5,
        _10_6,
        _20_1,
        _20_2,
    }
}
