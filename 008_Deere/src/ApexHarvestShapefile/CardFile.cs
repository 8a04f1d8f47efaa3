/*
 * Turns one Apex harvest shapefile and its companion .txt header file into harvest operation
 * regions. The constructor reads only the first record, to set Season and the file size.
 * ReadAsHarvest walks every record and first reads the unit and crop names from the .txt through
 * ReadApexTextFile. It then groups records into regions by file name and load number and fills
 * each new region's header once through PopulateOpRegion. For each usable record it adds one flow
 * site and rewrites the region's running totals. The crop name must be read before
 * PopulateOpRegion runs, because PopulateOpRegion reads it from the shared field.
 */
using System;
using System.IO;
using System.Reflection;

using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps;
using TorraNor.FieldOps.FCD;
using TorraNor.Geometry;
using TorraNor.GIS.Data;
using TorraNor.GIS.DataProviders.Shapefile;
using TorraNor.Utilities;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UI;
using TorraNor.Utilities.UOM;

namespace TorraNor.LandeFen.CardManagers.Deere.ApexHarvestShapefile
{
	/// <summary>
	/// Harvest files in the format:
	/// <see cref="mpnFCDStructures.ApexHarvest"/>.
	/// </summary>
	internal class CardFile : mpnCardFile
	{
		private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// These unit names and the crop name are read from the .txt at the start of ReadAsHarvest.
		/// They stay empty until then, and stay empty when the .txt lacks the matching line.
		/// </summary>
		private string _fileWidthUOM;
		private string _fileDistanceUOM;
		private string _fileElevationUOM;
		private string _fileMoistureUOM;
		private string _fileMassUOM;
		private string _fileCrop;

		internal CardFile(string key, FileInfo fileInfo, mpnCardReader reader) : base(key, reader)
		{
			FileInfo = fileInfo;
			FullPath = fileInfo.FullName;

			Selected = true; // default selection
			var option = new mpnShapefileReader.Options();
			option.MaxRows = 1;
			// MaxRows of 1 reads just the first record. Indexing [0] needs at least one record,
			// which the reader's GetFileList checks before it builds a CardFile.
			var feature = mpnShapefileReader.ReadIntoGISVectorFeatureSet(FullPath, option)[0];
			object procYear = null;
			if (feature.Attributes.Contains("ProcYear") && feature.Attributes["ProcYear"] != null)
			{
				procYear = feature.GetRawValue(feature.Attributes["ProcYear"]);
			}

			// ProcYear is kept as text. Without it Season is "0", which PopulateOpRegion parses to
			// crop year 0 and the reader's summary ignores, since it lists only seasons above
			// zero.
			Season = procYear != null ? procYear.ToString() : "0";
			Task = "Harvest";
			// Integer division truncates, so a 2047-byte .shp shows as "1 KB".
			Properties.Set("Size", string.Format("{0} KB", (FileInfo.Length / 1024)));
		}

		internal FileInfo FileInfo { get; }

		internal string TaskName { get; private set; }

		internal bool IsValid => FileInfo != null;

