// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager, the card components, products and sensors behind an op region's uses, and finding uses by them.
using System;
using System.Collections.Generic;
using System.Linq;
using TorraNor.FieldOps;

namespace TorraNor.LandeFen.CardManager
{
    public static class mpnCardUseResourceExtensions
    {
        public static mpnCardSensor CardSensor(this mpnSensorUseRow use)
        {
            return use?.Resource as mpnCardSensor;
        }

        /// <summary>The use of the first component that matches.</summary>
        public static mpnComponentUseRow FindByResource(this List<mpnComponentUseRow> uses, Func<mpnCardComponent, bool> match)
        {
            return uses.FirstOrDefault(u => u.Resource is mpnCardComponent component && match(component));
        }

        /// <summary>The use of the first product that matches.</summary>
        public static mpnProductUseRow FindByResource(this List<mpnProductUseRow> uses, Func<mpnCardProduct, bool> match)
        {
            return uses.FirstOrDefault(u => u.Resource is mpnCardProduct product && match(product));
        }

        /// <summary>The uses of the products that match.</summary>
        public static IEnumerable<mpnProductUseRow> AllByResource(this List<mpnProductUseRow> uses, Func<mpnCardProduct, bool> match)
        {
            return uses.Where(u => u.Resource is mpnCardProduct product && match(product)).ToList();
        }
    }
}
