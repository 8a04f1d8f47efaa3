/*
 * For harvesting operations that log no wet-mass flow, adds a derived grain-flow value to sections
 * from whichever yield reading they have. Wet mass is preferred and derived as timed. Wet mass per
 * area is used only when no section has wet mass, and it is derived by area. Other operation types
 * keep the sections the base constructor built.
 */
using System.Linq;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using AgGateway.ADAPT.ApplicationDataModel.Common;
using TorraNor.LandeFen.CardManager;

namespace TorraNor.LandeFen.CardManagers.AdaptADM
{
    public class AdaptADMImplement : ADAPTImplement
    {
        public AdaptADMImplement(Catalog catalog, OperationData operation, string machineName) : base(catalog, operation, machineName)
        {
            if (operation.OperationType == OperationTypeEnum.Harvesting)
            {
                // Derivation runs only when no section has the flow code, so a flow reading on any
                // one section stops it for all of them.
                if (!Sections.Any(s => s.FCDData.ContainsKey("vrYieldWetMassFlow")))
                {
                    if (Sections.Any(s => s.FCDData.ContainsKey("vrYieldWetMass")))
                    {
                        // Only sections that carry this code get derived data; the rest are left
                        // as they are.
                        var sections = Sections.Where(s => s.FCDData.ContainsKey("vrYieldWetMass"));

                        foreach (ADAPTSection s in sections)
                        {
                            ADAPTDerivedData d = new ADAPTDerivedData("DerivedGrainFlow", (NumericWorkingData)s.FCDData["vrYieldWetMass"], ADAPTDerivedData.DerivationType.Timed, "GrainFlow");

                            s.DerivedData.Add(d);
                        }
                    }
                    else if (Sections.Any(s => s.FCDData.ContainsKey("vrYieldWetMassPerArea")))
                    {
                        var sections = Sections.Where(s => s.FCDData.ContainsKey("vrYieldWetMassPerArea"));

                        foreach (ADAPTSection s in sections)
                        {
                            ADAPTDerivedData d = new ADAPTDerivedData("DerivedGrainFlow", (NumericWorkingData)s.FCDData["vrYieldWetMassPerArea"], ADAPTDerivedData.DerivationType.Area, "GrainFlow");

                            s.DerivedData.Add(d);
                        }
                    }
                }
            }
        }
    }
}
