/*
 * Builds an AgLeader Insight card from all resources and work items, writing nothing until
 * EndPublish. BeginPublish clears the product-to-Rx list and initializes the exporter, so it must
 * come first. PublishResources registers every field and product of the datasets. Each work item
 * then adds its field and its Rx entries to the export, and records the products it used.
 * EndPublish executes and completes the exporter, then hands each recorded product the output of
 * its Rx.
 */
namespace TorraNor.LandeFen.CardManagers.AgLeader
{
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using System.Reflection;
   using log4net;
   using CardManager;
   using CardManager.Exporter;
   using TorraNor.Resource.Data;
   using TorraNor.Utilities;

   /// <summary>
   /// Writes an AgLeader Insight card by the ILFCardExporter: a boundary (.iby) per field, a prescription (.irx) per product
   /// and the setup file AgLeader.msf. The card is written at the end, when all resources and work items are in.
   /// </summary>
   public class ILFApplicationCardWriter : mpnCardWriter
   {
      #region Private Fields

      private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
      private static readonly Guid _key = new Guid("31AB4692-21A6-4FDA-8296-3DB546CAB2F0");
      /// <summary>
      /// This list gathers products across all work items of one publish. It is read only in
      /// EndPublishCore, once the files exist.
      /// </summary>
      private readonly List<Tuple<mpnVRAPrescribedProduct, Rx>> _written = new List<Tuple<mpnVRAPrescribedProduct, Rx>>();

      #endregion Private Fields

      #region Public Constructors

      public ILFApplicationCardWriter(string outputPath, mpnVRAWriterConfiguration configuration, mpnResourceDataSet resourceDataSet, mpnProductDataSet productDataSet, mpnCardManager manager)
         : base(_key, new ILFCardExporter(outputPath), configuration, resourceDataSet, productDataSet, manager)
      {
      }

      #endregion Public Constructors

      #region Protected Methods

      /// <summary>
      /// The setup card is supported because the AgLeader.msf file is written in EndPublishCore.
      /// </summary>
      protected override mpnCardWriterCapabilities CapabilitiesCore => new mpnCardWriterCapabilities
      {
         WriterKey = _key,
         WriterName = "AgLeader Insight",
         ManagerKey = CardManager.Key,
         ManagerName = CardManager.Name,
         RasterizationRequirement = mpnCardWriterRasterizationRequirement.Required,
         // the exporter writes 30 ft cells
         DefaultCellSizeInMeters = 9.144,
         MinimumCellSizeInMeters = 9.144,
         MaximumCellSizeInMeters = double.MaxValue,
         SupportsSetupCard = true,
         SupportsRxCard = true,
         SupportsControllerUnits = false,
      };

      protected override mpnDiagnostics BeginPublishCore()
      {
         // Clearing the list prevents a previous publish's products from being linked again.
         _written.Clear();
         return Exporter.Initialize(false);
      }

      protected override mpnDiagnostics PublishResourcesCore()
      {
         // Every field is added with its own boundary, whether or not a work item uses it.
         // GetOrAddField lets later work items reuse these entries.
         foreach (var fieldRow in ResourceDataSet.Field)
            Exporter.Export.GetOrAddField(new Field(fieldRow, fieldRow.Name, fieldRow.Boundary?.Geometry), new Farm(fieldRow.FarmRow), new Grower(fieldRow.FarmRow.BusinessRow));

         foreach (var productRow in ProductDataSet.Products)
            Exporter.Export.AddProduct(new Product(productRow));

         // Nothing here reports problems, so the diagnostics are always empty.
         return new mpnDiagnostics();
      }

