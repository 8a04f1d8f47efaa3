/*
 * Groups a section, an equipment element and a meter that belong together, as three public fields
 * set by the constructor.
 */
using JohnDeere.EIC.Models.RCD.Log;

namespace TorraNor.LandeFen.CardManagers.Deere
{
	internal class GSSectionMeter
	{
		public ISection Section;
		public IEquipmentElement Element;
		public IMeter Meter;

		public GSSectionMeter(ISection section, IEquipmentElement element, IMeter meter)
		{
			Section = section;
			Element = element;
			Meter = meter;
		}
	}
}
