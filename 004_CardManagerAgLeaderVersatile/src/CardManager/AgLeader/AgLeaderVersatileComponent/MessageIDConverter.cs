/*
 * Maps an AgLVMessageID to a dimension type and a scale factor, then uses that mapping to turn raw
 * values into numbers, text and labels. GetConversionValues is the one lookup table. It branches
 * first on MessageType (Tgt, Act or Legacy), then on DDIValue for Tgt and Act or on
 * MessageValueType for Legacy. When nothing matches, it falls back to Dimensionless with factor
 * 1.0. Every value method calls it first, multiplies the raw value by the factor, and passes the
 * product and the dimension type to a UnitsConverter method. GetDescription keeps its own label
 * table, with a fallback to the id's ToString and an element suffix. The class holds no fields, so
 * its methods can be called in any order.
 */
using AgLeader.VersaComponent.BaseTypes;
using System;

namespace TorraNor.LandeFen.CardManagers.AgLeaderVersatile
{
    /// <summary>
    /// Static with no fields; each method works only from its arguments and the UnitsConverter
    /// calls it makes, so callers need no setup or instance.
    /// </summary>
    public static class MessageIDConverter
    {
        /// <summary>
        ///  Handles conversions from
        ///  ints to unit values
        /// </summary>
        public static void GetConversionValues(AgLVMessageID msgID, out UnitsConverter.DimensionType dimType, out double scaleFactor)
        {
            // Both defaults are set before any branch, so the out parameters are always assigned
            // as C# requires. An unknown MessageType, an unlisted DDIValue or an unlisted
            // MessageValueType therefore leaves the value unscaled: a raw 42 stays 42 and is
            // reported as Dimensionless.
            dimType = UnitsConverter.DimensionType.Dimensionless;
            scaleFactor = 1.0;

            // Tgt and Act ids share DDI numbers but not factors. This branch mostly moves raw
            // values by powers of ten, while the Act branch mostly keeps 1.0. For example, DDI 51
            // gets 0.001 here and 1.0 under Act.
            if (msgID.MessageType == AgLVMessageIDType.Tgt)
            {
                // Cases match DDIValue exactly. Each neighbouring pair (1 and 2, 6 and 7, 11 and
                // 12, and so on up to 77 and 78) carries the same dimension and factor here, so a
                // change to one member of a pair leaves the other as it was.
                switch (msgID.DDIValue)
                {
                    case 1:     //VolumePerAreaTgtVRC
                        dimType = UnitsConverter.DimensionType.VolumeLiquidPerArea; //m^3/m^2
                        // Worked example: a raw 25000 times 0.0001 gives 2.5, reported as
                        // VolumeLiquidPerArea.
                        scaleFactor = 1.0 / 10000.0;
                        break;
                    case 2: //VolumePerAreaActVRC
                        dimType = UnitsConverter.DimensionType.VolumeLiquidPerArea; //m^3/m^2
                        scaleFactor = 1.0 / 10000.0;
                        break;
                    case 6:     //MassPerAreaTgtVRC
                        dimType = UnitsConverter.DimensionType.MassPerArea; //kilograms per square meter
                        // Mass per area divides by 100 rather than 10000: a raw 450 becomes 4.5.
                        scaleFactor = 1.0 / 100.0;
                        break;
                    case 7: //MassPerAreaActVRC
                        dimType = UnitsConverter.DimensionType.MassPerArea; //kilograms per square meter
                        scaleFactor = 1.0 / 100.0;
                        break;
                    case 11:    //SeedCountPerAreaTgtVRC
                        dimType = UnitsConverter.DimensionType.SeedCountPerArea;
                        // This factor multiplies rather than divides: a raw 3200 becomes 32000 in
                        // SeedCountPerArea.
                        scaleFactor = 10.0;
                        break;
                    case 12:    //SeedCountPerAreaActVRC
                        dimType = UnitsConverter.DimensionType.SeedCountPerArea;
                        scaleFactor = 10.0;
                        break;
                    case 36:    //VolumePerTimeTgtVRC
                        dimType = UnitsConverter.DimensionType.VolumePerTime; //m^3/s
                        // Factor 1e-6: a raw 2500000 becomes 2.5 in VolumePerTime. The
                        // mass-per-time DDIs 41 and 42 below use the same factor.
                        scaleFactor = 1.0 / 1000000.0;
                        break;
                    case 37:    //VolumePerTimeActVRC
                        dimType = UnitsConverter.DimensionType.VolumePerTime; //m^3/s
                        scaleFactor = 1.0 / 1000000.0;
                        break;
                    case 41:    //MassPerTimeTgtVRC
                        dimType = UnitsConverter.DimensionType.MassPerTime; //kg/s
                        scaleFactor = 1.0 / 1000000.0;
                        break;
                    case 42:    //MassPerTimeActVRC
                        dimType = UnitsConverter.DimensionType.MassPerTime; //kg/s
                        scaleFactor = 1.0 / 1000000.0;
                        break;
                    case 46:    //SeedCountPerTimeTgtVRC
                        dimType = UnitsConverter.DimensionType.SeedCountPerTime;
                        // Count per time multiplies by 1000, so a raw 12 becomes 12000 in
                        // SeedCountPerTime.
                        scaleFactor = 1000.0;
                        break;
                    case 47:    //SeedCountPerTimeActVRC
                        dimType = UnitsConverter.DimensionType.SeedCountPerTime;
                        scaleFactor = 1000.0;
                        break;
                    case 51:    //TillageDepthTgtVRC
                        dimType = UnitsConverter.DimensionType.Length; //m
                        // A raw 75 becomes 0.075 in Length. All six depth and height DDIs in this
                        // branch (51, 52, 56, 57, 61, 62) use this same pair.
                        scaleFactor = 1.0 / 1000.0;
                        break;
                    case 52:    //TillageDepthActVRC
                        dimType = UnitsConverter.DimensionType.Length; //m
                        scaleFactor = 1.0 / 1000.0;
                        break;
                    case 56:    //SeedingDepthTgtVRC
                        dimType = UnitsConverter.DimensionType.Length; //m
                        scaleFactor = 1.0 / 1000.0;
                        break;
                    case 57:    //SeedingDepthActVRC
                        dimType = UnitsConverter.DimensionType.Length; //m
                        scaleFactor = 1.0 / 1000.0;
                        break;
                    case 61:    //HeightTgtVRC
                        dimType = UnitsConverter.DimensionType.Length; //m
                        scaleFactor = 1.0 / 1000.0;
                        break;
                    case 62:    //HeightActVRC
                        dimType = UnitsConverter.DimensionType.Length; //m
                        scaleFactor = 1.0 / 1000.0;
                        break;
                    case 71:    //VolumeContentTgtVRC
                        dimType = UnitsConverter.DimensionType.VolumeLiquid; //m^3
                        // A raw 1500 becomes 1.5 in VolumeLiquid. DDI 80 below reports the same
                        // dimension but keeps factor 1.0, so equal raw numbers for 71 and 80 give
                        // results a thousandfold apart.
                        scaleFactor = 1.0 / 1000.0;
                        break;
                    case 72:    //VolumeContentActVRC
                        dimType = UnitsConverter.DimensionType.VolumeLiquid; //m^3
                        scaleFactor = 1.0 / 1000.0;
                        break;
                    case 74:    //MassContentTgtVRC
                        dimType = UnitsConverter.DimensionType.Mass; //kg
                        // A raw 2000 becomes 2.0 in Mass. DDIs 81 and 90 also report Mass but pass
                        // their values through at 1.0.
                        scaleFactor = 1.0 / 1000.0;
                        break;
                    case 75:    //MassContentActVRC
                        dimType = UnitsConverter.DimensionType.Mass; //kg
                        scaleFactor = 1.0 / 1000.0;
                        break;
                    case 77:    //CountContentTgtVRC
                        // The count content DDIs 77 and 78 are Dimensionless, while
                        // ApplicationCount (82) and Count (91) use SeedCount. UnitsConverter
                        // therefore receives them under different dimension types even though all
                        // four keep factor 1.0.
                        dimType = UnitsConverter.DimensionType.Dimensionless;
                        scaleFactor = 1.0;
                        break;
                    case 78:    //CountContentActVRC
                        dimType = UnitsConverter.DimensionType.Dimensionless;
                        scaleFactor = 1.0;
                        break;
                    case 80:    //ApplicationVolumeVRC
                        dimType = UnitsConverter.DimensionType.VolumeLiquid; //m^3
                        // From 80 through 91, most factors are 1.0 and raw values pass straight
                        // through. DDIs 83, 84, 86 and 87 are the only ones in that range that
                        // scale.
                        scaleFactor = 1.0;
                        break;
                    case 81:    //ApplicationMassVRC
                        dimType = UnitsConverter.DimensionType.Mass; //kg
                        scaleFactor = 1.0;
                        break;
                    case 82:    //ApplicationCountVRC
                        dimType = UnitsConverter.DimensionType.SeedCount;
                        scaleFactor = 1.0;
                        break;
                    case 83:    //VolumeContentYieldVRC
                        dimType = UnitsConverter.DimensionType.VolumePerArea;
                        // 1.0*10.0 evaluates to 10.0, so a raw 7 becomes 70. This is the only
                        // VolumePerArea case in the Tgt branch, and it multiplies while the
                        // neighbouring mass yield (84) divides by 100.
                        scaleFactor = 1.0*10.0;
                        break;
                    case 84:    //MassContentYieldVRC
                        dimType = UnitsConverter.DimensionType.MassPerArea;
                        scaleFactor = 1.0 /100.0;
                        break;
                    case 86:    //VolumeContentFlowVRC
                        // VolumeLiquidPerTime with factor 0.001: a raw 500 becomes 0.5. The
                        // volume-per-time DDIs 36 and 37 use VolumePerTime and 1e-6 instead, so
                        // this dimension and factor pair is unique to 86.
                        dimType = UnitsConverter.DimensionType.VolumeLiquidPerTime;
                        scaleFactor = 1.0 / 1000.0;
                        break;
                    case 87:    //MassContentFlowVRC
                        // Mass flow shares dimension and factor with DDIs 41 and 42, so a raw
                        // 4000000 becomes 4.0 in MassPerTime.
                        dimType = UnitsConverter.DimensionType.MassPerTime;
                        scaleFactor = 1.0 / 1000000.0;
                        break;
                    case 88:    //CountContentFlowVRC
                        // Count flow stays at 1.0, unlike the count-per-time DDIs 46 and 47, which
                        // multiply by 1000 under the same SeedCountPerTime dimension.
                        dimType = UnitsConverter.DimensionType.SeedCountPerTime;
                        scaleFactor = 1.0;
                        break;
                    case 89:    //VolumeVRC
                        dimType = UnitsConverter.DimensionType.Volume;
                        scaleFactor = 1.0;
                        break;
                    case 90:    //MassVRC
                        dimType = UnitsConverter.DimensionType.Mass;
                        scaleFactor = 1.0;
                        break;
                    case 91:    //CountVRC
                        dimType = UnitsConverter.DimensionType.SeedCount;
                        scaleFactor = 1.0;
                        break;
                    case 99:    //GrainMoistureActVRC
                        // Percentage with factor 0.0001: a raw 1850 becomes 0.185. DDI 184 below
                        // uses the same pair.
                        dimType = UnitsConverter.DimensionType.Percentage;
                        scaleFactor = 1.0 / 10000.0;
                        break;

                    //  other items based on conversions
                    case 141: //Act_work_citVRC
                        // DDIs 141 and 181 to 184 appear only in the Tgt branch. An Act id
                        // carrying one of these numbers keeps the Dimensionless and 1.0 defaults
                        // set at the top.
                        dimType = UnitsConverter.DimensionType.Dimensionless;
                        scaleFactor = 1.0;  // No Real Units - assign value over range of 0 to 1
                        break;
                    case 181: //Dry_Mass_Yield_VRC
                        // Dry mass yield shares MassPerArea and 0.01 with DDIs 6, 7 and 84, so a
                        // raw 960 becomes 9.6.
                        dimType = UnitsConverter.DimensionType.MassPerArea;
                        scaleFactor = 1.0 / 100.0;  // kg/m2
                        break;
                    case 182: //Dry_MassContent_flow_VRC
                        // Same pair as DDIs 41, 42 and 87: a raw 3000000 becomes 3.0 in
                        // MassPerTime.
                        dimType = UnitsConverter.DimensionType.MassPerTime;
                        scaleFactor = 1.0 / 1000000.0;  // kg/s
                        break;
                    case 183: //Dry_MassContent_VRC
                        // Unlike the mass content DDIs 74 and 75, which divide by 1000, this dry
                        // mass entry passes its value through at 1.0.
                        dimType = UnitsConverter.DimensionType.Mass;
                        scaleFactor = 1.0;  // kg
                        break;
                    case 184: //Dry_MoistureContent_VRC
                        dimType = UnitsConverter.DimensionType.Percentage;
                        scaleFactor = 1.0 / 10000.0;  // unitless
                        break;
                }
            }
            else if (msgID.MessageType == AgLVMessageIDType.Act)
            {
                // The Act table multiplies the six area rates (1, 2, 6, 7, 11, 12) by 10000 and
                // leaves every other listed DDI at 1.0. Only the dimension type varies between
                // those remaining cases.
                switch (msgID.DDIValue)
                {
                    case 1:     //VolumePerAreaTgtVRC
                        dimType = UnitsConverter.DimensionType.VolumeLiquidPerArea; //m^3/m^2
                        // A raw 0.0005 times 10000 gives 5.0. For this DDI the Tgt branch uses the
                        // reciprocal factor, 0.0001.
                        scaleFactor = 10000.0;
                        break;
                    case 2: //VolumePerAreaActVRC
                        dimType = UnitsConverter.DimensionType.VolumeLiquidPerArea; //m^3/m^2
                        scaleFactor = 10000.0;
                        break;
                    case 6:     //MassPerAreaTgtVRC
                        dimType = UnitsConverter.DimensionType.MassPerArea; //kilograms per square meter
                        // MassPerArea is multiplied by 10000 here, while the Tgt branch divides
                        // the same DDI by 100. A raw 0.05 therefore gives 500 under Act.
                        scaleFactor = 10000.0;
                        break;
                    case 7: //MassPerAreaActVRC
                        dimType = UnitsConverter.DimensionType.MassPerArea; //kilograms per square meter
                        scaleFactor = 10000.0;
                        break;
                    case 11:    //SeedCountPerAreaTgtVRC
                        dimType = UnitsConverter.DimensionType.SeedCountPerArea;
                        // A raw 8 becomes 80000 in SeedCountPerArea. The Tgt branch multiplies the
                        // same DDI by only 10.
                        scaleFactor = 10000.0;
                        break;
                    case 12:    //SeedCountPerAreaActVRC
                        dimType = UnitsConverter.DimensionType.SeedCountPerArea;
                        scaleFactor = 10000.0;
                        break;
                    case 36:    //VolumePerTimeTgtVRC
                        dimType = UnitsConverter.DimensionType.VolumePerTime; //m^3/s
                        // From DDI 36 onward, every Act case keeps the value as given and only
                        // chooses the dimension type passed on to UnitsConverter.
                        scaleFactor = 1.0;
                        break;
                    case 37:    //VolumePerTimeActVRC
                        dimType = UnitsConverter.DimensionType.VolumePerTime; //m^3/s
                        scaleFactor = 1.0;
                        break;
                    case 41:    //MassPerTimeTgtVRC
                        dimType = UnitsConverter.DimensionType.MassPerTime; //kg/s
                        scaleFactor = 1.0;
                        break;
                    case 42:    //MassPerTimeActVRC
                        dimType = UnitsConverter.DimensionType.MassPerTime; //kg/s
                        scaleFactor = 1.0;
                        break;
                    case 46:    //SeedCountPerTimeTgtVRC
                        dimType = UnitsConverter.DimensionType.SeedCountPerTime;
                        scaleFactor = 1.0;
                        break;
                    case 47:    //SeedCountPerTimeActVRC
                        dimType = UnitsConverter.DimensionType.SeedCountPerTime;
                        scaleFactor = 1.0;
                        break;
                    case 51:    //TillageDepthTgtVRC
                        // The depth and height DDIs report Length at 1.0 here. Under Tgt the same
                        // numbers are divided by 1000, so a 75 reads as 75 under Act but as 0.075
                        // under Tgt.
                        dimType = UnitsConverter.DimensionType.Length; //m
                        scaleFactor = 1.0;
                        break;
                    case 52:    //TillageDepthActVRC
                        dimType = UnitsConverter.DimensionType.Length; //m
                        scaleFactor = 1.0;
                        break;
                    case 56:    //SeedingDepthTgtVRC
                        dimType = UnitsConverter.DimensionType.Length; //m
                        scaleFactor = 1.0;
                        break;
                    case 57:    //SeedingDepthActVRC
                        dimType = UnitsConverter.DimensionType.Length; //m
                        scaleFactor = 1.0;
                        break;
                    case 61:    //HeightTgtVRC
                        dimType = UnitsConverter.DimensionType.Length; //m
                        scaleFactor = 1.0;
                        break;
                    case 62:    //HeightActVRC
                        dimType = UnitsConverter.DimensionType.Length; //m
                        scaleFactor = 1.0;
                        break;
                    case 71:    //VolumeContentTgtVRC
                        // Volume and mass content DDIs also pass through unscaled here, whereas
                        // the Tgt branch divides them by 1000.
                        dimType = UnitsConverter.DimensionType.VolumeLiquid; //m^3
                        scaleFactor = 1.0;
                        break;
                    case 72:    //VolumeContentActVRC
                        dimType = UnitsConverter.DimensionType.VolumeLiquid; //m^3
                        scaleFactor = 1.0;
                        break;
                    case 74:    //MassContentTgtVRC
                        dimType = UnitsConverter.DimensionType.Mass; //kg
                        scaleFactor = 1.0;
                        break;
                    case 75:    //MassContentActVRC
                        dimType = UnitsConverter.DimensionType.Mass; //kg
                        scaleFactor = 1.0;
                        break;
                    case 77:    //CountContentTgtVRC
                        dimType = UnitsConverter.DimensionType.Dimensionless;
                        scaleFactor = 1.0;
                        break;
                    case 78:    //CountContentActVRC
                        dimType = UnitsConverter.DimensionType.Dimensionless;
                        scaleFactor = 1.0;
                        break;
                    case 80:    //ApplicationVolumeVRC
                        dimType = UnitsConverter.DimensionType.VolumeLiquid; //m^3
                        scaleFactor = 1.0;
                        break;
                    case 81:    //ApplicationMassVRC
                        dimType = UnitsConverter.DimensionType.Mass; //kg
                        scaleFactor = 1.0;
                        break;
                    case 82:    //ApplicationCountVRC
                        dimType = UnitsConverter.DimensionType.SeedCount;
                        scaleFactor = 1.0;
                        break;
                    case 83:    //VolumeContentYieldVRC
                        // VolumePerArea at 1.0, whereas the Tgt branch multiplies the same DDI by
                        // 10.
                        dimType = UnitsConverter.DimensionType.VolumePerArea;
                        scaleFactor = 1.0;
                        break;
                    case 84:    //MassContentYieldVRC
                        dimType = UnitsConverter.DimensionType.MassPerArea;
                        scaleFactor = 1.0;
                        break;
                    case 86:    //VolumeContentFlowVRC
                        dimType = UnitsConverter.DimensionType.VolumeLiquidPerTime;
                        scaleFactor = 1.0;
                        break;
                    case 87:    //MassContentFlowVRC
                        dimType = UnitsConverter.DimensionType.MassPerTime;
                        scaleFactor = 1.0;
                        break;
                    case 88:    //CountContentFlowVRC
                        dimType = UnitsConverter.DimensionType.SeedCountPerTime;
                        scaleFactor = 1.0;
                        break;
                    case 89:    //VolumeVRC
                        dimType = UnitsConverter.DimensionType.Volume;
                        scaleFactor = 1.0;
                        break;
                    case 90:    //MassVRC
                        dimType = UnitsConverter.DimensionType.Mass;
                        scaleFactor = 1.0;
                        break;
                    case 91:    //CountVRC
                        dimType = UnitsConverter.DimensionType.SeedCount;
                        scaleFactor = 1.0;
                        break;
                    case 99:    //GrainMoistureActVRC
                        dimType = UnitsConverter.DimensionType.Percentage;
                        // Percentage at 1.0, whereas the Tgt branch divides the same DDI by 10000.
                        // A raw 18.5 therefore stays 18.5 under Act.
                        scaleFactor = 1.0;
                        break;

                    //  other items based on conversions
                    case 0xEA60:   //SeedCountIDVRC
                        // 0xEA60 is 60000 in decimal, the same number GetDescription matches for
                        // its seed count label. Only the Act branch lists it, so a Tgt id with
                        // this DDI keeps the defaults.
                        dimType = UnitsConverter.DimensionType.SeedCount;
                        scaleFactor = 1.0;  //count * Scale_factorVRC
                        break;
                }
            }
            else if (msgID.MessageType == AgLVMessageIDType.Legacy)
            {
                // Legacy ids are keyed by the MessageValueType enum instead of DDIValue. NLH, NCH
                // and NRH have labels in GetDescription but no case here, so they get
                // Dimensionless and 1.0.
                switch (msgID.MessageValueType)
                {
                    case AgLVLegacyMessageValueType.NRC:
                        // PlaneAngle at 1.0, and Temperature just below likewise: the raw value is
                        // handed on unchanged with only its dimension chosen.
                        dimType = UnitsConverter.DimensionType.PlaneAngle;  //rad
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.NRAT:
                        dimType = UnitsConverter.DimensionType.Temperature; //K
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.HeightMode:
                        // HeightMode, VIAlg, VIRef, GenericVI, NDVI, NDRE and SLVE are all
                        // Dimensionless at 1.0, so their values pass through as plain numbers.
                        dimType = UnitsConverter.DimensionType.Dimensionless;
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.VIAlg:
                        dimType = UnitsConverter.DimensionType.Dimensionless;
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.VIRef: //0x0065
                        dimType = UnitsConverter.DimensionType.Dimensionless;
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.GenericVI: //0x006E
                        dimType = UnitsConverter.DimensionType.Dimensionless;
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.NDVI: //0x006F
                        dimType = UnitsConverter.DimensionType.Dimensionless;
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.NDRE: //0x0070
                        dimType = UnitsConverter.DimensionType.Dimensionless;
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.NRate: //0x0067
                        dimType = UnitsConverter.DimensionType.MassPerArea;
                        // A raw 0.012 times 10000 gives 120 in MassPerArea. This is the only
                        // scaled entry among the cases from NRC to SLVE.
                        scaleFactor = 10000.0;
                        break;
                    case AgLVLegacyMessageValueType.SLVE:
                        dimType = UnitsConverter.DimensionType.Dimensionless;
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.SprayMainPres:
                        // The three spray pressures share Pressure at 1.0, so raw readings reach
                        // UnitsConverter unchanged.
                        dimType = UnitsConverter.DimensionType.Pressure;    //Pa
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.SprayAgPres:
                        dimType = UnitsConverter.DimensionType.Pressure;    //Pa
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.SprayAuxPres:
                        dimType = UnitsConverter.DimensionType.Pressure;    //Pa
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.SpreadSpnSpd:
                        // Spinner speed, conveyor speed, PMMTransSpd and PMMSds all use
                        // AngularVelocity at 1.0.
                        dimType = UnitsConverter.DimensionType.AngularVelocity; //rad/s
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.SpreadCnvSpd:
                        dimType = UnitsConverter.DimensionType.AngularVelocity; //rad/s
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.PMMTransSpd:
                        dimType = UnitsConverter.DimensionType.AngularVelocity; //rad/s
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.PMMSds: //0x0191
                        dimType = UnitsConverter.DimensionType.AngularVelocity; //rad/s
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.PMMVac: //0x0192
                        dimType = UnitsConverter.DimensionType.Pressure;
                        // This is the one factor in the table that is not a power of ten: a raw 10
                        // becomes 980.638 in Pressure.
                        scaleFactor = 98.0638; //cm w.c. to Pa conversion factor
                        break;
                    case AgLVLegacyMessageValueType.PMMDown: //0x0193
                        dimType = UnitsConverter.DimensionType.Pressure;
                        // PMMDown shares the Pressure dimension with PMMVac but is not scaled, so
                        // equal raw numbers from the two give different Pressure values.
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.Temp: //0x01F4
                        dimType = UnitsConverter.DimensionType.Temperature; //K
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.YldDryVolume: //0x0244
                        dimType = UnitsConverter.DimensionType.Volume;
                        // A raw 2.5 becomes 2500 in Volume.
                        scaleFactor = 1000.0;
                        break;
                    case AgLVLegacyMessageValueType.YldPressure: //0x0245
                        dimType = UnitsConverter.DimensionType.VolumePerArea;
                        // Factor 1e7 with VolumePerArea: a raw 0.0000003 becomes 3.0. This is the
                        // largest factor in the table.
                        scaleFactor = 10000000.0;
                        break;
                    case AgLVLegacyMessageValueType.HarvestElevatorSpd: //0x01F6
                        dimType = UnitsConverter.DimensionType.AngularVelocity;
                        scaleFactor = 1.0; //rad/s
                        break;
                    case AgLVLegacyMessageValueType.HarvestHeadHgt: //0x01F7
                        // HarvestHeadHgt and HarvestMoistureOffset are Percentage at 1.0.
                        // HarvestElevatorSpd above is AngularVelocity, also unscaled.
                        dimType = UnitsConverter.DimensionType.Percentage;
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.HarvestMoistureOffset: //0x01F8
                        dimType = UnitsConverter.DimensionType.Percentage;
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.PressurePreCup: //0x0320
                        // The group from PressurePreCup to SeedModeSupPressure mixes Force,
                        // Percentage and Pressure, all at 1.0. Which dimension applies follows
                        // each case rather than the enum name; for example,
                        // PressureAugerAngularVelocity is reported as Force.
                        dimType = UnitsConverter.DimensionType.Force; //N
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.PressureAugerAngularVelocity: //0x0321
                        dimType = UnitsConverter.DimensionType.Force; //N
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.PressureMainValveForce: //0x0322
                        dimType = UnitsConverter.DimensionType.Percentage;
                        scaleFactor = 1.0; //None
                        break;
                    case AgLVLegacyMessageValueType.PressureMainValveHighpass: //0x0323
                        dimType = UnitsConverter.DimensionType.Force;
                        scaleFactor = 1.0; //N
                        break;
                    case AgLVLegacyMessageValueType.OffsetCupToLvrmnt: //0x0324
                        dimType = UnitsConverter.DimensionType.Percentage;
                        scaleFactor = 1.0; //None
                        break;
                    case AgLVLegacyMessageValueType.OffsetInvForceToinmWOC: //0x0325
                        dimType = UnitsConverter.DimensionType.Pressure;    //Pa
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.SeedModeSupPressure: //0x0326
                        dimType = UnitsConverter.DimensionType.Force;
                        scaleFactor = 1.0; //N
                        break;
                    case AgLVLegacyMessageValueType.SeedModeSP: //0x0384
                        // SeedModeSP, SeedModeSK, SeedModeDbl and SeedModeSpacingQual are
                        // Percentage at 1.0.
                        dimType = UnitsConverter.DimensionType.Percentage;
                        scaleFactor = 1.0; //None
                        break;
                    case AgLVLegacyMessageValueType.SeedModeSK: //0x0385
                        dimType = UnitsConverter.DimensionType.Percentage;
                        scaleFactor = 1.0; //None
                        break;
                    case AgLVLegacyMessageValueType.SeedModeDbl: //0x0386
                        dimType = UnitsConverter.DimensionType.Percentage;
                        scaleFactor = 1.0; //None
                        break;
                    case AgLVLegacyMessageValueType.SeedModeSpacingQual: //0x0387
                        dimType = UnitsConverter.DimensionType.Percentage;
                        scaleFactor = 1.0; //None
                        break;
                    case AgLVLegacyMessageValueType.SeedModeTargetRate: //0x0388
                        dimType = UnitsConverter.DimensionType.SeedCountPerArea;
                        // A raw 3.2 becomes 32000 in SeedCountPerArea. This is the same factor the
                        // Act branch uses for DDIs 11 and 12, and SeedModeActualPop below matches
                        // it.
                        scaleFactor = 10000.0;
                        break;
                    case AgLVLegacyMessageValueType.SeedModeActualPop: //0x0389
                        dimType = UnitsConverter.DimensionType.SeedCountPerArea;
                        scaleFactor = 10000.0;
                        break;
                    case AgLVLegacyMessageValueType.InstRunDist: //0x03E8
                        // From InstRunDist to TargetElevation, every case keeps factor 1.0. Only
                        // the dimension varies, between Length, Percentage and Dimensionless.
                        dimType = UnitsConverter.DimensionType.Length; //m
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.SurvRunDist: //0x03E9
                        dimType = UnitsConverter.DimensionType.Length; //m
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.TileXTE: //0x03EA
                        dimType = UnitsConverter.DimensionType.Length; //m
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.SurfaceElev: //0x03EB
                        dimType = UnitsConverter.DimensionType.Length; //m
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.PlowDepth: //0x03EC
                        dimType = UnitsConverter.DimensionType.Length; //m
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.GradeError: //0x03ED
                        dimType = UnitsConverter.DimensionType.Length; //m
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.ACCGradeBreak: //0x03EE
                        dimType = UnitsConverter.DimensionType.Length; //m
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.Pitch: //0x03EF
                        // Pitch, AvgGrade, UpValvePWMDC, DownValvePWMDC and TargetGrade are
                        // Percentage.
                        dimType = UnitsConverter.DimensionType.Percentage; //%
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.AvgGrade: //0x03F0
                        dimType = UnitsConverter.DimensionType.Percentage; //%
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.UpValvePWMDC: //0x03F1
                        dimType = UnitsConverter.DimensionType.Percentage; //%
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.DownValvePWMDC: //0x03F2
                        dimType = UnitsConverter.DimensionType.Percentage; //%
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.RawPitchAD: //0x03F3
                        // RawPitchAD, RawRollAD, CalSetStatus, ZeroPitchEstimate and PlowTipStatus
                        // are Dimensionless, so they reach UnitsConverter as bare numbers.
                        dimType = UnitsConverter.DimensionType.Dimensionless;
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.RawRollAD: //0x03F4
                        dimType = UnitsConverter.DimensionType.Dimensionless;
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.CalSetStatus: //0x03F5
                        dimType = UnitsConverter.DimensionType.Dimensionless;
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.ZeroPitchEstimate: //0x03F6
                        dimType = UnitsConverter.DimensionType.Dimensionless;
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.TargetGrade: //0x03F7
                        dimType = UnitsConverter.DimensionType.Percentage;
                        scaleFactor = 1.0; //%
                        break;
                    case AgLVLegacyMessageValueType.PreRipOffset: //0x03F8
                        dimType = UnitsConverter.DimensionType.Length; //m
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.PlowTipStatus: //0x03F9
                        dimType = UnitsConverter.DimensionType.Dimensionless;
                        scaleFactor = 1.0;
                        break;
                    case AgLVLegacyMessageValueType.TargetElevation: //0x03FA
                        // TargetElevation is the last Legacy case. Any enum value after it, or any
                        // not listed above, keeps the defaults set at the top of the method.
                        dimType = UnitsConverter.DimensionType.Length; //m
                        scaleFactor = 1.0;
                        break;
                }
            }
        }

