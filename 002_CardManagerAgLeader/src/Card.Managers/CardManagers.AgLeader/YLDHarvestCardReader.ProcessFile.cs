/*
 * Reads one AgLeader yield card file into harvest field ops through the FODM device. The steps run
 * in order: find the card file, load the driver, point the device at the card's folder, select
 * only this file, and read a summary. The summary is exported to a temporary file, and that file
 * is imported into a new harvest field op whose regions are stamped and cleaned. Any exception
 * turns the result into Failed with no field ops. If the read leaves no regions, the status is
 * NoNavigation. The temporary file is deleted on every path.
 */
namespace TorraNor.LandeFen.CardManagers.AgLeader
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using TorraNor.LandeFen.CardManager;
    using TorraNor.COM.FODM;
    using TorraNor.FieldOps;
    using TorraNor.FieldOps.Editors;
    using TorraNor.FieldOps.FODMImport;
    using TorraNor.Utilities.IO;

    public partial class YLDHarvestCardReader
    {
        /// <summary>
        /// Reads one file of the card: the FODM driver reads it alone into a summary, whose export the host's FODM importer
        /// reads into a harvest field op. A file that is not selected reads as nothing.
        /// </summary>
        /// <param name="fullPath">The file's path.</param>
        /// <param name="index">The file's place among the files read, from 0.</param>
        private mpnFieldOpsCardFileReadResult ProcessFile(string fullPath, int index)
        {
            // The lookup sits outside the try, so a path that matches no card file makes First
            // throw to the caller rather than becoming a Failed result.
            var cardFile = this.Files.First(c => c.FullPath == fullPath);
            var fieldOps = new mpnFieldOps();
            var errors = new List<mpnFieldOpsCardFileReadError>();
            var status = mpnFieldOpsCardFileReadResult.Statuses.Success;
            string message = null;
            // The GUID makes the name unique per call; the file only comes into being when the
            // summary is exported below.
            var tempFilename = Path.Combine(mpnTempPath.TorraNorTempPath, Guid.NewGuid().ToString() + ".tmp");

            try
            {
                // When the file is skipped, the status stays Success with an empty field op list;
                // it is not NoNavigation.
                if (this.GetShouldProcessFile(cardFile))
                {
                    // This exception is caught below, so a missing device gives a Failed result
                    // that carries this message.
                    if (_device == null)
                    {
                        throw new ApplicationException("Unable to load FODM Device");
                    }

                    // The driver and folder must be set before the device's Files are enumerated
                    // below.
                    _device.LoadDriver(_fodd);
                    _device.Folder = cardFile.CardID;

                    // select only this file so the summary holds a single file
                    foreach (IfoFile devFile in _device.Files)
                    {
                        // Every other file is deselected explicitly, so a selection left from an
                        // earlier call does not add that file to this summary.
                        devFile.Selected = devFile.Key.Equals(cardFile.Key);
                    }

                    IfoSummary summary = _device.ReadFiles();
                    // A null or region-less summary skips the import, which leaves the list empty
                    // and yields NoNavigation below.
                    if (summary != null && summary.Regions.Count > 0)
                    {
                        summary.ExportFile(tempFilename, FODM_SummaryContents.All);

                        // The row is added to the list before the import, so the importer fills
                        // the row that is returned.
                        var fieldOp = new mpnFieldOpRow(Guid.NewGuid(), "Harvest", mpnFieldOpTask.Convert(mpnFieldOpTaskTypes.Harvest)) { Name = "Harvest", SrcName = "Harvest" };
                        fieldOps.Add(fieldOp);
                        new mpnFODMImporter(fieldOp).ImportFODMTablesFromFile(tempFilename);

                        // Every imported region gets the same monitor brand, model and card
                        // manager key.
                        foreach (mpnOpRegionRow opRegion in fieldOp.OpRegions)
                        {
                            opRegion.MonitorBrand = "AgLeader";
                            opRegion.MonitorModel = "PF3000";
                            opRegion.CardManagerRef = this.CardManager.Key;
                        }

                        this.PostProcessOpRegions(fieldOp);
                        // The cleaner runs over the whole collection after the regions have been
                        // post-processed.
                        mpnHarvestFieldOpCleaner.FixHarvestFieldOps(fieldOps);
                    }

                    // This covers both an empty summary and an import that produced no regions.
                    if (!fieldOps.GetAllOpRegions().Any())
                    {
                        status = mpnFieldOpsCardFileReadResult.Statuses.NoNavigation;
                    }
                }
            }
            catch (Exception ex)
            {
                // index + 1 makes the logged file number count from 1.
                _logger.Error($"Error reading YLD file {index + 1} ({cardFile.Key}): {ex.Message}", ex);
                errors.Add(new mpnFieldOpsCardFileReadError(ex, cardFile));
                // Field ops imported before the failure are dropped, so a failed file returns
                // none.
                fieldOps.Clear();
                status = mpnFieldOpsCardFileReadResult.Statuses.Failed;
                message = ex.Message;
            }
            finally
            {
                if (File.Exists(tempFilename))
                {
                    File.Delete(tempFilename);
                }
            }

            // Message stays null unless the read failed.
            return new mpnFieldOpsCardFileReadResult(this, cardFile, fieldOps, errors) { Status = status, Message = message };
        }
    }
}
