// Stand-in for the LandeFen host: TorraNor.Resource.Data, the crop years (seasons) of the businesses and a crop zone's crop year.
using System;
using System.Linq;

namespace TorraNor.Resource.Data
{
    public partial class mpnResourceDataSet
    {
        private BusinessCropYearDataTable _businessCropYear;

        public BusinessCropYearDataTable BusinessCropYear => _businessCropYear ??= new BusinessCropYearDataTable { DataSet = this };

        /// <summary>A season of a business.</summary>
        public class BusinessCropYearRow : mpnDataRow
        {
            public Guid BusinessCropYearKey { get; set; }
            public int CropYear { get; set; }
        }

        public class BusinessCropYearDataTable : mpnDataTable<BusinessCropYearRow>
        {
            public BusinessCropYearRow FindByBusinessCropYearKey(Guid key) => this.FirstOrDefault(r => r.BusinessCropYearKey == key);
        }

        public partial class CropZoneRow
        {
            /// <summary>The key of the crop zone's business crop year; empty when none.</summary>
            public Guid CropYearKey { get; set; }
        }
    }
}
