/*
 * Runs the update step for one source-to-target entity pair. It compares the change information of
 * both sides, adds records other processes asked to have updated again, and drops records whose
 * create failed. It then updates the rest in partitions, with a bounded number running at once.
 * The system required attributes are computed and stored in the field before any partition starts.
 * The restart time is stored as the new last update when there was nothing to update or no update
 * failed.
 */
using static CrmToOnline.Config;
using CrmToOnline.Converter;
using CrmToOnline.InformationEntities;
using static CrmToOnline.Statistics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CrmToOnline.Processes
{
	public partial class UpdateProcess : CtoProcess
	{
		/// <summary>
		/// The system required attributes of the target entity that an update record must hold
		/// </summary>
		private List<string> systemRequiredAttributes = new List<string>();

		public override async Task Process()
		{
			// Used as the trace correlation id, and as the change-information key of the target
			// when the entity names differ.
			var correlationId = $"{_sourceEntityName}-{_targetEntityName}";
			Tracing.EntityName = _sourceEntityName;
			Tracing.Trace("Start", 1, TracingCategory.Timing, correlationId);

			if (Configuration.SkipEntities.Contains(_sourceEntityName))
			{
				Tracing.Trace("End - Entity skipped", 1, TracingCategory.Timing, correlationId);
				return;
			}

			EntityProgressTracker.Status = ProcessStatus.Running;
			await Stats.Start(_targetEntityName, _target, "Update");

			var sourceEntityMetadata = await _source.MetadataCache.GetEntityMetadata(_sourceEntityName);
			var targetEntityMetadata = await _target.MetadataCache.GetEntityMetadata(_targetEntityName);

			var updateableAttributeNames = targetEntityMetadata.Attributes
				.GetUpdateableAttributes(EntityInformationCollection.Target[_targetEntityName])
				.Select(attribute => attribute.LogicalName);
			// Names required on both sides are kept only when they are updateable in the target,
			// so an attribute that cannot be written is never demanded.
			systemRequiredAttributes = Helpers.GetSystemRequiredAttributeNames(sourceEntityMetadata, targetEntityMetadata)
				.Intersect(updateableAttributeNames)
				.ToList();
			Tracing.Trace("systemRequiredAttributes", 1, TracingCategory.Values, correlationId, systemRequiredAttributes);

			var sourceQuery = Helpers.GetUpdateSourceQuery(sourceEntityMetadata, targetEntityMetadata);
			Tracing.Trace("sourceQuery", 1, TracingCategory.Values, correlationId, sourceQuery);

			// the target changes are kept under the key that the CreateProcess uses
			var sourceInformation = _source.ChangeInformation[_sourceEntityName].Values.ToList();
			// For source "a" and target "b" the key is "a-b"; when both are "b" it is just "b".
			var targetInformation = _target.ChangeInformation[_sourceEntityName != _targetEntityName ? correlationId : _targetEntityName].Values.ToList();

			// Personal templates and signatures are removed from both sides, so they are neither
			// compared nor updated.
			if (_sourceEntityName == "template" || _sourceEntityName == "emailsignature")
			{
				sourceInformation = sourceInformation.Where(item => !item.GetExtendedAttribute<bool>("ispersonal")).ToList();
				targetInformation = targetInformation.Where(item => !item.GetExtendedAttribute<bool>("ispersonal")).ToList();
			}

			Tracing.Trace("sourceInformation", 2, TracingCategory.Values, correlationId, sourceInformation);
			Tracing.Trace("targetInformation", 2, TracingCategory.Values, correlationId, targetInformation);

			IEqualityComparer<ChangeInformation> excludeComparer = new ChangeInformationDateTimeComparer();
			if (Configuration.ForceUpdateEntities.Contains(_targetEntityName) || Configuration.ForceUpdateEntities.Contains("*"))
			{
				Tracing.Trace($"Force Update of {_targetEntityName} -> dont compare modifiedon.", 1, TracingCategory.Controllflow, correlationId);
				// For forced entities this comparer replaces the date comparer that ExceptMatches
				// would otherwise use to exclude matches.
				excludeComparer = new ChangeInformationForceUpdateComparer();
			}

			var recordsToUpdate = (await sourceInformation.ExceptMatches(_sourceEntityName, targetInformation, _targetEntityName, excludeComparer, new ChangeInformationComparer(), _compareTracker, ConverterManager.GetContext(_source, _target))).ToList();
			Tracing.Trace("recordsToUpdate", 2, TracingCategory.Values, correlationId, recordsToUpdate);

			// records that other processes changed in the target (e.g. reopened parents) are updated again
			var updateIds = new HashSet<Guid>(recordsToUpdate.Select(item => item.Source.Id));
			// ToDictionary throws on a duplicate id, so each target id must occur once here.
			var targetIndex = targetInformation.ToDictionary(item => item.Id);
			var forceUpdateChannel = await InterProcessCommunication.GetChannel<EntityReferenceListChannel>("ForceUpdate");
			foreach (var forceUpdateReference in await forceUpdateChannel.GetReferencesByEntity(_targetEntityName))
			{
				var sourceReference = await RecordMappingCollection.Mapping.ReverseMap(forceUpdateReference);
				var sourceChangeInformation = sourceInformation.FirstOrDefault(item => item.Id == sourceReference.Id);
				// A forced reference is skipped when its source record is not in this run's list,
				// or when the HashSet.Add returns false because the record is already queued.
				if (sourceChangeInformation == null || !updateIds.Add(sourceChangeInformation.Id))
				{
					continue;
				}

				// The target partner is looked up by the forced target id and left null when the
				// target list has no entry for it.
				recordsToUpdate.Add((sourceChangeInformation, targetIndex.TryGetValue(forceUpdateReference.Id, out var targetChangeInformation) ? targetChangeInformation : null));
			}
			Tracing.Trace("recordsToUpdate - Post ForceUpdate", 2, TracingCategory.Values, correlationId, recordsToUpdate);

			var recordNotCreatedChannel = await InterProcessCommunication.GetChannel<EntityReferenceListChannel>("RecordNotCreated");
			// The ids in this channel are matched against source ids, so records whose create
			// failed are never updated.
			var notCreatedSet = new HashSet<Guid>((await recordNotCreatedChannel.GetReferencesByEntity(_targetEntityName)).Select(item => item.Id));
			recordsToUpdate = recordsToUpdate.Where(item => !notCreatedSet.Contains(item.Source.Id)).ToList();
			Tracing.Trace("recordsToUpdate - Post RecordNotCreated", 1, TracingCategory.Values, correlationId, recordsToUpdate.Count);

			_getSourceTracker.Total = recordsToUpdate.Count;
			_updateTracker.Total = recordsToUpdate.Count;

			// An empty list still counts as a successful run: the restart time is stored and all
			// trackers are closed.
			if (!recordsToUpdate.Any())
			{
				_counter.SetLastUpdate(_sourceEntityName + "-" + _targetEntityName, _restartDate);
				Stats.End(_targetEntityName);
				_getSourceTracker.Status = ProcessStatus.Finished;
				_updateTracker.Status = ProcessStatus.Finished;
				EntityProgressTracker.Status = ProcessStatus.Finished;
				Tracing.Trace("End - nothing to update", 1, TracingCategory.Timing, correlationId);
				return;
			}

			_getSourceTracker.Status = ProcessStatus.Running;
			_updateTracker.Status = ProcessStatus.Running;

			// at most _taskCount partitions are updated at the same time
			var runningTasks = new List<Task>();
			foreach (var partition in GetPartitions(recordsToUpdate))
			{
				// With _taskCount at 4, the fifth partition waits until one of the first four
				// ends; awaiting the finished task rethrows its exception here. _taskCount must be
				// at least 1, since with 0 WhenAny gets an empty list and throws.
				if (runningTasks.Count >= _taskCount)
				{
					var finishedTask = await Task.WhenAny(runningTasks);
					runningTasks.Remove(finishedTask);
					await finishedTask;
				}

				runningTasks.Add(UpdatePartition(sourceQuery, partition.ToList()));
			}

			await Task.WhenAll(runningTasks);
			// Finish runs only after every partition task has ended, sending whatever the batcher
			// still holds.
			await _batcher.Finish(_updateTracker);

			_getSourceTracker.Status = ProcessStatus.Finished;
			_updateTracker.Status = ProcessStatus.Finished;

			Tracing.Trace("_errorOnUpdate", 1, TracingCategory.Values, correlationId, _errorOnUpdate);
			// A failed run keeps the old last-update time, so its records are compared again next
			// time.
			if (!_errorOnUpdate)
			{
				_counter.SetLastUpdate(_sourceEntityName + "-" + _targetEntityName, _restartDate);
			}

			Stats.End(_targetEntityName);
			EntityProgressTracker.Status = ProcessStatus.Finished;
			Tracing.Trace("End", 1, TracingCategory.Timing, correlationId);
		}
	}
}
