// Stand-in for Deere's proprietary EIC SDK: the RCD setup model (clients, farms, fields, crops and varieties, products,
// mixes, brands, tasks, flags, types, machines and implements) and its plain classes.
using System;
using System.Collections.Generic;
using System.Linq;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.RepresentationSystem;

namespace JohnDeere.EIC.Models.RCD.Setup
{
    public interface ISetupItem
    {
        Guid ID { get; }
        string Name { get; set; }
        bool Active { get; set; }
        DateTime LastModified { get; set; }
    }

    public interface IClient : ISetupItem { }

    public interface IFarm : ISetupItem
    {
        IClient Client { get; }
    }

    public interface IField : ISetupItem
    {
        IFarm Farm { get; }
        VariableNumber Area { get; }
    }

    public interface IBrand : ISetupItem { }

    public interface ITask : ISetupItem { }

    public interface IFlag : ISetupItem { }

    public interface IUserDefinedType : ISetupItem { }

    public interface IProductType : ISetupItem { }

    /// <summary>A machine or implement type ("Combine", "Sprayer").</summary>
    public interface IEquipmentType : ISetupItem { }

    public interface IEquipmentModel
    {
        Guid ModelID { get; }
        string Name { get; }
        IEquipmentType MachineType { get; }
        IEquipmentType ImplementType { get; }
    }

    /// <summary>A machine or an implement.</summary>
    public interface IMachine : ISetupItem
    {
        string SerialNumber { get; }
        IEquipmentModel EquipmentModel { get; }
    }

    public interface IProduct : ISetupItem
    {
        MaterialClassification MaterialClassification { get; set; }
        IBrand Brand { get; set; }
    }

    public interface ICropVariety : IProduct
    {
        ICrop Crop { get; }
    }

    public interface IChemical : IProduct
    {
        IProductType ChemicalType { get; }
    }

    public interface IFertilizer : IProduct
    {
        IProductType FertilizerType { get; }
    }

    public interface IProductMixCarrier
    {
        IProduct Product { get; }
    }

    public interface IProductMixComponent
    {
        IProduct Product { get; }
        VariableNumber SolutionRate { get; }
    }

    public interface IProductMix : IProduct
    {
        VariableNumber TotalRate { get; }
        IProductMixCarrier MixCarrier { get; set; }
        IList<IProductMixComponent> Components { get; }
        bool Locked { get; set; }
    }

    /// <summary>A tank mix as a log operation used it: the carrier, the solution rate and the components.</summary>
    public interface IProductMixUse
    {
        IProductMixCarrier MixCarrier { get; }
        VariableNumber SolutionRate { get; }
        IList<IProductMixComponent> Components { get; }
    }

    public interface ICrop
    {
        /// <summary>The GreenStar 2 crop number.</summary>
        int ID { get; }
        /// <summary>The host's key of the crop.</summary>
        Guid HostID { get; set; }
        string Name { get; set; }
        bool Active { get; set; }
        DateTime LastModified { get; set; }
        /// <summary>The legacy (GreenStar 1) crop number.</summary>
        int LegacyTag { get; set; }
        VariableNumber Weight { get; set; }
        VariableNumber StandardPayableMoisture { get; set; }
        IList<ICropVariety> Varieties { get; }
    }

    public interface ISetup
    {
        IList<IClient> Clients { get; }
        IList<IFarm> Farms { get; }
        IList<IField> Fields { get; }
        IList<ICrop> Crops { get; }
        IList<IProduct> Products { get; }
        IList<IFertilizer> Fertilizers { get; }
        IList<IChemical> Chemicals { get; }
        IList<IProductMix> ProductMixes { get; }
        IList<ITask> Tasks { get; }
        IList<IFlag> Flags { get; }
        IList<IBrand> Brands { get; }
        IList<IProductType> ChemicalTypes { get; }
        IList<IProductType> FertilizerTypes { get; }
        /// <summary>The chemical and fertilizer types.</summary>
        IEnumerable<IProductType> ProductTypes { get; }
        IList<IUserDefinedType> UserDefinedTypes { get; }
        IList<IEquipmentType> ImplementTypes { get; set; }
        IList<IEquipmentType> MachineTypes { get; set; }
        IList<IMachine> Machines { get; }
        IList<IMachine> Implements { get; }
        /// <summary>The models of the implements.</summary>
        IList<IEquipmentModel> ImplementModels { get; }
        IBrand FindBrand(Guid id);
        IProduct FindProduct(Guid id);
        IFertilizer FindFertilizer(Guid id);
        IChemical FindChemical(Guid id);
        ICropVariety FindCropVariety(Guid id);
    }
}

