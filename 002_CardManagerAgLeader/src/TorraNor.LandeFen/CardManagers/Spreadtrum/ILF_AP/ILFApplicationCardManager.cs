/*
 * Registers, through MEF export, the card manager for these application files. It has a fixed key
 * and display name and reports the version of the assembly that contains it. It hands out the
 * reader, writer and exporter for a folder, and gives no reader when the folder has nothing the
 * reader can use.
 */
namespace TorraNor.LandeFen.CardManagers.AgLeader
{
   using System;
   using System.ComponentModel.Composition;
   using System.Reflection;
   using log4net;
   using CardManager;
   using CardManager.Exporter;

   [Export(typeof(mpnCardManager))]
   public class ILFApplicationCardManager : mpnFieldOpsCardManager
   {
      #region Private Fields

      private static readonly log4net.ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
      protected Guid _key;
      protected string _name;

      #endregion Private Fields

      #region Public Constructors

      public ILFApplicationCardManager()
      {
         _key = new Guid("5583B775-8F7A-49F7-AA4A-4AB1AB8FDE0D");
         _name = "AgLeader Insight Application";
      }

      #endregion Public Constructors

      #region Public Properties

      public override Guid Key => _key;

      public override string Name => _name;

      public override Version Version
      {
         get
         {
            var assem = Assembly.GetExecutingAssembly();
            var assemName = assem.GetName();
            return assemName.Version;
         }
      }

      #endregion Public Properties

      #region Public Methods

      public override mpnFieldOpsCardReader GetFieldOpsCardReader(string baseFolder, mpnCardOptions options = null)
      {
         var reader = new ILFApplicationCardReader(baseFolder, this,options);
         // Gives null instead of an empty reader when the constructor's scan finds no usable
         // application file. Callers can test for null to skip the folder.
         return reader.HasData ? reader : null;
      }

      public override mpnCardWriter GetCardWriter(string baseFolder, TorraNor.Resource.Data.mpnResourceDataSet resources, TorraNor.Resource.Data.mpnProductDataSet productDataSet, mpnVRAWriterConfiguration configuration)
      {
         return new ILFApplicationCardWriter(baseFolder, configuration, resources, productDataSet, this);
      }

      public override bool CanWriteCards => true;

      public override string ToString()
      {
         return _name;
      }


      #endregion Public Methods

      #region Exporter

      /// <summary>
      /// The version argument is not passed on; the exporter gets only the output path and export.
      /// </summary>
      public override ICardExporter CreateCardExporter(string outputPath, Export export, int? version)
      {
         return new ILFCardExporter(outputPath, export);
      }

      #endregion
   }
}
