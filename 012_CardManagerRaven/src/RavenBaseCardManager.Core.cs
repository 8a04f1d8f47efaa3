using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.Raven
{
    public abstract partial class RavenBaseCardManager
    {
        /// <summary>Creates the manager's reader of the card folder; GetFieldOpsCardReader keeps it when it finds data.</summary>
        protected abstract ADVBaseCardReader CreateCardCore(string baseFolder, mpnCardOptions options);
    }
}
