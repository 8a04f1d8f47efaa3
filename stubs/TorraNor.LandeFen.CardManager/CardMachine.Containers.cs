// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager card machines, continued: containers within containers, the machine's
// source key, operator and diagnostics, identifier kinds, the source keys of products and operators, and sensors without a unit.
using System;
using System.Collections.Generic;
using System.Linq;
using TorraNor.Utilities;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManager
{
    public partial class mpnCardMachine
    {
        /// <summary>The card's key of the machine.</summary>
        public object SrcKey { get; set; }
        /// <summary>The operator the card names for the machine, or null.</summary>
        public mpnCardOperator Operator { get; set; }
        /// <summary>What the reader noted while making the machine.</summary>
        public mpnDiagnostics Diagnostics { get; } = new mpnDiagnostics();

        /// <summary>Every container, those within containers included.</summary>
        public IEnumerable<mpnCardContainer> AllContainers => Containers.SelectMany(c => c.SelfAndDescendants);
    }

    public partial class mpnCardMachineIdentifier
    {
        /// <summary>The machine's or implement's type ("Combine", "Sprayer").</summary>
        public string EquipmentType { get; set; }
        public string Model { get; set; }
    }

    public partial class mpnCardOperator
    {
        public string License { get; set; }
        /// <summary>The card's key of the operator.</summary>
        public object SrcKey { get; set; }
    }

    public partial class mpnCardProduct
    {
        /// <summary>The card's key of the product.</summary>
        public object SrcKey { get; set; }
    }

    public partial class mpnCardProducts
    {
        /// <summary>Whether the products are applied by sections side by side (none ahead of another); the reader says when not.</summary>
        public bool AreAllSectionsInline { get; set; } = true;
    }

    /// <summary>Containers by code.</summary>
    public class mpnCardContainers : List<mpnCardContainer>
    {
        /// <summary>Removes the container of that key (its code).</summary>
        public bool Remove(string key)
        {
            return RemoveAll(c => c.Key == key) > 0;
        }
    }

    public partial class mpnCardContainer
    {
        private mpnCardContainers _childContainers;

        /// <summary>The container's key: its code.</summary>
        public string Key => Code;
        /// <summary>The machine or container the container is in.</summary>
        public mpnFieldOpResource Parent { get; private set; }
        public mpnCardMachine Machine { get; private set; }
        /// <summary>The containers in this one; null when none.</summary>
        public mpnCardContainers ChildContainers => _childContainers?.Count > 0 ? _childContainers : null;
        /// <summary>The sensors that measure into this container; null when none.</summary>
        public List<mpnCardSensor> Sensors
        {
            get
            {
                List<mpnCardSensor> sensors = Machine?.AllSensors.Where(s => s.Container == this).ToList();
                return sensors?.Count > 0 ? sensors : null;
            }
        }

        internal override mpnCardMachine OwnerMachine => Machine;
        /// <summary>A container holds no components.</summary>
        internal override mpnCardComponents Children => null;
        internal IEnumerable<mpnCardContainer> SelfAndDescendants => new[] { this }.Concat((_childContainers ?? new mpnCardContainers()).SelectMany(c => c.SelfAndDescendants));

        /// <summary>The container of that code in the machine or container, added the first time.</summary>
        public static mpnCardContainer GetContainer(mpnFieldOpResource parent, mpnCardProduct product, string name, string code)
        {
            if (parent is mpnCardMachine machine)
                return GetContainer(machine, product, name, code);
            var owner = (mpnCardContainer)parent;
            owner._childContainers ??= new mpnCardContainers();
            mpnCardContainer container = owner._childContainers.FirstOrDefault(c => c.Code == code);
            if (container == null)
            {
                container = new mpnCardContainer(product, name, code) { Parent = owner, Machine = owner.Machine };
                owner._childContainers.Add(container);
            }
            return container;
        }
    }

    public partial class mpnCardSensor
    {
        /// <summary>As the form with a unit, of no unit (Custom).</summary>
        public static mpnCardSensor GetCardSensor(mpnCardComponent component, mpnCardContainer container, string name, string code, string classification)
        {
            return GetCardSensor(component, container, name, code, classification, mpnUnits.Custom);
        }
    }
}
