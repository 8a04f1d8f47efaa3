// Stand-in for Deere's proprietary EIC SDK: JohnDeere.EIC.SpatialTools, shapes (points, polygons of parts), spatial value
// columns, vector shape layers and raster grid layers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using JohnDeere.RepresentationSystem;
using JohnDeere.UnitSystem;

namespace JohnDeere.EIC.SpatialTools.Interfaces
{
    public interface ISpatialValue
    {
    }

    /// <summary>A number of a variable representation; null where none was logged.</summary>
    public interface ISpatialValueRepresentationNumber : ISpatialValue
    {
        VariableNumber Value { get; }
    }

    /// <summary>A number in a unit; null where none was logged.</summary>
    public interface ISpatialValueUomNumber : ISpatialValue
    {
        BaseNumber Number { get; }
        UnitOfMeasure SourceUnitOfMeasure { get; }
    }

    public interface ISpatialValueDefinedType : ISpatialValue
    {
        EnumerationMember Value { get; }
    }

    /// <summary>An integer column of a layer: its value at the layer's current shape or cell.</summary>
    public interface ISpatialValueInt32 : ISpatialValue
    {
        int Value { get; set; }
    }

    public interface IPoint
    {
        BaseNumber X { get; }
        BaseNumber Y { get; }
    }

    public interface IShape
    {
        IPart NewPart();
    }

    public interface IPointShape : IShape, IPoint
    {
    }

    public interface IPart
    {
        IPartPoint NewPoint();
    }

    public interface IPartPoint
    {
        void SetXY(double x, double y);
    }

    public interface ISpatialShapeLayer
    {
        IShape CurrentShape { get; }
    }
}

namespace JohnDeere.EIC.SpatialTools
{
    using JohnDeere.EIC.SpatialTools.Interfaces;

    /// <summary>A logged position: longitude (X) and latitude (Y) in degrees.</summary>
    public class PointShape : IPointShape
    {
        private static readonly UnitOfMeasure Degrees = UnitSystemManager.Instance.UnitOfMeasures["arcdeg"];

        public PointShape(double x, double y)
        {
            X = new BaseNumber(x, Degrees);
            Y = new BaseNumber(y, Degrees);
        }

        public BaseNumber X { get; }
        public BaseNumber Y { get; }

        public IPart NewPart() => throw new InvalidOperationException("A point has no parts");
    }

    /// <summary>A shape of parts (rings of a polygon), each of points.</summary>
    public class PartShape : IShape
    {
        public List<List<double[]>> Parts { get; } = new List<List<double[]>>();

        public IPart NewPart()
        {
            var part = new List<double[]>();
            Parts.Add(part);
            return new Part(part);
        }

        private class Part : IPart, IPartPoint
        {
            private readonly List<double[]> _points;

            public Part(List<double[]> points) => _points = points;

            public IPartPoint NewPoint()
            {
                _points.Add(new double[2]);
                return this;
            }

            public void SetXY(double x, double y)
            {
                _points[_points.Count - 1][0] = x;
                _points[_points.Count - 1][1] = y;
            }
        }
    }

    /// <summary>The longitude and latitude of a layer.</summary>
    public class GeographicProjection
    {
        public override string ToString() => "Geographic";
    }

    /// <summary>An integer column whose values are kept by position (shape or cell) of its layer.</summary>
    internal class Int32Column : ISpatialValueInt32
    {
        private readonly Func<int> _position;

        public Int32Column(Func<int> position)
        {
            _position = position;
        }

        public List<int> Values { get; } = new List<int>();

        public int Value
        {
            get => _position() < Values.Count ? Values[_position()] : 0;
            set
            {
                int position = _position();
                while (Values.Count <= position)
                    Values.Add(0);
                Values[position] = value;
            }
        }
    }

    /// <summary>A vector layer: shapes, each with the values of the layer's columns.</summary>
    public abstract class DefShapeLayerBase : ISpatialShapeLayer
    {
        private readonly List<PartShape> _shapes = new List<PartShape>();
        private readonly List<Int32Column> _columns = new List<Int32Column>();

