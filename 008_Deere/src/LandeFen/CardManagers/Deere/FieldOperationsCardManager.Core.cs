using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    public abstract partial class FieldOperationsCardManager
    {
        /// <summary>The reader of this manager's field operations on the card.</summary>
        protected abstract FieldOperationsCardReader CreateCardCore(string baseFolder, mpnCardOptions options);
    }
}
