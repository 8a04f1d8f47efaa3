/*
 * Converts the samples of one CNH Voyager 2 harvest task into field-data sites of a card region,
 * then writes totals and averages back to that region's operation rows. ReadAsHarvest walks the
 * task's datasets. Marker datasets become markers, and flow, WWU flow and product flow datasets
 * are read sample by sample into sites that feed the region's flow and moisture statistics. After
 * each flow dataset, the statistics set the region's acreage, width, sensor averages and product
 * quantity and rate. The caller's progress callback can stop the read, and the finally block
 * commits the site table however the method ends.
 */
using System;
using log4net;
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps;
using TorraNor.FieldOps.Enumerations;
using TorraNor.FieldOps.FCD;
using TorraNor.Utilities.UI;
using TorraNor.Utilities.UOM;
using CNHVoyager2;

namespace TorraNor.LandeFen.CardManagers.CNHVoyager2
{
	internal class HarvestCardFile : LogCardFile
	{

		#region Public Methods

		/// <summary>
		/// GetHarvesterCard()
		/// </summary>
		/// <param name="cb"></param>
		/// <param name="fieldOp"></param>
		/// <param name="regions"></param>
		/// <returns></returns>
		internal bool ReadAsHarvest(ImpnCallback cb, mpnFieldOpRow fieldOp, mpnCardRegions regions)
		{
			// The method's result: it stays true unless the progress callback answers false, and
			// it stays true when no dataset reaches 1000 samples.
			bool stillReading = true;
			// Counts samples across all flow datasets of the task, so progress is reported on
			// every 1000th sample overall.
			long datasampleCount = 0;
			var fcdDataRow = default(mpnFCDSites);

			try
			{
				// Assume CNH Field is the same field in AgDivector 
				var dstField = CreateFieldFromGFFProperties();
				var region = regions.GetRegion(LogName, 0, Task, dstField);
				fcdDataRow = region.FCDSites;
				mpnOpRegionRow opRegion = region.OpRegionRow;

				// Check for any marker dataset datasets
				foreach (ICNHV2Dataset dataSet in CNHTask.DatasetCollection)
				{
					if (dataSet.Type == CNHV2DatasetType.CNHV2DatasetTypeMarkers)
					{
						AddMarkers(region, dataSet);
					}

					if (dataSet.Type == CNHV2DatasetType.CNHV2DatasetTypeFlow
						|| dataSet.Type == CNHV2DatasetType.CNHV2DatasetTypeFlowWWU
						|| dataSet.Type == CNHV2DatasetType.CNHV2DatasetTypeProductFlow)
					{
						mpnCardMachine harvester = ResourceFactory.GetHarvester(CNHCrop, CNHTask);

						//  Convert to product settings
						PopulateOpRegion(region, harvester, dataSet);
						// width is the cutting width of a product flow dataset and stays zero
						// otherwise; width2 tracks the widest site and later becomes the component
						// use width.
						double width = 0, width2 = 0;

						// Get Cutting width
						if (dataSet.Type == CNHV2DatasetType.CNHV2DatasetTypeProductFlow)
							width = ResourceFactory.GetPropertyValue(dataSet, CNHV2PropertyType.CNHV2PropertyTypeCuttingWidth);

						//  setup beginning of date time so a value of zero isn't encountered
						var lastTime = DateTime.MinValue;
						_logger.Debug(string.Format("ReadAsHarvest: dataSet.DatasetSampleCollection.Count = {0}", dataSet.DatasetSampleCollection.Count));
						foreach (ICNHV2DatasetSample smp in dataSet.DatasetSampleCollection)
						{
							datasampleCount += 1;
							if(datasampleCount % 1000 == 0)
							{
								// The callback gets a percent of the current dataset's sample
								// count, and a false answer ends this dataset's sample loop.
								stillReading = cb.Progress(datasampleCount * 100.0 / dataSet.DatasetSampleCollection.Count);
								if (!stillReading)
									break;
							}

							DateTime sampleTime = smp.Timestamp;
							TimeSpan ts = sampleTime.Subtract(UnixEpochDate);

							double utc = ts.TotalSeconds;
							// Seconds since the last kept sample, or 1 for the first sample. A
							// sample closer than 0.9 s to the last kept one is dropped without
							// moving lastTime, and a gap over 2 s is replaced by the sampling
							// interval, at least 1. With a 1 s interval, samples at 0, 0.5, 1.0
							// and 5.0 s get durations 1, skipped, 1.0 and 1.
							double seconds = (lastTime != DateTime.MinValue) ? (sampleTime - lastTime).TotalSeconds : 1;
							if (seconds >= 0.9)
							{
								if (seconds > 2)
									seconds = (smp.SamplingInterval <= 1) ? (double)1 : (double)smp.SamplingInterval;

								lastTime = smp.Timestamp;

								//  StartTime used to get minimum FCD data row DateCreated for startTime field/task 
								if (opRegion.SafeStartTime > sampleTime)
								{
									opRegion.StartTime = sampleTime;
								}

								//  EndTime used to get maximum FCD data row DateCreated for EndTime field/task 
								if (opRegion.SafeEndTime < sampleTime)
								{
									opRegion.EndTime = sampleTime;
								}

								//-120.4 -120.6 25.5 25.6
								if (smp.Longitude < -120.4 && smp.Longitude > -120.6 && smp.Latitude > 25.5 && smp.Latitude < 25.6)
								{
									continue;
								}

								mpnFCDSites.FCDSite site = fcdDataRow.NewSite();
								site.Longitude = smp.Longitude;
								site.Latitude = smp.Latitude;
								site.UTC = utc;
								site.Duration = seconds;
								site.Heading = smp.Heading;
								// A width over 65.5 becomes zero unless the machine is harvesting;
								// other widths convert from CNH feet to feet.
								if (smp.Width > 65.5 && smp.WorkStatus != CNHV2WorkStatusType.CNHV2WorkStatusTypeHarvesting)
								{
									site.Width = 0;
								}
								else
									site.Width = mpnUOMConverter.ConvertUnits(smp.Width, mpnUnits.CNHFeet, mpnUnits.Feet);
								site.Elevation = mpnUOMConverter.ConvertUnits(smp.Elevation, mpnUnits.CNHFeet, mpnUnits.Feet);
								//If CNH sample frequency lower than info frequency, we consider the distance in CNH sample was wrong
								//Calculate a new distance from start and destination
								if (seconds != smp.SamplingInterval)
								{
									site.Distance = region.GetDistanceFromPreviousSite(smp.Latitude, smp.Longitude);
								}
								else
									site.Distance = mpnUOMConverter.ConvertUnits(smp.Distance, mpnUnits.CNHFeet, mpnUnits.Feet);

								if(width2 < site.Width)
									width2 = site.Width;

								double sampleArea = site.Distance * site.Width;

								ICNHV2Attribute attribute = null;
								// For flow datasets the flow attribute is a rate: the site stores
								// it as is and the total is rate times duration, weighted by site
								// area. The moisture attribute fills the adjustment slot, and a
								// missing attribute counts as zero.
								if (dataSet.Type != CNHV2DatasetType.CNHV2DatasetTypeProductFlow)
								{
									double flow = 0;
									if (smp.AttributeCollection.IsAttributeInColl(CNHV2AttributeType.CNHV2AttributeTypeFlow, ref attribute))
										flow = attribute.Value;

									site[region.FlowIndex] = flow;
									double totalFlow = flow * (double)site.Duration;
									region.FlowStats.Increment(totalFlow, sampleArea);

									double adjustment = 0;
									if (smp.AttributeCollection.IsAttributeInColl(CNHV2AttributeType.CNHV2AttributeTypeMC, ref attribute))
										adjustment = attribute.Value;

									site[region.AdjustmentIndex] = adjustment;
									region.MoistureStats.Increment(adjustment, sampleArea);
								}
								else
								{
									// For product flow datasets the crop area rate attribute is
									// the sample's amount: the site stores it divided by duration
									// and the total adds it unchanged, while the adjustment slot
									// holds the cutting width instead of moisture.
									double flow = 0;
									if (smp.AttributeCollection.IsAttributeInColl(CNHV2AttributeType.CNHV2AttributeTypeCropAreaRate, ref attribute))
										flow = attribute.Value;

									if (site.Duration > 0)
										site[region.FlowIndex] = flow / site.Duration;
									double totalFlow = flow;
									region.FlowStats.Increment(totalFlow, sampleArea);

									//No moisture Adjustment per CNH. Use the material header value
									site[region.AdjustmentIndex] = width;
								}

								bool engaged = (smp.WorkStatus == CNHV2WorkStatusType.CNHV2WorkStatusTypeHarvesting);
								site.Engaged = engaged;
								if (smp.GPSFixStatus == CNHV2GPSFixStatus.CNHV2GPSFixStatusGood)
								{
									site.Mappable = mpnMappableStates.Good;
								}                                
								site.Mappable = region.DetermineMappableState(site);
								SetPass(site, engaged, region);
								region.SetLastProperties(site);
								fcdDataRow.Add(site);
								
							}
						}

						// The accumulated area weight becomes the region's acreage, and the
						// earliest sample time becomes its creation date, or the minimum date when
						// no start time was set.
						opRegion.Acres = mpnUOMConverter.ConvertUnits(region.FlowStats.Weight, mpnUnits.Centimeters, mpnUnits.Acres);

						//  When finished reading the whole dataSet, update these values
						opRegion.DateCreated = opRegion.StartTime ?? System.DateTimeOffset.MinValue;
						opRegion.ComponentUses[0].Width = width2;

						//  Update the parent ComponentUseStat
						mpnSensorValueRow moistureStat = region.GetSensorValue(region.AdjustmentIndex);
						//  CNH Values are percent (i.e. 4.3 = 4.3%) so they don't need converting
                        moistureStat.Value = region.MoistureStats.WeightedAverage;
                        moistureStat.SrcValue = region.MoistureStats.WeightedAverage;

						//  Update the parent ProductUseStat
						mpnSensorValueRow flowStat = region.GetSensorValue(region.FlowIndex);
						flowStat.Value = region.FlowStats.WeightedAverage;
						flowStat.SrcValue = region.FlowStats.WeightedAverage;

						//  Update the calculations in the opRegion.ProductUseStat
						mpnProductUseRow productUseStat = opRegion.ProductUses[0];
                        // Quantity is the sum of all totals and the source area stays in the
                        // statistics' own units, labeled cm2. The rate is quantity per acre and is
                        // left unset when no area was read, which avoids a division by zero.
                        productUseStat.SrcQuantity = region.FlowStats.Sum;
						productUseStat.Acres = mpnUOMConverter.ConvertUnits(region.FlowStats.Weight, mpnUnits.Centimeters, mpnUnits.Acres);
                        productUseStat.SrcArea = region.FlowStats.Weight;
						productUseStat.SrcAreaUnit = "cm2";
						productUseStat.SrcRateUnit = mpnUOMConverter.CreateCompositeUnit(mpnUnits.Pounds, mpnUnits.Acres).ToString();
						if (productUseStat.Acres > 0)
						{
							double rate = productUseStat.SrcQuantity / productUseStat.Acres;
							productUseStat.SrcRate = rate;
						}
						
                    }
                    
                    // This runs for every dataset, including markers and other types, so the
                    // samples are freed and the region is filtered again after each one.
                    dataSet.FreeSampleCollection();
                    
                    //  Perform statistical filtering and average rate calculation
                    region.PerformStatisticalFiltering(null);
				}
				#region Exception Handling

            }
			catch (OutOfMemoryException memException)
			{
				// Running out of memory is logged and reported by returning false; any other
				// exception is logged and rethrown to the caller.
				_logger.Error("Error reading CNH Harvest data.   Read failed with memory error.  Please upload smaller subset of data."
					+ memException.Message, memException);
				return false;
			}
			catch (Exception initException)
			{
				_logger.Error("Error reading CNH Harvest data: " + initException.Message, initException);
				throw;
			}
			finally
			{
				// Runs on success, cancel, memory failure and rethrow alike, so the sites added so
				// far are committed and their mappable states reset.
				if (fcdDataRow != null)
				{
					fcdDataRow.AcceptChanges();
					ResetFCDMappableState(fcdDataRow);
				}
			}
			#endregion
			return stillReading;
		}

		internal HarvestCardFile
		(	string key
		, System.IO.DirectoryInfo folder
		, ICNHV2Card card
		, ICNHV2Farm farm
		, ICNHV2Field field
		, ICNHV2Task task
		, mpnCardReader reader
		) : base(key, folder, card, farm, field, task, reader)
		{
		}
		#endregion

		#region Private Static Members

		private static readonly ILog _logger = LogManager.GetLogger("CNHVoyager2." + System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.Name);
		#endregion
	}
}