        /// <summary>
        ///  Handles conversion of message id to description
        /// </summary>
		public static string GetDescription(AgLVMessageID msgID)
        {
            // Builds a short label in three steps: look up the id, fall back to msgID.ToString()
            // when the lookup gives nothing usable, then append the element number. Starting from
            // string.Empty lets the Tgt and Act branch append with += and lets an unmatched id
            // reach the fallback.
            string desc = string.Empty;

            // Tgt and Act ids share one label table. The only difference between their labels is
            // the prefix added for Tgt.
            if (msgID.MessageType == AgLVMessageIDType.Act || msgID.MessageType == AgLVMessageIDType.Tgt)
            {
                if (msgID.MessageType == AgLVMessageIDType.Tgt)
                {
                    // Tgt labels start with this single character. DDI 6 thus gives "iMass/Area
                    // Tgt" for a Tgt id and "Mass/Area Tgt" for an Act id, because the label text
                    // follows DDIValue, not MessageType.
                    desc = "i";
                }

                // This one switch serves both Tgt and Act, so 60000 and 141 to 184 get labels for
                // either type. GetConversionValues lists them under only one of the two.
                switch (msgID.DDIValue)
                {
                    case 1:
                        desc += "Volume/Area Tgt";
                        break;
                    case 2:
                        desc += "Volume/Area Act";
                        break;
                    case 6:
                        desc += "Mass/Area Tgt";
                        break;
                    case 7:
                        desc += "Mass/Area Act";
                        break;
                    case 11:
                        desc += "Count/Area Tgt";
                        break;
                    case 12:
                        desc += "Count/Area Act";
                        break;
                    case 36:
                        desc += "Volume/Time Tgt";
                        break;
                    case 37:
                        desc += "Volume/Time Act";
                        break;
                    case 41:
                        desc += "Mass/Time Tgt";
                        break;
                    case 42:
                        desc += "Mass/Time Act";
                        break;
                    case 46:
                        desc += "Count/Time Tgt";
                        break;
                    case 47:
                        desc += "Count/Time Act";
                        break;
                    case 51:
                        desc += "TillageDepth Tgt";
                        break;
                    case 52:
                        desc += "TillageDepth Act";
                        break;
                    case 56:
                        desc += "SeedingDepth Tgt";
                        break;
                    case 57:
                        desc += "SeedingDepth Act";
                        break;
                    case 61:
                        desc += "Height Tgt";
                        break;
                    case 62:
                        // DDI 62 ends in "Actual" while its neighbours use the short form "Act".
                        // Anything that matches on label text must allow for this.
                        desc += "Height Actual";
                        break;
                    case 71:
                        desc += "VolumeContent Tgt";
                        break;
                    case 72:
                        desc += "VolumeContent Act";
                        break;
                    case 74:
                        desc += "MassContent Tgt";
                        break;
                    case 75:
                        desc += "MassContent Act";
                        break;
                    case 77:
                        desc += "CountContent Tgt";
                        break;
                    case 78:
                        desc += "CountContent Act";
                        break;
                    case 80:
                        desc += "Application Volume";
                        break;
                    case 81:
                        desc += "Application Mass";
                        break;
                    case 82:
                        desc += "Application Count";
                        break;
                    case 83:
                        desc += "Volume Yield";
                        break;
                    case 84:
                        desc += "Mass Yield";
                        break;
                    case 86:
                        desc += "Volume Flow";
                        break;
                    case 87:
                        desc += "Mass Flow";
                        break;
                    case 88:
                        desc += "Count Flow";
                        break;
                    case 89:
                        desc += "Volume";
                        break;
                    case 90:
                        desc += "Mass";
                        break;
                    case 91:
                        desc += "Count";
                        break;
                    case 99:
                        desc += "Crop Moisture";
                        break;
                    // Written in decimal here; the conversion table matches the same number as the
                    // hex literal 0xEA60.
                    case 60000:
                        desc += "Seed Count";
                        break;
                    case 141:
                        desc += "Act Work State";
                        break;
                    case 181:
                        desc += "Dry Mass Yield";
                        break;
                    case 182:
                        desc += "Dry Mass / Time";
                        break;
                    case 183:
                        desc += "Dry Mass";
                        break;
                    case 184:
                        desc += "Dry Moisture";
                        break;
                }
            }
            else if (msgID.MessageType == AgLVMessageIDType.Legacy)
            {
                // Legacy labels assign with = because no prefix applies. This table also covers
                // NLH, NCH and NRH, which the conversion table does not list.
                switch (msgID.MessageValueType)
                {
                    case AgLVLegacyMessageValueType.NLH:
                        desc = "N Left Height";
                        break;
                    case AgLVLegacyMessageValueType.NCH:
                        desc = "N Center Height";
                        break;
                    case AgLVLegacyMessageValueType.NRH:
                        desc = "N Right Height";
                        break;
                    case AgLVLegacyMessageValueType.NRC:
                        desc = "Norac Roll";
                        break;
                    case AgLVLegacyMessageValueType.NRAT:
                        desc = "Norac Temp";
                        break;
                    case AgLVLegacyMessageValueType.HeightMode:
                        desc = "Norac HeightMode";
                        break;
                    case AgLVLegacyMessageValueType.VIAlg:
                        desc = "OptRx Alg";
                        break;
                    case AgLVLegacyMessageValueType.VIRef:
                        desc = "OptRx RefVI";
                        break;
                    case AgLVLegacyMessageValueType.GenericVI:
                        desc = "OptRx GenericVI";
                        break;
                    case AgLVLegacyMessageValueType.NDVI:
                        desc = "OptRx NDVI";
                        break;
                    case AgLVLegacyMessageValueType.NDRE:
                        desc = "OptRx NDRE";
                        break;
                    case AgLVLegacyMessageValueType.NRate:
                        desc = "OptRx NRate";
                        break;
                    case AgLVLegacyMessageValueType.SLVE:
                        desc = "Serial Value";
                        break;
                    case AgLVLegacyMessageValueType.SprayMainPres:
                        desc = "Main Pressure";
                        break;
                    case AgLVLegacyMessageValueType.SprayAgPres:
                        desc = "Agitation Pressure";
                        break;
                    case AgLVLegacyMessageValueType.SprayAuxPres:
                        desc = "Aux Pressure";
                        break;
                    case AgLVLegacyMessageValueType.SpreadSpnSpd:
                        desc = "Spinner Speed";
                        break;
                    case AgLVLegacyMessageValueType.SpreadCnvSpd:
                        desc = "Conveyor Speed";
                        break;
                    case AgLVLegacyMessageValueType.PMMTransSpd:
                        desc = "PMM Trans Speed";
                        break;
                    case AgLVLegacyMessageValueType.PMMSds: //0x0191
                        desc = "PMM SDS Shaft";
                        break;
                    case AgLVLegacyMessageValueType.PMMVac: //0x0192
                        desc = "PMM Vacuum";
                        break;
                    case AgLVLegacyMessageValueType.PMMDown: //0x0193
                        desc = "PMM Down Pressure";
                        break;
                    case AgLVLegacyMessageValueType.Temp:
                        desc = "Temperature";
                        break;
                    case AgLVLegacyMessageValueType.YldDryVolume: //0x0244
                        desc = "Dry Volume";
                        break;
                    case AgLVLegacyMessageValueType.YldPressure: //0x0245
                        desc = "Dry Yield Volume";
                        break;
                    case AgLVLegacyMessageValueType.HarvestElevatorSpd: //0x01F6
                        desc = "Elevator Speed";
                        break;
                    case AgLVLegacyMessageValueType.HarvestHeadHgt: //0x01F7
                        desc = "Header Height";
                        break;
                    case AgLVLegacyMessageValueType.HarvestMoistureOffset: //0x01f8
                        desc = "Moisture Offset";
                        break;
                    case AgLVLegacyMessageValueType.PressurePreCup:
                        desc = "Down Force";
                        break;
                    case AgLVLegacyMessageValueType.PressureAugerAngularVelocity:
                        desc = "Avg Down Force";
                        break;
                    case AgLVLegacyMessageValueType.PressureMainValveForce:
                        desc = "Avg Depth Loss";
                        break;
                    case AgLVLegacyMessageValueType.PressureMainValveHighpass:
                        desc = "Supplemental DForce";
                        break;
                    case AgLVLegacyMessageValueType.OffsetCupToLvrmnt:
                        desc = "Depth Loss";
                        break;
                    case AgLVLegacyMessageValueType.OffsetInvForceToinmWOC:
                        desc = "Down Force Pressure";
                        break;
                    case AgLVLegacyMessageValueType.SeedModeSupPressure:
                        desc = "Sup DForce Row";
                        break;
                    case AgLVLegacyMessageValueType.SeedModeSP:
                        desc = "SeedMon Singulation";
                        break;
                    case AgLVLegacyMessageValueType.SeedModeSK:
                        desc = "SeedMon Skips";
                        break;
                    case AgLVLegacyMessageValueType.SeedModeDbl:
                        desc = "SeedMon Doubles";
                        break;
                    case AgLVLegacyMessageValueType.SeedModeSpacingQual:
                        desc = "SeedMon Spacing Qual";
                        break;
                    case AgLVLegacyMessageValueType.SeedModeTargetRate:
                        desc = "SeedMon SV TgtRate";
                        break;
                    case AgLVLegacyMessageValueType.SeedModeActualPop:
                        desc = "SeedMon Pop Rate";
                        break;
                    case AgLVLegacyMessageValueType.InstRunDist: //0x03E8
                        desc = "Active Run Dist";
                        break;
                    case AgLVLegacyMessageValueType.SurvRunDist: //0x03E9
                        desc = "Survey Run Dist";
                        break;
                    case AgLVLegacyMessageValueType.TileXTE: //0x03EA
                        desc = "Tile XTE";
                        break;
                    case AgLVLegacyMessageValueType.SurfaceElev: //0x03EB
                        desc = "Surface Elev";
                        break;
                    case AgLVLegacyMessageValueType.PlowDepth: //0x03EC
                        desc = "Plow Depth";
                        break;
                    case AgLVLegacyMessageValueType.GradeError: //0x03ED
                        desc = "Grade Error";
                        break;
                    case AgLVLegacyMessageValueType.ACCGradeBreak: //0x03EE
                        desc = "Acc Grade Break";
                        break;
                    case AgLVLegacyMessageValueType.Pitch: //0x03EF
                        desc = "Pitch";
                        break;
                    case AgLVLegacyMessageValueType.AvgGrade: //0x03F0
                        desc = "Avg Grade";
                        break;
                    case AgLVLegacyMessageValueType.UpValvePWMDC: //0x03F1
                        desc = "Up Valve PWM DC";
                        break;
                    case AgLVLegacyMessageValueType.DownValvePWMDC: //0x03F2
                        desc = "Down Valve PWM DC";
                        break;
                    case AgLVLegacyMessageValueType.RawPitchAD: //0x03F3
                        desc = "Raw Pitch AD";
                        break;
                    case AgLVLegacyMessageValueType.RawRollAD: //0x03F4
                        desc = "Raw Roll AD";
                        break;
                    case AgLVLegacyMessageValueType.CalSetStatus: //0x03F5
                        desc = "Cal Status";
                        break;
                    case AgLVLegacyMessageValueType.ZeroPitchEstimate: //0x03F6
                        desc = "Zero Pitch Est";
                        break;
                    case AgLVLegacyMessageValueType.TargetGrade: //0x03F7
                        desc = "Tgt Grade";
                        break;
                    case AgLVLegacyMessageValueType.PreRipOffset: //0x03F8
                        desc = "PreRip Offset";
                        break;
                    case AgLVLegacyMessageValueType.PlowTipStatus: //0x03F9
                        desc = "PlowTip Status";
                        break;
                    case AgLVLegacyMessageValueType.TargetElevation: //0x03FA
                        desc = "Tgt Elevation";
                        break;
                }
            }
            // Catches both an id with no label (empty string) and a Tgt id with an unlisted DDI,
            // where desc holds only the one-character prefix. A Tgt id with DDI 3 leaves "i",
            // length 1, and falls back to msgID.ToString(). Every label in the tables is longer
            // than one character, so none is discarded.
            if (String.IsNullOrWhiteSpace(desc) || desc.Length <= 1)
            {
                desc = msgID.ToString();
            }

            // Zero or negative element numbers add nothing. The suffix is appended after the
            // fallback too, so it also follows a ToString label. For example, an Act id with DDI 7
            // and element 3 yields "Mass/Area Act(3)".
            if (msgID.ElementNumber > 0)
            {
                desc = desc + String.Format("({0})", msgID.ElementNumber.ToString());
            }

            return desc;
        }

