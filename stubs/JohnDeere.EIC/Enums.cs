// Stand-in for Deere's proprietary EIC SDK: the enumerations of the RCD (GreenStar 2 and 3) and GSx (GreenStar 1 GSD) models.
namespace JohnDeere.EIC.Models.RCD.Enums
{
    /// <summary>Whether a section was recording at a shape.</summary>
    public enum RecordingState
    {
        NotRecording,
        Record,
        Recording = Record,
    }

    public enum MaterialClassification
    {
        Unknown,
        Liquid,
        Solid,
        Dry = Solid,
    }

    public enum GeometryType
    {
        Vector,
        Raster,
    }

    public enum BoundaryType
    {
        FieldBoundary,
    }

    /// <summary>The columns of a boundary's shapes.</summary>
    public enum BoundaryColumnType
    {
        ObjectType,
        LocalID,
        FillColor,
        StrokeColor,
        TagType,
    }

    /// <summary>What a prescription's rates are for.</summary>
    public enum PrescriptionType
    {
        None,
        Seed,
        Variable,
        Fertilizer,
    }
}

namespace JohnDeere.EIC.Models.GSx.Enums
{
    /// <summary>The operation types of a GreenStar 1 task region, as the GSD stream names them.</summary>
    public enum OperType
    {
        AerialHarvest,
        Approach,
        Planting,
        SpreadApplication,
        Sowing,
        Product,
        ActualProduct,
        Planted,
        Harvested,
    }
}
