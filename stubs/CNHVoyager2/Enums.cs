// Stand-in for the CNH Voyager 2 SDK (CNHVoyager2 COM interop): its enumerations. The project's files were written against interop versions that spell the members differently; each spelling they use is here, the later ones as aliases at the end of each enumeration.
namespace CNHVoyager2
{
    public enum CNHV2OperationType
    {
        NotDefined,
        Other,
        Planting,
        PlantingWOMonitoring,
        Seeding,
        Fertilizing,
        Sidedressing,
        Broadcasting,
        Spraying,
        Tillage,
        ContinuousHarvest,
        MassHarvest,
        HarvestBall,
    }

    public enum CNHV2DatasetType
    {
        Grain,
        Cotton,
        HayYield,
        SugarCane,
        Product,
        PropertyValue,
        FastData,
        CNHV2DatasetTypeFlow,
        CNHV2DatasetTypeFlowWWU,
        CNHV2DatasetTypeProductFlow,
        CNHV2DatasetTypeMarkers,
        eCNHV2DataSetHarvest,
        eCNHV2DataSetApplication = Product,
        eCNHV2DataSetContactMarkers = CNHV2DatasetTypeMarkers,
    }

    public enum CNHV2PropertyType
    {
        SetData,
        ProductSUID,
        VehicleSpeed,
        EngineSpeed,
        Width,
        LateralOffset,
        CNHV2PropertyTypeCuttingWidth,
        eProdName,
        eProductForm,
        eProductUsage,
        eTPID = ProductSUID,
    }

    public enum CNHV2AttributeType
    {
        Comment,
        TargetRate,
        AmountApplied,
        Singulation,
        Skips,
        Multiples,
        GroundContact,
        RowUnitRide,
        DownForceActive,
        DownForceMargin,
        CoefficientOfVariation,
        SoilMoisture,
        CNHV2AttributeTypeFlow,
        CNHV2AttributeTypeMC,
        CNHV2AttributeTypeCropAreaRate,
    }

    public enum CNHV2WorkStatusType
    {
        CNHV2WorkStatusTypeHarvesting = 1,
        eCNHV2WorkStatusWorking = CNHV2WorkStatusTypeHarvesting,
    }

    public enum CNHV2GPSFixStatus
    {
        eCNHV2GPSFixStatusNoFix,
        CNHV2GPSFixStatusGood,
    }

    public enum CNHV2SectionStatus
    {
        eCNHV2SectionDisabled = 1,
    }

    public enum CNHV2ProductForm
    {
        PF_Unknown,
        PF_Liquid,
        PF_Solid,
        PF_Seed,
        PF_BulkSeed,
        PF_Anhydrous,
        LimingProduct,
        Single,
        Combo,
        Mass,
        CNHV2ProductForm_Liquid = PF_Liquid,
        CNHV2ProductForm_Granchem = PF_Solid,
        CNHV2ProductForm_Seed = PF_Seed,
        Other = PF_Unknown,
        LiquidFertilizer = PF_Liquid,
        DryFertilizer = PF_Solid,
        Seed = PF_Seed,
        BulkSeed = PF_BulkSeed,
        Volume = PF_Liquid,
        Dry = PF_Solid,
    }

    public enum CNHV2ProductUsage
    {
        PU_Unknown,
        PU_Chemical,
        PU_Fertilizer,
        PU_Seed,
        PU_Biosol,
        LimingProduct,
        ApplyInsecticide,
        ApplyHerbicide,
        ApplyFungicide,
        ApplyGroundInoculant,
        ApplyTreatmentMix,
        ApplyBlank,
        NotSet = PU_Unknown,
        Unknown = PU_Unknown,
        Seed = PU_Seed,
        ApplyFertilizer = PU_Fertilizer,
        ApplySeeding = PU_Seed,
    }

    public enum CNHV2SwathType
    {
        SWT_Linear,
        SWT_Curve,
        SWT_Circular,
        SWT_Spiral,
        eLine = SWT_Linear,
        eCurve = SWT_Curve,
        eCircle = SWT_Circular,
        eSpiral = SWT_Spiral,
        CNHV2SwathTypeAB = SWT_Linear,
        CNHV2SwathTypeCurve = SWT_Curve,
        CNHV2SwathTypePivot = SWT_Circular,
        CNHV2SwathTypeSpirial = SWT_Spiral,
    }

    public enum CNHV2PolygonType
    {
        SPC_ctIncluded,
        SPC_ctExcluded,
        Outer = SPC_ctIncluded,
        Inner = SPC_ctExcluded,
    }

    public enum CNHV2PrescriptionType
    {
        ProductPrescription,
    }
}
