/*
 * Builds callbacks of type BatchHandler.BatchCompletedHandler that react to a completed batch of
 * responses: one advances a ProgressTracker, one adds counts to Statistics.Stats, and one records
 * faulted responses. Each public Get method creates a private BatchCompletedHandlerBase holding
 * only the fields its handler reads, and returns a delegate bound to that instance's method.
 * Counting uses a delegate from CounterFactory that filters responses by request name and entity
 * logical name. All handlers share the factory's tracing sink and correlation id, so their trace
 * lines can be grouped together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrmToOnline.InformationEntities;
using Microsoft.Xrm.Sdk;

namespace CrmToOnline.OrganizationService
{
    public class BatchCompletedHandlerFactory
    {
        /// <summary>
        /// Handed to every handler built here; none of the handlers changes them.
        /// </summary>
        private readonly CsvTracing _tracing;
        private readonly string _correlationId;

        public BatchCompletedHandlerFactory(CsvTracing tracing, string correlationId)
        {
            _tracing = tracing;
            _correlationId = correlationId;
        }

        /// <summary>
        /// Each public constructor fills a different subset of fields, and the fields the other
        /// handler methods read stay null, so an instance must only be used through the method its
        /// Get method binds.
        /// </summary>
        private class BatchCompletedHandlerBase
        {
            private readonly ProgressTracker _tracker;
            private readonly Func<List<ResponseTupel>, int> _countingFunction;
            private readonly string _entityLogicalName;
            private readonly EntityProgressTracker _entityTracker;
            private readonly string _interProcessCommunicationChannel;
            private readonly CsvTracing _tracing;
            private readonly string _correlationId;

            /// <summary>
            /// Chained by all three public constructors so tracing and correlation id are set in
            /// one place.
            /// </summary>
            private BatchCompletedHandlerBase(
                CsvTracing tracing, string correlationId)
            {
                _tracing = tracing;
                _correlationId = correlationId;
            }

            /// <summary>
            /// Used only for TrackerHandler.
            /// </summary>
            public BatchCompletedHandlerBase(
                CsvTracing tracing, string correlationId,
                ProgressTracker tracker, Func<List<ResponseTupel>, int> countingFunction)
                : this(tracing, correlationId)
            {
                _tracker = tracker;
                _countingFunction = countingFunction;
            }

            /// <summary>
            /// Used only for StatisticsHandler.
            /// </summary>
            public BatchCompletedHandlerBase(
                CsvTracing tracing, string correlationId,
                string entityLogicalName, Func<List<ResponseTupel>, int> countingFunction)
                : this(tracing, correlationId)
            {
                _entityLogicalName = entityLogicalName;
                _countingFunction = countingFunction;
            }

            /// <summary>
            /// Used only for ErrorHandler, which needs no counting function because it inspects
            /// faults directly.
            /// </summary>
            public BatchCompletedHandlerBase(
                CsvTracing tracing, string correlationId, EntityProgressTracker entityTracker,
                string entityLogicalName, string interProcessCommunicationChannel)
                : this(tracing, correlationId)
            {
                _entityTracker = entityTracker;
                _entityLogicalName = entityLogicalName;
                _interProcessCommunicationChannel = interProcessCommunicationChannel;
            }

            public void TrackerHandler(BatchHandler batchHandler, BatchCompletedEventArgs eventArgs)
            {
                _tracing.Trace("Start", 5, TracingCategory.Timing, _correlationId, null, "TrackerHandler");
                _tracing.Trace("batchHandler", 5, TracingCategory.Parameters, _correlationId, batchHandler, "TrackerHandler");
                _tracing.Trace("eventArgs", 5, TracingCategory.Parameters, _correlationId, eventArgs, "TrackerHandler");
                int count = _countingFunction.Invoke(eventArgs.Responses);
                _tracing.Trace("count", 5, TracingCategory.Parameters, _correlationId, count, "TrackerHandler");
                // A batch with no matching responses neither advances progress nor counts as
                // received. For example, 5 responses of which 3 match add 3 to current and 1 to
                // received batches.
                if (count > 0)
                {
                    _tracker.IncrementCurrent(count);
                    _tracker.IncrementReceivedBatches();
                }
                _tracing.Trace("End", 5, TracingCategory.Timing, _correlationId, null, "TrackerHandler");
            }

            public void StatisticsHandler(BatchHandler batchHandler, BatchCompletedEventArgs eventArgs)
            {
                _tracing.Trace("Start", 5, TracingCategory.Timing, _correlationId, null, "StatisticsHandler");
                _tracing.Trace("batchHandler", 5, TracingCategory.Parameters, _correlationId, batchHandler, "StatisticsHandler");
                _tracing.Trace("eventArgs", 5, TracingCategory.Parameters, _correlationId, eventArgs, "StatisticsHandler");
                _tracing.Trace("_entityLogicalName", 5, TracingCategory.Parameters, _correlationId, _entityLogicalName, "StatisticsHandler");
                // Unlike TrackerHandler, the count goes to the statistics even when it is zero.
                int count = _countingFunction.Invoke(eventArgs.Responses);
                _tracing.Trace("count", 5, TracingCategory.Parameters, _correlationId, count, "StatisticsHandler");
                // The count is filed under _entityLogicalName as given, which may be null when the
                // counter matched every entity.
                Statistics.Stats.IncrementCount(_entityLogicalName, count);
                _tracing.Trace("End", 5, TracingCategory.Timing, _correlationId, null, "StatisticsHandler");
            }

            public void ErrorHandler(BatchHandler batchHandler, BatchCompletedEventArgs eventArgs)
            {
                // Its traces use level 2 where the other handlers use 5; only the tracker dump
                // below stays at 5.
                _tracing.Trace("Start", 2, TracingCategory.Timing, _correlationId, null, "ErrorHandler");
                _tracing.Trace("batchHandler", 2, TracingCategory.Parameters, _correlationId, batchHandler, "ErrorHandler");
                _tracing.Trace("eventArgs", 2, TracingCategory.Parameters, _correlationId, eventArgs, "ErrorHandler");
                _tracing.Trace("_entityLogicalName", 2, TracingCategory.Parameters, _correlationId, _entityLogicalName, "ErrorHandler");
                _tracing.Trace("_interProcessCommunicationChannel", 2, TracingCategory.Parameters, _correlationId, _interProcessCommunicationChannel, "ErrorHandler");
                _tracing.Trace("_entityTracker", 5, TracingCategory.Parameters, _correlationId, _entityTracker, "ErrorHandler");
                // A batch without faults leaves statistics, channel, alerts and error log
                // untouched.
                if (!eventArgs.HasFault)
                {
                    _tracing.Trace("End - no Errors", 2, TracingCategory.Timing, _correlationId, null, "ErrorHandler");
                    return;
                }
                // Collected once, the faulted responses then feed the error count, the channel and
                // the per-fault loop.
                var faults = eventArgs.Responses.Where(r => r.Fault != null).ToList();
                _tracing.Trace("faults", 2, TracingCategory.Parameters, _correlationId, faults, "ErrorHandler");
                // Error counts are recorded only when a logical name was supplied.
                if (!string.IsNullOrWhiteSpace(_entityLogicalName))
                {
                    Statistics.Stats.IncrementErrorCount(_entityLogicalName, faults.Count);
                }
                if (!string.IsNullOrWhiteSpace(_interProcessCommunicationChannel))
                {
                    // Both the channel lookup and the append are waited on, so the references are
                    // in the channel before any alert is raised.
                    var task = InterProcessCommunication.GetChannel<EntityReferenceListChannel>(_interProcessCommunicationChannel);
                    task.Wait();
                    task.Result.AddRange(faults.Select(item => item.ItemReference)).Wait();
                }
                // The entity tracker is used here without a check, so GetErrorHandler needs a
                // tracker whenever a batch can carry faults.
                foreach (var item in faults)
                {
                    _entityTracker.Alert(item.ToString(true, false).Result);
                    // The correlation id is suffixed with the record id so each fault's trace line
                    // can be matched to its record.
                    _tracing.Trace(item.ToString(true, true).Result, 3, TracingCategory.Error, $"{_correlationId}_{item.ItemReference.Id}", null, "ErrorHandler");
                    ErrorLog.AddError(item);
                }
                _tracing.Trace("End", 2, TracingCategory.Timing, _correlationId, null, "ErrorHandler");
            }
        }
        /// <summary>
        /// Produces counting delegates whose filter is fixed when they are created.
        /// </summary>
        private class CounterFactory
        {
            private readonly string _entityName;
            private readonly string[] _requestNames;

            private CounterFactory(string entityName, params string[] requestNames)
            {
                _entityName = entityName;
                _requestNames = requestNames;
            }

            public int Count(List<ResponseTupel> responses)
            {
                // An empty request-name list matches every request, and a null or whitespace
                // entity name matches every entity. For example, "account" with "Create" counts
                // only Create responses for account records, while "account" alone counts every
                // account response.
                return responses.Count(response => (!_requestNames.Any() || _requestNames.Contains(response.RequestName))
                    && (string.IsNullOrWhiteSpace(_entityName) || response.ItemReference.LogicalName == _entityName));
            }
            /// <summary>
            /// The returned delegate is bound to a new CounterFactory, so it keeps its own filter
            /// values.
            /// </summary>
            public static Func<List<ResponseTupel>, int> GetCountintFunction(string entityName, params string[] requestNames)
            {
                var counter = new CounterFactory(entityName, requestNames);
                return counter.Count;
            }
        }

        /// <summary>
        /// Omitting both filters makes the tracker advance by the number of responses in each
        /// nonempty batch.
        /// </summary>
        public BatchHandler.BatchCompletedHandler GetTrackerHandler(ProgressTracker tracker, string entityName = null, params string[] requestNames)
        {
            var counterFunction = CounterFactory.GetCountintFunction(entityName, requestNames);
            var batchCompletedHandlerFactory = new BatchCompletedHandlerBase(_tracing, _correlationId, tracker, counterFunction);
            return new BatchHandler.BatchCompletedHandler(batchCompletedHandlerFactory.TrackerHandler);
        }

        /// <summary>
        /// The logical name serves both as the counter's entity filter and as the key the count is
        /// filed under.
        /// </summary>
        public BatchHandler.BatchCompletedHandler GetStatisticsHandler(string logicalName = null, params string[] requestnames)
        {
            var counterFunction = CounterFactory.GetCountintFunction(logicalName, requestnames);
            var batchCompletedHandlerFactory = new BatchCompletedHandlerBase(_tracing, _correlationId, logicalName, counterFunction);
            return new BatchHandler.BatchCompletedHandler(batchCompletedHandlerFactory.StatisticsHandler);
        }

        /// <summary>
        /// Logical name and channel are optional; each one leaving unset skips the error count or
        /// the channel append.
        /// </summary>
        public BatchHandler.BatchCompletedHandler GetErrorHandler(EntityProgressTracker entityTracker, string logicalName = null, string interProcessCommunicationChannel = null)
        {
            var batchCompletedHandlerFactory = new BatchCompletedHandlerBase(_tracing, _correlationId, entityTracker, logicalName, interProcessCommunicationChannel);
            return new BatchHandler.BatchCompletedHandler(batchCompletedHandlerFactory.ErrorHandler);
        }
    }
}