		internal bool ReadAsHarvest(ImpnCallback cb, mpnFieldOpRow fieldOp)
		{
			var success = true;
			mpnFCDSites sites = null;
			var regions = new mpnCardRegions(fieldOp);
			try
			{
				if (File.Exists(FullPath))
				{
					mpnCardRegion region = null;
					var priorTime = DateTime.MinValue;

					// The crop uses a label-first search: find the line holding Product0, then
					// take the text after the definition on a later line. The unit names use the
					// definition line alone.
					_fileCrop = ReadApexTextFile("Product0", "Attribute_Definition:", true);
					_fileWidthUOM = ReadApexTextFile("width", "Implement/Section Width in", false);
					_fileDistanceUOM = ReadApexTextFile("distance", "DistanceTraveled in", false);
					_fileElevationUOM = ReadApexTextFile("elevatio", "Elevation in", false);
					_fileMoistureUOM = ReadApexTextFile("HarvestM", "Harvest Moisture in", false);
					_fileMassUOM = ReadApexTextFile("YieldWet", "Wet yield mass in", false);

					// Each factor is centimetres per one file unit, so a file in feet gives 30.48.
					// Multiplying a file value by the factor gives centimetres.
					var distanceCoords = mpnUOMConverter.ConvertUnits(1.0, _fileDistanceUOM, "cm");
					var widthCoords = mpnUOMConverter.ConvertUnits(1.0, _fileWidthUOM, "cm");
					var elevationCoords = mpnUOMConverter.ConvertUnits(1.0, _fileElevationUOM, "cm");

					// Since the width factor is in centimetres, fileWidth * odd is the record
					// width in metres; the component width is later raised to that value.
					var odd = widthCoords*0.01; //in order to reach the end, the width is odd and below 1meter will be adjusted

					foreach (var feature in mpnShapefileReader.ReadIntoGISVectorFeatureSet(FullPath))
					{
						var point = feature.Geometry.Centroid;
						// Only records whose centroid has negative X and positive Y are kept. Any
						// other record is skipped before it can touch times or totals.
						if (point.X >= 0 || point.Y <= 0) continue;

						// Records sharing a file name and LoadNumber go to the same region. For
						// example, file "a.shp" with load 3 gives the key "a|3"; without
						// LoadNumber the whole file is one region.
						var key = Path.GetFileNameWithoutExtension(FullPath);
						if (feature.Attributes.Contains("LoadNumber"))
						{
							key += "|" + feature.GetRawValue(feature.Attributes["LoadNumber"]).ToString();
						}

						region = regions.GetRegion(key, -1, "Harvest");

						region.MaximumGrainFlow = 500;
						region.MaximumGrainMoisture = 70;
						region.SmallAreaQualifierWidth = 30.48;
						region.SmallAreaQualifierDistance = 30.48;

						sites = region.FCDSites;
						var opRegionRow = region.OpRegionRow;

						// A region with no product uses yet is new, so its header and machine
						// hierarchy are set once, from its first record.
						if (region.OpRegionRow.ProductUses.Count == 0)
						{
							PopulateOpRegion(feature, region, ResourceFactory.GetHarvester(_fileCrop));
						}


						var time = feature.GetRawValue(feature.Attributes["Time"]).ToString().TryParse(DateTime.MinValue);
						// An unparsable Time becomes DateTime.MinValue. On the first record
						// priorTime is set to that time, so its duration is zero and it is skipped
						// below, after it has extended the region's start and end times.
						if (priorTime == DateTime.MinValue) priorTime = time;

						if (opRegionRow.SafeStartTime > time)
						{
							opRegionRow.StartTime = time;
						}

						if (opRegionRow.SafeEndTime < time)
						{
							opRegionRow.EndTime = time;
						}

						// Duration is the number of seconds since the previous record in the file,
						// even if that record went to another region or was skipped. For example,
						// 10:00:00 followed by 10:00:02 gives 2.
						var timeSpan = time - priorTime;
						var duration = timeSpan.TotalMilliseconds / 1000;
						priorTime = time;

						var distance = (double)feature.GetAdjustedValue(feature.Attributes["Distance"]);
						// A zero or negative duration or distance drops the record, so flow is
						// never divided by zero. The time bounds and priorTime have still been
						// updated.
						if (duration <= 0 || distance <= 0) continue;

						var flowSite = sites.NewSite();
						flowSite.Longitude = point.X;
						flowSite.Latitude = point.Y;
						flowSite.UTC = time.ToFileTimeUtc();
						flowSite.Duration = duration;
						flowSite.Pass = 1;
						flowSite.Heading = (double)feature.GetAdjustedValue(feature.Attributes["Heading"]);

						var fileWidth = (double)feature.GetAdjustedValue(feature.Attributes["Width"]);
						flowSite.Width = fileWidth * widthCoords;
						flowSite.Distance = distance * distanceCoords;
						flowSite.Elevation = (double)feature.GetAdjustedValue(feature.Attributes["Elevatio"]) * elevationCoords;

						// The area weight is distance times width in file units, without
						// conversion. Moisture and flow averages are weighted by it, and
						// FlowStats.Weight accumulates it as the region's area.
						var areaIntervalSqCm = distance * fileWidth;

						var percentMoisture = (double)feature.GetAdjustedValue(feature.Attributes["HarvestM"]);
						flowSite[region.AdjustmentIndex] = percentMoisture;
						region.MoistureStats.Increment(percentMoisture, areaIntervalSqCm);

						var weightInInches = (double)feature.GetAdjustedValue(feature.Attributes["YieldWet"]);
						// Flow is wet yield divided by seconds; for example, 6 over 2 s gives 3
						// per second. FlowStats sums the raw yield, so the product quantity below
						// is a total.
						var flow = weightInInches / flowSite.Duration;
						flowSite[region.FlowIndex] = flow;
						region.FlowStats.Increment(weightInInches, areaIntervalSqCm);

						// Any Record01 value other than "Off" counts as engaged.
						flowSite.Engaged = feature.GetRawValue(feature.Attributes["Record01"]).ToString() != "Off";
						flowSite.Mappable = region.DetermineMappableState(flowSite);
						
						region.SetLastProperties(flowSite);
						sites.Add(flowSite);

						// Acres, sensor values and product figures are recomputed from the running
						// totals on every record. After the loop they reflect all records added to
						// the region.
						opRegionRow.Acres = mpnUOMConverter.ConvertUnits(region.FlowStats.Weight,
							_fileDistanceUOM + 2, mpnUnits.Acres.ToString()); //converting area in cmsquared to acres

						// The width only grows, so the widest record decides the component width.
						if (opRegionRow.ComponentUses[0].Width < fileWidth * odd) opRegionRow.ComponentUses[0].Width = fileWidth * odd;

						var adjustmentRow = region.GetSensorValue(region.AdjustmentIndex);
						adjustmentRow.Value = region.MoistureStats.WeightedAverage;
						adjustmentRow.SrcValue = region.MoistureStats.WeightedAverage;

						var measurementRow = region.GetSensorValue(region.FlowIndex);
						measurementRow.Value = region.FlowStats.WeightedAverage;
						measurementRow.SrcValue = region.FlowStats.WeightedAverage;


						var productUseRow = opRegionRow.ProductUses[0];
						productUseRow.SrcQuantity = region.FlowStats.Sum; 
						productUseRow.Acres = mpnUOMConverter.ConvertUnits(region.FlowStats.Weight,
							_fileDistanceUOM + 2, mpnUnits.Acres.ToString()); //converting area in file units squared to acres
						productUseRow.SrcArea = region.FlowStats.Weight;

						// SrcRate is quantity over the summed area weight; for example, 120 over
						// 40 gives 3. It is left unset while the converted area is not positive.
						if (productUseRow.Acres > 0)
						{
							var srcRate = productUseRow.SrcQuantity / productUseRow.SrcArea;
							productUseRow.SrcRate = srcRate;
						}
					}
				}

				// This runs only when the loop finishes without an exception.
				regions.DeleteSparseRegions();
			}
			catch (Exception ex)
			{
				// Any failure ends the read, including the missing-Time exception thrown by
				// PopulateOpRegion. Records already added stay, and the method returns false
				// rather than throwing.
				_logger.Error("Error reading Apex Shapefile Harvest files: " + ex.Message, ex);
				success = false;
			}
			finally
			{
				// The sites variable holds the sites of the last region handled, so only that
				// region's sites are accepted and reset here.
				if (sites != null)
				{
					sites.AcceptChanges();
					ResetFCDMappableState(sites);
				}
			}

			return success;
		}


