// Stand-in for the FODM COM type library (TorraNor.COM.FODM interop) of the monitor drivers: the device FODM.foDevice and
// the drivers (FODDs) alFOD2.*, ilfFOD.*, vygFOD.*, gsFOD.*, pp2020FOD.*. Interfaces and enums only, members only as the
// card readers call them: the drivers are Windows COM servers, created by ProgID, and no class stands behind these here.
using System.Collections.Generic;

namespace TorraNor.COM.FODM
{
    /// <summary>The device: lists the files of a card folder through its driver and reads the selected ones.</summary>
    public interface IfoDevice
    {
        void LoadDriver(IfoFODD driver);
        string Folder { get; set; }
        IEnumerable<IfoFile> Files { get; }
        /// <summary>The summary of the selected files.</summary>
        IfoSummary ReadFiles();
    }

    /// <summary>A monitor driver.</summary>
    public interface IfoFODD
    {
        string Context { get; set; }
    }

    /// <summary>The licence check of a driver.</summary>
    public interface IfoLicense
    {
        bool Validate(string licensee, string key);
    }

    public interface IfoFile
    {
        string Key { get; }
        string FullPath { get; }
        IfoProperties Properties { get; }
        bool Selected { get; set; }
    }

    public interface IfoProperties : IEnumerable<IfoProperty>
    {
        /// <summary>The property of that key, or null.</summary>
        IfoProperty this[string key] { get; }
    }

    public interface IfoProperty
    {
        string Key { get; }
        string Value { get; }
    }

    public interface IfoSummary
    {
        IfoRegions Regions { get; }
        /// <summary>Writes the summary's FODM tables to the file.</summary>
        void ExportFile(string path, FODM_SummaryContents contents = FODM_SummaryContents.All);
    }

    /// <summary>The regions of a summary, from 1.</summary>
    public interface IfoRegions
    {
        int Count { get; }
        IfoRegion this[int index] { get; }
    }

    public interface IfoRegion
    {
        IfoProperties DeviceProperties { get; }
    }

    /// <summary>What an exported summary holds.</summary>
    [System.Flags]
    public enum FODM_SummaryContents
    {
        All = 0x7FFF,
        FODM_SC_ALL = All,
        FODM_Full = All,
        ALLHEADERCONTENTS = All,
    }
}
