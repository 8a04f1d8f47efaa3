/*
 * Numbers three kinds of field operation file from one, so default zero names none.
 */
namespace TorraNor.LandeFen.CardManagers.Deere
{
    public enum FieldOperationsFileType
    {
        Harvest = 1,

        Application = 2,

        Tillage = 3
    }
}