		/// <summary>
		/// Returns the trimmed text after def in the companion .txt, or an empty string when the
		/// .txt is missing or nothing matches. With useLabelFirst, the label must be found first
		/// and def is only looked for on later lines. For example, with def "Elevation in", the
		/// line "Elevation in feet" yields "feet".
		/// </summary>
		private string ReadApexTextFile(string label, string def, bool useLabelFirst)
		{
			string findMe = useLabelFirst ? label : def;
			bool onFirstMatch = useLabelFirst;
			string value = string.Empty;
			string fileName = Path.ChangeExtension(FullPath, ".txt");

			if (File.Exists(fileName))
			{
				//The file is much smaller because it is just saving the headers not all the data
				foreach (string line in File.ReadAllLines(fileName))
				{
					var valueIndex = line.IndexOf(findMe);
					if (valueIndex >= 0)
					{
						if (onFirstMatch)
						{
							onFirstMatch = false;
							findMe = def;
						}
						else
						{
							// Only the first occurrence of def on the line counts, and the break
							// makes the first matching line win.
							value = line.Substring(valueIndex + def.Length, line.Length - (valueIndex + def.Length)).Trim();
							break;
						}
					}
				}
			}

			return value;
        }

        private void PopulateOpRegion(mpnGISFeature feature, mpnCardRegion region, mpnCardMachine machine)
		{
			var opRegionRow = region.OpRegionRow;
			DateTime time;

			// The time of the region's first record seeds the start, end and creation times;
			// ReadAsHarvest then widens start and end.
			if (feature.Attributes.Contains("Time"))
			{
				time = feature.GetRawValue(feature.Attributes["Time"]).ToString().TryParse(DateTime.MinValue);
			}
			else
			{
				throw new ApplicationException("Attribute 'Time' is missing");
			}

			opRegionRow.Name = string.Empty;
			opRegionRow.StartTime = time;
			opRegionRow.EndTime = time;
			opRegionRow.Acres = 0;
			opRegionRow.DateCreated = time;
			opRegionRow.DatePosted = DateTime.Now;
			opRegionRow.SrcCropName = _fileCrop;
			opRegionRow.SrcName = region.OpRegionRow.Name;
			opRegionRow.MonitorBrand = "John Deere";
			opRegionRow.MonitorModel = "Apex Shapefile";
			opRegionRow.CardManagerRef = base.CardReader.CardManager.Key;

			var cropYear = 0;
			if (int.TryParse(Season, out cropYear))
				opRegionRow.SrcCropYear = cropYear;

			if (feature.Attributes.Contains("Client"))
				region.AddTaskPropertyUse("Grower", feature.GetRawValue(feature.Attributes["Client"]).ToString(), false);
			if (feature.Attributes.Contains("Farm"))
			{
				region.AddTaskPropertyUse("Farm", feature.GetRawValue(feature.Attributes["Farm"]).ToString(),false);
				region.AddTaskPropertyUse("Farm Number", feature.GetRawValue(feature.Attributes["Farm"]).ToString(), false);
			}
			if (feature.Attributes.Contains("Field"))
			{
				region.AddTaskPropertyUse("Field", feature.GetRawValue(feature.Attributes["Field"]).ToString(),false);
				region.AddTaskPropertyUse("Field Number", feature.GetRawValue(feature.Attributes["Field"]).ToString(), false);
			}

			if (feature.Attributes.Contains("Machine"))
				region.AddTaskPropertyUse("MachineID", feature.GetRawValue(feature.Attributes["Machine"]).ToString(), false);
			// The Crop property takes the crop name from the .txt, not the record's own value, and
			// Variety is always empty.
			if (feature.Attributes.Contains("Crop"))
				region.AddTaskPropertyUse("Crop", _fileCrop, false);
			if (feature.Attributes.Contains("Variety"))
				region.AddTaskPropertyUse("Variety", string.Empty, false);

			// Load and LoadVar are added either way, empty when the file has no LoadNumber.
			if (feature.Attributes.Contains("LoadNumber"))
			{
				region.AddTaskPropertyUse("Load", feature.GetRawValue(feature.Attributes["LoadNumber"]).ToString(), false);
				region.AddTaskPropertyUse("LoadVar", feature.GetRawValue(feature.Attributes["LoadNumber"]).ToString(), false);
			}
			else
			{
				region.AddTaskPropertyUse("Load", string.Empty, false);
				region.AddTaskPropertyUse("LoadVar", string.Empty, false);
			}

			// The machine is the one ResourceFactory.GetHarvester builds for the crop named in the
			// .txt.
			region.PopulateMachineUseHierarchy(machine);
		}
	}
}
