// Stand-in for AgLeader's InsightAuxComponent (COM interop of the Insight monitor's auxiliary files): the field boundary (.iby) and prescription (.irx) objects, written in a plain JSON form of what they are given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace InsightAuxComponent
{
    public enum ALRegionType
    {
        ALRegionType_All,
        ALRegionType_Exclude,
    }

    public enum ALDimension
    {
        ALDimension_Mass,
        ALDimension_Volume,
        ALDimension_Count,
    }

    /// <summary>A field boundary: outer regions, each with its vertices and excluded sub regions.</summary>
    public interface IALInsightBoundary
    {
        string GrowerName { get; set; }
        string FarmName { get; set; }
        string FieldName { get; set; }
        /// <summary>Acres.</summary>
        double Area { get; set; }
        ALInsightRegionCollection OuterRegionCollection { get; }
        /// <summary>A new outer region of that many vertices.</summary>
        ALInsightRegion AddOuterRegion(int vertexCount);
        void WriteFile(string path);
    }

    public class ALInsightBoundaryClass : IALInsightBoundary
    {
        public string GrowerName { get; set; }
        public string FarmName { get; set; }
        public string FieldName { get; set; }
        public double Area { get; set; }
        public ALInsightRegionCollection OuterRegionCollection { get; } = new ALInsightRegionCollection();

        public ALInsightRegion AddOuterRegion(int vertexCount)
        {
            var region = new ALInsightRegion(vertexCount);
            OuterRegionCollection.Add(region);
            return region;
        }

        public void WriteFile(string path)
        {
            File.WriteAllText(path, JsonSerializer.Serialize(this, InsightJson.Options));
        }
    }

    public class ALInsightRegionCollection : List<ALInsightRegion>
    {
    }

    public class ALInsightRegion
    {
        internal ALInsightRegion(int vertexCount)
        {
            VertexCollection = new ALInsightVertexCollection(vertexCount);
        }

        public ALRegionType Type { get; set; }
        public double Area { get; set; }
        public ALInsightVertexCollection VertexCollection { get; }
        public List<ALInsightRegion> SubRegions { get; } = new List<ALInsightRegion>();

        /// <summary>A new sub region of that many vertices.</summary>
        public ALInsightRegion AddSubRegion(int vertexCount)
        {
            var region = new ALInsightRegion(vertexCount);
            SubRegions.Add(region);
            return region;
        }
    }

    /// <summary>The vertices of a region; indexed from 1, as the COM collection is.</summary>
    public class ALInsightVertexCollection : IEnumerable<ALInsightVertex>
    {
        private readonly ALInsightVertex[] _vertices;

        internal ALInsightVertexCollection(int count)
        {
            _vertices = Enumerable.Range(0, count).Select(_ => new ALInsightVertex()).ToArray();
        }

        public ALInsightVertex this[int index] => _vertices[index - 1];

        public IEnumerator<ALInsightVertex> GetEnumerator() => ((IEnumerable<ALInsightVertex>)_vertices).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ALInsightVertex
    {
        public double Longitude { get; set; }
        public double Latitude { get; set; }
    }

    /// <summary>A prescription: a layer of cells per product.</summary>
    public interface IALInsightPrescription
    {
        string GrowerName { get; set; }
        string FarmName { get; set; }
        string FieldName { get; set; }
        /// <summary>A new layer of that many rows (south to north) and columns (west to east).</summary>
        ALInsightPrescriptionLayer AddLayer(int rows, int columns);
        void WriteFile(string path);
    }

    public class ALInsightPrescriptionClass : IALInsightPrescription
    {
        public string GrowerName { get; set; }
        public string FarmName { get; set; }
        public string FieldName { get; set; }
        public List<ALInsightPrescriptionLayer> Layers { get; } = new List<ALInsightPrescriptionLayer>();

        public ALInsightPrescriptionLayer AddLayer(int rows, int columns)
        {
            var layer = new ALInsightPrescriptionLayer(rows, columns);
            Layers.Add(layer);
            return layer;
        }

        public void WriteFile(string path)
        {
            File.WriteAllText(path, JsonSerializer.Serialize(this, InsightJson.Options));
        }
    }

    /// <summary>A product's cells: each holds the index (a byte) of its rate in the layer's indexed rates.</summary>
    public class ALInsightPrescriptionLayer
    {
        private readonly int[][] _cells;

        internal ALInsightPrescriptionLayer(int rows, int columns)
        {
            Rows = rows;
            Columns = columns;
            _cells = Enumerable.Range(0, rows).Select(_ => new int[columns]).ToArray();
        }

        public string ProductName { get; set; }
        public ALDimension Dimension { get; set; }
        public int Rows { get; }
        public int Columns { get; }
        public double LongitudeResolution { get; set; }
        public double LatitudeResolution { get; set; }
        public double ReferenceLatitude { get; set; }
        public double ReferenceLongitude { get; set; }
        public int DefaultRateRasterIndex { get; set; }
        /// <summary>The rate of each index set.</summary>
        public SortedDictionary<int, double> IndexedRates { get; } = new SortedDictionary<int, double>();
        /// <summary>The rate index of each cell, by row.</summary>
        public int[][] Cells => _cells;

        public void SetIndexedRate(int index, double rate)
        {
            IndexedRates[CheckIndex(index)] = rate;
        }

        public void SetCellRateIndex(int row, int column, int index)
        {
            _cells[row][column] = CheckIndex(index);
        }

        private static int CheckIndex(int index)
        {
            if (index < 0 || index > byte.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(index), index, "A rate index is a byte");
            return index;
        }
    }

    internal static class InsightJson
    {
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    }
}
