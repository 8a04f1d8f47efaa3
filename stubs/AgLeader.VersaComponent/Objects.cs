// Stand-in for AgLeader.VersaComponent (AgLeader's proprietary Versa SDK): the management objects of a card (businesses, farms,
// fields, seasons, devices, operators, containers, products) and the load objects of its logs.
using System;
using System.Collections.Generic;

namespace AgLeader.VersaComponent
{
    public enum AgLVObjectType
    {
        Undefined,
        Business,
        Farm,
        Field,
        Season,
        MgmtDevice,
        MgmtPerson,
        MgmtContainer,
        DataLoad,
        DataLoadData,
        MgmtProductApplied,
        MgmtProductAppliedMix,
        MgmtProductElement,
        MgmtProductHarvested,
        MgmtProductPlanted,
        MgmtProductPlantedTreated,
        Grower_s_Field = Field,
    }

    /// <summary>An object of the card: its ID, type, name and the device (agent) that made it.</summary>
    public class AgLVObjBase
    {
        protected AgLVObjBase(AgLVObjectType objectType)
        {
            ObjectType = objectType;
            ObjectID = Guid.NewGuid();
        }

        public Guid ObjectID { get; set; }
        public AgLVObjectType ObjectType { get; }
        public string Name { get; set; }
        public string OriginatingAgent { get; set; }

        /// <summary>An object of the type.</summary>
        public static AgLVObjBase Create(AgLVObjectType type)
        {
            switch (type)
            {
                case AgLVObjectType.Business: return new AgLVObjMgmtBusiness();
                case AgLVObjectType.Farm: return new AgLVObjMgmtFarm();
                case AgLVObjectType.Field: return new AgLVObjMgmtField();
                case AgLVObjectType.MgmtDevice: return new AgLVObjMgmtDevice();
                case AgLVObjectType.MgmtPerson: return new AgLVObjMgmtPerson();
                case AgLVObjectType.DataLoad: return new AgLVObjDataLoad();
                case AgLVObjectType.DataLoadData: return new AgLVObjDataLoadData();
                case AgLVObjectType.MgmtProductApplied: return new AgLVObjMgmtProductApplied();
                case AgLVObjectType.MgmtProductAppliedMix: return new AgLVObjMgmtProductAppliedMix();
                case AgLVObjectType.MgmtProductElement: return new AgLVObjMgmtProductElement();
                case AgLVObjectType.MgmtProductHarvested: return new AgLVObjMgmtProductHarvested();
                case AgLVObjectType.MgmtProductPlanted: return new AgLVObjMgmtProductPlanted();
                case AgLVObjectType.MgmtProductPlantedTreated: return new AgLVObjMgmtProductPlantedTreated();
                default: return new AgLVObjMgmtOther(type);
            }
        }

        public override string ToString()
        {
            return $"{ObjectType} '{Name}'";
        }
    }

    /// <summary>An object the SDK holds no more about than its name (a season, a container).</summary>
    public class AgLVObjMgmtOther : AgLVObjBase
    {
        public AgLVObjMgmtOther(AgLVObjectType type) : base(type) { }
    }

    public class AgLVObjMgmtBusiness : AgLVObjBase
    {
        public AgLVObjMgmtBusiness() : base(AgLVObjectType.Business) { }
    }

    public class AgLVObjMgmtFarm : AgLVObjBase
    {
        public AgLVObjMgmtFarm() : base(AgLVObjectType.Farm) { }

        /// <summary>The business (grower) of the farm.</summary>
        public Guid GrowerID { get; set; }
    }

    public class AgLVObjMgmtField : AgLVObjBase
    {
        public AgLVObjMgmtField() : base(AgLVObjectType.Field) { }

        public Guid FarmID { get; set; }
    }

    public class AgLVObjMgmtDevice : AgLVObjBase
    {
        public AgLVObjMgmtDevice() : base(AgLVObjectType.MgmtDevice) { }
    }

    public class AgLVObjMgmtPerson : AgLVObjBase
    {
        public AgLVObjMgmtPerson() : base(AgLVObjectType.MgmtPerson) { }
    }

    /// <summary>An operator to write to a setup card.</summary>
    public class AgLVSetupObjMgmtPerson : AgLVObjMgmtPerson
    {
    }

