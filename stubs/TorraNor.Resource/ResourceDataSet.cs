// Stand-in for the LandeFen host: TorraNor.Resource.Data, the program's resources (growers, farms, fields, guidance patterns) as a card reader fills them.
using System;
using System.Collections.Generic;
using TorraNor.GIS.GuidancePatterns;

namespace TorraNor.Resource.Data
{
    public partial class mpnResourceDataSet
    {
        public BusinessDataTable Business { get; } = new BusinessDataTable();
        public FarmDataTable Farm { get; } = new FarmDataTable();
        public FieldDataTable Field { get; } = new FieldDataTable();
        public GuidancePatternDataTable GuidancePattern { get; } = new GuidancePatternDataTable();

        /// <summary>Adds the rows of another data set.</summary>
        public void Merge(mpnResourceDataSet other)
        {
            Business.AddRange(other.Business);
            Farm.AddRange(other.Farm);
            Field.AddRange(other.Field);
            GuidancePattern.AddRange(other.GuidancePattern);
        }

        public partial class BusinessRow
        {
            public Guid Key { get; set; }
            public string Name { get; set; }
        }

        public partial class FarmRow
        {
            public Guid Key { get; set; }
            public string Name { get; set; }
            public Guid BusinessKey { get; set; }
        }

        public partial class FieldRow
        {
            public Guid Key { get; set; }
            public string Name { get; set; }
            public Guid FarmKey { get; set; }
        }

        public partial class GuidancePatternRow
        {
            public Guid Key { get; set; }
            public string Name { get; set; }
            public Guid OwnerDomainKey { get; set; }
            public Guid RelatedDomainKey { get; set; }
            public string Source { get; set; }
            public mpnGuidancePattern GuidancePattern { get; set; }
        }

        public partial class BusinessDataTable : mpnDataTable<BusinessRow>
        {
        }

        public partial class FarmDataTable : mpnDataTable<FarmRow>
        {
        }

        public partial class FieldDataTable : mpnDataTable<FieldRow>
        {
        }

        public class GuidancePatternDataTable : mpnDataTable<GuidancePatternRow>
        {
            public GuidancePatternRow AddGuidancePatternRow(Guid key, string name)
            {
                var row = new GuidancePatternRow { Key = key, Name = name };
                Add(row);
                return row;
            }
        }
    }
}
