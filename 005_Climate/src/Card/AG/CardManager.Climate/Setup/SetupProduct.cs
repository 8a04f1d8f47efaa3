/*
 * Holds one seed product's key, crop name and display name. The name is cut to 30 characters on
 * every set, so a 35-character name keeps its first 30; a null name throws.
 */
using System;

namespace TorraNor.LandeFen.CardManagers.Climate
{
  public class SetupProduct
  {
    private string _name = string.Empty;
    private string _cropName = string.Empty;

    public SetupProduct(Guid key, string cropname, string name)
    {
      CropName = cropname;
      Name = name;
      Key = key;
    }

    public Guid Key { get; private set; }

    public string Name
    {
      get => this._name;
      set => this._name = value.Length > 30 ? value.Substring(0, 30) : value;
    }

    public string CropName
    {
      get => this._cropName;
      set => this._cropName = value;
    }
  }
}