        /// <summary>
        /// Converts a VRC value to mksValue
        /// </summary>
        public static void GetMKSValue(AgLVMessageID msgID, double inValue, out UnitsConverter.DimensionType dimType, out double mksValue)
        {
            // Multiplies inValue by the factor from GetConversionValues and returns the product
            // with its dimension type. No UnitsConverter call is made, so mksValue is the scaled
            // value before any mode conversion. For example, a Tgt id with DDI 51 and 250 gives
            // 0.25 with Length.
            mksValue = 0;
            // dimType comes straight from the lookup, so callers get the same Dimensionless
            // default for unknown ids, with inValue returned unscaled.
            GetConversionValues(msgID, out dimType, out double scaleFactor);

            mksValue = inValue * scaleFactor;
        }

        /// <summary>
        ///  Gets a value string from an id and value
        /// </summary>
        public static string GetValueStrWUnits(AgLVMessageID msgID, double value)
        {
            // Scales the raw value with the lookup factor and passes it, with its dimension, to
            // UnitsConverter.ConvertToModeWUnits, returning that string. The scaling must come
            // first because that call receives only the product, not the id.
            GetConversionValues(msgID, out UnitsConverter.DimensionType dimtype, out double scaleFactor);

            value *= scaleFactor;

            return UnitsConverter.ConvertToModeWUnits(dimtype, value);
        }

