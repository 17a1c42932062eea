/*
 * Collects organization requests into batches and sends each batch through the connection's
 * OrganizationServicePool. A batch is flushed when the next addition would pass BatchSize or a
 * serialized-size ceiling. All add methods share one buffer and one size counter under _countLock;
 * a full buffer is swapped for a fresh list and sent outside the lock. Every send registers its
 * task in _runningTasks and raises _taskCount. RecieveExecuteMultipleResult raises BatchCompleted
 * on success, or asks the RetryExecution handlers on failure and either resends or sets
 * LastException. Finish and Dispose flush the remainder and wait for the sends; once LastException
 * is set, the next add or Finish throws it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static CrmToOnline.Config;
using CrmToOnline.Connection;
using CrmToOnline.InformationEntities;
using CrmToOnline.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;

namespace CrmToOnline.ServerCalls
{
    public class BatchHandler : IDisposable
    {
        /// <summary>
        /// Pairs each reference with its related reference. The whole dictionary is passed along
        /// with every BatchCompleted event.
        /// </summary>
        private readonly Dictionary<EntityReference, EntityReference> _relatedRecordLookup = new Dictionary<EntityReference, EntityReference>();
        public readonly int BatchSize;
        /// <summary>
        /// Buffered requests not yet sent. On a flush the list is replaced rather than cleared, so
        /// a batch being sent is not touched by later additions.
        /// </summary>
        private List<OrganizationRequest> _organizationRequests = new List<OrganizationRequest>();
        /// <summary>
        /// Tasks covering each send and its result handling. Completed tasks are pruned on each
        /// send, and Finish and Dispose wait on the rest. The list is locked on itself.
        /// </summary>
        private readonly List<Task> _runningTasks = new List<Task>();

        /// <summary>
        /// Set when the retry handlers refuse another attempt; IsFaulted throws it.
        /// </summary>
        public BatchFaultedException LastException;
        /// <summary>
        /// Running sum of CalculateSerializedSize over the buffered requests. The size and count
        /// flushes in AddRange and AddRangeAsync reset it to zero.
        /// </summary>
        private long _requestSize;
        private const long MaxRequestSizeMb = 100L;
        /// <summary>
        /// 100 × 1024 × 1024 = 104,857,600, the size ceiling for one buffered batch.
        /// </summary>
        private const long MaxRequestSize = MaxRequestSizeMb * 1024 * 1024;
        private readonly OrganizationServicePool _pool;
        /// <summary>
        /// Starts signalled, so Finish does not block when nothing was ever sent. Each send resets
        /// it, and it is set again once _taskCount drops to zero or below.
        /// </summary>
        private readonly ManualResetEventSlim _allCompletedEvent = new ManualResetEventSlim(true);
        /// <summary>
        /// Sends whose result handling has not finished yet, retries included.
        /// </summary>
        private int _taskCount;

        public string Name { get; }
        private readonly CsvTracing _tracing;

        public event RetryExecutionHandler RetryExecution;

        /// <summary>
        /// Takes the batch size from Configuration.BatchSize.
        /// </summary>
        public BatchHandler(string handlerName, CrmConnection connection, RetryExecutionHandler retryhandler) : this(handlerName, connection, Configuration.BatchSize, retryhandler)
        {
        }
        public BatchHandler(string handlerName, CrmConnection connection, int batchSize, RetryExecutionHandler retryHandler)
        {
            Name = handlerName;
            _pool = connection.Pool;
            BatchSize = batchSize;
            // A null handler leaves RetryExecution empty, and then every failed batch that is not
            // a timeout ends in LastException.
            RetryExecution += retryHandler;
            _tracing = CsvTracing.Create($"Batch Handler - {handlerName}");
        }

        public void AddRelatedReference(EntityReference reference, EntityReference relatedReference)
        {
            // Duplicate keys are ignored, so the first related reference added for a key stays.
            if (!_relatedRecordLookup.ContainsKey(reference))
                _relatedRecordLookup.Add(reference, relatedReference);
        }

        private void OnBatchCompleted(ExecuteMultipleRequest request, ExecuteMultipleResponse response)
        {
            BatchCompleted?.Invoke(this, new BatchCompletedEventArgs(request, response, _relatedRecordLookup));
        }

        public delegate void BatchCompletedHandler(BatchHandler sender, BatchCompletedEventArgs args);

        public event BatchCompletedHandler BatchCompleted;

        /// <summary>
        /// Wraps the single request in an array; it blocks the same way AddRange does.
        /// </summary>
        public void Add(OrganizationRequest request, ProgressTracker tracker = null)
        {
            AddRange(new [] { request }, tracker);
        }

        public async Task AddAsync(OrganizationRequest request, ProgressTracker tracker = null)
        {
            await AddRangeAsync(new[] {request}, tracker);
        }

        public async Task AddRangeAsync(IEnumerable<OrganizationRequest> requests, ProgressTracker tracker = null)
        {
            _tracing.Trace("Start", 5, TracingCategory.Timing, Name, null, nameof(AddRangeAsync));
            _tracing.Trace(nameof(tracker), 5, TracingCategory.Parameters, Name, tracker, nameof(AddRangeAsync));
            // Throws LastException from an earlier failed batch before anything is queued.
            IsFaulted();
            // Materialized once so the count, the size and the later buffer append all see the
            // same requests.
            var organizationRequests = requests as OrganizationRequest[] ?? requests.ToArray();
            _tracing.Trace(nameof(organizationRequests), 5, TracingCategory.Timing, Name, organizationRequests, nameof(AddRangeAsync));
            var newRequestCount = organizationRequests.RecursiveCount();
            _tracing.Trace(nameof(newRequestCount), 5, TracingCategory.Values, Name, newRequestCount, nameof(AddRangeAsync));
            var size = await organizationRequests.CalculateSerializedSize();
            _tracing.Trace(nameof(size), 5, TracingCategory.Values, Name, size, nameof(AddRangeAsync));
            // More than 1000 requests in one call is recorded in ErrorLog against the first create
            // or update target found. The requests are still queued below.
            if (newRequestCount > 1000)
            {
                var target = organizationRequests.OfType<CreateRequest>().FirstOrDefault()?.Target ?? organizationRequests.OfType<UpdateRequest>().FirstOrDefault()?.Target;
                var msg = "More than 1000 requests added to batchhandler in single transaction -> can not be processed";
                _tracing.Trace(msg, 5, TracingCategory.Error, Name, null, nameof(AddRangeAsync));
                ErrorLog.AddError(new CtoError(msg){ItemReference = target?.ToEntityReference()});
            }
            List<OrganizationRequest> executeRequests = null;
            lock (_countLock)
            {
                _tracing.Trace(nameof(_requestSize), 5, TracingCategory.Values, Name, _requestSize, nameof(AddRangeAsync));
                // If adding these requests would pass the ceiling, the current buffer is sent
                // first. This keeps the requests of one call together in a single batch.
                if (_requestSize + size > MaxRequestSize)
                {
                    executeRequests = _organizationRequests;
                    _organizationRequests = new List<OrganizationRequest>();
                    _requestSize = 0;
                }
                var currentRequestCount = _organizationRequests.RecursiveCount();
                _tracing.Trace(nameof(currentRequestCount), 5, TracingCategory.Values, Name, currentRequestCount, nameof(AddRangeAsync));
                // Example with BatchSize 200: 150 buffered plus 60 new gives 210 > 200, so the 150
                // are sent now and the 60 start a fresh buffer. With 50 new, 200 is not above 200,
                // so they join the buffer. The null check skips this step when the size rule has
                // already flushed.
                if (executeRequests == null && currentRequestCount + newRequestCount > BatchSize)
                {
                    executeRequests = _organizationRequests;
                    _organizationRequests = new List<OrganizationRequest>();
                    _requestSize = 0;
                }
            }
            _tracing.Trace(nameof(executeRequests), 5, TracingCategory.Values, Name, executeRequests, nameof(AddRangeAsync));
            // Counted as requested before the send; this is null when nothing was flushed.
            tracker?.IncrementRequested(executeRequests?.RecursiveCount());
            // Awaited, so the flushed batch's first attempt and its result handling finish before
            // the new requests are buffered. A null list returns at once.
            await ExecuteBatchAsync(executeRequests, tracker);
            executeRequests = null;
            lock (_countLock)
            {
                _organizationRequests.AddRange(organizationRequests);
                _requestSize += size;
                _tracing.Trace(nameof(_requestSize), 5, TracingCategory.Values, Name, _requestSize, nameof(AddRangeAsync));
                // A call whose requests alone pass the size ceiling is sent on its own straight
                // away.
                if (_requestSize > MaxRequestSize)
                {
                    executeRequests = _organizationRequests;
                    _organizationRequests = new List<OrganizationRequest>();
                    _requestSize = 0;
                }
                var currentRequestCount = _organizationRequests.RecursiveCount();
                _tracing.Trace(nameof(currentRequestCount), 5, TracingCategory.Values, Name, currentRequestCount, nameof(AddRangeAsync));
                // Continuing the example: 150 buffered plus 50 new reaches 200 >= 200, so all 200
                // are sent in this call rather than on the next one.
                if (currentRequestCount >= BatchSize)
                {
                    executeRequests = _organizationRequests;
                    _organizationRequests = new List<OrganizationRequest>();
                    _requestSize = 0;
                }
            }
            tracker?.IncrementRequested(executeRequests?.RecursiveCount());
            await ExecuteBatchAsync(executeRequests, tracker);
        }

        public void AddRange(IEnumerable<OrganizationRequest> requests, ProgressTracker tracker = null)
        {
            _tracing.Trace("Start", 5, TracingCategory.Timing, Name, null, nameof(AddRange));
            _tracing.Trace(nameof(tracker), 5, TracingCategory.Parameters, Name, tracker, nameof(AddRange));
            IsFaulted();
            var organizationRequests = requests as OrganizationRequest[] ?? requests.ToArray();
            _tracing.Trace(nameof(organizationRequests), 5, TracingCategory.Values, Name, organizationRequests, nameof(AddRange));
            var newRequestCount = organizationRequests.RecursiveCount();
            _tracing.Trace(nameof(newRequestCount), 5, TracingCategory.Values, Name, newRequestCount, nameof(AddRange));
            // .Result blocks the calling thread until the size has been computed.
            var size = organizationRequests.CalculateSerializedSize().Result;
            _tracing.Trace(nameof(size), 5, TracingCategory.Values, Name, size, nameof(AddRange));
            List<OrganizationRequest> executeRequests = null;
            lock (_countLock)
            {
                _tracing.Trace(nameof(_requestSize), 5, TracingCategory.Values, Name, _requestSize, nameof(AddRange));
                if (_requestSize + size > MaxRequestSize)
                {
                    executeRequests = _organizationRequests;
                    _organizationRequests = new List<OrganizationRequest>();
                    _requestSize = 0;
                }
                var currentRequestCount = _organizationRequests.RecursiveCount();
                _tracing.Trace(nameof(currentRequestCount), 5, TracingCategory.Values, Name, currentRequestCount, nameof(AddRange));
                if (executeRequests == null && currentRequestCount + newRequestCount > BatchSize)
                {
                    executeRequests = _organizationRequests;
                    _organizationRequests = new List<OrganizationRequest>();
                    _requestSize = 0;
                }
            }
            _tracing.Trace(nameof(executeRequests), 5, TracingCategory.Values, Name, executeRequests, nameof(AddRange));
            // Not awaited: the send runs in the background and is only tracked in _runningTasks,
            // so AddRange can return before the batch completes.
            ExecuteBatch(executeRequests, tracker);
            tracker?.IncrementRequested(executeRequests?.RecursiveCount());
            executeRequests = null;
            lock (_countLock)
            {
                _organizationRequests.AddRange(organizationRequests);
                _requestSize += size;
                _tracing.Trace(nameof(_requestSize), 5, TracingCategory.Values, Name, _requestSize, nameof(AddRange));
                if (_requestSize > MaxRequestSize)
                {
                    executeRequests = _organizationRequests;
                    _organizationRequests = new List<OrganizationRequest>();
                    _requestSize = 0;
                }
                var currentRequestCount = _organizationRequests.RecursiveCount();
                _tracing.Trace(nameof(currentRequestCount), 5, TracingCategory.Values, Name, currentRequestCount, nameof(AddRange));
                if (currentRequestCount >= BatchSize)
                {
                    executeRequests = _organizationRequests;
                    _organizationRequests = new List<OrganizationRequest>();
                    _requestSize = 0;
                }
            }
            _tracing.Trace(nameof(executeRequests), 5, TracingCategory.Values, Name, executeRequests, nameof(AddRange));
            // Same threshold flush as the first one; a null list sends nothing.
            ExecuteBatch(executeRequests, tracker);
            tracker?.IncrementRequested(executeRequests?.RecursiveCount());
            _tracing.Trace("End", 5, TracingCategory.Timing, Name, null, nameof(AddRange));
        }

        public async Task Finish(ProgressTracker tracker = null)
        {
            _tracing.Trace("Start", 5, TracingCategory.Timing, Name, null, nameof(Finish));
            _tracing.Trace(nameof(tracker), 5, TracingCategory.Parameters, Name, tracker, nameof(Finish));
            IsFaulted();
            List<OrganizationRequest> executeRequests = null;
            lock (_countLock)
            {
                _tracing.Trace(nameof(_organizationRequests), 5, TracingCategory.Parameters, Name, _organizationRequests, nameof(Finish));
                // An empty buffer sends nothing, so only the in-flight sends are waited on.
                if (_organizationRequests.Any())
                {
                    executeRequests = _organizationRequests;
                    _organizationRequests = new List<OrganizationRequest>();
                }
            }
            _tracing.Trace(nameof(executeRequests), 5, TracingCategory.Parameters, Name, executeRequests, nameof(Finish));
            ExecuteBatch(executeRequests, tracker);
            tracker?.IncrementRequested(executeRequests?.RecursiveCount());
            // Blocks the thread until _taskCount reaches zero, which also covers retries started
            // by the result handler.
            _allCompletedEvent.Wait();
            // Then awaits the tracked tasks themselves, so their result handling has run to its
            // end before the list is cleared.
            await Task.WhenAll(RunningTasksSnapshot());
            lock (_runningTasks)
                _runningTasks.Clear();
            // Checks again, so a batch that failed past what the retry handlers allow makes Finish
            // throw, but only after all sends have stopped.
            IsFaulted();
            _tracing.Trace("End", 5, TracingCategory.Timing, Name, null, nameof(Finish));
            // The trace log is closed last, after every send has been handled.
            await _tracing.CloseLog();
        }

        public void Dispose()
        {
            _tracing.Trace("Start", 5, TracingCategory.Timing, Name, null, nameof(Dispose));
            List<OrganizationRequest> executeRequests = null;
            lock (_countLock)
            {
                if (_organizationRequests.Any())
                {
                    executeRequests = _organizationRequests;
                    _organizationRequests = new List<OrganizationRequest>();
                }
            }
            _tracing.Trace(nameof(executeRequests), 5, TracingCategory.Parameters, Name, executeRequests, nameof(Dispose));
            // Flushes without a tracker, then blocks on the tracked tasks. IsFaulted is not called
            // here, unlike in Finish.
            ExecuteBatch(executeRequests, null);
            Task.WaitAll(RunningTasksSnapshot());
            _tracing.Trace("End", 5, TracingCategory.Timing, Name, null, nameof(Dispose));
        }

        private void ExecuteBatch(IEnumerable<OrganizationRequest> requests, ProgressTracker tracker)
        {
            if (requests == null)
                return;
            ExecuteBatch(new RequestInformation(requests), tracker);
        }

        private void ExecuteBatch(RequestInformation information, ProgressTracker tracker)
        {
            _tracing.Trace("Start", 5, TracingCategory.Timing, Name, null, nameof(ExecuteBatch));
            // Drops finished tasks so the list stays short across many batches.
            lock (_runningTasks)
                _runningTasks.RemoveAll(r => r.IsCompleted);
            try
            {
                // The event stays unsignalled while this send is counted in _taskCount; the result
                // handler signals it again when the count returns to zero.
                _allCompletedEvent.Reset();
                Interlocked.Increment(ref _taskCount);
                // ContinueWith hands information over as the state argument. The result handler
                // therefore gets the same RequestInformation, and its ErrorCount, on every retry.
                var task = _pool.ExecuteAsync(information.Request, tracker)
                    .ContinueWith(
                        RecieveExecuteMultipleResult,
                        information);
                lock (_runningTasks)
                    _runningTasks.Add(task.Unwrap());
            }
            catch (Exception ex)
            {
                _tracing.Trace(ex.Message, 5, TracingCategory.Error, Name, ex, nameof(ExecuteBatch));
                // Rethrown after tracing so the caller still sees the failure.
                throw;
            }
            _tracing.Trace("End", 5, TracingCategory.Timing, Name, null, nameof(ExecuteBatch));
        }

        private async Task ExecuteBatchAsync(RequestInformation information, ProgressTracker tracker)
        {
            _tracing.Trace("Start", 5, TracingCategory.Timing, Name, null, nameof(ExecuteBatchAsync));
            lock (_runningTasks)
                _runningTasks.RemoveAll(r => r.IsCompleted);
            try
            {
                _allCompletedEvent.Reset();
                Interlocked.Increment(ref _taskCount);
                var task = _pool.ExecuteAsync(information.Request, tracker)
                    .ContinueWith(
                        RecieveExecuteMultipleResult,
                        information).Unwrap();
                lock (_runningTasks)
                    _runningTasks.Add(task);
                // Awaiting covers only this attempt: a retry started by the handler goes through
                // ExecuteBatch and is tracked but not awaited.
                await task;
            }
            catch (Exception ex)
            {
                _tracing.Trace(ex.Message, 5, TracingCategory.Error, Name, ex, nameof(ExecuteBatchAsync));
                throw;
            }
            _tracing.Trace("End", 5, TracingCategory.Timing, Name, null, nameof(ExecuteBatchAsync));
        }

        private async Task ExecuteBatchAsync(IEnumerable<OrganizationRequest> requests, ProgressTracker tracker)
        {
            if (requests == null)
                return;
            await ExecuteBatchAsync(new RequestInformation(requests), tracker);
        }

        private async Task RecieveExecuteMultipleResult(Task<OrganizationResponse> task, object requestInformation)
        {
            _tracing.Trace("Start", 5, TracingCategory.Timing, Name, null, nameof(RecieveExecuteMultipleResult));
            _tracing.Trace(nameof(task), 5, TracingCategory.Parameters, Name, task, nameof(RecieveExecuteMultipleResult));
            var information = requestInformation as RequestInformation;
            _tracing.Trace(nameof(information), 5, TracingCategory.Parameters, Name, information, nameof(RecieveExecuteMultipleResult));
            // The state object must be the RequestInformation passed by ExecuteBatch or
            // ExecuteBatchAsync; anything else fails the continuation task.
            if (information == null)
            {
                const string msg = "Requestinformation not available for evaluating request response";
                _tracing.Trace(msg, 5, TracingCategory.Error, Name, null, nameof(RecieveExecuteMultipleResult));
                throw new Exception(msg);
            }
            try
            {
            if (task.IsFaulted)
            {
                Exception taskException = task.Exception;
                // Walks down nested AggregateExceptions to the innermost first inner exception, so
                // the timeout check and the retry handlers see the actual cause.
                while (taskException is AggregateException && taskException.InnerException != null)
                {
                    taskException = taskException.InnerException;
                }
                _tracing.Trace(nameof(taskException), 5, TracingCategory.Values, Name, taskException, nameof(RecieveExecuteMultipleResult));
                if (taskException == null)
                {
                    const string msg = "Faulted task has no exceptions";
                    _tracing.Trace(msg, 5, TracingCategory.Error, Name, null, nameof(RecieveExecuteMultipleResult));
                    throw new Exception(msg);
                }
                _tracing.Trace(taskException.Message, 5, TracingCategory.Error, Name, taskException, nameof(RecieveExecuteMultipleResult));
                // A timeout ends handling of this batch with no retry and no LastException; the
                // finally block still lowers the count.
                if (taskException is TimeoutException)
                    return;

                // ErrorCount lives on the RequestInformation that retries reuse, so it counts the
                // failures of this batch; the first failure passes 1.
                information.ErrorCount++;
                // With no handlers, OnRetryExecution yields false, so the first failure sets
                // LastException.
                if (!await OnRetryExecution(information.Request.Requests, taskException, information.ErrorCount))
                {
                    const string msg = "Number of Execution of task exceeds the given maximum";
                    _tracing.Trace(msg, 5, TracingCategory.Error, Name, null, nameof(RecieveExecuteMultipleResult));
                    LastException = new BatchFaultedException("Number of Execution of task exceeds the given maximum", taskException);
                }
                else
                {
                    // Resends the same batch without a tracker. The resend increments _taskCount
                    // before the finally below decrements it, so the count does not reach zero
                    // between attempts and Finish keeps waiting.
                    ExecuteBatch(information, null);
                }
            }
            else
            {
                // The pool's response is cast to ExecuteMultipleResponse. Handlers receive the
                // request, the response and the related-reference lookup.
                OnBatchCompleted(information.Request, (ExecuteMultipleResponse)task.Result);
            }
            }
            finally
            {
                // Only the last outstanding send signals the event that Finish waits on.
                if (Interlocked.Decrement(ref _taskCount) <= 0)
                {
                    _allCompletedEvent.Set();
                }
            }
            _tracing.Trace("End", 5, TracingCategory.Timing, Name, null, nameof(RecieveExecuteMultipleResult));
        }

        private void IsFaulted()
        {
            // Once set, LastException makes every later call to Add, AddAsync, AddRange,
            // AddRangeAsync or Finish throw it.
            if (LastException != null)
                throw LastException;
        }

        public async Task<bool> OnRetryExecution(IEnumerable<OrganizationRequest> requests, Exception ex, int errorCount)
        {
            // With several subscribers, the awaited Task is the one returned by the last handler
            // invoked, as with any multicast delegate. With none, the result is false.
            return await (RetryExecution?.Invoke(this, new RetryBatchExecutionEventArgs(requests, ex, errorCount)) ?? Task.FromResult(false));
        }

        /// <summary>
        /// Guards _organizationRequests and _requestSize.
        /// </summary>
        private readonly object _countLock = new object();

        /// <summary>
        /// Copies the list under the lock, so waiting code never enumerates it while sends add or
        /// prune tasks.
        /// </summary>
        private Task[] RunningTasksSnapshot()
        {
            lock (_runningTasks)
                return _runningTasks.ToArray();
        }
    }
}