      protected override mpnDiagnostics PublishWorkItemCore(mpnVRAWorkItem item)
      {
         var diagnostics = new mpnDiagnostics();
         try
         {
            var domain = ResourceDataSet.FindDomainRow(item.DomainKey);
            var cropZoneRow = domain as mpnResourceDataSet.CropZoneRow;
            // A domain that is neither a crop zone nor a field becomes an Error diagnostic through
            // the throw below.
            var fieldRow = cropZoneRow?.FieldRow ?? domain as mpnResourceDataSet.FieldRow;
            if (fieldRow == null)
               throw new ApplicationException("Field is missing.");
            var farmRow = fieldRow.FarmRow;
            var taskRow = item.WorkOrder.TaskKey.HasValue ? ResourceDataSet.Task.FindByTaskKey(item.WorkOrder.TaskKey.Value) : null;
            // A crop zone is named from its field's name and its own name by the ProductName rule.
            var fieldName = cropZoneRow == null ? fieldRow.Name : BuildFieldName(FieldNameRule.ProductName, fieldRow.Name, cropZoneRow.Name);

            // The crop zone's boundary is preferred over the field's.
            var field = Exporter.Export.GetOrAddField(new Field(domain, fieldName, cropZoneRow?.Boundary?.Geometry ?? fieldRow.Boundary?.Geometry), new Farm(farmRow), new Grower(farmRow.BusinessRow));

            foreach (var prescription in item.Prescriptions.Where(p => p.SrcFeatureSet != null))
            {
               var rx = new Rx { Name = prescription.LayerName, Field = field, FieldKey = field.Key, TaskKey = taskRow?.TaskKey, SourceFeatureSet = prescription.SrcFeatureSet };
               foreach (var prescribedProduct in prescription.Products)
               {
                  var productRow = GetProductsRowFromPrescribedProduct(prescribedProduct);
                  // A null layer attribute is looked up as the empty key.
                  var column = prescription.SrcFeatureSet.Attributes[prescribedProduct.LayerAttribute ?? string.Empty];
                  if (productRow == null || column == null)
                     continue;

                  // the exporter converts the rates from their unit to lb/ac, gal/ac or seeds/ac
                  var rateUnit = column.Unit ?? productRow.AppRateUnit;
                  // A null column unit falls back to the product row's unit first. Only when both
                  // are null or empty is the product skipped.
                  if (string.IsNullOrEmpty(rateUnit))
                  {
                     diagnostics.Add(mpnDiagnosticType.Error, $"Product '{prescribedProduct.Name}' has no rate unit: no prescription is written for it", GetDiagnosticContextFromWorkItem(item), nameof(PublishWorkItemCore));
                     continue;
                  }

                  var product = new Product(productRow);
                  // The product is added to the export once for each prescribed product that uses
                  // it.
                  Exporter.Export.AddProduct(product);
                  var attribute = new RxAttribute(prescribedProduct, product, rateUnit);
                  if (Configuration.FileNameTemplate != null)
                     attribute.DesiredFileName = BuildRxFilename(ResourceDataSet, prescribedProduct, farmRow.BusinessRow, farmRow, fieldRow, cropZoneRow, taskRow);
                  rx.Attributes.Add(attribute);
                  // Recorded here and linked to the Rx's output in EndPublishCore.
                  _written.Add(Tuple.Create(prescribedProduct, rx));
               }

               // An Rx whose products were all skipped is not exported.
               if (rx.Attributes.Any())
                  Exporter.Export.Prescriptions.Add(rx);
            }
         }
         catch (Exception ex)
         {
            // The Rx entries already added for this item stay in the export.
            diagnostics.Add(mpnDiagnosticType.Error, ex.Message, GetDiagnosticContextFromWorkItem(item), nameof(PublishWorkItemCore), ex);
            _logger.Error(ex.Message, ex);
         }
         return diagnostics;
      }

      protected override mpnDiagnostics EndPublishCore()
      {
         // boundaries and prescriptions, then AgLeader.msf
         var diagnostics = Exporter.Execute();
         // Outputs exist only after Execute, so the linking below has to follow these two calls.
         diagnostics.Add(Exporter.Complete());

         foreach (var productRx in _written)
         {
            // Products that share an Rx all receive its last output, or null if it wrote none.
            var output = productRx.Item2.Outputs.LastOrDefault();
            productRx.Item1.DstFeatureSet = output;
            productRx.Item1.WriterStats = new mpnVRAWriterStats(1.0, output, productRx.Item1.LayerAttribute);
         }
         return diagnostics;
      }

      #endregion Protected Methods
   }
}
