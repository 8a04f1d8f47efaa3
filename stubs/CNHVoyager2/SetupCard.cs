// Stand-in for the CNH Voyager 2 SDK (CNHVoyager2 COM interop): the setup card the writers fill (growers, farms, fields with boundaries, guidance, prescriptions and variety zones, products, operators) and the spatial points and grids they share with the logged card, as the writers call them. Only CNHV2ClassFactory creates a card, and it refuses every key.
namespace CNHVoyager2
{
    public interface ICNHV2SetupCard
    {
        void OpenCard(string folder);
        void WriteCard();
        ICNHV2SetupGrowerColl SetupGrowerCollection { get; }
        ICNHV2SetupFarmColl SetupFarmCollection { get; }
        ICNHV2SetupProductColl SetupProductCollection { get; }
        ICNHV2SetupOperatorColl SetupOperatorCollection { get; }
    }

    public interface ICNHV2SetupGrowerColl
    {
        void NewSetupGrower(out ICNHV2SetupGrower grower, string suid);
    }

    public interface ICNHV2SetupGrower
    {
        string Name { get; set; }
    }

    public interface ICNHV2SetupFarmColl
    {
        void NewSetupFarm(out ICNHV2SetupFarm farm, string suid);
    }

    public interface ICNHV2SetupFarm
    {
        string Name { get; set; }
        ICNHV2SetupGrower SetupGrower { get; set; }
        ICNHV2SetupFieldColl SetupFieldCollection { get; }
    }

    public interface ICNHV2SetupFieldColl
    {
        void NewSetupField(out ICNHV2SetupField field, string suid);
    }

    public interface ICNHV2SetupField
    {
        string Name { get; set; }
        /// <summary>Hectares.</summary>
        double Area { get; set; }
        ICNHV2SetupBoundary SetupBoundary { get; }
        ICNHV2SetupGuidanceColl SetupGuidanceCollection { get; }
        ICNHV2SetupPrescriptionColl SetupPrescriptionCollection { get; }
        ICNHV2VarietyZones CreateVarietyZones(double minLatitude, double minLongitude, double cellWidth, double cellHeight, int rows, int columns);
    }

    public interface ICNHV2SetupBoundary
    {
        ICNHV2SetupBoundaryPolygon NewSetupBoundaryPolygon(CNHV2PolygonType type);
    }

    public interface ICNHV2SetupBoundaryPolygon
    {
        ICNHV2SpatialPolygon SpatialPolygon { get; }
    }

    public interface ICNHV2SpatialPolygon
    {
        ICNHV2SpatialPointColl SpatialPointCollection { get; }
    }

    public interface ICNHV2SpatialPointColl
    {
        int Count { get; }
        ICNHV2SpatialPoint Entry(int index);
        void NewPoint(double latitude, double longitude, out ICNHV2SpatialPoint point);
    }

    public interface ICNHV2SpatialPoint
    {
        double Latitude { get; }
        double Longitude { get; }
    }

    public interface ICNHV2SetupGuidanceColl
    {
        ICNHV2SetupGuidance NewSetupGuidance();
    }

    public interface ICNHV2SetupGuidance
    {
        string SUID { get; }
        string Name { get; set; }
        string SwathGroup { get; set; }
        CNHV2SwathType SwathType { get; set; }
        /// <summary>Meters.</summary>
        double CircleRadius { get; set; }
        ICNHV2SpatialPointColl SpatialPointCollection { get; }
    }

    public interface ICNHV2SetupPrescriptionColl
    {
        ICNHV2SetupPrescription NewTypedPrescription(CNHV2PrescriptionType type);
    }

    public interface ICNHV2SetupPrescription
    {
        string Name { get; set; }
        string ProductSUID { get; set; }
        CNHV2ProductForm ProductForm { get; set; }
        double DefaultApplicationRate { get; set; }
        ICNHV2SpatialGrid NewGrid(double minLatitude, double minLongitude, double cellWidth, double cellHeight, int rows, int columns);
        void SetAttributeValue(int cellIndex, double value);
    }

    /// <summary>Cells of a grid by row and column.</summary>
    public interface ICNHV2SpatialGrid
    {
        int IndexForCell(int row, int column);
        void SetCellValid(int cellIndex, bool valid);
    }

    public interface ICNHV2VarietyZones
    {
        ICNHV2SpatialGrid Grid { get; }
        void AssignProduct(int cellIndex, ICNHV2SetupProduct product);
    }

    public interface ICNHV2SetupProductColl
    {
        void NewSetupProduct(out ICNHV2SetupProduct product, string suid);
    }

    public interface ICNHV2SetupProduct
    {
        string SUID { get; }
        string Name { get; set; }
        string Manufacturer { get; set; }
        string EPANumber { get; set; }
        CNHV2ProductForm Form { get; set; }
        CNHV2ProductUsage Usage { get; set; }
        bool IsMix { get; set; }
        int CropID { get; set; }
        double DefaultApplicationRate { get; set; }
        double MinimumApplicationRate { get; set; }
        double MaximumApplicationRate { get; set; }
        ICNHV2SetupProductMixComponentColl ProductMixComponentCollection { get; }
    }

    public interface ICNHV2SetupProductMixComponentColl
    {
        void AddComponent(ICNHV2SetupProduct product, double amount);
    }

    public interface ICNHV2SetupOperatorColl
    {
        void NewSetupOperator(ref ICNHV2SetupOperator setupOperator);
    }

    public interface ICNHV2SetupOperator
    {
        string Name { get; set; }
    }

    /// <summary>The older interop passes the objects it makes or finds by <c>ref</c> where the newer one has <c>out</c>: both forms, one call.</summary>
    public static class CNHV2RefForms
    {
        public static void NewSetupProduct(this ICNHV2SetupProductColl products, ref ICNHV2SetupProduct product, string suid) => products.NewSetupProduct(out product, suid);

        public static void NewPoint(this ICNHV2SpatialPointColl points, double latitude, double longitude, ref ICNHV2SpatialPoint point) => points.NewPoint(latitude, longitude, out point);

        public static bool IsAttributeInColl(this ICNHV2AttributeColl attributes, CNHV2AttributeType type, ref ICNHV2Attribute attribute) => attributes.IsAttributeInColl(type, out attribute);
    }
}
