using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.Climate
{
    /// <summary>
    /// The machines, products and implements of a Climate card. The Climate plugin gives its data in ADAPT's own
    /// representations (vrSeedRateSeedsActual, vrYieldWetMassFlow, dtRecordingStatus...), which the ADAPT resource factory
    /// maps as they are; the card's own mends go here.
    /// </summary>
    public class ResourceFactory : ADAPTResourceFactory
    {
    }
}
