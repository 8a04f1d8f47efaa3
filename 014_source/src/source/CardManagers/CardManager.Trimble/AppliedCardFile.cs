/*
 * Turns one applied-coverage polygon shapefile into a card region for a field operation.
 * ReadAsApplied opens the shapefile and logs any failure from ProcessCoverageData.
 * ProcessCoverageData works out the products, whether the job is seeding, the machine and the
 * region, then calls BuildFcd to write the FCD sites. It then copies the weighted averages
 * gathered during BuildFcd into the region's sensor values. BuildFcd sorts the features by closing
 * time and walks them with a previous/current/next window to choose each polygon's trailing and
 * leading edge. CreateSites cuts each polygon into one-second sites, and CreateSite fills each
 * site from the feature's attribute rows.
 */
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps;
using TorraNor.FieldOps.FCD;
using TorraNor.Geometry;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UI;
using TorraNor.Utilities.UOM;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Lanvolio.Shapefile.Net;
using FeatureCollection = Lanvolio.Shapefile.Net.Shapefile;

namespace TorraNor.LandeFen.CardManagers.Trimble
{
	public class AppliedCardFile : mpnCardFile
	{
		private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		#region Constructor #############################################################################################

		/// <summary>
		/// Splits the task directory into its parts and pops them from the end of the path. For
		/// example, a path with six parts ending Grower, Farm, Field and Task yields Task, then
		/// Field, Farm and Grower. With five parts or fewer, placeholder names are used and Task is
		/// not set here.
		/// </summary>
		public AppliedCardFile(string key, FileInfo coverageFileInfo, mpnCardReader reader) : base(key, reader)
		{
			CoverageFileInfo = coverageFileInfo;
			FullPath = coverageFileInfo.FullName;
			Selected = true;

			TaskPath = Path.GetDirectoryName(FullPath);
			FieldDirectoryPath = Path.GetDirectoryName(TaskPath);
			var taskProperties = new Stack<string>(TaskPath.Split(Path.DirectorySeparatorChar));
			if (taskProperties.Count > 5)
			{
				Task = taskProperties.Pop();
				Field = taskProperties.Pop();
				Farm = taskProperties.Pop();
				Grower = taskProperties.Pop();
			}
			else
			{
				Field = "Unknown Field";
				Farm = "Unknown Farm";
				Grower = "Unknown Grower";
			}
		}

		#endregion Constructor ###########################################################################################

		#region Properties ###############################################################################################

		/// <summary>
		/// DefaultDate is not nullable, so Date always has a value and the Value call in
		/// ProcessCoverageData cannot fail.
		/// </summary>
		public override DateTime? Date => base.Date ?? DefaultDate;

		public override DateTime DefaultDate => CoverageFileInfo.LastWriteTime;
		internal string TaskPath { get; }
		internal string FieldDirectoryPath { get; }
		internal FileInfo CoverageFileInfo { get; }
		/// <summary>
		/// For example, grower G, farm F, field Fi and task T give "G-F-Fi:T".
		/// </summary>
		internal string DiagnosticIdentifier => $"{Grower}-{Farm}-{Field}:{Task}";

		#endregion Properties ############################################################################################

		#region Methods ##################################################################################################

		#region Read ------------------------------------------------------------------------------------------------------

		/// <summary>
		/// A failure inside ProcessCoverageData is logged and swallowed, so the caller still gets
		/// cb.Continue. Sparse regions are deleted even when the file had no features or processing
		/// failed.
		/// </summary>
		internal bool ReadAsApplied(ImpnCallback cb, mpnFieldOpRow fieldOp)
		{
			var regions = new mpnCardRegions(fieldOp);
			var options = new FeatureCollection.Options
			{
				CaseInsensitive = true
			};
			// all our other products are polygons
			using (var coverage = new FeatureCollection(FullPath, null, null, options) )
			{
				if (coverage.Any())
				{
					try
					{
						ProcessCoverageData(fieldOp, regions, coverage);
					}
					catch (Exception e)
					{
						_logger.Error("Error reading Trimble applied data: " + e.Message, e);
					}
				}
				else
				{
					_logger.Warn("Shapefile has no features: " + FullPath);
				}
			}

			regions.DeleteSparseRegions();
			return cb.Continue;
		}

