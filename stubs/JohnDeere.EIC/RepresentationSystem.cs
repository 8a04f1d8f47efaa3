// Stand-in for Deere's proprietary JohnDeere.RepresentationSystem (part of the EIC SDK): representations ("vr..." variable
// representations of numbers, "dt..." defined types whose members are "dti..."), their values, and the logged columns of them.
using System;
using System.Collections.Generic;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.UnitSystem;

namespace JohnDeere.RepresentationSystem
{
    public class Representation
    {
        public Representation(string domainID, int domainTag = 0, string name = null)
        {
            DomainID = domainID;
            DomainTag = domainTag;
            Name = name ?? domainID;
        }

        /// <summary>The representation's code, such as "vrYieldWetMass" or "dtiHarvest".</summary>
        public string DomainID { get; }
        public int DomainTag { get; }
        public string Name { get; }

        public override string ToString() => DomainID;
    }

    /// <summary>A member of a defined type ("dtiHarvest" of "dtOperationClass"); one instance per code, so members compare by reference.</summary>
    public class EnumerationMember : Representation
    {
        private static readonly Dictionary<string, EnumerationMember> _members = new Dictionary<string, EnumerationMember>();

        private EnumerationMember(string domainID, int domainTag, string name)
            : base(domainID, domainTag, name)
        {
        }

        /// <summary>The member of that code.</summary>
        public static EnumerationMember Get(string domainID, int domainTag = 0, string name = null)
        {
            lock (_members)
            {
                if (!_members.TryGetValue(domainID, out EnumerationMember member))
                    _members[domainID] = member = new EnumerationMember(domainID, domainTag, name ?? (domainID.StartsWith("dti") ? domainID.Substring(3) : domainID));
                return member;
            }
        }
    }

    public class DefinedRepresentation : Representation
    {
        public DefinedRepresentation(string domainID, int domainTag, params EnumerationMember[] members)
            : base(domainID, domainTag)
        {
            foreach (EnumerationMember member in members)
                EnumerationMembers[member.DomainTag] = member;
        }

        /// <summary>The members by tag.</summary>
        public Dictionary<int, EnumerationMember> EnumerationMembers { get; } = new Dictionary<int, EnumerationMember>();
    }

    /// <summary>The defined types the stand-in knows by tag: 1028, the signal type a boundary was recorded with.</summary>
    public class RepresentationManager
    {
        public static RepresentationManager Instance { get; } = new RepresentationManager();

        public Dictionary<int, Representation> Representations { get; } = new Dictionary<int, Representation>
        {
            [1028] = new DefinedRepresentation("dtSignalType", 1028, EnumerationMember.Get("dtiSignalTypeRTK", 5131)),
        };
    }

    /// <summary>A value of a defined type: one of its members.</summary>
    public class DefinedTypeValue
    {
        public DefinedTypeValue(DefinedRepresentation representation, EnumerationMember member)
        {
            Representation = representation;
            EnumerationMember = member;
        }

        /// <summary>The value of a member known by code.</summary>
        public DefinedTypeValue(string memberDomainID)
            : this(null, EnumerationMember.Get(memberDomainID))
        {
        }

        public DefinedRepresentation Representation { get; }
        public EnumerationMember EnumerationMember { get; }

        public override string ToString() => EnumerationMember.DomainID;
    }

    /// <summary>A number of a variable representation ("vrReportedFieldArea" in ac).</summary>
    public class VariableNumber : BaseNumber
    {
        public VariableNumber(string representationDomainID, BaseNumber number)
            : base(number.SourceValue, number.SourceUnitOfMeasure)
        {
            Representation = new Representation(representationDomainID);
        }

        public Representation Representation { get; }
    }

    /// <summary>A logged column of a representation: <see cref="Value"/> is its value at the layer's current shape.</summary>
    public class VariableRepresentationColumn
    {
        private readonly Func<ISpatialValue> _value;

        public VariableRepresentationColumn(string representationDomainID, string unitDomainID, Func<ISpatialValue> value)
        {
            RepresentationDomainId = representationDomainID;
            SourceUnitOfMeasureDomainId = unitDomainID;
            _value = value;
        }

        public string RepresentationDomainId { get; }
        /// <summary>Null for a defined type.</summary>
        public string SourceUnitOfMeasureDomainId { get; }
        public ISpatialValue Value => _value();
    }
}
