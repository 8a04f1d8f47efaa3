using TorraNor.LandeFen.CardManager;
using TorraNor.Resource.Data;

namespace TorraNor.LandeFen.CardManagers.Deere {
    public abstract partial class GSBaseCardManager {
        /// <summary>The manager's reader of the card in the folder.</summary>
        protected abstract GSBaseCardReader GetCardReaderCore(string baseFolder, mpnCardOptions options);

        /// <summary>The manager's writer; the managers that write no cards have none.</summary>
        protected virtual GSCardWriter GetCardWriterCore(string baseFolder, mpnResourceDataSet resources, mpnProductDataSet productDataSet, mpnVRAWriterConfiguration configuration) {
            return null;
        }
    }
}
