/*
 * Returns an implement's sections at one depth, ordered by Order, keeping only those that carry
 * FCD data; sections with an empty FCDData are dropped.
 */
using System.Collections.Generic;
using System.Linq;
using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.Deere
{
    public class GS4ResourceFactory : DeereADAPTResourceFactory
    {
        protected override IEnumerable<ADAPTSection> GetSectionsAtDepth(ADAPTImplement adaptMachine, int depth)
        {
            return adaptMachine.Sections
                .Where(s => s.Depth == depth && s.FCDData.Any())
                .OrderBy(s => s.Order);
        }
    }
}
