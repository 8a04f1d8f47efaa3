/*
 * Lists the loggable items found under a card folder and hands them to the shared processing path.
 * The constructor runs a quick scan that stops at the first item, only to set HasData. GetFileList
 * checks for .dat files and plugin support, then imports the folder through the plugin, reusing
 * the last import when the folder and plugin instance match. It turns each logged item that has
 * operation data into one keyed file, tagged with a manufacturer and version read from its model.
 * Process then uses the manufacturer and version left in the fields by the most recent scan.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using AgGateway.ADAPT.ApplicationDataModel;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;

using TorraNor.LandeFen.CardManager;
using TorraNor.Geometry;
using TorraNor.Utilities;
using TorraNor.Utilities.Logging;
using TorraNor.Utilities.UI;

using log4net;

namespace TorraNor.LandeFen.CardManagers.Climate
{
    public class CardReader : ADAPTCardReader
    {
        public CardReader(string baseFolder, mpnCardManager manager, IPlugin plugin, ADAPTResourceFactory resourceFactory, mpnCardOptions options = null) :
            base(baseFolder, manager, _key, plugin, resourceFactory, options)
        {
            // The scan runs before the defaults below are assigned, so whatever manufacturer and
            // version it left in the fields are overwritten when construction ends.
            HasData = GetFileList(baseFolder, true).Any();

            _manufacturer = "Climate";
            _version = "Unknown";
        }

        private static readonly Guid _key = new Guid("E4AC3D1F-FA76-4E16-A8CC-69AD6E5F5BB7");

        #region Overrides of mpnCardReader

        protected override List<string> FindFiles(string baseFolder)
        {
            // Searches every subfolder for .dat files; GetFileList only asks whether any exist.
            var enumerableFilesFolders = EnumerateValidFiles(BaseFolder, "*.dat", SearchOption.AllDirectories);
            var files = new List<string>();
            files.AddRange(enumerableFilesFolders.ToList());
            return files;
        }

        protected override mpnCardFiles GetFileList(string baseFolder, bool breakOnAny)
        {
            mpnCardFiles files = CreateCardFiles();

            try
            {
                // Any failure in these checks or in the import reaches the outer catch, which logs
                // it and returns the files gathered so far, possibly none.
                if (Directory.Exists(baseFolder) && FindFiles(baseFolder).Any() && _plugin.IsDataCardSupported(baseFolder))
                {
                    // The import is reused only when the folder string, the plugin instance and a
                    // non-null result all match the last import. A reader that lists the same
                    // folder again with the same plugin therefore imports it once.
                    if (_cachedAdaptRead.Item1 != baseFolder || !ReferenceEquals(_cachedAdaptRead.Item2, _plugin) || _cachedAdaptRead.Item3 == null)
                    {
                        var adaptModels = _plugin.Import(baseFolder);
                        _cachedAdaptRead = (baseFolder, _plugin, adaptModels);
                    }

                    foreach (var model in _cachedAdaptRead.Item3)
                    {
                        // Defaults are reset for each model so that a value recognised on one
                        // model does not carry over to the next.
                        _manufacturer = "Climate";
                        _version = "Unknown";
                        if (model.ProprietaryValues != null)
                        {
                            // Only the proprietary value with key 0 is consulted. The first text
                            // comparison is exact and the second ignores case.
                            var proprietaryValue = model.ProprietaryValues.FirstOrDefault(v => v.Key == 0);
                            if (proprietaryValue != null)
                            {
                                if (proprietaryValue.Value == "20/20")
                                {
                                    _manufacturer = "Precision Planting";
                                    _version = "20/20 (Gen 1-2)";
                                    // A model with this value is skipped entirely, so none of its
                                    // logged data becomes a file, but the fields keep the values
                                    // just set.
                                    continue;
                                }
                                else if (proprietaryValue.Value.ToUpper() == "DRIVE")
                                {
                                    _manufacturer = "Climate Corp";
                                    _version = "Drive";
                                }
                            }
                        }

                        foreach (var loggedData in model.Documents.LoggedData)
                        {
                            try
                            {
                                if (loggedData.OperationData.Any())
                                {
                                    var key = GetDerivedFileKey(model, loggedData);

                                    // Items whose derived key is null or empty are dropped.
                                    if (key.IsNullOrEmpty())
                                        continue;

                                    // Keys are unique within the result, so when two items derive
                                    // the same key the first one seen wins.
                                    if (!files.Contains(key))
                                    {
                                        var file = CreateADAPTCardFile(key, baseFolder, loggedData, model, ResourceFactory);
                                        file.Manufacturer = _manufacturer;
                                        file.Version = _version;

                                        files.Add(file);

                                        // In quick-scan mode the first new file ends the whole
                                        // search, which is all HasData needs.
                                        if (breakOnAny)
                                            return files;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // A failure on one logged item is logged, and the loop moves on to
                                // the next item.
                                _logger.Error($"Error in {Name} Card Manager GetFilesCore(): {e.Message}", mpnLogMsgType.Debug, e);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Error in {Name} Card Manager GetFilesCore(): {e.Message}", mpnLogMsgType.Debug, e);
            }

            return files;
        }

        protected override ADAPTCardFile CreateADAPTCardFile(string key, string baseFolder, LoggedData data, ApplicationDataModel model, ADAPTResourceFactory resourceFactory)
        {
            return new ClimateCardFile(key, baseFolder, data, model, resourceFactory);
        }

        public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
        {
            // The manufacturer and version come from the most recent GetFileList call, so they
            // reflect the last model it scanned rather than each file.
            return ProcessStandardCard(_logger, callback, _manufacturer, _version, CardManager.Key);
        }

        #endregion
    }
}
