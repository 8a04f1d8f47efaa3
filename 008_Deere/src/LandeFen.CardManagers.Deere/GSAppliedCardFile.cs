/*
 * Reads an as-applied log file from a card and turns its spatial shapes into operation region
 * rows, with one site record per kept shape, task properties and area-weighted sensor averages.
 * ReadAsApplied imports the log, processes its spatial layers and counts shapes across all log
 * blocks for progress. It then calls ReadApplicationDetails for each block, passing one regions
 * and products collection shared by every block. ReadApplicationDetails fills a region's header
 * once through PopulateOpRegion and AddTaskPropertyUsesFromTaskRegion, walks every shape to build
 * site records, and then writes acres, averaged sensor values and product-use values. The callback
 * both reports progress and can stop reading, and the log file is released on every exit from
 * ReadAsApplied.
 */
using log4net;
using mpnStringEx = TorraNor.Utilities.mpnStringEx;
using JohnDeere.EIC.Models.RCD;
using JohnDeere.EIC.Models.RCD.Log;
using JohnDeere.EIC.Models.RCD.Setup;
using JohnDeere.EIC.Models.RCD.Spatial;
using JohnDeere.EIC.ModelsImpl.DataModels;
using JohnDeere.EIC.ModelsImpl.DataModels.RCD.Displays.Common;
using JohnDeere.EIC.SpatialTools.Interfaces;
using JohnDeere.RepresentationSystem;
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps;
using TorraNor.FieldOps.FCD;
using TorraNor.Utilities;
using TorraNor.Utilities.Data;
using TorraNor.Utilities.UI;
using TorraNor.Utilities.UOM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TorraNor.LandeFen.CardManagers.Deere
{

	/// <summary>
	/// Card file that reads applied-operation logs, using the log file, profile and version data
	/// held by the base card file.
	/// </summary>
	internal class GSAppliedCardFile : GSBaseCardFile
	{

		#region Logger
		private static readonly ILog _logger =
			LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		#endregion

		public GSAppliedCardFile(string key, System.IO.FileInfo fileInfo, RCDLogFile logFile,
								 string profile, int greenStarVersion, IList<IFieldFlagStream> flagStreams,
								 mpnCardReader reader)
			: base(key, fileInfo, logFile, profile, greenStarVersion, flagStreams, reader)
		{ }

		/// <summary>
		/// Returns whether the caller should go on reading. The starting value comes from
		/// cb.Continue, a block can set it to false, and a file whose spatial layers cannot be
		/// processed returns true so later files are still read.
		/// </summary>
		internal bool ReadAsApplied(ImpnCallback cb, int fileIndex, mpnFieldOpRow fieldOp)
		{
			bool proceed = cb.Continue;

			mpnCardRegions regions = new mpnCardRegions(fieldOp);
			mpnCardProducts products = new mpnCardProducts();

			try
			{
				LogFile.Import();

				// Preprocess layers with known problems
				EquipmentDynamicsInfo eqInfo = new EquipmentDynamicsInfo(false, false);
				try
				{
					// The equipment-dynamics overload is tried first; if it throws, the
					// parameterless overload is used, and only a failure there reaches the outer
					// handler.
					try { LogFile.ProcessSpatialLayers(eqInfo); }
					catch { LogFile.ProcessSpatialLayers(); }
				}
				catch (Exception ex)
				{
					// Strips the card path prefix for the log message; for example, card path
					// "E:\" and file path "E:\GS3\a.fdd" give "GS3\a.fdd".
					string file = LogFile.FilePath.Substring(LogFile.CardPath.Length);
					_logger.Error("Error reading GS Applied data - Deere exception processing spatial layers (" + ex.Message + ").  Data file " + file + " may be corrupted.  Please notify Deere for further assistance.", ex);

					// Out of memory is rethrown. Any other error skips only this file, and the
					// finally block still releases the log.
					if (ex is System.OutOfMemoryException) throw;

					// Skip this file
					return true;
				}

				// The shape total across all blocks is the denominator for the progress percentage
				// computed in ReadApplicationDetails.
				long recordCount = 0;
				foreach (ILogBlock logBlock in LogFile.LogBlocks)
					recordCount += logBlock.ConfigBlock.TaskRegion.SpatialLayer.ShapeCount;

				foreach (ILogBlock logBlock in LogFile.LogBlocks)
				{
					// Stops at the first block that returns false, so blocks after a cancel are
					// not read.
					proceed = ReadApplicationDetails(cb, fileIndex, recordCount, fieldOp, logBlock, regions, products);
					if (!proceed) break;
				}

				// Runs once after all blocks have added their records, and before the log is
				// released.
				regions.DeleteSparseRegions();
			}
			catch (OutOfMemoryException) { throw; }
			catch (Exception ex)
			{
				_logger.Error("Error reading GS Applied data: " + ex.Message, ex);
			}
			finally
			{
				LogFile.Release();
			}

			return proceed;
		}

		/// <summary>
		/// Builds one region's records from a single log block. Any exception is logged and
		/// swallowed, so the caller moves on to the next block with the last proceed value.
		/// </summary>
		private bool ReadApplicationDetails(ImpnCallback callback, int fileIndex, long recordCount,
											mpnFieldOpRow fieldOp,
											ILogBlock logBlock, mpnCardRegions regions, mpnCardProducts products)
		{
			bool proceed = callback.Continue;

			try
			{
				ISetup setup = logBlock.ConfigBlock.Setup;
				ILogTaskRegion taskRegion = logBlock.ConfigBlock.TaskRegion;

				string targetDistanceUom = mpnUOM.GetUOM(taskRegion.SpatialLayer.DeltaDistance.SourceUnitOfMeasure.DomainID).Abbreviation;
				string targetElevationUom = mpnUOM.GetUOM(taskRegion.SpatialLayer.Elevation.SourceUnitOfMeasure.DomainID).Abbreviation;
				string sourceDistanceUom = ((int)mpnUnits.Meters).ToString();
				// Each scalar is the number of centimetres in one unit. Distances and elevations
				// are stored in cm, and width in cm times distance in cm gives the cm2 that is
				// later converted to acres. For example, with a layer unit of metres, a 2.5 delta
				// distance becomes 250 cm.
				double scalarMetersTargetDistance = mpnUOMConverter.ConvertUnits(1, targetDistanceUom, "cm");
				double scalarMetersSourceDistance = mpnUOMConverter.ConvertUnits(1, sourceDistanceUom, "cm");
				double scalarTargetElevation = mpnUOMConverter.ConvertUnits(1, targetElevationUom, "cm");
				double dummy = mpnUOMConverter.ConvertUnits(1, sourceDistanceUom, targetDistanceUom);
				// Filled from the first section met and then reused for every later section in
				// this block, so all section widths are scaled by that one unit factor.
				double? doubleWidth = null;

				string areaUom = "cm2";
				mpnCardField field = null;
				IClient client = null;
				// Only the first client is used, for both the field and the business and grower
				// properties.
				if (setup.Clients.Count > 0)
					client = setup.Clients[0];
				
				if (logBlock.ConfigBlock.Setup.Fields != null && logBlock.ConfigBlock.Setup.Fields.Any())
				{
					IField odd = logBlock.ConfigBlock.Setup.Fields[0];

					if (odd != null && odd.Farm != null && client != null)
					{
						// A field is created only when a farm and a client exist; otherwise a null
						// field is passed to GetRegion.
						field = mpnCardFile.CreateField(client.Name, odd.Farm.Name, odd.Name);

						field.SrcKey = SrcFieldKey;
					}
				}

				bool usesSprayer = false;
				if (logBlock.ConfigBlock.Setup.Implements != null && logBlock.ConfigBlock.Setup.ImplementModels.Any())
				{
					if (logBlock.ConfigBlock.Setup.ImplementModels[0]?.Name == "Sprayer")
						usesSprayer = true;
				}

				mpnCardMachine machine = GSResourceFactory.GetApplicationMachine(logBlock, products);

				bool isTilling = false;
				// Tillage is decided from the first log operation only and relaxes the engagement
				// rule near the end of the shape loop.
				if ((taskRegion.LogOperations.Count > 0) && (taskRegion.LogOperations[0].OperationClass.EnumerationMember.DomainID == "dtiTillage"))
				{
					isTilling = true;
				}

				mpnCardRegion card_region = regions.GetRegion(taskRegion.ID.ToString(), 1, this.LogFile.Task.Name, field);
				mpnOpRegionRow row = card_region.OpRegionRow;
				row.Notes = taskRegion.Comment != null ? taskRegion.Comment.Left(99) : string.Empty;

				mpnFCDSites sites = card_region.FCDSites;

                // The header and task properties are written only while the region has no product
                // uses, so a region obtained again by a later block keeps its first header.
                if (card_region.OpRegionRow.ProductUses.Count == 0)
				{
					PopulateOpRegion(card_region, machine);

					card_region.UpdateAsAppliedFieldOpByProductPrecedence(products, fieldOp);

					if (setup.Machines.Count > 0)
					{
						// Falls back to the machine name when the serial number is blank after
						// trimming.
						string serialNumber = setup.Machines[0].SerialNumber.Trim().Length > 0 ? setup.Machines[0].SerialNumber : setup.Machines[0].Name;
						if (mpnStringEx.IsNotNullOrEmpty(serialNumber)) card_region.AddTaskPropertyUse("SerialNumber", serialNumber);
					}
					
					if (client != null)
						card_region.AddTaskPropertyUse("Business", client.Name);
					card_region.AddTaskPropertyUse("Farm", LogFile.Field.Farm.Name);
					card_region.AddTaskPropertyUse("Field", LogFile.Field.Name);
					if (client != null)
						card_region.AddTaskPropertyUse("GrowerKey", client.ID.ToString());
					card_region.AddTaskPropertyUse("FarmKey", LogFile.Field.Farm.ID.ToString());
					card_region.AddTaskPropertyUse("FieldKey", LogFile.Field.ID.ToString());

					foreach (ILogOperation logOperation in taskRegion.LogOperations)
					{
						if (logOperation.Crop != null)
						{
							card_region.AddTaskPropertyUse("Commodity", logOperation.Crop.Name);
							// Overwritten for each operation that has a crop, so the crop key of
							// the last such operation is kept.
							SrcCropKey = logOperation.Crop.HostID;
						}

						// Variety takes precedence over load for the LoadVar property.
						if (logOperation.CropVariety != null)
						{
							card_region.AddTaskPropertyUse("Variety", logOperation.CropVariety.Name);
							card_region.AddTaskPropertyUse("LoadVar", logOperation.CropVariety.Name, true);
						}
						else if (logOperation.Load != null)
						{
							card_region.AddTaskPropertyUse("Load", logOperation.Load.Name);
							card_region.AddTaskPropertyUse("LoadVar", logOperation.Load.Name, true);
						}
					}

					if (mpnStringEx.IsNotNullOrEmpty(Task))
						card_region.AddTaskPropertyUse("Task", Task);

                    if (machine.Operator != null && mpnStringEx.IsNotNullOrEmpty(machine.Operator.License))
                        card_region.AddTaskPropertyUse("LicenseID", machine.Operator.License);

					int season = taskRegion.CropSeason;
					card_region.AddTaskPropertyUse("Season", season.ToString());

					if (Properties["Profile"] != null)
						card_region.AddTaskPropertyUse("Profile", Properties["Profile"].ToString());
					
					//Atributes recorded per Task Region
					AddTaskPropertyUsesFromTaskRegion(taskRegion, card_region);
				}

				// Create site data from log
				long iRecord = 0;
				double totalAcres = 0.0;
				double logIntervalSeconds = taskRegion.LogInterval.SourceValue / (double)1000;

				// Widths from TargetStream are not going to match looped back records.
				// Reset shape cursor in case its not in the same sync state as TargetStream
				taskRegion.SpatialLayer.ResetShapeCursor();

				// Spary Shapes sometimes report hundred if a section that is
				// carrying applicaiton was changed from full on to auto in between
				// a shape, usually at the end of a line
				// This will force the decesion in this case for spray only
				DateTime lastDate = DateTime.MinValue;
				mpnFCDSites.FCDSite lastRecord = null;

				while (taskRegion.SpatialLayer.MoveToNextShape() && proceed)
				{
					// Progress is reported on every 100th shape, starting with the first. The
					// value is fileIndex plus a whole-number percent: with fileIndex 2 and
					// recordCount 1000, the 201st shape gives 2 + 20100/1000 = 22.
					if (callback != null && (iRecord++) % 100 == 0)
					{
						double callbackValue = fileIndex + (iRecord * 100 / recordCount);
						proceed = callback.Progress(callbackValue);
					}

					// even though some operations have application regions on the card,
					// the card might have bad data and we can't currently convert into units that are 
					// meaningful, so we treat it as a distance only operation.  Hopefully, in the future
					// the quantities can be computed once we fix them in the importer
					// c.f., DLC13544.cf1
					if (taskRegion.SpatialLayer.DeltaDistance.Number == null)
						continue;
					DateTime shapeDateTime = taskRegion.SpatialLayer.Time;
					TimeSpan delta = shapeDateTime.Subtract(lastDate);

					// In spray mode, a shape in the same clock second as the last kept record,
					// less than a second after it and on the same day, adds its distance to that
					// record instead of making a new one. For example, 10:00:05.2 then 10:00:05.7
					// merge, but 10:00:05.9 then 10:00:06.1 do not.
					if (usesSprayer || ((Task.ToLower()).Contains("spray")))
					{
						if (delta.Seconds < 1 && shapeDateTime.Second == lastDate.Second && delta.Days == 0)
						{
							lastRecord.Distance += taskRegion.SpatialLayer.DeltaDistance.Number.SourceValue * scalarMetersTargetDistance;
							// Drop underlying record to avoid other rules

							continue;
						}
					}
					// Updated only for kept shapes, so merged shapes are compared with the first
					// record of their second.
					lastDate = shapeDateTime;

					int engagedSections = 0;

					mpnFCDSites.FCDSite record = sites.NewSite();
					lastRecord = record;

					// UTC is stored as seconds elapsed since UnixEpochDate.
					record.UTC = shapeDateTime.Subtract(UnixEpochDate).TotalSeconds;
					// Widens the region's start and end times to cover each kept shape.
					if (row.SafeStartTime > shapeDateTime) row.StartTime = shapeDateTime;
					if (row.SafeEndTime < shapeDateTime) row.EndTime = shapeDateTime;

					double distance = taskRegion.SpatialLayer.DeltaDistance.Number.SourceValue;

					// Position uses target values, while distance and elevation use source values
					// scaled to cm.
					IPointShape point = (IPointShape)taskRegion.SpatialLayer.CurrentShape;
					record.Longitude = point.X.TargetValue;
					record.Latitude = point.Y.TargetValue;

					record.Duration = 1;
					record.Heading = (short)taskRegion.SpatialLayer.Heading.Number.TargetValue;
					record.Distance = distance * scalarMetersTargetDistance;

					record.Elevation = taskRegion.SpatialLayer.Elevation.Number.SourceValue * scalarTargetElevation;

					double widthInComponent = 0;

					// Both trackers are rebuilt for each shape. A section ID adds its width to its
					// master component only once per shape, and widths are summed per master
					// component key.
					HashSet<int> widthStreamTracker = new HashSet<int>();

					Dictionary<Guid, double> masterComponentUseTracker = new Dictionary<Guid, double>();

					foreach (mpnSensorUseRow sensorUseRow in row.SensorUses)
					{
						bool sensorEngaged = false;
						mpnComponentUseRow componentUseRow = sensorUseRow.ComponentUse;
						GSSectionMeter sectionMeter = sensorUseRow.CardSensor().SrcObject as GSSectionMeter;

						// Only sensor uses without a master read section meters and values. Sensor
						// uses that have a master take their engagement from their own section
						// alone.
						if (sensorUseRow.MasterUse == null)
						{
							if (sectionMeter != null)
							{
								foreach (mpnSensorValueRow valueRow in sensorUseRow.SensorValues)
								{
									int SensorValuesIndex = valueRow.FCDIndex;

									ISpatialValueRepresentationNumber sensorValue = (ISpatialValueRepresentationNumber)valueRow.CardSensorValue().SrcSensor.VRSpatialColumn.Value;
									double sensorNumber = 0;
									// A missing sensor value is stored and weighted as 0.
									if (sensorValue != null && sensorValue.Value != null)
									{
										sensorNumber = (Double)sensorValue.Value.SourceValue;
									}
									record[SensorValuesIndex] = sensorNumber;

									mpnComponentUseRow masterComponentUseRow = componentUseRow.MasterComponentUse;

									double widthInMeters = 0;
									if (sectionMeter.Meter != null)
									{
										foreach (ISection section in sectionMeter.Meter.Sections)
										{
											// Counts recording sections across all meters of this
											// shape; the count drives the record's engaged state.
											if (section.RecordingState == JohnDeere.EIC.Models.RCD.Enums.RecordingState.Recording)
											{
												engagedSections++;
												sensorEngaged = true;
											}

											if (!doubleWidth.HasValue)
												doubleWidth = mpnUOMConverter.ConvertUnits(1, mpnUOM.GetUnit(section.Width.SourceUnitOfMeasure.DomainID), TorraNor.Utilities.UOM.mpnUnits.Meter);
											double sectionWidth = section.Width.SourceValue * (double)doubleWidth;
											if (section.RecordingState == JohnDeere.EIC.Models.RCD.Enums.RecordingState.Recording)
											{
												widthInMeters += sectionWidth;

												if (!widthStreamTracker.Contains(section.ID))
												{
													if (!masterComponentUseTracker.ContainsKey(masterComponentUseRow.Key))
													{
														masterComponentUseTracker.Add(masterComponentUseRow.Key, 0);
													}
													masterComponentUseTracker[masterComponentUseRow.Key] += sectionWidth;
													widthStreamTracker.Add(section.ID);
													// The first positive master total sets the component
													// width. A later, larger total replaces it only when
													// all sections are inline. For example, with master
													// A at 6 m and then B at 9 m, the width is 9 when
													// inline and 6 otherwise.
													if (widthInComponent == 0 && masterComponentUseTracker[masterComponentUseRow.Key] > 0)
													{
														widthInComponent = masterComponentUseTracker[masterComponentUseRow.Key];
													}
													else if (machine.AreAllSectionsInline && widthInComponent < masterComponentUseTracker[masterComponentUseRow.Key])
													{
														widthInComponent = masterComponentUseTracker[masterComponentUseRow.Key];
													}
												}
											}
										}
									}
									var stat = card_region.StatsCollection[SensorValuesIndex];
									// Despite the name, this is an area in cm2 used as the
									// statistic's weight; for example, 12 m of width times 100
									// times 250 cm gives 300000 cm2.
									double componentAcres = widthInMeters * scalarMetersSourceDistance * record.Distance;
									stat.Increment(sensorNumber, componentAcres);
								}
							}
						}
						else
						{
							sensorEngaged = sectionMeter.Section != null &&
											(sectionMeter.Section.RecordingState == JohnDeere.EIC.Models.RCD.Enums.RecordingState.Recording);
						}

						card_region.SetComponentUseEngaged(componentUseRow, record, sensorEngaged);
					}

					// Record width is the machine's full width in cm, whatever sections are
					// engaged.
					record.Width = machine.WidthInMeters * scalarMetersSourceDistance;

					// Region area uses the component width found above, not record.Width.
					totalAcres += widthInComponent * scalarMetersSourceDistance * record.Distance;

					bool recorded = true;

					// A shape with no recording section is not engaged. The one exception is a
					// tillage shape in a region with no sensor uses, which stays engaged.
					if (engagedSections == 0)
					{
						if (!isTilling || (isTilling && (row.SensorUses.Count > 0)))
						{
							recorded = false;
						}
					}

					record.Engaged = recorded;
					// Mappable state, pass and last properties are set after Engaged because they
					// receive the record or its engaged flag.
					record.Mappable = card_region.DetermineMappableState(record);
					SetPass(record, record.Engaged, card_region);
					card_region.SetLastProperties(record);
				}

				// Accumulated cm2 converted to acres.
				row.Acres = mpnUOMConverter.ConvertUnits(totalAcres, areaUom, TorraNor.Utilities.UOM.mpnUnits.Acre);
				// DateCreated falls back to the minimum value when no kept shape set a start time.
				row.DateCreated = row.StartTime ?? DateTimeOffset.MinValue;

				// Set final combined sensor values
				if (card_region.SensorValues != null)
				{
					foreach (int sensorValuesIndex in card_region.SensorValues.Keys)
					{
						var stat = card_region.StatsCollection[sensorValuesIndex];
						mpnSensorValueRow valueRow = card_region.GetSensorValue(sensorValuesIndex);
						// The weighted averages come from the area-weighted increments made per
						// shape.
						valueRow.Value = stat.WeightedAverage;
						valueRow.SrcValue = stat.WeightedAverage;
					}
				}

				// Set combined sensor and product use values for remaining base level sensor and products
				foreach (mpnProductUseRow productUseRow in row.ProductUses.Where(p => !p.MixKey.HasValue))
				{
					// Only products without a mix key are set here.
					card_region.SetProductUseValues(productUseRow.CardProduct(), machine.AreAllSectionsInline);
				}
			}
			catch (Exception ex)
			{
				_logger.Error("Error reading GS Applied data: " + ex.Message, ex);
			}

			return proceed;
		}

		/// <summary>
		/// Resets and fills the region header with monitor, card manager, field and crop
		/// references, then builds the machine-use hierarchy.
		/// </summary>
		private void PopulateOpRegion(mpnCardRegion region, mpnCardMachine machine)
		{
			var row = region.OpRegionRow;
			row.Name = string.Empty;
			row.Acres = 0;
			// Copied after Name is cleared, so SrcName is always empty here.
			row.SrcName = region.OpRegionRow.Name;
			row.MonitorBrand = "Deere";
			row.MonitorModel = "GS" + GreenStarVersion.ToString();
			row.CardManagerRef = CardReader.CardManager.Key;
			row.DatePosted = DateTime.Now;
			row.FieldXRef = SrcFieldKey;
			row.CropXRef = SrcCropKey;
			// The crop cross-reference patch flag is added with OR, so other patch flags are kept.
			row.Patch |= TorraNor.FieldOps.Patches.mpnOpRegionPatches.PatchIDs.CropXRef;

			// The source crop year is set only when Season parses as an integer.
			if (int.TryParse(Season, out int cropYear)) row.SrcCropYear = cropYear;

			//CreateMachineUse PPA2-621
			region.PopulateMachineUseHierarchy(machine);

			if (machine.Diagnostics.HasDiagnostics)
			{
				foreach (var diag in machine.Diagnostics.Infos)
					_logger.Info(diag.Message);
			}
		}
		/// <summary>
		/// Adds the task property use from the task region. This is data specific to the task region.
		/// </summary>
		/// <param name="taskRegion">The task region.</param>
		/// <param name="region">The region.</param>
		private static void AddTaskPropertyUsesFromTaskRegion(ILogTaskRegion taskRegion, mpnCardRegion region)
		{
			//Crop Growth Stage
			region.AddTaskPropertyUse("GrowthStage", taskRegion.GrowthStage);

			//Meter loop for all attributes recorded on the region such as weather and environmental condition
			foreach (var taskMeasurement in taskRegion.TaskMeasurements)
			{
				var meter = taskMeasurement.Meter;
				// Takes the first non-null of the measured, metered and target elements.
				var element = meter.MeasuredElement ?? meter.MeteredElement ?? meter.TargetElement;
				if (element != null)
				{
					var taskMeasurementKey = element.Representation.Name;
					var taskMeasurementValue = "n/a";
					try
					{
						// When a value column exists, the value is read as a number, a
						// unit-of-measure number or a defined type, in that order; if none match,
						// it stays "n/a".
						if (element.VRColumn != null)
						{
							var isrDouble = element.VRSpatialColumn.Value as ISpatialValueRepresentationNumber;
							if (isrDouble != null) taskMeasurementValue = isrDouble.Value.ToString();
							else
							{
								var isrUom = element.VRSpatialColumn.Value as ISpatialValueUomNumber;
								if (isrUom != null) taskMeasurementValue = isrUom.ToString();
								else
								{
									var isrEnum = element.VRSpatialColumn.Value as ISpatialValueDefinedType;
									if (isrEnum != null) taskMeasurementValue = isrEnum.Value.ToString();
								}
							}
						}
						else if (element.VRSpatialColumn != null)
						{
							// Drops the first three characters of the defined-type value, then
							// strips a leading "WindDirection", which is 13 characters long.
							taskMeasurementValue =
								((ISpatialValueDefinedType)element.VRSpatialColumn.Value).Value
								.ToString().Substring(3);
							if (taskMeasurementValue.StartsWith("WindDirection"))
								taskMeasurementValue = taskMeasurementValue.Substring(13);
						}

						// A failure on one measurement is logged by key and the loop continues
						// with the rest.
						region.AddTaskPropertyUse(taskMeasurementKey, taskMeasurementValue);
					}
					catch
					{
						_logger.Info("Unable to read GS Applied Task Property Use data: " + taskMeasurementKey);
					}
				}
			}
		}

    }
}