		private void ProcessCoverageData(mpnFieldOpRow fieldOp, mpnCardRegions regions, FeatureCollection coverage)
		{
			var products = ResourceFactory.GetCardProducts(TaskPath, coverage);

			// Counts as seeding when any product is a seed, or when the Population column exists
			// and at least one feature has a nonzero population. CreateSite uses this flag to fall
			// back from applied rate to population.
			bool isSeeding = products.Any(p => p.Type == eProductType.Seed) ||
				(coverage.Attributes.Contains(CoverageFile.PopulationColumn) &&
				 coverage.Any(f => CoverageFile.GetPopulation(f) != 0));

			var machine = ResourceFactory.GetMachine(TaskPath, products, isSeeding);
			var cardField = CreateFieldFromGFFProperties();
			var region = regions.GetRegion(FullPath, 1, Task, cardField);
			var regionRow = region.OpRegionRow;
			// The region's product and machine hierarchy is built only while it has no product
			// uses yet, so a region that is already populated is not populated again.
			if (regionRow.ProductUses.Count == 0)
			{
				PopulateOpRegion(region, products, machine.Machine, fieldOp);
				region.UpdateAsAppliedFieldOpByProductPrecedence(products, fieldOp);
			}

			region.AddTaskPropertyUse("LoadVar", "Unknown", true);
			region.AddTaskPropertyUse("Grower", Grower, false);
			region.AddTaskPropertyUse("Farm", Farm, false);
			region.AddTaskPropertyUse("Field", Field, false);
			// BuildFcd must run before the steps below: it sets StartTime and fills
			// StatsCollection, which both steps read.
			BuildFcd(region, machine, coverage, products, isSeeding);

			// add date and name
			regionRow.DateCreated = regionRow.StartTime.GetValueOrDefault();
			// The slash and colon are escaped so they print literally rather than as
			// culture-specific separators, giving text such as 04/07 13:05.
			regionRow.Name = Date.Value.ToString("MM\\/dd HH\\:mm");

			if (region.SensorValues != null)
			{
				foreach (var pair in region.StatsCollection)
				{
					var sensor = region.GetSensorValue(pair.Key);
					var value = pair.Value.WeightedAverage;
					// A weighted average with no weight behind it can be NaN; it is stored as 0
					// instead.
					if (double.IsNaN(value))
					{
						value = 0d;
					}
					sensor.Value = sensor.SrcValue = value;
				}
			}

			// Product uses with a MixKey are skipped; every other one gets its values set in acres
			// per minute with a factor of 1.
			foreach (var productUse in regionRow.ProductUses.Where(p => p.MixKey == null))
			{
				const mpnUnits ApplicationUnit = mpnUnits.AcresPerMinute;
				region.SetProductUseValues(productUse.CardProduct(), machine.Machine.AreAllSectionsInline, false, ApplicationUnit, 1d);
			}

		}

		#region Build FCD

		private void BuildFcd(mpnCardRegion region, TrimbleMachine machine, FeatureCollection coverage, mpnCardProducts products, bool isSeeding)
		{
			// Sites are built in time order, so each feature's neighbours in the list are the
			// polygons closed just before and after it.
			coverage.Sort(CoverageFile.GetDateTime);

			using (var featureEnumerator = CoverageFeature.GetAll(coverage).GetEnumerator())
			{
				// With no features nothing is written. With one feature, only StartTime and
				// EndTime are set and no site is created.
				if (!featureEnumerator.MoveNext())
				{
					return;
				}

				var currentFeature = featureEnumerator.Current;
				region.OpRegionRow.StartTime = region.OpRegionRow.EndTime = currentFeature.Timestamp;

				if (!featureEnumerator.MoveNext())
				{
					return;
				}

				var nextFeature = featureEnumerator.Current;
				// The first polygon has no predecessor. Its side nearest the next polygon becomes
				// the leading edge, and its farthest side becomes the trailing edge.
				var rWide = EdgeDetector.FindClosestSegment(currentFeature.Geometry, nextFeature.Geometry);
				var rNarrow = EdgeDetector.FindFarthestSegment(currentFeature.Geometry, nextFeature.Geometry);
				CreateSites(region, machine, currentFeature, rNarrow, rWide, products, isSeeding);

				var heldFeature = currentFeature;
				currentFeature = nextFeature;
				while (featureEnumerator.MoveNext())
				{
					nextFeature = featureEnumerator.Current;

					var lCurrentWide = EdgeDetector.FindClosestSegment(currentFeature.Geometry, heldFeature.Geometry);
					var lNextWide = EdgeDetector.FindClosestSegment(currentFeature.Geometry, nextFeature.Geometry);
					// Each sum measures how well a candidate side lines up with the neighbouring
					// polygon: the distance from both of the segment's endpoints to that polygon,
					// added together. The side with the smaller sum is treated as the shared
					// boundary, and the edges are taken relative to that neighbour.
					var lCurrentHypotenuse = lCurrentWide.A.Distance(heldFeature.Geometry) + lCurrentWide.B.Distance(heldFeature.Geometry);
					var lNextHypotenuse = lNextWide.A.Distance(nextFeature.Geometry) + lNextWide.B.Distance(nextFeature.Geometry);
					if (lCurrentHypotenuse < lNextHypotenuse)
					{
						rNarrow = lCurrentWide;
						rWide = EdgeDetector.FindFarthestSegment(currentFeature.Geometry, heldFeature.Geometry);
					}
					else
					{
						rWide = lNextWide;
						rNarrow = EdgeDetector.FindFarthestSegment(currentFeature.Geometry, nextFeature.Geometry);
					}
					CreateSites(region, machine, currentFeature, rNarrow, rWide, products, isSeeding);
					heldFeature = currentFeature;
					currentFeature = nextFeature;
				}

				// The last polygon has no successor. Its side nearest the previous polygon is the
				// trailing edge, and its farthest side is the leading edge.
				rNarrow = EdgeDetector.FindClosestSegment(currentFeature.Geometry, heldFeature.Geometry);
				rWide = EdgeDetector.FindFarthestSegment(currentFeature.Geometry, heldFeature.Geometry);
				CreateSites(region, machine, currentFeature, rNarrow, rWide, products, isSeeding);
			}
		}

