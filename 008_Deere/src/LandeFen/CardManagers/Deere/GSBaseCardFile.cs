/*
 * Builds a card-file entry for a logged job. It reads grower, farm, field, task, season and
 * machine data from the XML configuration block of the log, then decides whether the work was an
 * application or a kind of harvest. The constructor does all the parsing as it streams the XML:
 * LoadAttributesAndGetMachine fills the setup properties and returns a machine-type identifier,
 * and GetIsHarvest decides harvest versus application. For a harvest it tries the machine
 * identifier, then the task name, then the first harvest operation of the log, and scans the .fdl
 * companion file only when no identifier was found. AddMarkers later turns high-priority field
 * flags into region markers.
 */
using AgGateway.ADAPT.ApplicationDataModel.Common;
using JohnDeere.EIC.Models;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.ModelsImpl.DataModels;
using JohnDeere.EIC.ModelsImpl.DataModels.RCD.Displays.Common;
using JohnDeere.EIC.SpatialTools.Interfaces;
using TorraNor.LandeFen.CardManager;
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Globalization;
using System.IO;
using System.Xml;

namespace TorraNor.LandeFen.CardManagers.Deere {
    public class GSBaseCardFile : mpnCardFile {
        /// <summary>
        /// AddMarkers imports each of these streams again on every call and filters their layers by
        /// field ID.
        /// </summary>
        protected IList<IFieldFlagStream> FlagStreams;
        public GSBaseCardFile(string key, FileInfo fileInfo, RCDLogFile logFile, string profile, int greenStarVersion, IList<IFieldFlagStream> flagStreams, mpnCardReader cardReader) :
            base(key, cardReader) {
            this.FileInfo = fileInfo;
            // Points at the .fdl file with the same folder and base name as the given file, which
            // GetMajorTaskTypeFromFDL reads.
            this.FullPath = System.IO.Path.Combine(System.IO.Path.ChangeExtension(fileInfo.FullName, ".fdl"));
            this.Selected = true;
            this.LogFile = logFile;
            this.GreenStarVersion = greenStarVersion;
            this.FlagStreams = flagStreams;
            this.Date = logFile.CreatedDateTime;
            // Rounds the byte length to the nearest kilobyte: 1536 bytes gives (1536 + 512) / 1024
            // = 2, while 1535 bytes gives 1.
            long fileSize = (long)(((Convert.ToDouble(fileInfo.Length, NumberFormatInfo.InvariantInfo)) + 512) / 1024);
            this.Properties.Set("FileSize", string.Format("{0} KB", fileSize.ToString()));
            this.Properties.Set("Profile", profile);
            using (XmlReader logReader = XmlReader.Create(logFile.FilePath)) {
                bool isHarvest = false;
                string MachineModelID = null;
                // Both calls move the reader forward, so the config block is read only when a
                // ConfigBlock lies inside an RCDLogBlock; otherwise isHarvest stays false and the
                // file is treated as an application.
                if (logReader.ReadToDescendant("RCDLogBlock") && logReader.ReadToDescendant("ConfigBlock")) {
                    using (XmlReader configReader = logReader.ReadSubtree()) {
                        while (configReader.Read()) {
                            if (configReader.Name.Equals("Setup"))
                                MachineModelID = LoadAttributesAndGetMachine(configReader.ReadSubtree());
                            else if (configReader.Name.Equals("LogTaskRegion")) {
                                isHarvest = GetIsHarvest(configReader.ReadSubtree());
                                // Stopping here means a Setup element that comes after the task
                                // region is never read, so the grower, field, task and machine
                                // values are filled only when Setup appears first.
                                break;
                            }
                        }
                    }
                }
                if (isHarvest) {
                    // With no machine identifier, the type comes only from the .fdl scan. With an
                    // identifier that matches none of the known ones, the task name decides, then
                    // the operations of the log.
                    if (string.IsNullOrEmpty(MachineModelID))
                        this.MajorTaskType = GetMajorTaskTypeFromFDL();
                    else if (MachineModelID.Equals("{D8DCE5B0-CC8D-4C34-AFAC-27D93793BD86}", StringComparison.OrdinalIgnoreCase)) //grain
                        this.MajorTaskType = MajorTaskType.GrainHarvest;
                    else if (MachineModelID.Equals("{574705BC-C7D5-4A07-9501-5515D02268EC}", StringComparison.OrdinalIgnoreCase) ||
                             MachineModelID.Equals("{5758B5FD-F224-4344-BFAE-C219631F1006}", StringComparison.OrdinalIgnoreCase))  //cotton
                        this.MajorTaskType = MajorTaskType.CottonHarvest;
                    else if (MachineModelID.Equals("{99EDF0E0-4ABB-42D3-9798-327439A39C38}", StringComparison.OrdinalIgnoreCase))  //forage
                        this.MajorTaskType = MajorTaskType.ForageHarvest;
                    else if (Task.ToLower().Contains("forage") || Task.ToLower().Contains("silage") || Task.ToLower().Contains("chop"))
                        this.MajorTaskType = MajorTaskType.ForageHarvest;
                    else if (Task.ToLower().Contains("cotton"))
                        this.MajorTaskType = MajorTaskType.CottonHarvest;
                    else {
                        // Log blocks may not be loaded yet, so processing the spatial layers is
                        // tried to fill them; the count is checked again below because it may
                        // still be zero.
                        if (LogFile.LogBlocks.Count == 0) {
                            var equipData = new EquipmentDynamicsInfo(false, false);
                            LogFile.ProcessSpatialLayers(equipData);
                        }
                        if (LogFile.LogBlocks.Count > 0) {
                            var logBlock = LogFile.LogBlocks[0];
                            if (logBlock.ConfigBlock != null && logBlock.ConfigBlock.TaskRegion != null) {
                                foreach (var logOp in logBlock.ConfigBlock.TaskRegion.LogOperations) {
                                    if (logOp.OperationClass.ToString().Equals("dtiHarvest")) {
                                        if (logOp.Type == dtiHarvest.dtiForageHarvester)
                                            this.MajorTaskType = MajorTaskType.ForageHarvest;
                                        else if (logOp.Type == dtiHarvest.dtiGrainHarvester)
                                            this.MajorTaskType = MajorTaskType.GrainHarvest;
                                        else if (logOp.Type == dtiHarvest.dtiCottonPicker)
                                            this.MajorTaskType = MajorTaskType.CottonHarvest;
                                        // Only the first harvest operation is considered; if its
                                        // type matches none of the three, MajorTaskType keeps the
                                        // value it already had.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                    this.MajorTaskType = MajorTaskType.Application;
            }
        }
        internal FileInfo FileInfo { get; }
        internal RCDLogFile LogFile { get; private set; }
        internal MajorTaskType MajorTaskType { get; private set; }
        public override DateTime? Date {
            get {
                // Falls back to the last write time of the file when the base holds no date.
                return base.Date ?? FileInfo.LastWriteTime;
            }
        }
        public override DateTime DefaultDate {
            get {
                return FileInfo.LastWriteTime;
            }
        }
        protected int GreenStarVersion { get; set; }
        internal Guid? SrcFieldKey { get; set; }
        internal Guid? SrcCropKey { get; set; }
        internal Guid? SrcTaskKey { get; set; }
        internal Guid? SrcGrowerKey { get; set; }
        /// <summary>
        /// Only checks that a FileInfo was given, not that the file exists.
        /// </summary>
        internal bool IsValid {
            get { return (this.FileInfo != null);}
        }
        /// <summary>
        /// Walks the Setup subtree and copies names and identifiers into the card properties. When
        /// an attribute is missing, the reader stays on the element, whose Value is empty, so
        /// nothing is set. An erid that is not a valid GUID makes Guid.Parse throw, and that
        /// exception leaves the constructor. The first non-empty MachineType erid is returned,
        /// later ones are ignored, and null is returned when none is found.
        /// </summary>
        private string LoadAttributesAndGetMachine(XmlReader setupReader) {
            string machineModelID = null;
            while (setupReader.Read()) {
                if (setupReader.Name.Equals("rcdsetup:Client")) {
                    setupReader.MoveToAttribute("erid");
                    if (setupReader.Value.IsNotNullOrEmpty())
                        this.SrcGrowerKey = Guid.Parse(setupReader.Value);
                    setupReader.MoveToAttribute("name");
                    if (setupReader.Value.IsNotNullOrEmpty())
                        this.Grower = setupReader.Value;
                }
                else if (setupReader.Name.Equals("rcdsetup:Farm")) {
                    setupReader.MoveToAttribute("name");
                    if (setupReader.Value.IsNotNullOrEmpty())
                        this.Farm = setupReader.Value;
                }
                else if (setupReader.Name.Equals("rcdsetup:Field")) {
                    setupReader.MoveToAttribute("erid");
                    if (setupReader.Value.IsNotNullOrEmpty())
                        this.SrcFieldKey = Guid.Parse(setupReader.Value);
                    setupReader.MoveToAttribute("name");
                    if (setupReader.Value.IsNotNullOrEmpty())
                        this.Field = setupReader.Value;
                }
                else if (setupReader.Name.Equals("rcdsetup:Task")) {
                    setupReader.MoveToAttribute("erid");
                    if (setupReader.Value.IsNotNullOrEmpty())
                        this.SrcTaskKey = Guid.Parse(setupReader.Value);
                    setupReader.MoveToAttribute("name");
                    if (setupReader.Value.IsNotNullOrEmpty())
                        this.Task = setupReader.Value;
                }
                else if (setupReader.Name.Equals("rcdsetup:MachineType")) {
                    if (setupReader.MoveToAttribute("erid") && machineModelID == null)
                        if (!string.IsNullOrEmpty(setupReader.Value))
                            machineModelID = setupReader.Value;
                }
            }
            return machineModelID;
        }
        /// <summary>
        /// Scans the .fdl file line by line and returns on the first line naming a yield variable,
        /// defaulting to grain when none does. The forage test must come before the wet-mass test
        /// because vrYieldWetMassForage also contains vrYieldWetMass.
        /// </summary>
        private MajorTaskType GetMajorTaskTypeFromFDL() {
            string[] lines = System.IO.File.ReadAllLines(this.FullPath);
            foreach (string line in lines) {
                if (line.IndexOf("vrYieldWetMassForage") > 0)
                    return MajorTaskType.ForageHarvest;
                if (line.IndexOf("vrYieldWetMass") > 0)
                    return MajorTaskType.GrainHarvest;
                if (line.IndexOf("vrYieldMass") > 0)
                    return MajorTaskType.CottonHarvest;
            }
            return MajorTaskType.GrainHarvest;
        }
        /// <summary>
        /// Copies cropYear from the region element into Season, then decides on the first
        /// dtOperationClass element only: its value attribute must equal dtiHarvest, and any other
        /// value ends the scan with false.
        /// </summary>
        private bool GetIsHarvest(XmlReader regionReader) {
            bool isHarvest = false;
            while (regionReader.Read()) {
                if (regionReader.Name.Equals("LogTaskRegion")) {
                    if (regionReader.MoveToAttribute("cropYear"))
                        this.Season = regionReader.Value;
                }
                else if (regionReader.Name.Equals("dtOperationClass")) {
                    regionReader.MoveToAttribute("value");
                    if (!regionReader.Value.Equals("dtiHarvest"))
                        break;
                    isHarvest = true;
                    break;
                }
            }
            return isHarvest;
        }

        /// <summary>
        /// Adds a named marker at the source coordinates of each high-priority flag whose field ID
        /// equals deereFieldID; flags of other types or other fields are skipped.
        /// </summary>
        protected void AddMarkers(mpnCardRegion region, Guid deereFieldID) {
            foreach (IFieldFlagStream fieldFlagStream in this.FlagStreams) {
                fieldFlagStream.Import();
                foreach (IFlagSessionLayer item in fieldFlagStream.FlagSessionLayers) {
                    if (item.FieldID == deereFieldID) {
                        Enums.FlagType iFlagType = item.FlagType;
                        string name = item.NamedFlag.Name;
                        ISpatialShapeLayer shapeLayer = item.ShapeLayer;
                        if (iFlagType == Enums.FlagType.FlagHighPriority) {
                            IPoint point = shapeLayer.CurrentShape as IPoint;
                            region.AddMarker(point.X.SourceValue, point.Y.SourceValue, name);
                        }
                    }
                }
            }
        }
    }
}
