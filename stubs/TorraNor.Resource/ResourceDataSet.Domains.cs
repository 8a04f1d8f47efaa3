// Stand-in for the LandeFen host: TorraNor.Resource.Data, the rest of the resources a card writer reads (crop zones with boundaries, tasks, crops, layers, guidance patterns of tasks), each row tied to its data set for the links between rows.
using System;
using System.Collections.Generic;
using System.Linq;
using TorraNor.Geometry;
using TorraNor.GIS.Data;
using TorraNor.GIS.GuidancePatterns;
using TorraNor.Resource.Interfaces;
using TorraNor.Resource.Interfaces.Domains;

namespace TorraNor.Resource.Data
{
    public partial class mpnResourceDataSet
    {
        public mpnResourceDataSet()
        {
            Business.DataSet = Farm.DataSet = Field.DataSet = GuidancePattern.DataSet = this;
            CropZone.DataSet = Task.DataSet = Crop.DataSet = Layer.DataSet = GuidancePatternTask.DataSet = this;
        }

        public CropZoneDataTable CropZone { get; } = new CropZoneDataTable();
        public TaskDataTable Task { get; } = new TaskDataTable();
        public CropDataTable Crop { get; } = new CropDataTable();
        public LayerDataTable Layer { get; } = new LayerDataTable();
        public GuidancePatternTaskDataTable GuidancePatternTask { get; } = new GuidancePatternTaskDataTable();

        /// <summary>The crop zone, field, farm or business of that key, or null.</summary>
        public ImpnDomainRow FindDomainRow(Guid key)
        {
            return (ImpnDomainRow)CropZone.FindByCropZoneKey(key) ?? (ImpnDomainRow)Field.FindByFieldKey(key)
                ?? (ImpnDomainRow)Farm.FirstOrDefault(r => r.Key == key) ?? Business.FirstOrDefault(r => r.Key == key);
        }

        /// <summary>A row, tied to the data set it was added to.</summary>
        public abstract class mpnDataRow
        {
            public mpnResourceDataSet DataSet { get; internal set; }
        }

        /// <summary>A table: adding a row ties it to the table's data set.</summary>
        public class mpnDataTable<TRow> : List<TRow> where TRow : mpnDataRow
        {
            internal mpnResourceDataSet DataSet { get; set; }

            public IEnumerable<TRow> Rows => this;

            public new void Add(TRow row)
            {
                row.DataSet = DataSet;
                base.Add(row);
            }

            public new void AddRange(IEnumerable<TRow> rows)
            {
                foreach (TRow row in rows.ToList())
                    Add(row);
            }
        }

        public class BoundaryRow
        {
            public mpnRegion Geometry { get; set; }
            public bool HasGeometry => Geometry != null;
        }

        public partial class BusinessRow : mpnDataRow, ImpnDomainRow
        {
            public mpnResourceType ResourceType => mpnResourceType.Business;
            ImpnDomain ImpnDomain.Parent => null;
            ImpnDomainRow ImpnDomainRow.ParentRow => null;
            BoundaryRow ImpnDomainRow.Boundary => null;

            public FarmRow[] GetFarmRows()
            {
                return DataSet.Farm.Where(f => f.BusinessKey == Key).ToArray();
            }
        }

        public partial class FarmRow : mpnDataRow, ImpnDomainRow
        {
            public mpnResourceType ResourceType => mpnResourceType.Farm;
            public BusinessRow BusinessRow => DataSet.Business.FirstOrDefault(b => b.Key == BusinessKey);
            ImpnDomain ImpnDomain.Parent => BusinessRow;
            ImpnDomainRow ImpnDomainRow.ParentRow => BusinessRow;
            BoundaryRow ImpnDomainRow.Boundary => null;

            public FieldRow[] GetFieldRows()
            {
                return DataSet.Field.Where(f => f.FarmKey == Key).ToArray();
            }
        }

        public partial class FieldRow : mpnDataRow, ImpnField, ImpnDomainRow, ImpnFieldRow
        {
            public Guid FieldKey => Key;
            public BoundaryRow Boundary { get; set; }
            public mpnResourceType ResourceType => mpnResourceType.Field;
            public FarmRow FarmRow => DataSet.Farm.FirstOrDefault(f => f.Key == FarmKey);
            /// <summary>Acres of the boundary; 0 without one.</summary>
            public double ReportedArea => Boundary?.Geometry?.Acres ?? 0d;

