using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
    public abstract partial class BaseCardManager
    {
        /// <summary>The reader of this manager's field operations on the card.</summary>
        protected abstract FieldOpsCardReader CreateCardCore(string baseFolder, mpnCardOptions options);
    }
}
