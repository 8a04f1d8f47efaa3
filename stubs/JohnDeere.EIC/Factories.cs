// Stand-in for Deere's proprietary EIC SDK: JohnDeere.EIC.ModelsImpl.Factories, the model factories of a card folder. A GreenStar 2
// card keeps its setup and logs (*.fdl with *.fdd) in "RCD"; a GreenStar 3 card in "GS3_2630/Profiles/<profile>/RCD/EIC" (logs
// below it, as in "Data"); a GreenStar 1 (GSD) card keeps *.gsd files anywhere below its folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Enums;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.ModelsImpl.DataModels;
using JohnDeere.EIC.ModelsImpl.DataModels.GSD4.GSD;
using JohnDeere.EIC.ModelsImpl.DataModels.RCD.Displays.Common;
using JohnDeere.RepresentationSystem;

namespace JohnDeere.EIC.ModelsImpl.Factories
{
    public enum TargetStreamType
    {
        Log,
        FieldFlags,
        GSY16,
    }

    /// <summary>The streams of a card.</summary>
    public class CardModel
    {
        private readonly Func<TargetStreamType, IEnumerable<IRcdStream>> _streams;

        internal CardModel(Func<TargetStreamType, IEnumerable<IRcdStream>> streams) => _streams = streams;

        public IEnumerable<IRcdStream> GetStreams(TargetStreamType type) => _streams(type);
    }

    /// <summary>The model of a GreenStar 2 or 3 card: its setup and log streams, and the setup and export items a writer makes.</summary>
    public abstract class RcdModelFactory
    {
        protected RcdModelFactory(string cardPath, Guid hostID)
        {
            CardPath = cardPath;
            HostID = hostID;
        }

        public string CardPath { get; }
        public Guid HostID { get; }

        /// <summary>The folder of the setup, the global.ver and (below it) the logs.</summary>
        public abstract string SetupFolder { get; }

        public CardModel CreateCardModel()
        {
            return new CardModel(type =>
            {
                switch (type)
                {
                    case TargetStreamType.Log:
                        return Directory.Exists(SetupFolder)
                            ? Directory.GetFiles(SetupFolder, "*.fdl", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).Select(f => new RCDLogFile(f, CardPath)).ToList()
                            : new List<RCDLogFile>();
                    case TargetStreamType.FieldFlags:
                        return new List<IFieldFlagStream>();
                    default:
                        return null;
                }
            });
        }

        public ISetupStream CreateSetupStream() => new RcdSetupStream(SetupFolder, HostID);

        public ISetup CreateSetup() => new RcdSetup();

        private static T Stamp<T>(T item) where T : RcdSetupItem
        {
            item.LastModified = DateTime.UtcNow;
            return item;
        }

        public IClient CreateClient(Guid id, string name) => Stamp(new RcdClient(id, name));

        public IFarm CreateFarm(Guid id, string name, IClient client) => Stamp(new RcdFarm(id, name, client));

        public IField CreateField(Guid id, string name, IFarm farm, VariableNumber area) => Stamp(new RcdField(id, name, farm, area));

        public IBrand CreateBrand(Guid id, string name) => Stamp(new RcdBrand(id, name));

        public ITask CreateTask(Guid id, string name) => Stamp(new RcdTask(id, name));

        public IFlag CreateFlag(Guid id, string name) => Stamp(new RcdFlag(id, name));

        public ICrop CreateCrop(int gs2CropID, string name) => new RcdCrop(gs2CropID, name);

        public ICropVariety CreateCropVariety(Guid id, string name) => Stamp(new RcdCropVariety(id, name));

        public IFertilizer CreateFertilizer(Guid id, string name, IProductType type) => Stamp(new RcdFertilizer(id, name, type));

        public IChemical CreateChemical(Guid id, string name, IProductType type) => Stamp(new RcdChemical(id, name, type));

        public IProductType CreateFertilizerType(Guid id, string name) => Stamp(new RcdProductType(id, name));

        public IProductMixCarrier CreateProductMixCarrier(IProduct product) => new RcdProductMixCarrier(product);

        public IProductMixComponent CreateProductMixComponent(IProduct product, VariableNumber solutionRate) => new RcdProductMixComponent(product, solutionRate);

        public IProductMix CreateProductMix(Guid id, string name, VariableNumber totalRate, IEnumerable<IProductMixComponent> components) => Stamp(new RcdProductMix(id, name, totalRate, components));

        public IMBR CreateMBR(double north, double south, double east, double west) => new RcdMBR(north, south, east, west);

        public IBoundary CreateBoundary(BoundaryType type, Guid domainID, IMBR mbr) => new RcdBoundary(type, domainID, mbr);

        /// <summary>The attributes of a boundary's ring; the plain form does not keep whether it is the exterior one.</summary>
        public IBoundaryAttribute CreateBoundaryAttribute(bool isExterior) => new RcdBoundaryAttribute();

        public IFieldExportStream CreateFieldExportStream(Guid fieldID) => new RcdFieldExportStream(SetupFolder, fieldID);

        public IFieldExportStream CreateFieldImportExportStream(IField field) => new RcdFieldExportStream(SetupFolder, field.ID);

        public IPrescriptionLayer CreateRxLayer(Guid id, string name, Guid fieldID, IMBR mbr) => new RcdPrescriptionLayer(id, name, fieldID, mbr);

        public IPrescriptionData CreateRxData(string dataValue, Guid productID, PrescriptionType type) => new RcdPrescriptionData(dataValue, productID, type);

