/*
 * Wraps one GSD stream on a card as a card file, reading its header model once in the constructor.
 * When the stream can import, the grower, farm, field, season, crop and machine values come from
 * the first entry at each level of the imported model, and the task comes from the operations of
 * the first task region. The values stored in Properties under "SubFolder", "Machine", "Serial"
 * and "FileSize" match the property definitions the reader adds to its file list. The reader
 * compares MajorTaskType with its own task type to decide whether to keep the file.
 */
using System;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;

using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps;
using TorraNor.Geometry;
using TorraNor.Utilities;
using TorraNor.Utilities.UI;

using log4net;

using JohnDeere.EIC.Models.GSx.Import;
using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.ModelsImpl.DataModels.GSD4.GSD;
using JohnDeere.EIC.ModelsImpl.DataModels.GSY16;

namespace TorraNor.LandeFen.CardManagers.Deere
{
	public class GSDBaseCardFile : mpnCardFile
	{
		public GSDBaseCardFile(String key, FileInfo fileInfo, GSDStream stream, String subFolder, mpnCardReader reader)
			: base(key, reader)
		{
			FileInfo = fileInfo;
			FullPath = fileInfo.FullName;
			Selected = true;
			Stream = stream;
			Properties["SubFolder"] = subFolder;

			Name = Path.GetFileNameWithoutExtension(FullPath);

			// Each level is read only when the level above has entries, so a missing client, farm,
			// field, season, crop or task leaves every value below it unset.
			if (stream.CanImport)
			{
				stream.Import();

				if (stream.Model != null)
				{
					if (stream.Model.Client.Count > 0)
					{
						DeereGrower = stream.Model.Client[0];
						Grower = DeereGrower.Name;

						if(DeereGrower.Farm.Count > 0)
						{
							DeereFarm = DeereGrower.Farm[0];
							Farm = DeereFarm.Name;

							if(DeereFarm.Field.Count > 0)
							{
								DeereField = DeereFarm.Field[0];
								Field = DeereField.Name;

								if(DeereField.ProcSeason.Count > 0)
								{
									var season = DeereField.ProcSeason[0];
									Season = season.Date.Year.ToString();
									Date = season.Date;
									if(season.Crop.Count > 0)
									{
										DeereCrop = season.Crop[0];
										Crop = GetCropName(DeereCrop.CropId);

										if(DeereCrop.Task.Count > 0)
										{
											var task = DeereCrop.Task[0];
											if(task.TaskRegion.Count > 0)
											{
												// Harvest and approach operations stop the scan, but
												// a planting operation does not, so a later harvest
												// or approach operation in the same region replaces
												// the planting values.
												foreach(var operation in task.TaskRegion[0].Operation)
												{
													if (operation.OperType == JohnDeere.EIC.Models.GSx.Enums.OperType.AerialHarvest)
													{
														Task = "Harvest";
														MajorTaskType = MajorTaskType.GrainHarvest;
														break;
													}
													else if(operation.OperType == JohnDeere.EIC.Models.GSx.Enums.OperType.Approach)
													{
														Task = "Application";
														MajorTaskType = MajorTaskType.Application;
														break;
													}
													else if(operation.OperType == JohnDeere.EIC.Models.GSx.Enums.OperType.Planting)
													{
														Task = "Planting";
														MajorTaskType = MajorTaskType.Application;//Planting op types include the planting operation as well as lots of other operations.
													}
												}
											}
										}
									}
								}
							}
						}
					}

					if (stream.Model.MachineType.Count > 0)
					{
						var machType = stream.Model.MachineType[0];
						if (machType.Machine.Count > 0)
						{
							DeereMachine = machType.Machine[0];
							Properties.Set("Machine", DeereMachine.Name);
							Properties.Set("Serial", DeereMachine.MappingProcessorSerialNumber);
						}
					}
				}				
			}

			// Rounds the byte length to the nearest kilobyte: 1536 bytes gives (1536 + 512) / 1024
			// = 2, while 1535 bytes gives 1.999, which truncates to 1.
			Int64 size = (Int64)((Convert.ToDouble(fileInfo.Length, NumberFormatInfo.InvariantInfo) + 512) / 1024);
			Properties.Set("FileSize", string.Format("{0} KB", size.ToString()));

			// A file without a season reports "0", which the reader's summary leaves out of its
			// year list.
			Season = Season.IsNotNullOrEmpty() ? Season : "0";
		}

		internal FileInfo FileInfo { get; }
		internal GSDStream Stream { get; private set; }
		internal MajorTaskType MajorTaskType { get; private set; }

		/// <summary>
		/// Falls back to the file's last write time when no season date was read, so callers can
		/// use Date.Value on these files.
		/// </summary>
		public override DateTime? Date
		{
			get
			{
				var d = base.Date;
				return d ?? FileInfo.LastWriteTime;
			}
		}
		public override DateTime DefaultDate { get { return FileInfo.LastWriteTime; } }

		internal String SubFolder
		{
			get
			{
				if (Properties["SubFolder"] == null)
					return string.Empty;
				return Properties["SubFolder"].ToString();
			}
		}
		
		internal Crop DeereCrop { get; set; }
		internal Client DeereGrower { get; set; }
		internal Farm DeereFarm { get; set; }
		internal Field DeereField { get; set; }
		internal Machine DeereMachine { get; set; }

		internal bool IsValid { get { return FileInfo != null; } }
		protected string GetCropName(int ID)
		{
			var cropMap = JohnDeere.EIC.ModelsImpl.DataModels.GSD4.GSY.LegacyCropMap.Instance;
			var crop = cropMap.FindByLegacyTag(ID);
			return crop.CropName;
		}
	}
}
