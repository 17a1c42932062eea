/*
 * Sets up an update run that carries records of one source entity into a target entity, possibly
 * under a different name. The constructor settles batch size and parallelism, builds a readable
 * tracker name from entity metadata, and reads the last update time from the counter unless a
 * forced update clears it. Three progress trackers (reading, comparing, updating) are grouped
 * under one EntityProgressTracker. A BatchHandler sends the updates to the target, retrying
 * through HandleRetryExecution, and its BatchCompleted event feeds the update tracker, statistics,
 * error reporting and the _errorOnUpdate flag.
 */
using static CrmToOnline.Config;
using CrmToOnline.Connection;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using CrmToOnline.UserControls;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace CrmToOnline.Processes
{
	public partial class UpdateProcess : CtoProcess
	{
		#region Private Variables
		private readonly ProgressTracker _getSourceTracker;
		private readonly ProgressTracker _updateTracker;
		private readonly ProgressTracker _compareTracker;



		private readonly BatchHandler _batcher;
		private readonly DateTime _restartDate = DateTime.UtcNow;
		private readonly string _sourceEntityName;
		private readonly string _targetEntityName;
		private readonly Random _random = new Random();

		private readonly SourceCrmConnection _source;
		private readonly TargetCrmConnection _target;
		private readonly Counter _counter;

		/// <summary>
		/// Set only by the BatchCompleted handler; the OR keeps it true once any batch reports a
		/// fault.
		/// </summary>
		private bool _errorOnUpdate;
		private readonly int _partitionSize;
		private readonly int _taskCount;
		#endregion
		#region Process Properties
		public override string Name => _sourceEntityName;
		#endregion



		/// <summary>
		/// The base name is the source name alone when both names match, e.g. "account", otherwise
		/// both joined, e.g. "account-contact".
		/// </summary>
		public UpdateProcess(string sourceEntityName, string targetEntityName, CrmToOnline.Connection.SourceCrmConnection source, CrmToOnline.Connection.TargetCrmConnection target, Counter counter, CtoStage stage = CtoStage.Update) : base(stage, "Update", sourceEntityName != targetEntityName ? sourceEntityName + "-" + targetEntityName : sourceEntityName)
		{
			_sourceEntityName = sourceEntityName;
			_targetEntityName = targetEntityName;
			// Unlike the base name, this always joins both names, so equal names give
			// "account-account"; it matches the key used for the counter lookup below.
			string bufferEntityName = _sourceEntityName + "-" + _targetEntityName;
			Tracing.EntityName = _sourceEntityName;
			// Log parameters
			Tracing.Trace("Start", 1, TracingCategory.Timing, bufferEntityName);
			Tracing.Trace("sourceEntityName", 1, TracingCategory.Parameters, bufferEntityName, sourceEntityName);
			Tracing.Trace("targetEntityName", 1, TracingCategory.Parameters, bufferEntityName, targetEntityName);
			Tracing.Trace("stage", 1, TracingCategory.Parameters, bufferEntityName, stage);
			_source = source;
			_target = target;
			_counter = counter;

			// Global defaults, replaced below when the target entity has its own entry.
			_partitionSize = Configuration.BatchSize;
			_taskCount = Configuration.ParallelExecuteMultiples;

			// Individuelle Batchgröße pro Zielentität (kann durch Parameter verändert werden [BatchSize und ParallelExecuteMultiples])
			if (Configuration.OverrideBatchSize.ContainsKey(targetEntityName))
			{
				// Item1 is the batch size and Item2 the task count; both come from the same
				// override entry, so one setting is never mixed with the other default.
				_partitionSize = Configuration.OverrideBatchSize[targetEntityName].Item1;
				_taskCount = Configuration.OverrideBatchSize[targetEntityName].Item2;
			}
			Tracing.Trace("_partitionSize", 1, TracingCategory.Values, bufferEntityName, _partitionSize);
			Tracing.Trace("_taskCount", 1, TracingCategory.Values, bufferEntityName, _taskCount);
			string sourceEntityNameLocalized = _sourceEntityName;
			if (EntityInformationCollection.Source.Contains(_sourceEntityName))
			{
				// GetUserLocalizedLabel
				sourceEntityNameLocalized = EntityInformationCollection.Source[_sourceEntityName]?.DisplayName?.UserLocalizedLabel?.Label ?? _sourceEntityName;

			}


			string trackerName;
			// Equal names give e.g. "Account [account]"; differing names give "Account [account]
			// to Contact [contact]".
			if (_sourceEntityName == _targetEntityName)
			{
				trackerName = sourceEntityNameLocalized + " [" + _sourceEntityName + "]";
			}
			else
			{
				string targetEntityNameLocalized = _targetEntityName;
				if (EntityInformationCollection.Target.Contains(_targetEntityName))
				{
					targetEntityNameLocalized = EntityInformationCollection.Target[_targetEntityName]?.DisplayName?.UserLocalizedLabel?.Label ?? _targetEntityName;
				}
				trackerName = sourceEntityNameLocalized + " [" + _sourceEntityName + "] to " + targetEntityNameLocalized + " [" + _targetEntityName + "]";
			}
			// Mark UserEntity
			if (EntityInformationCollection.Source[_sourceEntityName]?.IsUserEntity ?? false)
			{
				trackerName += " (global)";
			}

			Tracing.Trace("trackerName", 1, TracingCategory.Parameters, bufferEntityName, trackerName);

			// Keyed as "source-target" so each entity pair keeps its own last update time.
			var lastUpdate = _counter.GetLastUpdate(_sourceEntityName + "-" + _targetEntityName);
			// Force Update ein Entität
			if (Configuration.ForceUpdateEntities.Contains(_targetEntityName) || Configuration.ForceUpdateEntities.Contains("*"))
			{
				Tracing.Trace($"Force Update of {_sourceEntityName} -> resetting lastUpdate from {lastUpdate}.", 1, TracingCategory.Controllflow, bufferEntityName, lastUpdate);
				lastUpdate = null;
			}
			// The reading tracker receives lastUpdate, which is null after a forced update.
			_getSourceTracker = new ProgressTracker("Source - Reading Records", null, lastUpdate, null);
			_compareTracker = new ProgressTracker("Comparing Records", null, null, null);
			string labelUpdateTracker;
			// A systemuser run in the Administration stage only updates businessunitid, and the
			// label says so.
			if (_sourceEntityName == "systemuser" && Stage == CtoStage.Administration)
			{
				labelUpdateTracker = "Target - Updating Records - only Attribute businessunitid";
			}
			else
			{ labelUpdateTracker = "Target - Updating Records"; }
			// Update systemuser - tatsächlich hochgeladene BU-Zuordnung loggen
			Tracing.Trace("labelUpdateTracker", 1, TracingCategory.Parameters, bufferEntityName, labelUpdateTracker);
			_updateTracker = new ProgressTracker(labelUpdateTracker, 0, null, null);

			string processName = "Update " + (sourceEntityName != targetEntityName ? sourceEntityName + "-" + targetEntityName : sourceEntityName);


			// Same condition as the label above; it marks both the process name and the tracker
			// name.
			if (_sourceEntityName == "systemuser" && Stage == CtoStage.Administration)
			{
				processName += " (Administration)";
				trackerName += " (Update BusinessUnit)";
			}

			// Must be created before the batch handlers are attached, since the error handler
			// below takes this tracker.
			EntityProgressTracker = new EntityProgressTracker(trackerName, null, null, _compareTracker, _getSourceTracker, _updateTracker);

			// BatchHandler mit Retry
			_batcher = new BatchHandler(Stage, processName, target, HandleRetryExecution, _partitionSize, _taskCount);

			var batchCompletedFactory = new BatchCompletedHandlerFactory(Tracing, _sourceEntityName);
			// Each completed batch invokes all four handlers in the order they are added.
			_batcher.BatchCompleted += batchCompletedFactory.GetTrackerHandler(_updateTracker, _targetEntityName, "Update");
			_batcher.BatchCompleted += batchCompletedFactory.GetStatisticsHandler(_targetEntityName, "Update");
			_batcher.BatchCompleted += batchCompletedFactory.GetErrorHandler(EntityProgressTracker, _targetEntityName, "RecordNotUpdated");
			_batcher.BatchCompleted += (_, eventArgs) => _errorOnUpdate |= eventArgs.HasFault;
			Tracing.Trace("End", 1, TracingCategory.Timing, bufferEntityName);

		}
	}
}