        /// <summary>
        /// Gets a value and unit of a message id
        /// </summary>
        public static void GetValueStr(AgLVMessageID msgID, double value, out string valStr, out string valUnitStr)
        {
            // Uses the same lookup and scaling as GetValueStrWUnits, but returns the value text
            // and unit text as two separate out strings from UnitsConverter.ConvertToMode.
            GetConversionValues(msgID, out UnitsConverter.DimensionType dimtype, out double scaleFactor);

            // value is a double passed by value, so multiplying it here does not change the
            // caller's variable.
            value *= scaleFactor;

            UnitsConverter.ConvertToMode(dimtype, value, out valStr, out valUnitStr);
        }

        /// <summary>
        /// Gets a string of a message id
        /// </summary>
        public static string GetValueStr(AgLVMessageID msgID, double value)
        {
            // Overload with the same lookup and scaling that returns the single string from
            // UnitsConverter.ConvertToModeStr.
            GetConversionValues(msgID, out UnitsConverter.DimensionType dimtype, out double scaleFactor);

            value *= scaleFactor;

            return UnitsConverter.ConvertToModeStr(dimtype, value);
        }

        /// <summary>
        ///  Returns the unit abbreviation for a message id
        /// </summary>
        public static string GetUnitStr(AgLVMessageID msgID)
        {
            // The unit text depends only on the dimension type. Two ids with the same dimension
            // give the same unit string, whatever their factors; an unknown id gets the
            // Dimensionless units.
            GetConversionValues(msgID, out UnitsConverter.DimensionType dimtype, out double scaleFactor);

            return UnitsConverter.GetModeUnits(dimtype);
        }

        /// <summary>
        /// Converts a VRC value using the message id first, from VRC units to current mode units 
        /// </summary>
        public static double GetValue(AgLVMessageID msgID, double value)
        {
            // Returns a number rather than text: the raw value is scaled, then passed to the
            // numeric ConvertToMode overload. For example, a Tgt id with DDI 6 and 450 reaches
            // ConvertToMode as 4.5 with MassPerArea.
            GetConversionValues(msgID, out UnitsConverter.DimensionType dimtype, out double scaleFactor);

            value *= scaleFactor;

            // The scaled value is replaced by the converter's result, so the returned number is in
            // whatever units ConvertToMode yields for that dimension, not the table's scaled
            // units.
            value = UnitsConverter.ConvertToMode(dimtype, value);

            return value;
        }
    }
}