		private void CreateSites(mpnCardRegion region, TrimbleMachine machine, CoverageFeature feature, mpnLineSegment trailingEdge,
									    mpnLineSegment leadingEdge, mpnCardProducts products, bool isSeeding)
		{
			var p1 = trailingEdge.Centroid;
			var p2 = leadingEdge.Centroid;
			var width = p1.Distance(p2);

			// calculate times
			var hypotenuse = feature.Speed != 0 ? width / feature.Speed : 0d;
			var heading = p1.Heading(p2);

			// divvy up into secondly sites
			var secondCount = Math.Max(1, (int) hypotenuse);
			var width1S = width / secondCount;
			var duration = hypotenuse / secondCount;
			for (int s = 1; s <= secondCount; s++)
			{
				var footLocation = p1.OffsetLocation(heading, 0, (s * width1S));
				
				CreateSite(region, 
						   machine, 
						   feature,
						   feature.Timestamp.AddSeconds((s - secondCount) * duration), 
						   footLocation, duration, heading, products, isSeeding);
			}

			// The polygon's acreage is added once per feature, however many sites it was split
			// into.
			region.OpRegionRow.Acres += feature.Acres;
		}

		private void CreateSite(mpnCardRegion region, TrimbleMachine machine, CoverageFeature feature, DateTime timestamp,
			mpnPoint location, double duration, double heading, mpnCardProducts products, bool isSeeding)
		{
			var fcdSite = region.OpRegionRow.FCD.NewSite();
			// Site time is stored as seconds since UnixEpochDate.
			fcdSite.UTC = timestamp.Subtract(UnixEpochDate).TotalSeconds;
			fcdSite.Duration = duration;
			// Implement width, elevation and distance are all scaled by 100, the same factor the
			// code comment on distance calls centimeters.
			fcdSite.Width = machine.Implement.Width * 100d;
			fcdSite.Elevation = feature.Elevation * 100d;
			fcdSite.Heading = heading;
			fcdSite.Longitude = location.Longitude;
			fcdSite.Latitude = location.Latitude;
			if ((feature.Speed > 0) && (duration > 0))
			{
				fcdSite.Distance = feature.Speed * duration * 100d; // centimeters transversed
			}

			bool hasMaterial = false;
			// A coverage feature can hold several shapefile rows, one per product. Each row writes
			// its rate into that product's sensor channels on the same site.
			foreach (var featureItem in feature.Features)
			{
				var appliedRateFromProduct = CoverageFile.GetAppliedRate(featureItem);

				// the AppliedRate may be different from the UnitRate stored on the page
				// In Particular Seeding reports 0 for the UnitRate, but has correct value for skips, mults, etc.
				// therefore, we need to override the AppliedRate if it is 0 and isSeeding == true
				mpnCardProduct product = ResourceFactory.GetProductForCoverageFeature(products, featureItem);
				// Rows with no matching product keep their rate unscaled.
				double unitFactor1 = product?.AppUnitFactor ?? 1.0;

				if (appliedRateFromProduct == 0 && isSeeding)
				{
					var appliedRateFromPopulation = CoverageFile.GetPopulation(featureItem);
					
					// Only a positive population replaces the zero rate. It is truncated to whole
					// units, so 34500.7 becomes 34500, and it is not scaled by the product factor.
					if (appliedRateFromPopulation > 0)
					{
						unitFactor1 = 1;
						appliedRateFromProduct = (int)appliedRateFromPopulation;
					}
				}

				// A site counts as engaged when any row has a positive rate.
				hasMaterial |= appliedRateFromProduct > 0;
				double appliedRate = appliedRateFromProduct * unitFactor1;
				// Only a top-level sensor use, one without a MasterUse, whose container holds this
				// row's product receives the rate.
				mpnSensorUseRow sensorUse = region.OpRegionRow.SensorUses.FirstOrDefault(s => s.MasterUse == null && s.ContainerUse?.CardContainer()?.Product == product);
				if (sensorUse != null)
				{
					// Distance times width is the weight for each site's rate in the region's
					// weighted average. Sites with no positive speed or duration have no distance
					// set here.
					var acreage = (fcdSite.Distance * fcdSite.Width);
					foreach (var sensor in sensorUse.SensorValues)
					{
						int fcdIndex = sensor.FCDIndex;
						
						region.StatsCollection[fcdIndex].Increment(appliedRate, acreage);
						fcdSite[fcdIndex] = appliedRate;
					}
				}

				// This runs once for every row, so a later row can overwrite singulation, skips or
				// multiples values written by an earlier one.
				ProcessSeedingAccuracy(fcdSite, featureItem, region.OpRegionRow);
			}

			fcdSite.Engaged = hasMaterial;
			// Mappability is decided only after every channel of the site has been written.
			fcdSite.Mappable = region.DetermineMappableState(fcdSite);

			fcdSite.Pass = feature.Pass;
			region.LastPass = fcdSite.Pass;
			region.SetLastProperties(fcdSite);
		}