    public abstract class AgLVObjMgmtProduct : AgLVObjBase
    {
        protected AgLVObjMgmtProduct(AgLVObjectType type) : base(type) { }

        /// <summary>Kilograms per liter.</summary>
        public double Density { get; set; }
        /// <summary>The unit the product is applied in ("gal/ac", "seeds/ac"); null when not set.</summary>
        public string RateUnit { get; set; }
    }

    public class AgLVObjMgmtProductApplied : AgLVObjMgmtProduct
    {
        public AgLVObjMgmtProductApplied() : base(AgLVObjectType.MgmtProductApplied) { }
    }

    /// <summary>A product that is an element of mixes.</summary>
    public class AgLVObjMgmtProductElement : AgLVObjMgmtProduct
    {
        public AgLVObjMgmtProductElement() : base(AgLVObjectType.MgmtProductElement) { }
    }

    public enum AgLVProductAppliedMixDefaultType
    {
        Undefined,
        MixVolume,
    }

    /// <summary>A product of a mix and its amount per unit of the mix.</summary>
    public class AgLVMixElement
    {
        public Guid ProductID { get; set; }
        public double Rate { get; set; }
        public string RateUnit { get; set; }
    }

    public class AgLVObjMgmtProductAppliedMix : AgLVObjMgmtProduct
    {
        public AgLVObjMgmtProductAppliedMix() : base(AgLVObjectType.MgmtProductAppliedMix) { }

        public AgLVProductAppliedMixDefaultType DefaultMixType { get; set; }
        public List<AgLVMixElement> MixElementList { get; } = new List<AgLVMixElement>();
    }

    public class AgLVObjMgmtProductHarvested : AgLVObjMgmtProduct
    {
        public AgLVObjMgmtProductHarvested() : base(AgLVObjectType.MgmtProductHarvested) { }

        public string CropType { get; set; }
    }

    /// <summary>A product a variety locator's cells may hold.</summary>
    public interface AgLVIObjMgmtReferencePltProduct
    {
        Guid ObjectID { get; }
    }

    public class AgLVObjMgmtProductPlanted : AgLVObjMgmtProduct, AgLVIObjMgmtReferencePltProduct
    {
        public AgLVObjMgmtProductPlanted() : this(AgLVObjectType.MgmtProductPlanted) { }

        protected AgLVObjMgmtProductPlanted(AgLVObjectType type) : base(type) { }

        public string CropType { get; set; }
        /// <summary>The number the program knows the product by.</summary>
        public string ReferenceNumber { get; set; }
    }

    public class AgLVObjMgmtProductPlantedTreated : AgLVObjMgmtProductPlanted
    {
        public AgLVObjMgmtProductPlantedTreated() : base(AgLVObjectType.MgmtProductPlantedTreated) { }
    }

    /// <summary>The load a data stream was logged in: its coverage area (hectares).</summary>
    public class AgLVObjDataLoad : AgLVObjBase
    {
        public AgLVObjDataLoad() : base(AgLVObjectType.DataLoad) { }

        public double CoverageArea { get; set; }
    }

    /// <summary>The data of a load: its name and the properties the operator entered.</summary>
    public class AgLVObjDataLoadData : AgLVObjBase
    {
        public AgLVObjDataLoadData() : base(AgLVObjectType.DataLoadData) { }

        public Dictionary<string, AgLVProperty> ObjectProperties { get; } = new Dictionary<string, AgLVProperty>();
    }

    public class AgLVVariant
    {
        public AgLVVariant(string value)
        {
            ValueAsString = value ?? "";
        }

        public string ValueAsString { get; }
    }

    public class AgLVProperty
    {
        public string Description { get; set; }
        public AgLVVariant PropValue { get; set; }
    }

    /// <summary>A load-defining attribute (a variety, a bin).</summary>
    public class AgLVObjDataLoadAttribute
    {
        public string AttrType { get; set; }
        public AgLVVariant AttrValue { get; set; }
    }

    /// <summary>A value logged once for the whole load.</summary>
    public class AgLVMessageIDLoadValueItem
    {
        public BaseTypes.AgLVMessageID MessageID { get; set; }
        public double LoadDataValue { get; set; }
    }
}
