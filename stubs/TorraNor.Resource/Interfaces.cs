// Stand-in for the LandeFen host: TorraNor.Resource.Interfaces, the resource types and the domain interfaces (business, farm, field, crop zone) of the resource rows.
using System;
using TorraNor.Resource.Data;

namespace TorraNor.Resource.Interfaces
{
    public enum mpnResourceType
    {
        Business,
        Farm,
        Field,
        CropZone,
    }
}

namespace TorraNor.Resource.Interfaces.Domains
{
    /// <summary>A place of the resource tree: a business, farm, field or crop zone.</summary>
    public interface ImpnDomain
    {
        Guid Key { get; }
        TorraNor.Resource.Interfaces.mpnResourceType ResourceType { get; }
        /// <summary>The domain above this one; null for a business.</summary>
        ImpnDomain Parent { get; }
    }

    public interface ImpnField : ImpnDomain
    {
    }

    public interface ImpnCropZone : ImpnDomain
    {
    }

    public interface ImpnDomainRow : ImpnDomain
    {
        ImpnDomainRow ParentRow { get; }
        /// <summary>The boundary, or null when the domain has none.</summary>
        mpnResourceDataSet.BoundaryRow Boundary { get; }
        /// <summary>The row above this one; null for a business.</summary>
        new ImpnDomainRow Parent => ParentRow;
    }

    public interface ImpnFieldRow : ImpnField, ImpnDomainRow
    {
    }

    public interface ImpnCropZoneRow : ImpnCropZone, ImpnDomainRow
    {
        /// <summary>The key of the business crop year (the season) of the crop zone; empty when none.</summary>
        Guid CropYearKey { get; }
    }
}
