/*
 * Numbers major task kinds; None is zero, the default for unset values.
 */
namespace TorraNor.LandeFen.CardManagers.Deere
{
	public enum MajorTaskType
	{
		None=0,
		Application = 1,
		GrainHarvest = 2,
		ForageHarvest = 3,
		CottonHarvest = 4,

	}
}