        public IVarietyData CreateVarietyData(IDictionary<Guid, byte> varieties) => new RcdVarietyData(varieties);

        public IVarietyLocatorLayer CreateVarietyLocatorLayer(IMBR mbr, IVarietyData data) => new RcdVarietyLocatorLayer(mbr, data);

        private static IList<T> OutOfBox<T>(string kind, Func<Guid, string, T> create, params string[] names) =>
            names.Select(n => create(PlainForm.IdOf(kind + ":" + n), n)).ToList();

        public IList<IEquipmentType> CreateOutOfBoxImplementTypes() =>
            OutOfBox<IEquipmentType>("implementType", (id, n) => Stamp(new RcdEquipmentType(id, n)), "Planter", "Seeder", "Sprayer", "Spreader", "Tillage", "Harvest Platform");

        public IList<IEquipmentType> CreateOutOfBoxMachineTypes() =>
            OutOfBox<IEquipmentType>("machineType", (id, n) => Stamp(new RcdEquipmentType(id, n)), "Tractor", "Combine", "Cotton Picker", "Forage Harvester", "Self-Propelled Sprayer");

        public IEnumerable<IProductType> CreateOutOfBoxChemicalTypes() =>
            OutOfBox<IProductType>("chemicalType", (id, n) => Stamp(new RcdProductType(id, n)), "Additive", "Carrier", "Fungicide", "Growth Regulator", "Herbicide", "Insecticide", "Nitrogen Stabilizer");

        public IUserDefinedType CreateOutOfBoxTillageType(bool active) => Stamp(new RcdUserDefinedType(PlainForm.IdOf("userDefinedType:Tillage Type"), "Tillage Type") { Active = active });

        public IUserDefinedType CreateOutOfBoxTillagePractice(bool active) => Stamp(new RcdUserDefinedType(PlainForm.IdOf("userDefinedType:Tillage Practice"), "Tillage Practice") { Active = active });

        /// <summary>The folder itself when it is named <paramref name="name"/>, else its subfolder of that name.</summary>
        protected static string Under(string folder, string name) =>
            string.Equals(Path.GetFileName(folder.TrimEnd('/', '\\')), name, StringComparison.OrdinalIgnoreCase) ? folder : Path.Combine(folder, name);
    }

    /// <summary>A card of profiles: each profile has its own setup and logs.</summary>
    public abstract class RcdProfileModelFactory : RcdModelFactory
    {
        protected RcdProfileModelFactory(string cardPath, Guid hostID)
            : base(cardPath, hostID)
        {
        }

        public abstract IList<string> AvailableProfiles { get; }
        public string SelectedProfile { get; private set; }

        public void SelectProfile(string profile) => SelectProfile(profile, false);

        /// <summary>Selects the profile, made when <paramref name="create"/> and it is not on the card.</summary>
        public void SelectProfile(string profile, bool create)
        {
            if (!create && !AvailableProfiles.Contains(profile))
                throw new ArgumentException($"No profile '{profile}' on the card", nameof(profile));
            SelectedProfile = profile;
            if (create)
                Directory.CreateDirectory(SetupFolder);
        }
    }

    public class GS2ModelFactory : RcdModelFactory
    {
        private GS2ModelFactory(string cardPath, Guid hostID)
            : base(cardPath, hostID)
        {
        }

        public override string SetupFolder => Under(CardPath, "RCD");

        public static GS2ModelFactory Create(string cardPath, Guid hostID) => new GS2ModelFactory(cardPath, hostID);

        /// <summary>The factory of the card; the flags (read only, import on demand) change nothing here.</summary>
        public static GS2ModelFactory Create(string cardPath, Guid hostID, bool readOnly, bool importOnDemand) => new GS2ModelFactory(cardPath, hostID);
    }

    public class GS3ModelFactory : RcdProfileModelFactory
    {
        private GS3ModelFactory(string cardPath, Guid hostID)
            : base(cardPath, hostID)
        {
        }

        private string ProfilesFolder => Path.Combine(Under(CardPath, "GS3_2630"), "Profiles");

        public override IList<string> AvailableProfiles =>
            Directory.Exists(ProfilesFolder) ? Directory.GetDirectories(ProfilesFolder).Where(p => Directory.Exists(Path.Combine(p, "RCD", "EIC"))).Select(Path.GetFileName).OrderBy(p => p, StringComparer.Ordinal).ToList() : new List<string>();

        public override string SetupFolder => Path.Combine(ProfilesFolder, SelectedProfile ?? "Default", "RCD", "EIC");

        public static GS3ModelFactory Create(string cardPath, Guid hostID, bool readOnly, bool importOnDemand) => new GS3ModelFactory(cardPath, hostID);
    }

    /// <summary>The model of a GreenStar 1 card: a GSD stream for each *.gsd file below its folder.</summary>
    public class GSD4ModelFactory
    {
        private GSD4ModelFactory(string cardPath) => CardPath = cardPath;

        public string CardPath { get; }

        public static GSD4ModelFactory Create(string cardPath, Guid hostID, bool readOnly, bool importOnDemand) => new GSD4ModelFactory(cardPath);

        public CardModel CreateModel()
        {
            return new CardModel(type => type != TargetStreamType.GSY16 || !Directory.Exists(CardPath)
                ? new List<GSDStream>()
                : Directory.GetFiles(CardPath, "*.gsd", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).Select(f => new GSDStream(f)).ToList());
        }
    }
}
