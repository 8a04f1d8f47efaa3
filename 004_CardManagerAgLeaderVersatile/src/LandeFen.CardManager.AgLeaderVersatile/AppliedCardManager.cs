/*
 * Exports an AgLeader Versa application card manager that hands out a reader, a writer and an
 * exporter for card folders. The reader opens every .agdata file under the folder with
 * AgLVFileReader and walks log file, log group, log context and data stream in turn. Each log with
 * an application, spraying, applied solution or undefined stream becomes one card file. A file
 * that fails to read is logged and skipped, and breakOnAny stops at the first card file found.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using AgLeader.VersaComponent;
using AgLeader.VersaComponent.BaseTypes;
using TorraNor.LandeFen.CardManager;
using System.Threading;
using TorraNor.LandeFen.CardManager.Exporter;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Enumerations;
using TorraNor.GIS;
using TorraNor.Resource.Data;
using TorraNor.Utilities.Logging;
using TorraNor.Utilities.UI;
using TorraNor.Utilities.UOM;
using System.Linq;
using log4net;
using log4net.Core;

namespace TorraNor.LandeFen.CardManagers.AgLeaderVersatile
{
    /// <summary>
    /// Registers the class under the mpnCardManager contract so MEF composition can discover it.
    /// </summary>
    [Export(typeof(mpnCardManager))]
    public class AppliedCardManager : BaseCardManager
    {
        /// <summary>
        /// The fixed GUID and display name are passed to the base class.
        /// </summary>
        public AppliedCardManager() : base(new Guid("4E4CB953-1E98-47A8-A99F-76AE01863631"), "AgLeader Versa Application")
        {
        }

        /// <summary>
        /// Each call builds a new reader and passes this manager to it.
        /// </summary>
        protected override FieldOpsCardReader CreateCardCore(string baseFolder, mpnCardOptions options)
        {
            return new AppliedCardReader(baseFolder, this, options);
        }

        public override mpnCardWriter GetCardWriter(string baseFolder, mpnResourceDataSet resources, mpnProductDataSet productDataSet, mpnVRAWriterConfiguration configuration)
        {
            return new CardWriter(baseFolder, configuration, resources, productDataSet, this);
        }

   
        /// <summary>
        /// The version argument is not used; the exporter gets only the output path and the export.
        /// </summary>
        public override ICardExporter CreateCardExporter(string outputPath, Export export, int? version)
        {
            return new VersaCardExporter(outputPath, export);
        }

        /// <summary>
        /// Reports that cards can be written, so GetCardWriter may be called.
        /// </summary>
        public override bool CanWriteCards => true;
    }

    public class AppliedCardReader : FieldOpsCardReader
    {
        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Fixed key handed to the base reader constructor together with the folder, manager and
        /// options.
        /// </summary>
        private static readonly Guid _key = new Guid("7353708a-6fc0-4ba3-8deb-25d5c179042f");

        public AppliedCardReader(string baseFolder, BaseCardManager manager, mpnCardOptions options)
            : base(_key, baseFolder, manager, options)
        {
        }

        public override string TypeOfFieldOps => "";

        protected override mpnCardFiles GetFileList(string rootFolder, bool breakOnAny)
        {
            var fileList = new mpnCardFiles();
            // All six string property definitions are added before any file, so even an empty
            // result carries them.
            fileList.PropertyDefinitions.AddPropertyDefinition("Grower", typeof(string), 25, 0);
            fileList.PropertyDefinitions.AddPropertyDefinition("Farm", typeof(string), 25, 0);
            fileList.PropertyDefinitions.AddPropertyDefinition("Field", typeof(string), 25, 0);
            fileList.PropertyDefinitions.AddPropertyDefinition("Season", typeof(string), 4, 0);
            fileList.PropertyDefinitions.AddPropertyDefinition("Crop", typeof(string), 25, 0);
            fileList.PropertyDefinitions.AddPropertyDefinition("Date", typeof(string), 25, 0);

            try
            {
                // A missing rootFolder gives back the list with definitions only and no files.
                if (Directory.Exists(rootFolder))
                {
                    // Searches every subdirectory for .agdata files.
                    var files = EnumerateValidFiles(BaseFolder, "*.agdata", SearchOption.AllDirectories);
                    foreach (var file in files)
                    {
                        try
                        {
                            var fileInfo = new FileInfo(file);
                            // The file is opened read-only and shared for reading; the using
                            // declarations dispose the stream and reader on every exit, including
                            // the early return and exceptions.
                            using var fs = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
                            using var reader = new AgLVFileReader(fs);
                            if (reader != null)
                            {                       
                                // ReadFile parses the whole file before LogFileList is walked
                                // below.
                                var tokenSource = new CancellationTokenSource();
                                var token = tokenSource.Token;
                                reader.ReadFile(token, null);
                                tokenSource.Dispose();

                                foreach (var log in reader.LogFileList)
                                {
                                    foreach (var logGroup in log.LogGroupList)
                                    {
                                        foreach (var logContext in logGroup.LogContextList)
                                        {
                                            foreach (var dataStream in logContext.LogDataStreamList)
                                            {
                                                // Only these four operation types qualify; streams
                                                // of any other type are passed over.
                                                if (dataStream.OperationType == AgLVOperationType.Application ||
                                                    dataStream.OperationType == AgLVOperationType.Spraying ||
                                                    dataStream.OperationType == AgLVOperationType.AppliedSolution ||
                                                    dataStream.OperationType == AgLVOperationType.Undefined)
                                                {
                                                    // A file is added only when the list does not
                                                    // already contain the log's FileGuid text. If
                                                    // entries match on that key, a log with a Spraying
                                                    // stream of area 12 followed by an Application
                                                    // stream of area 8 yields one file with area 12.
                                                    if (!fileList.Contains(log.FileGuid.ToString()))
                                                    {
                                                        fileList.Add(new AppliedCardFile(fileInfo, log,
                                                            dataStream.AreaCovered));
                                                        // With breakOnAny the list is returned at once,
                                                        // holding just this one file.
                                                        if (breakOnAny)
                                                        {
                                                            fs.Close();
                                                            return
                                                                fileList;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            fs.Close();
                        }
                        catch (Exception ex)
                        {
                            // Only this file is dropped; the loop goes on to the next one.
                            _logger.Error($"Error reading AgLeader Versatile Applied files: {ex.Message}", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures outside the per-file handler, such as during enumeration, still return
                // whatever files were gathered.
                _logger.Error($"Error in {Name} Card Manager GetFilesCore(): {ex.Message}", default(mpnLogMsgType), ex);
            }

            return fileList;
        }
    }
}
