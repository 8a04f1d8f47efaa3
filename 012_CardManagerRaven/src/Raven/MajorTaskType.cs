/*
 * The major task kinds a card reader can be created for.
 */
namespace TorraNor.LandeFen.CardManagers.Raven
{
    public enum MajorTaskType
    {
        None,
        Application,
        GrainHarvest
    }
}
