/*
 * Reads an SST harvest shapefile into field-operation regions and their FCD site records. The
 * constructor copies the operation, season, date and crop from an mpnSSTFieldOpMetadata.
 * ReadAsHarvest then walks the features in order and opens a new region whenever the load or
 * variety changes. It fills each region's descriptive properties once through PopulateOpRegion and
 * turns each usable feature into a site whose width, distance and elevation are scaled to
 * centimetres with the metadata's units. After every added site it refreshes the region's moisture
 * and flow statistics, area, times and product-use totals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorraNor.LandeFen.CardManager;
using TorraNor.ApiBridge.SST;
using TorraNor.FieldOps;
using TorraNor.FieldOps.FCD;
using TorraNor.Geometry;
using TorraNor.GIS.Data;
using TorraNor.GIS.DataProviders.Shapefile;
using TorraNor.Utilities;
using TorraNor.Utilities.UI;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManagers.SST.HarvestShapefile
{
	internal class CardFile : mpnCardFile
	{
		internal const string ProductPropertyName = "Product";
		internal const string FileSizePropertyName = "Size";
		internal const string LatitudeColumn = "Latitude";
		internal const string LongitudeColumn = "Longitude";
		internal const string ElevationColumn = "Elevation";
		internal const string TimeStampColumn = "Time_Stamp";
		internal const string DistanceColumn = "Distance";
		internal const string DurationColumn = "Cycles";
		internal const string SpeedColumn = "Speed";
		internal const string HeadingColumn = "Heading";
		internal const string FlowColumn = "Flow";
		internal const string MoistureColumn = "Fld_Moist";
		internal const string EngagedColumn = "HeaderDown";
		internal const string LoadColumn = "LoadName";
		internal const string WidthColumn = "Swath";
		internal const string CropColumn = "Crop";
		internal const string HarvestYieldColumn = "Wet_Yield";
		internal const string SeasonColumn = "Crop_Year";
		internal const string HarvestVarietyColumn = "Variety";
		internal const string MachineColumn = "Machine";

		private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Returns a new list on each call. Variety and Machine are not listed because the code
		/// checks for them with Contains before reading them.
		/// </summary>
		internal static List<string> RequiredColumns
		{
			get
			{
				return new List<string>()
				{
					LatitudeColumn,
					LongitudeColumn,
					ElevationColumn,
					TimeStampColumn,
					DistanceColumn,
					DurationColumn,
					SpeedColumn,
					HeadingColumn,
					FlowColumn,
					MoistureColumn,
					EngagedColumn,
					LoadColumn,
					WidthColumn,
					CropColumn
				};
			}
		}

		/// <summary>
		/// Date is assigned from the metadata start date. The size property uses integer division,
		/// so a 1,500-byte file shows as "1 KB".
		/// </summary>
		internal CardFile(string key, FileInfo fileInfo, mpnSSTFieldOpMetadata metadata, mpnCardReader reader)
			: base(key, reader)
		{
			FileInfo = fileInfo;
			FullPath = fileInfo.FullName;
			Selected = true;
			Name = Path.GetFileNameWithoutExtension(FullPath);
			Metadata = metadata;
			Task = Metadata.Operation;
			// Stored as text; PopulateOpRegion parses it back into SrcCropYear.
			Season = Metadata.CropSeason.ToString();
			Date = metadata.FieldOperationStartDate;
			Crop = metadata.CropToken;
			Properties[FileSizePropertyName] = string.Format("{0} KB", FileInfo.Length / 1024);
		}

		internal FileInfo FileInfo { get; }

		/// <summary>
		/// Falls back to the file's last write time when no date was assigned.
		/// </summary>
		public override DateTime? Date
		{
			get { return base.Date ?? FileInfo.LastWriteTime; }
		}

		public override DateTime DefaultDate
		{
			get { return FileInfo.LastWriteTime; }
		}

		internal int CropID { get; set; }
		internal mpnSSTFieldOpMetadata Metadata { get; private set; }
		internal string TaskName { get; private set; }

		internal bool IsValid
		{
			get { return FileInfo != null; }
		}

		/// <summary>
		/// Returns cb.Continue when the read finishes or the file has no features, and false if any
		/// exception is thrown while building regions. A Flow value that cannot be parsed makes
		/// double.Parse throw, which ends the whole read with false.
		/// </summary>
		internal bool ReadAsHarvest(ImpnCallback cb, mpnFieldOpRow fieldOp)
		{
			using (mpnGISVectorFeatureSet features = mpnShapefileReader.ReadIntoGISVectorFeatureSet(FullPath))
			{
				bool result = cb.Continue;
				if (!Enumerable.Any<mpnGISFeature>(features))
				{
					_logger.Warn("Shapefile has no features: " + FullPath);
					return result;
				}

				mpnFCDSites sites = null;
				mpnCardRegions regions = new mpnCardRegions(fieldOp);
				try
				{
					if (File.Exists(FullPath))
					{
						mpnCardRegion region = null;
						mpnOpRegionRow opRegion = null;
						string lastLoad = string.Empty;
						string lastVariety = string.Empty;
						DateTimeOffset firstTime = DateTimeOffset.MinValue;
						int elapsedSeconds = 0;
						// Each factor is the number of centimetres in one source unit. With inch
						// it is 2.54, so a 40-inch distance becomes 101.6 cm.
						double distanceToCm = mpnUOMConverter.ConvertUnits(1.0, Metadata.DistanceUOM, "cm");
						double widthToCm = mpnUOMConverter.ConvertUnits(1.0, Metadata.WidthUOM, "cm");
						double elevationToCm = mpnUOMConverter.ConvertUnits(1.0, Metadata.ElevationUOM, "cm");
						double widthToMeters = widthToCm * 0.01;
						mpnCardMachine machine = ResourceFactory.GetHarvester(Crop);

						foreach (mpnGISFeature feature in features)
						{
							mpnPoint centroid = feature.Geometry.Centroid;
							// Only features whose centroid has a negative X and a positive Y are
							// kept. Every other feature is skipped before it can affect regions or
							// times.
							if (centroid.X >= 0.0 || centroid.Y <= 0.0)
							{
								continue;
							}

							string variety = feature.Attributes.Contains(HarvestVarietyColumn) ? feature[HarvestVarietyColumn].ToString() : string.Empty;
							string load = feature[LoadColumn].ToString();
							// The key is the operation id with load and variety appended.
							// GetRegion is asked for it whenever load or variety differs from the
							// previous kept feature.
							string regionKey = Metadata.FieldOperationId + load + variety;
							// Opening a region resets the time baseline, so elapsed cycles count
							// from the first feature of each run.
							if (load != lastLoad || variety != lastVariety || region == null)
							{
								firstTime = DateTimeOffset.MinValue;
								elapsedSeconds = 0;
								region = regions.GetRegion(regionKey, 1, Task, null);
								region.SmallAreaQualifierWidth = 30.48;
								region.SmallAreaQualifierDistance = 30.48;
								region.MaximumGrainFlow = 500.0;
								region.MaximumGrainMoisture = 70.0;
								opRegion = region.OpRegionRow;
								sites = region.FCDSites;
								// A region with no product uses has not been described yet. This
								// fills its properties once, from the feature that opened it.
								if (opRegion.ProductUses.Count == 0)
								{
									PopulateOpRegion(feature, region, machine);
								}
								lastLoad = load;
								lastVariety = variety;
							}

							// Missing or unparsable cycles become 0, which also means the feature
							// adds no site below.
							int cycles = ParseExtensions.TryParse<int>(feature.GetRawValue(feature.Attributes[DurationColumn]).ToString(), 0);
							elapsedSeconds += cycles;
							DateTimeOffset timeStamp = ParseExtensions.TryParse<DateTimeOffset>(feature.GetRawValue(feature.Attributes[TimeStampColumn]).ToString(), DateTimeOffset.MinValue);
							// Features that repeat the run's first time stamp are shifted by the
							// cycles summed so far, including the first feature's cycles. With a
							// stamp of 10:00:00 and one cycle per feature, the second such feature
							// becomes 10:00:02. Distinct stamps are used unchanged.
							if (firstTime == DateTimeOffset.MinValue)
							{
								firstTime = timeStamp;
							}
							else if (timeStamp == firstTime)
							{
								timeStamp = timeStamp.AddSeconds(elapsedSeconds);
							}

							// Start and end times only widen, so features out of time order still
							// give the region its earliest and latest times.
							if (opRegion.SafeStartTime > timeStamp)
							{
								opRegion.StartTime = timeStamp;
							}
							if (opRegion.SafeEndTime < timeStamp)
							{
								opRegion.EndTime = timeStamp;
							}

							double duration = Convert.ToDouble(cycles);
							double distance = (double)feature.GetAdjustedValue(feature.Attributes[DistanceColumn]);
							// Sites are created only for features with positive cycles and
							// distance. Other features still affect the region times above.
							if (duration > 0.0 && distance > 0.0)
							{
								mpnFCDSites.FCDSite site = sites.NewSite();
								site.Longitude = centroid.X;
								site.Latitude = centroid.Y;
								// Seconds since UnixEpochDate, computed from the DateTime part of
								// the stamp with its offset dropped.
								site.UTC = timeStamp.DateTime.Subtract(UnixEpochDate).TotalSeconds;
								site.Duration = duration;
								site.Pass = 1;
								site.Heading = (double)feature.GetAdjustedValue(feature.Attributes[HeadingColumn]);
								double swath = (double)feature.GetAdjustedValue(feature.Attributes[WidthColumn]);
								site.Width = swath * widthToCm;
								site.Distance = distance * distanceToCm;
								site.Elevation = (double)feature.GetAdjustedValue(feature.Attributes[ElevationColumn]) * elevationToCm;
								// This area in square centimetres weights both statistics. A width
								// of 914.4 cm and a distance of 101.6 cm give about 92,903 cm².
								double area = site.Distance * site.Width;

								double moisture = (double)feature.GetAdjustedValue(feature.Attributes[MoistureColumn]);
								site[region.AdjustmentIndex] = moisture;
								region.MoistureStats.Increment(moisture, area);

								double flow = double.Parse(feature[FlowColumn].ToString());
								site[region.FlowIndex] = flow;
								region.FlowStats.Increment(flow, area);

								site.Engaged = ParseExtensions.TryParse<bool>(feature.GetRawValue(feature.Attributes[EngagedColumn]).ToString(), false);
								site.Mappable = region.DetermineMappableState(site);
								SetPass(site, site.Engaged, region);
								region.SetLastProperties(site);
								sites.Add(site);

								// These totals are rewritten after every site, so the region
								// always reflects all sites read so far.
								opRegion.DateCreated = opRegion.StartTime ?? DateTimeOffset.MinValue;
								// Acres come from the accumulated flow-statistic weight, which is
								// the summed site area in cm².
								opRegion.Acres = mpnUOMConverter.ConvertUnits(region.FlowStats.Weight, mpnUnits.SquareCentimeter, mpnUnits.Acre);
								// The component width tracks the widest swath seen so far, in
								// metres.
								if (opRegion.ComponentUses[0].Width < swath * widthToMeters)
								{
									opRegion.ComponentUses[0].Width = swath * widthToMeters;
								}

								mpnSensorValueRow moistureValue = region.GetSensorValue(region.AdjustmentIndex);
								moistureValue.Value = region.MoistureStats.WeightedAverage;
								moistureValue.SrcValue = region.MoistureStats.WeightedAverage;
								mpnSensorValueRow flowValue = region.GetSensorValue(region.FlowIndex);
								flowValue.Value = region.FlowStats.WeightedAverage;
								flowValue.SrcValue = region.FlowStats.WeightedAverage;

								mpnProductUseRow productUse = opRegion.ProductUses[0];
								productUse.SrcQuantity = region.FlowStats.Sum;
								productUse.Acres = mpnUOMConverter.ConvertUnits(region.FlowStats.Weight, mpnUnits.SquareCentimeter.ToString(), mpnUnits.Acre.ToString());
								productUse.SrcArea = region.FlowStats.Weight;
								productUse.SrcAreaUnit = mpnUnits.SquareCentimeter.ToString();
								if (productUse.Acres > 0.0)
								{
									// The rate is total flow per cm² of area. The Acres check
									// keeps an empty area from being used as the divisor.
									productUse.SrcRate = productUse.SrcQuantity / productUse.SrcArea;
								}
							}
						}
					}
					regions.DeleteSparseRegions();
				}
				catch (Exception ex)
				{
					_logger.Error("Error reading SST Harvest Shapefile: " + ex.Message, ex);
					result = false;
				}
				finally
				{
					// This runs even after an exception. sites refers to the set of the region
					// selected last. It stays null when no region was opened, for example when the
					// centroid test skipped every feature.
					if (sites != null)
					{
						sites.AcceptChanges();
						ResetFCDMappableState(sites);
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Sets descriptive fields and task properties on a newly opened region from the metadata
		/// and the given feature, then attaches the machine hierarchy. ReadAsHarvest calls it only
		/// while the region has no product uses.
		/// </summary>
		private void PopulateOpRegion(mpnGISFeature feature, mpnCardRegion region, mpnCardMachine machine)
		{
			mpnOpRegionRow opRegion = region.OpRegionRow;
			opRegion.Name = string.Empty;
			opRegion.Acres = 0.0;
			opRegion.DateCreated = DateTimeOffset.MinValue;
			opRegion.DatePosted = DateTimeOffset.Now;
			opRegion.SrcCropName = Metadata.CropToken;
			// Name was set to empty just above, so SrcName is empty as well.
			opRegion.SrcName = region.OpRegionRow.Name;
			opRegion.MonitorModel = "SST";
			opRegion.MonitorVersion = "Harvest Shapefile";
			opRegion.CardManagerRef = CardReader.CardManager.Key;

			int cropYear = 0;
			// SrcCropYear is left unset when Season is not numeric.
			if (int.TryParse(Season, out cropYear))
			{
				opRegion.SrcCropYear = cropYear;
			}

			if (mpnStringEx.IsNotNullOrEmpty(Metadata.ClientName))
			{
				region.AddTaskPropertyUse("Grower", Metadata.ClientName, false);
			}
			if (mpnStringEx.IsNotNullOrEmpty(Metadata.FarmName))
			{
				region.AddTaskPropertyUse("Farm", Metadata.FarmName, false);
			}
			if (mpnStringEx.IsNotNullOrEmpty(Metadata.FieldName))
			{
				region.AddTaskPropertyUse("Field", Metadata.FieldName, false);
			}
			// Crop and Commodity are always added, with placeholder text when no crop token is
			// present.
			region.AddTaskPropertyUse(CropColumn, mpnStringEx.IsNotNullOrEmpty(Metadata.CropToken) ? Metadata.CropToken : "Unknown Crop", false);
			region.AddTaskPropertyUse("Commodity", mpnStringEx.IsNotNullOrEmpty(Metadata.CropToken) ? Metadata.CropToken : "Unknown Commodity", false);

			if (feature.Attributes.Contains(MachineColumn))
			{
				region.AddTaskPropertyUse("MachineID", feature.GetRawValue(feature.Attributes[MachineColumn]).ToString(), false);
			}

			string variety = string.Empty;
			if (feature.Attributes.Contains(HarvestVarietyColumn))
			{
				variety = feature.GetRawValue(feature.Attributes[HarvestVarietyColumn]).ToString();
			}
			string load = string.Empty;
			if (feature.Attributes.Contains(LoadColumn))
			{
				load = feature.GetRawValue(feature.Attributes[LoadColumn]).ToString();
			}

			// LoadVar takes the variety first, then the load, then empty text. Variety "A" with
			// load "L1" gives LoadVar "A", and no variety with load "L1" gives "L1".
			if (mpnStringEx.IsNotNullOrEmpty(variety))
			{
				region.AddTaskPropertyUse(HarvestVarietyColumn, variety, false);
				region.AddTaskPropertyUse("LoadVar", variety, false);
			}
			if (mpnStringEx.IsNotNullOrEmpty(load))
			{
				region.AddTaskPropertyUse("Load", load, false);
				if (mpnStringEx.IsNullOrEmpty(variety))
				{
					region.AddTaskPropertyUse("LoadVar", load, false);
				}
			}
			else
			{
				region.AddTaskPropertyUse("Load", string.Empty, false);
				if (mpnStringEx.IsNullOrEmpty(variety))
				{
					region.AddTaskPropertyUse("LoadVar", string.Empty, false);
				}
			}

			region.PopulateMachineUseHierarchy(machine);
		}
	}
}