namespace JohnDeere.EIC.ModelsImpl.DataModels
{
    public class RcdSetupItem : ISetupItem
    {
        public RcdSetupItem(Guid id, string name)
        {
            ID = id;
            Name = name;
        }

        public Guid ID { get; }
        public string Name { get; set; }
        public bool Active { get; set; } = true;
        public DateTime LastModified { get; set; }
        /// <summary>What the item is in the plain form ("client", "chemical", ...).</summary>
        public virtual string Kind => GetType().Name.Substring(3).ToLowerInvariant();

        public override string ToString() => Name;
    }

    public class RcdClient : RcdSetupItem, IClient
    {
        public RcdClient(Guid id, string name) : base(id, name) { }
    }

    public class RcdFarm : RcdSetupItem, IFarm
    {
        public RcdFarm(Guid id, string name, IClient client) : base(id, name) => Client = client;
        public IClient Client { get; }
    }

    public class RcdField : RcdSetupItem, IField
    {
        public RcdField(Guid id, string name, IFarm farm, VariableNumber area) : base(id, name)
        {
            Farm = farm;
            Area = area;
        }

        public IFarm Farm { get; }
        public VariableNumber Area { get; }
    }

    public class RcdBrand : RcdSetupItem, IBrand
    {
        public RcdBrand(Guid id, string name) : base(id, name) { }
    }

    public class RcdTask : RcdSetupItem, ITask
    {
        public RcdTask(Guid id, string name) : base(id, name) { }
    }

    public class RcdFlag : RcdSetupItem, IFlag
    {
        public RcdFlag(Guid id, string name) : base(id, name) { }
    }

    public class RcdUserDefinedType : RcdSetupItem, IUserDefinedType
    {
        public RcdUserDefinedType(Guid id, string name) : base(id, name) { }
    }

    public class RcdProductType : RcdSetupItem, IProductType
    {
        public RcdProductType(Guid id, string name) : base(id, name) { }
    }

    public class RcdEquipmentType : RcdSetupItem, IEquipmentType
    {
        public RcdEquipmentType(Guid id, string name) : base(id, name) { }
    }

    public class RcdEquipmentModel : IEquipmentModel
    {
        public Guid ModelID { get; set; }
        public string Name { get; set; }
        public IEquipmentType MachineType { get; set; }
        public IEquipmentType ImplementType { get; set; }
    }

    public class RcdMachine : RcdSetupItem, IMachine
    {
        public RcdMachine(Guid id, string name, string serialNumber, IEquipmentModel model) : base(id, name)
        {
            SerialNumber = serialNumber ?? string.Empty;
            EquipmentModel = model;
        }

        public string SerialNumber { get; }
        public IEquipmentModel EquipmentModel { get; }
    }

    public class RcdProduct : RcdSetupItem, IProduct
    {
        public RcdProduct(Guid id, string name) : base(id, name) { }
        public MaterialClassification MaterialClassification { get; set; }
        public IBrand Brand { get; set; }
    }

    public class RcdCropVariety : RcdProduct, ICropVariety
    {
        public RcdCropVariety(Guid id, string name) : base(id, name) { }
        public ICrop Crop { get; set; }
        public override string Kind => "variety";
    }

    public class RcdChemical : RcdProduct, IChemical
    {
        public RcdChemical(Guid id, string name, IProductType type) : base(id, name) => ChemicalType = type;
        public IProductType ChemicalType { get; }
    }

    public class RcdFertilizer : RcdProduct, IFertilizer
    {
        public RcdFertilizer(Guid id, string name, IProductType type) : base(id, name) => FertilizerType = type;
        public IProductType FertilizerType { get; }
    }

    public class RcdProductMixCarrier : IProductMixCarrier
    {
        public RcdProductMixCarrier(IProduct product) => Product = product ?? throw new ArgumentNullException(nameof(product));
        public IProduct Product { get; }
    }

