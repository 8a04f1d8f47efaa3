// Stand-in for the LandeFen host: TorraNor.Resource.Data, the people of the resources in their roles (operators), and finding growers and farms by key.
using System;
using System.Linq;

namespace TorraNor.Resource.Data
{
    public partial class mpnResourceDataSet
    {
        public EntityRoleActorDataTable EntityRoleActor { get; } = new EntityRoleActorDataTable();

        public static class RoleKeys
        {
            public static readonly Guid Operator = new Guid("5C0F2D0E-8C3B-4F5A-9A51-3E2B7D6C0A01");
        }

        /// <summary>A person or company.</summary>
        public class EntityRow : mpnDataRow
        {
            public Guid EntityKey { get; set; }
            public string Name { get; set; }
            /// <summary>The name to show: the name, or "" when it has none.</summary>
            public string SafeDisplayName => Name ?? "";
        }

        /// <summary>An entity in a role (see <see cref="RoleKeys"/>).</summary>
        public class EntityRoleActorRow : mpnDataRow
        {
            public Guid RoleKey { get; set; }
            public EntityRow EntityRow { get; set; }
        }

        public class EntityRoleActorDataTable : mpnDataTable<EntityRoleActorRow>
        {
        }

        public partial class BusinessDataTable
        {
            public BusinessRow FindByBusinessKey(Guid key) => this.FirstOrDefault(r => r.Key == key);
        }

        public partial class FarmDataTable
        {
            public FarmRow FindByFarmKey(Guid key) => this.FirstOrDefault(r => r.Key == key);
        }
    }
}
