// Stand-in for AgLeader.VersaComponent.BaseTypes (AgLeader's proprietary Versa SDK): message IDs, geodetic points and error items.
namespace AgLeader.VersaComponent.BaseTypes
{
    /// <summary>Whether a message is an ISO 11783 actual or target value (by its DDI) or a legacy AgLeader value.</summary>
    public enum AgLVMessageIDType
    {
        Undefined,
        Act,
        Tgt,
        Legacy,
    }

    /// <summary>The legacy AgLeader values.</summary>
    public enum AgLVLegacyMessageValueType
    {
        Undefined,
        NRC, NRAT, NCH, NLH, NRH, HeightMode, VIAlg, VIRef, GenericVI, NDVI, NDRE, NRate, SLVE,
        SprayMainPres, SprayAgPres, SprayAuxPres, SpreadSpnSpd, SpreadCnvSpd, PMMTransSpd, PMMSds, PMMVac, PMMDown, Temp,
        YldDryVolume, YldPressure, HarvestElevatorSpd, HarvestHeadHgt, HarvestMoistureOffset,
        PressurePreCup, PressureAugerAngularVelocity, PressureMainValveForce, PressureMainValveHighpass, OffsetCupToLvrmnt, OffsetInvForceToinmWOC,
        SeedModeSupPressure, SeedModeSP, SeedModeSK, SeedModeDbl, SeedModeSpacingQual, SeedModeTargetRate, SeedModeActualPop,
        InstRunDist, SurvRunDist, TileXTE, SurfaceElev, PlowDepth, GradeError, ACCGradeBreak, Pitch, AvgGrade, UpValvePWMDC, DownValvePWMDC,
        RawPitchAD, RawRollAD, CalSetStatus, ZeroPitchEstimate, TargetGrade, PreRipOffset, PlowTipStatus, TargetElevation,
    }

    /// <summary>What a logged value is: an actual or target value of a DDI, or a legacy value, of an element (section) of the machine.</summary>
    public class AgLVMessageID
    {
        public AgLVMessageIDType MessageType { get; set; }
        public int DDIValue { get; set; }
        public AgLVLegacyMessageValueType MessageValueType { get; set; }
        public int ElementNumber { get; set; }

        public override string ToString()
        {
            return MessageType == AgLVMessageIDType.Legacy ? MessageValueType.ToString() : $"{MessageType} DDI {DDIValue}";
        }
    }

    /// <summary>A position: degrees, and meters above the ellipsoid.</summary>
    public class AgLVGeodeticPoint
    {
        public AgLVGeodeticPoint(double longitude, double latitude, double height)
        {
            Longitude = longitude;
            Latitude = latitude;
            Height = height;
        }

        public double Longitude { get; }
        public double Latitude { get; }
        public double Height { get; }
    }

    /// <summary>An error the SDK met reading or writing a file.</summary>
    public class AgLVErrorItem
    {
        public AgLVErrorItem(string errorStr)
        {
            ErrorStr = errorStr;
        }

        public string ErrorStr { get; }
    }
}