    public class RcdProductMixComponent : IProductMixComponent
    {
        public RcdProductMixComponent(IProduct product, VariableNumber solutionRate)
        {
            Product = product ?? throw new ArgumentNullException(nameof(product));
            SolutionRate = solutionRate ?? throw new ArgumentNullException(nameof(solutionRate));
        }

        public IProduct Product { get; }
        public VariableNumber SolutionRate { get; }
    }

    public class RcdProductMix : RcdProduct, IProductMix, IProductMixUse
    {
        public RcdProductMix(Guid id, string name, VariableNumber totalRate, IEnumerable<IProductMixComponent> components) : base(id, name)
        {
            TotalRate = totalRate;
            Components = (components ?? Enumerable.Empty<IProductMixComponent>()).ToList();
        }

        public VariableNumber TotalRate { get; }
        public VariableNumber SolutionRate => TotalRate;
        public IProductMixCarrier MixCarrier { get; set; }
        public IList<IProductMixComponent> Components { get; }
        public bool Locked { get; set; }
        public override string Kind => "mix";
    }

    public class RcdCrop : ICrop
    {
        public RcdCrop(int id, string name)
        {
            ID = id;
            Name = name;
        }

        public int ID { get; }
        public Guid HostID { get; set; }
        public string Name { get; set; }
        public bool Active { get; set; } = true;
        public DateTime LastModified { get; set; }
        public int LegacyTag { get; set; }
        public VariableNumber Weight { get; set; }
        public VariableNumber StandardPayableMoisture { get; set; }
        public IList<ICropVariety> Varieties { get; } = new List<ICropVariety>();

        public override string ToString() => Name;
    }

    public class RcdSetup : ISetup
    {
        public IList<IClient> Clients { get; } = new List<IClient>();
        public IList<IFarm> Farms { get; } = new List<IFarm>();
        public IList<IField> Fields { get; } = new List<IField>();
        public IList<ICrop> Crops { get; } = new List<ICrop>();
        public IList<IProduct> Products { get; } = new List<IProduct>();
        public IList<IFertilizer> Fertilizers { get; } = new List<IFertilizer>();
        public IList<IChemical> Chemicals { get; } = new List<IChemical>();
        public IList<IProductMix> ProductMixes { get; } = new List<IProductMix>();
        public IList<ITask> Tasks { get; } = new List<ITask>();
        public IList<IFlag> Flags { get; } = new List<IFlag>();
        public IList<IBrand> Brands { get; } = new List<IBrand>();
        public IList<IProductType> ChemicalTypes { get; } = new List<IProductType>();
        public IList<IProductType> FertilizerTypes { get; } = new List<IProductType>();
        public IEnumerable<IProductType> ProductTypes => ChemicalTypes.Concat(FertilizerTypes);
        public IList<IUserDefinedType> UserDefinedTypes { get; } = new List<IUserDefinedType>();
        public IList<IEquipmentType> ImplementTypes { get; set; } = new List<IEquipmentType>();
        public IList<IEquipmentType> MachineTypes { get; set; } = new List<IEquipmentType>();
        public IList<IMachine> Machines { get; } = new List<IMachine>();
        public IList<IMachine> Implements { get; } = new List<IMachine>();
        public IList<IEquipmentModel> ImplementModels => Implements.Select(i => i.EquipmentModel).Where(m => m != null).ToList();

        public IBrand FindBrand(Guid id) => Brands.FirstOrDefault(b => b.ID == id);

        public IFertilizer FindFertilizer(Guid id) => Fertilizers.FirstOrDefault(f => f.ID == id);

        public IChemical FindChemical(Guid id) => Chemicals.FirstOrDefault(c => c.ID == id);

        public ICropVariety FindCropVariety(Guid id) => Crops.SelectMany(c => c.Varieties).FirstOrDefault(v => v.ID == id);

        /// <summary>The product, fertilizer, chemical, mix or variety of that ID, or null.</summary>
        public IProduct FindProduct(Guid id)
        {
            return Products.Concat(Fertilizers).Concat(Chemicals).Concat(ProductMixes).Concat(Crops.SelectMany(c => c.Varieties)).FirstOrDefault(p => p.ID == id);
        }
    }
}
