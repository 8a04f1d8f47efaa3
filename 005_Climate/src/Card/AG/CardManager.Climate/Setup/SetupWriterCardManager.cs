/*
 * Card manager exported through MEF as an mpnCardManager, so that a composing host can discover
 * it. It reports a fixed key and name and takes its version from the executing assembly. Each
 * GetCardWriter call hands out a new SetupCardWriter, and the manager passes itself in so the
 * writer can report this manager's key and name.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.Resource.Data;
using System;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.Climate
{
  [System.ComponentModel.Composition.Export(typeof(TorraNor.LandeFen.CardManager.mpnCardManager))]
  public class SetupWriterCardManager : mpnCardManager
  {
    private readonly static log4net.ILog _logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    protected Guid _key;
    protected string _name;
    public SetupWriterCardManager()
    {
      this._key = new Guid("34D1AFCA-3E4A-465D-9BA9-952C0907229A");
      this._name = "Climate Setup Card Manager";
    }

    public override Guid Key => this._key;

    public override string Name => this._name;

    /// <summary>
    /// The version follows the build of the assembly that contains this class.
    /// </summary>
    public override Version Version => Assembly.GetExecutingAssembly().GetName().Version;

    public override mpnCardWriter GetCardWriter(string baseFolder, mpnResourceDataSet resources, mpnProductDataSet productDataSet, mpnVRAWriterConfiguration configuration)
    {
      return new SetupCardWriter(baseFolder, configuration, resources, productDataSet, this);
    }

    public override bool CanWriteCards => true;

    public override string ToString()
    {
      return _name;
    }
  }
}