		#endregion Build FCD

		#region OpRegion



		private void PopulateOpRegion(mpnCardRegion region, mpnCardProducts products, mpnCardMachine machine, mpnFieldOpRow fieldOp)
		{
			mpnOpRegionRow opRegionRow = region.OpRegionRow;
			opRegionRow.Name = string.Empty;
			opRegionRow.Acres = 0;
			opRegionRow.SrcName = region.OpRegionRow.Name;
			opRegionRow.MonitorBrand = "Trimble";
			opRegionRow.MonitorModel = string.Empty;
			opRegionRow.CardManagerRef = CardReader.CardManager.Key;
			opRegionRow.SrcCropName = string.Empty;
			opRegionRow.DatePosted = DateTime.Now;

			// SrcCropYear is set only when Season parses as an integer; otherwise it is left as it
			// was.
			int tryCropYear = 0;
			if (int.TryParse(Season, out tryCropYear))
			{
				opRegionRow.SrcCropYear = tryCropYear;
			}

			// build card hierarchy
			region.PopulateMachineUseHierarchy(machine);
		}

		#endregion OpRegion

		#endregion Read

		#region Static Methods

		private static void ProcessSeedingAccuracy(mpnFCDSites.FCDSite site, Lanvolio.Shapefile.Net.Shapefile.Feature coverageFeature, mpnOpRegionRow opRegion)
		{
			// Each of the three columns is copied only when the row has it and the region has a
			// sensor use of the matching name. The value goes to that use's first sensor channel.
			if (coverageFeature.Contains(CoverageFile.SingulationColumn))
			{
				double singulation = CoverageFile.GetSingulation(coverageFeature);
				var sensorUse = opRegion.SensorUses.FindByResource(s => s.Name == "Singulation");
				if (sensorUse != null)
				{
					site[sensorUse.SensorValues[0].FCDIndex] = singulation;
				}
			}

			if (coverageFeature.Contains(CoverageFile.SkipsColumn))
			{
				double skips = CoverageFile.GetSkips(coverageFeature);
				var sensorUse = opRegion.SensorUses.FindByResource(s => s.Name == "Skips");
				if (sensorUse != null)
				{
					site[sensorUse.SensorValues[0].FCDIndex] = skips;
				}
			}

			if (coverageFeature.Contains(CoverageFile.MultiplesColumn))
			{
				double multiples = CoverageFile.GetMultiples(coverageFeature);
				var sensorUse = opRegion.SensorUses.FindByResource(s => s.Name == "Multiples");
				if (sensorUse != null)
				{
					site[sensorUse.SensorValues[0].FCDIndex] = multiples;
				}
			}

		}

