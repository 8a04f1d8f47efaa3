/*
 * Builds the JSON text of a CNH prescription by joining strings. dtoCNHRx writes the header
 * fields, asks its zone list for one JSON object per zone and joins them with commas. It then adds
 * either the stored GeoJSON text or the block from dtoCNHRxGrid, depending on PrescriptionType.
 * Every double goes through the invariant culture, so decimals are written with a dot whatever the
 * machine's locale is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    public class dtoCNHRx
    {
        public dtoCNHRx()
        {
            // Zones starts as an empty list, so AsJSON can always join it; an empty list gives
            // "zones": { } with nothing inside. Grid starts as null and must be set before AsJSON
            // runs for any prescription type other than "Polygon".
            this.Zones = new dtoCNHRxZones();
        }

        public string PrescriptionType { get; set; }
        public string FieldName { get; set; }
        public string Name { get; set; }
        public string ProductForm { get; set; }
        public string ProductID { get; set; }
        public dtoCNHRxZones Zones { get; set; }
        public dtoCNHRxGrid Grid { get; set; }
        public string GeoJSON { get; set; }

        public string AsJSON()
        {
            StringBuilder JSON = new StringBuilder();

            JSON.AppendLine("{");
            JSON.AppendLine("  \"prescription type\":\"" + this.PrescriptionType + "\",");
            JSON.AppendLine("  \"field name\":\"" + this.FieldName + "\",");
            JSON.AppendLine("  \"prescription\": {");
            JSON.AppendLine("    \"name\":\"" + this.Name + "\",");
            JSON.AppendLine("    \"product form\":\"" + this.ProductForm + "\",");
            JSON.AppendLine("    \"product id\":\"" + this.ProductID + "\",");
            JSON.AppendLine("    \"zones\": {");
            // Each zone string carries its own name key and line breaks, so the join gives text
            // such as "1": {...},"default": {...} inside the zones object.
            JSON.AppendLine("        " + String.Join(",", this.Zones.AsJSON()));
            JSON.AppendLine("    },");

            // Only the exact string "Polygon" selects the GeoJSON branch; "Raster", null or any
            // other value goes to Grid.AsJSON.
            if (this.PrescriptionType == "Polygon")
            {
                JSON.AppendLine("    \"geojson\": ");
                // The GeoJSON text is inserted as it is, as the value of "geojson", with no
                // newline after it.
                JSON.Append("        " + this.GeoJSON);
            }
            else
            {
                JSON.Append(this.Grid.AsJSON());
            }
            // Closes the "prescription" object; the next line closes the outer object.
            JSON.AppendLine("    }");
            JSON.AppendLine("   }");
            return (JSON.ToString());
        }
    }

    /// <summary>
    /// Keeps zones in insertion order, and AsJSON returns one string per zone in that same order.
    /// </summary>
    public class dtoCNHRxZones : List<dtoCNHRxZone>
    {
        public List<string> AsJSON()
        {
            List<string> result = new List<string>();
            foreach (dtoCNHRxZone zone in this)
            {
                result.Add(zone.AsJSON());
            }
            return (result);
        }
    }

    public class dtoCNHRxZone
    {
        /// <summary>
        /// Leave rasterIndices null for polygon zones; a null list makes AsJSON leave out the
        /// "index" array.
        /// </summary>
        public dtoCNHRxZone(string name, Double value, List<int> rasterIndices = null)
        {
            this.Name = name;
            this.Value = value;
            this.RasterIndices = rasterIndices;

        }
        public string Name { get; set; }
        public Double Value { get; set; }
        public List<int> RasterIndices { get; set; }

        public string AsJSON()
        {
            StringBuilder JSON = new StringBuilder();

            JSON.AppendLine("     \"" + this.Name + "\": {");
            JSON.AppendLine("        \"value\": " + this.Value.ToString(CultureInfo.InvariantCulture));
            if (this.RasterIndices != null)
            {
                // The leading comma separates "index" from "value" inside the zone object; for
                // example, indices 1, 2 and 31 give ",       "index": [1,2,31]".
                JSON.AppendLine(",       \"index\": [" + String.Join(",", this.RasterIndices) + "]");
            }
            JSON.AppendLine("        }");
            return (JSON.ToString());
        }
    }

    public class dtoCNHRxGrid
    {
       /// <summary>
       /// The parameters run columns before rows, and the reference longitude comes before the
       /// latitude.
       /// </summary>
       public dtoCNHRxGrid(int colCount, int rowCount, Double colWidth
            , Double rowHeight, Double refLongitude, Double refLatitude)
        {
            this.ColumnCount = colCount;
            this.RowCount = rowCount;
            this.ColumnWidth = colWidth;
            this.RowHeight = rowHeight;
            this.ReferenceLongitude = refLongitude;
            this.ReferenceLatitude = refLatitude;
        }
        public int ColumnCount { get; set; }
        public int RowCount { get; set; }
        public double ColumnWidth { get; set; }
        public double RowHeight { get; set; }
        public double ReferenceLatitude { get; set; }
        public double ReferenceLongitude { get; set; }
    

        public string AsJSON()
        {
            StringBuilder JSON = new StringBuilder();

            JSON.AppendLine("    \"grids\": {");
            JSON.AppendLine("        \"ncols\": " + this.ColumnCount + ",");
            JSON.AppendLine("        \"nrows\": " + this.RowCount + ",");
            // The reference point is written as [longitude, latitude] in invariant-culture form.
            JSON.AppendLine("        \"refgridcoordinates\": [" + this.ReferenceLongitude.ToString(CultureInfo.InvariantCulture) + "," + this.ReferenceLatitude.ToString(CultureInfo.InvariantCulture) + "],");
            JSON.AppendLine("        \"colwidth\": " + this.ColumnWidth.ToString(CultureInfo.InvariantCulture) + ",");
            // The "rowwidth" key carries the RowHeight value.
            JSON.AppendLine("        \"rowwidth\": " + this.RowHeight.ToString(CultureInfo.InvariantCulture) );
            JSON.AppendLine("    }");


            return (JSON.ToString());
        }
    }
}
