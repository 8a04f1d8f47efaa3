/*
 * Reads the card files into one mpnFieldOps collection and yields it as at most one result. Each
 * file that GetShouldProcessFile accepts adds its data to a shared row. Application cards are
 * grouped by task name and the rest by harvest task. For cotton harvest, HID files are loaded once
 * up front and passed to every harvest read. As an iterator, the method runs only when enumerated,
 * and cb.EndProgress runs only once enumeration moves past the single result or finds none.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using TorraNor.FieldOps;
using TorraNor.LandeFen.CardManager;
using TorraNor.FieldOps.Editors;
using TorraNor.FieldOps.Enumerations;
using TorraNor.Utilities.UI;

namespace TorraNor.LandeFen.CardManagers.Deere
{
	public partial class GSBaseCardReader
	{
		[SuppressMessage("ReSharper", "PossibleMultipleEnumeration")]
		public override IEnumerable<mpnFieldOpsCardFileReadResult> ProcessOneFileType(ImpnCallback cb)
		{
			// A null callback is replaced so the Increment and EndProgress calls below always have
			// an object.
			if (cb == null)
			{
				cb = new mpnCallbackForwarder(null);
			}

			mpnFieldOpsCardFileReadResult result = null;
			mpnFieldOps fieldOps = new mpnFieldOps();

			GSCottonHIDDataManager hidDataManager = null;
			if (TaskType == MajorTaskType.CottonHarvest)
			{
				hidDataManager = new GSCottonHIDDataManager(BaseFolder);
				if (hidDataManager.HasHIDFiles())
				{
					hidDataManager.ReadHIDFiles();
				}
			}

			int index = 0;
			// Starts as the first file so the result names a file even when none is processed, and
			// ends as the last processed file.
			mpnCardFile lastFile = this.Files.FirstOrDefault();

			var errors = new List<mpnFieldOpsCardFileReadError>();

			foreach (GSBaseCardFile file in this.Files)
			{
				index++;

				// index counts skipped files too. A false Increment stops the loop, but the files
				// read so far are still post-processed and returned.
				if (!cb.Increment())
				{
					break;
				}

				if (this.GetShouldProcessFile(file))
				{
					lastFile = file;

					try
					{
						string taskName = string.Empty;
						mpnFieldOpRow fieldOp = null;
						mpnFieldOpTask fieldOpTask = null;
						if (TaskType == MajorTaskType.Application)
						{
							taskName = file.Task;
							fieldOpTask = new mpnFieldOpTask(mpnFCD.Applied);
							// Files sharing a task name add to one row, e.g. three files of task
							// "Spray" all fill a single "Spray" row.
							fieldOp = fieldOps.Find(item => item.Name == taskName);

							if (fieldOp == null)
							{
								fieldOp = new mpnFieldOpRow(Guid.NewGuid(), taskName, fieldOpTask) { Name = taskName, SrcName = taskName, GrowerXRef = file.SrcGrowerKey, TaskXRef = file.SrcTaskKey };
								fieldOps.Add(fieldOp);
							}

							((GSAppliedCardFile) file).ReadAsApplied(cb, index, fieldOp);
							fieldOp.TaskType = mpnFieldOpTaskTypesFactory.FindFromFieldOpData(fieldOp);
						}
						else
						{
							switch (TaskType)
							{
								case MajorTaskType.CottonHarvest:
									fieldOpTask = new mpnFieldOpTask(mpnFCD.Harvest, mpnTaskState.Done,
										mpnTaskCategory.Crop, mpnTask.CottonHarvest);
									break;

								case MajorTaskType.ForageHarvest:
									fieldOpTask = new mpnFieldOpTask(mpnFCD.Harvest, mpnTaskState.Done,
										mpnTaskCategory.Crop, mpnTask.ForageHarvest);
									break;

								case MajorTaskType.GrainHarvest:
								default:
									fieldOpTask = new mpnFieldOpTask(mpnFCD.Harvest, mpnTaskState.Done,
										mpnTaskCategory.Crop, mpnTask.GrainHarvest);
									break;
							}

							taskName = "Harvest";

							// Harvest rows are all named "Harvest" and matched by task equality,
							// so every file of this reader's harvest type fills one row.
							fieldOp = fieldOps.Find(item => item.FieldOpTask.Equals(fieldOpTask));
							if (fieldOp == null)
							{
								fieldOp = new mpnFieldOpRow(Guid.NewGuid(), taskName, fieldOpTask) { Name = taskName, SrcName = taskName, GrowerXRef = file.SrcGrowerKey, TaskXRef = file.SrcTaskKey };
								fieldOps.Add(fieldOp);
							}

							((GSHarvestCardFile) file).ReadAsHarvest(cb, index, fieldOp, hidDataManager);
						}
					}
					catch (Exception e)
					{
						// Something went wrong processing this file...
						errors.Add(new mpnFieldOpsCardFileReadError(e, null));
						_logger.Error(e.Message);
						// Other exceptions skip only this file; an OutOfMemoryException also ends
						// the loop.
						if (e is OutOfMemoryException)
						{
							break;
						}
					}
				}
			}

			this.PostProcessOpRegions(fieldOps);

			// Clean up
			mpnHarvestFieldOpCleaner.FixHarvestFieldOps(fieldOps);

			// Nothing is yielded when no op region was produced and no error was recorded.
			if (fieldOps?.GetAllOpRegions()?.Count() > 0 || errors.Count > 0)
			{
				result = new mpnFieldOpsCardFileReadResult(this, lastFile, fieldOps, errors);
				yield return result;
			}

			cb.EndProgress();
		}
	}
}
