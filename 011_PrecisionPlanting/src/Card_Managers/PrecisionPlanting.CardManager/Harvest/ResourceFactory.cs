using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.PrecisionPlanting
{
    /// <summary>
    /// The machines, products and implements of a 20|20 Gen 3 card. The Precision Planting plugin gives its data in ADAPT's
    /// own representations (the planter at depth 0, its row units below, vrSeedRateSeedsActual, dtRecordingStatus...), which
    /// the ADAPT resource factory maps as they are; the card's own mends go here.
    /// </summary>
    public class ResourceFactory : ADAPTResourceFactory
    {
    }
}
