// Stand-in for the LandeFen host: TorraNor.LandeFen.Data.ArchiveDataSet's table of archive sets, as the ADAPT readers walk its rows.
using System.Collections.Generic;

namespace TorraNor.LandeFen.Data
{
    public partial class ArchiveDataSet
    {
        /// <summary>The archive sets as a table.</summary>
        public ArchiveSetDataTable ArchiveSet => new ArchiveSetDataTable(ArchiveSets);

        public class ArchiveSetDataTable
        {
            public ArchiveSetDataTable(List<ArchiveSetRow> rows)
            {
                Rows = rows;
            }

            public List<ArchiveSetRow> Rows { get; }
        }
    }
}
