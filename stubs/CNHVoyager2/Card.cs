// Stand-in for the CNH Voyager 2 SDK (CNHVoyager2 COM interop): the logged card's object model (card, growers, farms, fields, tasks, datasets and their samples, products, guidance) and the card export, as the readers call them. Only CNHV2ClassFactory creates them, and it refuses every key.
using System;
using System.Collections;

namespace CNHVoyager2
{
    public interface ICNHV2Card
    {
        void OpenCard(string folder);
        ICNHV2GrowerColl GrowerCollection { get; }
        ICNHV2FarmColl FarmCollection { get; }
        ICNHV2TaskColl TaskCollection { get; }
        ICNHV2ProductColl ProductCollection { get; }
    }

    public interface ICNHV2GrowerColl
    {
        bool IsGrowerInColl(ref string suid, ref ICNHV2Grower grower);
    }

    public interface ICNHV2Grower
    {
        string SUID { get; }
        string Name { get; }
    }

    public interface ICNHV2FarmColl : IEnumerable
    {
        int Count { get; }
    }

    public interface ICNHV2Farm
    {
        string SUID { get; }
        string Name { get; }
        string GrowerSUID { get; }
        string GrowerName { get; }
        ICNHV2FieldColl FieldCollection { get; }
    }

    public interface ICNHV2FieldColl : IEnumerable
    {
    }

    public interface ICNHV2Field
    {
        string SUID { get; }
        string Name { get; }
        ICNHV2TaskColl TaskCollection { get; }
        ICNHV2GuidanceColl GuidanceCollection { get; }
    }

    public interface ICNHV2TaskColl : IEnumerable
    {
    }

    public interface ICNHV2Task
    {
        string SUID { get; }
        string Name { get; }
        string TagName { get; }
        string OperationName { get; }
        CNHV2OperationType OperationType { get; }
        string OperatorName { get; }
        string VehicleName { get; }
        string ImplementName { get; }
        int CropID { get; }
        DateTime TaskStartTime { get; }
        /// <summary>Square meters.</summary>
        double AreaSummary { get; }
        ICNHV2DatasetColl DatasetCollection { get; }
    }

    public interface ICNHV2DatasetColl : IEnumerable
    {
        int Count { get; }
    }

    public interface ICNHV2Dataset
    {
        int ID { get; }
        CNHV2DatasetType Type { get; }
        ICNHV2PropertyColl PropertyCollection { get; }
        ICNHV2DatasetSampleColl DatasetSampleCollection { get; }
        void FreeSampleCollection();
    }

    public interface ICNHV2PropertyColl : IEnumerable
    {
        bool IsPropertyInColl(CNHV2PropertyType type, ref ICNHV2Property property);
    }

    public interface ICNHV2Property
    {
        CNHV2PropertyType Type { get; }
        object Value { get; }
    }

    public interface ICNHV2DatasetSampleColl : IEnumerable
    {
        int Count { get; }
        ICNHV2DatasetSample this[int index] { get; }
    }

    public interface ICNHV2DatasetSample
    {
        uint ID { get; }
        DateTime Timestamp { get; }
        double SamplingInterval { get; }
        double Latitude { get; }
        double Longitude { get; }
        double Elevation { get; }
        double Heading { get; }
        double Width { get; }
        double Distance { get; }
        CNHV2WorkStatusType WorkStatus { get; }
        CNHV2GPSFixStatus GPSFixStatus { get; }
        ICNHV2AttributeColl AttributeCollection { get; }
        ICNHV2SampleSectionColl SampleSectionCollection { get; }
    }

    public interface ICNHV2AttributeColl : IEnumerable
    {
        bool IsAttributeInColl(CNHV2AttributeType type, out ICNHV2Attribute attribute);
    }

    public interface ICNHV2Attribute
    {
        CNHV2AttributeType Type { get; }
        double Value { get; }
        bool IsValid { get; }
    }

    public interface ICNHV2SampleSectionColl : IEnumerable
    {
        ICNHV2SampleSection Entry(int index);
    }

    public interface ICNHV2SampleSection
    {
        CNHV2SectionStatus SectionStatus { get; }
        ICNHV2AttributeColl AttributeCollection { get; }
        ICNHV2PropertyColl PropertyCollection { get; }
        ICNHV2SampleSubSectionColl SampleSubSectionCollection { get; }
    }

    public interface ICNHV2SampleSubSectionColl : IEnumerable
    {
        ICNHV2SampleSubSection Entry(int index);
    }

    public interface ICNHV2SampleSubSection
    {
        CNHV2SectionStatus SectionStatus { get; }
        ICNHV2AttributeColl AttributeCollection { get; }
        ICNHV2PropertyColl PropertyCollection { get; }
    }

    public interface ICNHV2ProductColl : IEnumerable
    {
        bool IsProductInColl(ref string suid, ref ICNHV2Product product);
    }

    public interface ICNHV2Product
    {
        string SUID { get; }
        string Name { get; }
        CNHV2ProductUsage Usage { get; }
        CNHV2ProductForm Form { get; }
        bool IsMix { get; }
        bool IsFormula { get; }
        double MixTotalAmount { get; }
        ICNHV2ProductCompColl ProductMixComponentCollection { get; }
    }

    public interface ICNHV2ProductCompColl : IEnumerable
    {
    }

    public interface ICNHV2ProductComp
    {
        string SUID { get; }
        double Amount { get; }
    }

    public interface ICNHV2GuidanceColl : IEnumerable
    {
    }

    public interface ICNHV2Guidance
    {
        string SUID { get; }
        string Name { get; }
        CNHV2SwathType SwathType { get; }
        ICNHV2SpatialPointColl SpatialPointCollection { get; }
    }

    /// <summary>A card made of chosen farms, fields, tasks and products of other cards.</summary>
    public interface ICNHV2ExportCard
    {
        void OpenCard(string folder);
        void AddFarm(ICNHV2Farm farm);
        void AddField(ICNHV2Field field);
        void AddTask(ICNHV2Task task);
        void AddProduct(ICNHV2Product product);
        void WriteCard();
    }
}
