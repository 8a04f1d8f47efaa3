// Stand-in for the LandeFen host: TorraNor.LandeFen.CardManager.mpnVRAExportResourceTypes, the kinds of resources a setup card writer is asked to write.
using System;

namespace TorraNor.LandeFen.CardManager
{
    [Flags]
    public enum mpnVRAExportResourceTypes
    {
        Domains = 1,
        Products = 2,
        Operator = 4,
        AgChem = 8,
        Variety = 16,
        Applicant = 32,
        Planter = 64,
        Fertilizer = 128,
        Setup = Domains,
        PrescribedProducts = Products,
        AssociatedProducts = Products,
        ProductMixes = Products,
        Operators = Operator,
        Domain = Domains,
        RunnableProducts = Products,
        CustomerFieldFarm = Domains,
        ProductAssignment = Products,
    }
}
