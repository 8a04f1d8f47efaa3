/*
 * Enumerates target units with None first; the members take the default sequential values starting
 * at zero.
 */
namespace TorraNor.LandeFen.CardManagers.AgLeader
{
    /// <summary> Implements Enumeration AL_TGTUnit</summary>
    public enum TGTUnits
    {
        AL_TGTUnits_None,
        AL_TGTUnits_Seeds,
        AL_TGTUnits_Lbs,
        AL_TGTUnits_Gals,
        AL_TGTUnits_Qts,
        AL_TGTUnits_Pts,
        AL_TGTUnits_Ozs,
        AL_TGTUnits_Tons
    }
}