        /// <summary>A layer of coordinates in those units; the plain form keeps them as given.</summary>
        protected DefShapeLayerBase(UnitOfMeasure xUnit, UnitOfMeasure yUnit)
        {
        }

        public GeographicProjection SourceProjection { get; set; }
        public IShape CurrentShape => _shapes.LastOrDefault();

        public ISpatialValueInt32 AddSpatialValueInt32() => AddColumn();

        /// <summary>An index-color column; the plain form keeps it as any other.</summary>
        public ISpatialValueInt32 AddSpatialICValueInt32() => AddColumn();

        /// <summary>A new shape, which becomes the current one.</summary>
        public IShape NewShape()
        {
            var shape = new PartShape();
            _shapes.Add(shape);
            return shape;
        }

        private ISpatialValueInt32 AddColumn()
        {
            var column = new Int32Column(() => _shapes.Count - 1);
            _columns.Add(column);
            return column;
        }

        /// <summary>The plain form: each shape's rings of [x, y] and its column values.</summary>
        public JsonArray ToJson()
        {
            var shapes = new JsonArray();
            for (int i = 0; i < _shapes.Count; i++)
            {
                shapes.Add(new JsonObject
                {
                    ["values"] = new JsonArray(_columns.Select(c => (JsonNode)(i < c.Values.Count ? c.Values[i] : 0)).ToArray()),
                    ["parts"] = new JsonArray(_shapes[i].Parts.Select(p => (JsonNode)new JsonArray(p.Select(xy => (JsonNode)new JsonArray(xy[0], xy[1])).ToArray())).ToArray()),
                });
            }
            return shapes;
        }
    }

    public class DefPolygonShapeLayer : DefShapeLayerBase
    {
        public DefPolygonShapeLayer(UnitOfMeasure xUnit, UnitOfMeasure yUnit)
            : base(xUnit, yUnit)
        {
        }
    }

    /// <summary>The bounds of a raster.</summary>
    public class DefSpatialExtent
    {
        public BaseNumber South { get; set; }
        public BaseNumber West { get; set; }
        public BaseNumber North { get; set; }
        public BaseNumber East { get; set; }
    }

    /// <summary>A raster of <see cref="NumXCells"/> by <see cref="NumYCells"/> cells over the extent, row 0 in the south, each cell with
    /// the values of the layer's columns.</summary>
    public class DefRasterGridLayer
    {
        private readonly List<Int32Column> _columns = new List<Int32Column>();
        private int _cell;

        public DefRasterGridLayer(DefSpatialExtent extent, int numXCells, int numYCells)
        {
            Extent = extent;
            NumXCells = numXCells;
            NumYCells = numYCells;
        }

        public DefSpatialExtent Extent { get; }
        public int NumXCells { get; }
        public int NumYCells { get; }

        public ISpatialValueInt32 AddSpatialValueInt32()
        {
            var column = new Int32Column(() => _cell);
            _columns.Add(column);
            return column;
        }

        public void SetCurrentCell(int x, int y)
        {
            if (x < 0 || x >= NumXCells || y < 0 || y >= NumYCells)
                throw new ArgumentOutOfRangeException(nameof(x), $"Cell {x},{y} is outside the {NumXCells} by {NumYCells} raster");
            _cell = y * NumXCells + x;
        }

        /// <summary>The plain form: the extent, the size, and each column's values row by row from the south-west.</summary>
        public JsonObject ToJson()
        {
            return new JsonObject
            {
                ["south"] = Extent.South.SourceValue,
                ["west"] = Extent.West.SourceValue,
                ["north"] = Extent.North.SourceValue,
                ["east"] = Extent.East.SourceValue,
                ["columns"] = NumXCells,
                ["rows"] = NumYCells,
                ["values"] = new JsonArray(_columns.Select(c => (JsonNode)new JsonArray(Enumerable.Range(0, NumXCells * NumYCells).Select(i => (JsonNode)(i < c.Values.Count ? c.Values[i] : 0)).ToArray())).ToArray()),
            };
        }
    }
}
