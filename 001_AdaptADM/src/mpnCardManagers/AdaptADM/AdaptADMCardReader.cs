/*
 * Turns ADM data sets into card files. A folder qualifies when it has "adm" directories and the
 * plugin supports it. Every imported data set is then walked, and each logged-data document with
 * operation data becomes one card file. That file is keyed by the document's first unique id or,
 * failing that, a derived key. The constructor runs a listing that stops at the first hit to set
 * HasData, which the manager checks before handing out the reader. Processing goes through the
 * base class's one-file-type path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using log4net;
using TorraNor.Utilities.UI;
using TorraNor.Utilities.Logging;
using TorraNor.LandeFen.CardManager;
using AgGateway.ADAPT.ApplicationDataModel.ADM;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;

namespace TorraNor.LandeFen.CardManagers.AdaptADM
{
    public class AdaptADMCardReader : ADAPTCardReader
    {
        static readonly Guid _key = new Guid("1b4f6aa6-fc26-4641-8550-d0ea6eb0a8d8");

        public AdaptADMCardReader(string baseFolder, mpnCardManager manager, IPlugin plugin,
            ADAPTResourceFactory resourceFactory, mpnCardOptions options = null)
            : base(baseFolder, manager, _key, plugin, resourceFactory, options)
        {
            // Passing true returns after the first card file, keeping this check short, though the
            // plugin import has already run by then.
            base.HasData = GetFileList(baseFolder, true).Any();
        }

        protected override IEnumerable<string> FindData(string baseFolder)
        {
            return EnumerateValidDirectories(baseFolder, "adm", SearchOption.AllDirectories);
        }

        protected override mpnCardFiles GetFileList(string baseFolder, bool breakOnAny)
        {
            var cardFiles = CreateCardFiles();
            try
            {
                // Import is attempted only when the folder exists, holds at least one "adm"
                // directory at any depth, and the plugin reports the card as supported; otherwise
                // the empty list is returned.
                if (Directory.Exists(baseFolder) && FindData(baseFolder).Any() &&
                    _plugin.IsDataCardSupported(baseFolder))
                {
                    var admSetImports = _plugin.Import(baseFolder);
                    foreach(var admSetImport in admSetImports)
                    {
                        foreach (var loggedData in admSetImport.Documents.LoggedData)
                        {
                            try
                            {
                                // Logged data without any operation data produces no card file.
                                if (loggedData.OperationData.Any())
                                {
                                    string key = string.Empty;
                                    if (loggedData.Id.UniqueIds.Any())
                                    {
                                        key = loggedData.Id.UniqueIds.First().Id;
                                    }
                                    else
                                    {
                                        string derivedKey = GetDerivedFileKey(admSetImport, loggedData);
                                        // A document with neither a unique id nor a derived key is
                                        // skipped.
                                        if (derivedKey.IsNullOrEmpty())
                                            continue;

                                        key = derivedKey;
                                    }

                                    // Keys already present are ignored, so a duplicate keeps the
                                    // first document found across data sets.
                                    if (!cardFiles.Contains(key))
                                    {
                                        var cardFile = CreateADAPTCardFile(key, baseFolder, baseFolder, loggedData, admSetImport, ResourceFactory);
                                        cardFile.MonitorBrand = "Unknown";
                                        cardFile.MonitorModel = "Unknown";
                                        cardFile.MonitorVersion = "Via ADAPT ADM";

                                        cardFiles.Add(cardFile);
                                        if (breakOnAny)
                                            return cardFiles;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // A failure on one document is logged and the scan carries on with
                                // the next one.
                                _logger.Error("Error in " + Name + " Card Manager GetFilesCore(): " + e.Message, default(mpnLogMsgType), e);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures in the folder checks or the import end the scan, but any card files
                // added so far are still returned.
                _logger.Error("Error in " + Name + " Card Manager GetFilesCore(): " + e.Message, default(mpnLogMsgType), e);
            }

            return cardFiles;
        }

        public override IEnumerable<mpnFieldOpsCardFileReadResult> Process(ImpnCallback callback)
        {
            return base.ProcessOneFileType(callback);
        }

        protected override void ReleaseSpatialData(LoggedData loggedData)
        {
            return;
        }
    }
}