            public CropZoneRow[] GetCropZoneRows()
            {
                return DataSet.CropZone.Where(c => c.FieldKey == Key).ToArray();
            }
            ImpnDomain ImpnDomain.Parent => FarmRow;
            ImpnDomainRow ImpnDomainRow.ParentRow => FarmRow;

            /// <summary>The field's crop zones whose crop and commodity are in the filters (an empty filter lets all through).</summary>
            public IEnumerable<CropZoneRow> GetFilteredCropZones(IEnumerable<Guid> cropKeyFilter, IEnumerable<Guid> commodityKeyFilter)
            {
                return DataSet.CropZone.Where(c => c.FieldKey == Key
                    && (cropKeyFilter == null || !cropKeyFilter.Any() || c.CropKey.HasValue && cropKeyFilter.Contains(c.CropKey.Value))
                    && (commodityKeyFilter == null || !commodityKeyFilter.Any() || c.CommodityKey.HasValue && commodityKeyFilter.Contains(c.CommodityKey.Value)))
                    .ToList();
            }
        }

        public partial class CropZoneRow : mpnDataRow, ImpnCropZone, ImpnDomainRow, ImpnCropZoneRow
        {
            public Guid Key { get; set; }
            public Guid CropZoneKey => Key;
            public string Name { get; set; }
            public Guid FieldKey { get; set; }
            public Guid? CropKey { get; set; }
            public Guid? CommodityKey { get; set; }
            public BoundaryRow Boundary { get; set; }
            public mpnResourceType ResourceType => mpnResourceType.CropZone;
            public FieldRow FieldRow => DataSet.Field.FindByFieldKey(FieldKey);
            public FarmRow FarmRow => FieldRow?.FarmRow;
            public BusinessRow BusinessRow => FarmRow?.BusinessRow;
            /// <summary>The crop of the crop zone, or null.</summary>
            public CropRow CropRow => CropKey is Guid cropKey ? DataSet.Crop.FindByCropKey(cropKey) : null;
            /// <summary>Acres of the boundary, else of the field's.</summary>
            public double ReportedArea => Boundary?.Geometry?.Acres ?? FieldRow?.ReportedArea ?? 0d;
            ImpnDomain ImpnDomain.Parent => FieldRow;
            ImpnDomainRow ImpnDomainRow.ParentRow => FieldRow;

            /// <summary>The crop zone and its field, for messages.</summary>
            public string GetContext()
            {
                return $"crop zone '{Name}' of field '{FieldRow?.Name}'";
            }
        }

        public class TaskRow : mpnDataRow
        {
            public Guid TaskKey { get; set; }
            public string Name { get; set; }
        }

        public class CropRow : mpnDataRow
        {
            public Guid CropKey { get; set; }
            public Guid Key => CropKey;
            public string Name { get; set; }
        }

        /// <summary>A map layer of a domain; a variety layer has a "Variety" attribute.</summary>
        public class LayerRow : mpnDataRow
        {
            public Guid DomainKey { get; set; }
            public string Name { get; set; }
            public mpnGISFeatureSet GISFeatureSet { get; set; }
        }

        /// <summary>Ties a guidance pattern to a task it is used for.</summary>
        public class GuidancePatternTaskRow : mpnDataRow
        {
            public Guid GuidancePatternKey { get; set; }
            public Guid TaskKey { get; set; }
        }

        public partial class GuidancePatternRow : mpnDataRow
        {
            public Guid GuidancePatternKey => Key;

            /// <summary>The pattern as XML (see <see cref="mpnGuidancePattern.FromXml"/>).</summary>
            public string Details
            {
                get => GuidancePattern?.ToXml();
                set => GuidancePattern = mpnGuidancePattern.FromXml(value);
            }
        }

        public partial class FieldDataTable
        {
            public FieldRow FindByFieldKey(Guid key) => this.FirstOrDefault(r => r.Key == key);
        }

        public class CropZoneDataTable : mpnDataTable<CropZoneRow>
        {
            public CropZoneRow FindByCropZoneKey(Guid key) => this.FirstOrDefault(r => r.Key == key);
        }

        public class TaskDataTable : mpnDataTable<TaskRow>
        {
            public TaskRow FindByTaskKey(Guid key) => this.FirstOrDefault(r => r.TaskKey == key);
        }

        public class CropDataTable : mpnDataTable<CropRow>
        {
            public CropRow FindByCropKey(Guid key) => this.FirstOrDefault(r => r.CropKey == key);
        }

        public class LayerDataTable : mpnDataTable<LayerRow>
        {
        }

        public class GuidancePatternTaskDataTable : mpnDataTable<GuidancePatternTaskRow>
        {
        }
    }
}