		/// <summary>
		/// Column names used in the coverage shapefiles, with readers that return 0 when a value is
		/// null. Population, grain flow and elevation are read through TryGetValue; the others go
		/// through the indexer.
		/// </summary>
		public static class CoverageFile
		{
			public const string MaterialIDColumn = "MaterialID";
			public const string MaterialColumn = "Material";
			public const string PopulationColumn = "Population";
			public const string GrainFlowColumn = "Grain_Flow";
			public const string SpeedColumn = "Speed";
			public const string PassColumn = "Swath";
			public const string DateColumn = "DateClosed";
			public const string TimeColumn = "TimeClosed";
			public const string AppliedRateColumn = "AppldRate";
			public const string ElevationColumn = "Height";
			public const string SingulationColumn = "Singulatn";
			public const string SkipsColumn = "Skips_Perc";
			public const string MultiplesColumn = "Mults_Perc";
			public const string AppTypeColumn = "AppType";

			public static int GetMaterialID(Lanvolio.Shapefile.Net.Shapefile.Feature f)
			{
				var o = f[MaterialIDColumn];
				return o == null ? 0 : o.ToInt32();
			}

			public static string GetMaterial(Lanvolio.Shapefile.Net.Shapefile.Feature f)
			{
				return f[MaterialColumn]?.ToString();
			}

			public static double GetPopulation(Lanvolio.Shapefile.Net.Shapefile.Feature f)
			{
				var o = f.TryGetValue(PopulationColumn);
				return o == null ? 0 : o.ToDouble();
			}

			public static double GetGrainFlow(Lanvolio.Shapefile.Net.Shapefile.Feature f)
			{
				var o = f.TryGetValue(GrainFlowColumn);
				return o == null ? 0 : o.ToDouble();
			}

			public static double GetSpeed(Lanvolio.Shapefile.Net.Shapefile.Feature f)
			{
				var o = f[SpeedColumn];
				return o == null ? 0 : o.ToDouble();
			}

			public static int GetPass(Lanvolio.Shapefile.Net.Shapefile.Feature f)
			{
				var o = f[PassColumn];
				return o == null ? 0 : o.ToInt32();
			}

			public static double GetAppliedRate(Lanvolio.Shapefile.Net.Shapefile.Feature f)
			{
				var o = f[AppliedRateColumn];
				return o == null ? 0 : o.ToDouble();
			}

			public static double GetElevation(Lanvolio.Shapefile.Net.Shapefile.Feature f)
			{
				var o = f.TryGetValue(ElevationColumn);
				return o == null ? 0 : o.ToDouble();
			}

			public static double GetSingulation(Lanvolio.Shapefile.Net.Shapefile.Feature f)
			{
				var o = f[SingulationColumn];
				return o == null ? 0 : o.ToDouble();
			}

			public static double GetSkips(Lanvolio.Shapefile.Net.Shapefile.Feature f)
			{
				var o = f[SkipsColumn];
				return o == null ? 0 : o.ToDouble();
			}

			public static double GetMultiples(Lanvolio.Shapefile.Net.Shapefile.Feature f)
			{
				var o = f[MultiplesColumn];
				return o == null ? 0 : o.ToDouble();
			}

			public static AppType GetAppType(Lanvolio.Shapefile.Net.Shapefile.Feature f)
			{
				var o = f[AppTypeColumn];
				// A null AppType column reads as Seed.
				return o == null ? AppType.Seed : (AppType)o.ToInt32();
			}

			/// <summary>
			/// Joins the date part of DateClosed with the time-of-day part of TimeClosed. BuildFcd
			/// sorts the features by this value.
			/// </summary>
			public static DateTime GetDateTime(Lanvolio.Shapefile.Net.Shapefile.Feature f)
			{
				return f[DateColumn].ToDateTime().Date + f[TimeColumn].ToDateTime().TimeOfDay;
			}
		}

		#endregion Static Methods

		#endregion Methods ###############################################################################################

	}
}
