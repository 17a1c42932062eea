/*
 * Collects organization requests into ExecuteMultiple batches and runs each batch in the
 * background over the connection, capping how many requests are outstanding. AddRangeAsync first
 * waits on a semaphore that counts requests. Under _countLock it sends the pending pool if adding
 * would pass BatchSize or the 100 MB size limit, and sends it again once the pool is full. Each
 * batch runs as a task whose continuation raises BatchCompleted on success and asks RetryExecution
 * handlers whether to resend on failure. Unless the batch is resent, the continuation returns its
 * semaphore slots. A refused retry is stored in LastException and thrown by the next AddRangeAsync
 * or Finish, and Finish sends the remainder and waits for every batch, retries included.
 */
using static CrmToOnline.Config;
using CrmToOnline.Connection;
using CrmToOnline.InformationEntities;
using CrmToOnline.UserControls;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace CrmToOnline.OrganizationService
{
    public sealed class BatchHandler : IDisposable
    {
        public delegate void BatchCompletedHandler(BatchHandler sender, BatchCompletedEventArgs args);

        /// <summary>
        /// Request count at which the pool is sent. One call adding more than this still goes out
        /// as a single larger batch, because the pool is emptied first and the whole call is then
        /// added.
        /// </summary>
        public readonly int BatchSize;

        // ReSharper disable once InconsistentNaming
        public BatchFaultedException LastException;
        public event RetryExecutionHandler RetryExecution;
        /// <summary>
        /// Raised from the continuation of each successful batch, not from AddRangeAsync itself.
        /// </summary>
        public event BatchCompletedHandler BatchCompleted;
        /// <summary>
        /// Maps a record to a related one; the first mapping for a key is kept and later ones are
        /// ignored. The same dictionary is handed to every BatchCompletedEventArgs.
        /// </summary>
        readonly Dictionary<EntityReference, EntityReference> _relatedRecordLookup = new Dictionary<EntityReference, EntityReference>();
        /// <summary>
        /// Pending requests not yet sent. Sending swaps in a new list rather than clearing, so the
        /// old list can be executed outside _countLock.
        /// </summary>
        private List<OrganizationRequest> _organizationRequests = new List<OrganizationRequest>();
        private readonly List<Task> _runningTasks = new List<Task>();
        /// <summary>
        /// Summed serialized size of the pending pool, compared against MaxRequestSizeMb * 1024 *
        /// 1024 = 104,857,600; AddRangeAsync resets it to 0 when it sends the pool.
        /// </summary>
        private long _requestSize;
        private const long MaxRequestSizeMb = 100;

        private readonly CrmConnection _connection;
        /// <summary>
        /// Batches started but not finished, retries included; _allCompletedEvent is reset when a
        /// batch starts and set when this drops to zero.
        /// </summary>
        private int _taskCount;
        private readonly CtoSemaphore _taskGateKeeper;

        /// <summary>
        /// Starts signalled so Finish does not block when no batch was ever started.
        /// </summary>
        private readonly ManualResetEventSlim _allCompletedEvent = new ManualResetEventSlim(true);
        private readonly CsvTracing _tracing;

        /// <summary>
        /// Guards _organizationRequests and _requestSize together, so the size and count checks see
        /// a consistent pool.
        /// </summary>
        private readonly object _countLock = new object();

        public BatchHandler(CtoStage stage, string handlerName, CrmConnection connection, RetryExecutionHandler retryHandler, int? batchSize = null, int? maxTaskCount = null)
        {
            Name = handlerName;
            _connection = connection;
            BatchSize = batchSize ?? Configuration.BatchSize;
            // The semaphore counts requests, not tasks. With BatchSize 100 and maxTaskCount 4 it
            // admits (4 + 1) * 100 = 500 outstanding requests: the pool being filled plus four
            // full batches in flight.
            _taskGateKeeper = new CtoSemaphore(((maxTaskCount ?? Configuration.ParallelExecuteMultiples) + 1) * BatchSize);
            RetryExecution += retryHandler;

            _tracing = CsvTracing.Create(stage, $"Batch Handler - {handlerName}", true);
        }

        public string Name { get; }

        public void AddRelatedReference(EntityReference reference, EntityReference relatedReference)
        {
            if (!_relatedRecordLookup.ContainsKey(reference))
                _relatedRecordLookup.Add(reference, relatedReference);
        }

        private void OnBatchCompleted(ExecuteMultipleRequest request, ExecuteMultipleResponse response)
        {
            BatchCompleted?.Invoke(this, new BatchCompletedEventArgs(request, response, _relatedRecordLookup));
        }

        public async Task AddAsync(OrganizationRequest request, ProgressTracker tracker = null)
        {
            _tracing.Trace("_taskGateKeeper.Count", 3, TracingCategory.Values, Name, _taskGateKeeper.Count);

            await AddRangeAsync(new[] { request }, tracker);
        }

        public async Task AddRangeAsync(IEnumerable<OrganizationRequest> requests, ProgressTracker tracker = null)
        {
            _tracing.Trace("Start", 5, TracingCategory.Timing, Name);
            _tracing.Trace("tracker", 5, TracingCategory.Parameters, Name, tracker);
            _tracing.Trace("_taskGateKeeper.Count", 3, TracingCategory.Values, Name, _taskGateKeeper.Count);

            // Throws a stored failure before taking any slots, so no new work is queued after a
            // batch has given up.
            IsFaulted();

            var organizationRequests = (requests as OrganizationRequest[] ?? requests.ToArray());
            // Materialised once with nulls dropped; slot counting, size and the pool all use this
            // filtered array.
            organizationRequests = organizationRequests.Where(request => request != null).ToArray();

            _tracing.Trace("organizationRequests", 5, TracingCategory.Timing, Name, organizationRequests);

            var newRequestCount = organizationRequests.RecursiveCount();
            _tracing.Trace("newRequestCount", 5, TracingCategory.Values, Name, newRequestCount);

            //Add new requests to execution pipeline
            _tracing.Trace("_taskGateKeeper.Count", 3, TracingCategory.Values, Name, _taskGateKeeper.Count);
            // Holds newRequestCount slots until the batch carrying these requests completes;
            // callers wait here while too many requests are outstanding.
            await _taskGateKeeper.Wait(newRequestCount);
            _tracing.Trace("_taskGateKeeper.Count", 3, TracingCategory.Values, Name, _taskGateKeeper.Count);

            long size = await organizationRequests.CalculateSerializedSize();

            _tracing.Trace("size", 5, TracingCategory.Values, Name, size);
            // Only logs the error; the requests are still added and sent below.
            if (newRequestCount > 1000)
            {
                // Uses the first create target, otherwise the first update target, to identify a
                // record in the error log; the reference is null when neither exists.
                var entity = (organizationRequests.OfType<CreateRequest>().FirstOrDefault()?.Target)
                             ??
                             organizationRequests.OfType<UpdateRequest>().FirstOrDefault()?.Target;
                const string message = "More than 1000 requests added to batchhandler in single transaction -> can not be processed";
                _tracing.Trace(message, 5, TracingCategory.Error, Name);
                ErrorLog.AddError(new CtoError(message) { ItemReference = entity?.ToEntityReference() });
            }

            List<OrganizationRequest> executeRequests = null;

            lock (_countLock)
            {

                //Calculate how many requests will be in general outstanding if the new requests are added to the current pool
                var currentRequestCount = _organizationRequests.RecursiveCount();
                _tracing.Trace("currentRequestCount", 5, TracingCategory.Values, Name, currentRequestCount);

                _tracing.Trace("_requestSize", 5, TracingCategory.Values, Name, _requestSize);
                // Sends the pool before adding if the new requests would overflow it. With
                // BatchSize 100, a pool of 80 plus 30 new gives 110 > 100, so the 80 are sent and
                // the 30 start a new pool.
                if (_requestSize + size > MaxRequestSizeMb * 1024 * 1024 || currentRequestCount + newRequestCount > BatchSize) //request size must not exceed 100MB per single request
                {
                    executeRequests = _organizationRequests;
                    _organizationRequests = new List<OrganizationRequest>();

                    _requestSize = 0;
                }


            }

            _tracing.Trace("executeRequests", 5, TracingCategory.Values, Name, executeRequests);
            // Runs outside the lock; when nothing was taken from the pool the list is null and
            // ExecuteBatch returns at once.
            ExecuteBatch(executeRequests, tracker);
            tracker?.IncrementRequested(executeRequests?.RecursiveCount());


            executeRequests = null;

            lock (_countLock)
            {
                _organizationRequests.AddRange(organizationRequests);

                _requestSize += size;

                var currentRequestCount = _organizationRequests.RecursiveCount();
                _tracing.Trace("currentRequestCount", 5, TracingCategory.Values, Name, currentRequestCount);

                _tracing.Trace("_requestSize", 5, TracingCategory.Values, Name, _requestSize);
                // Sends the pool after adding once it is full. A pool of 80 plus 20 new passes the
                // check above, but reaches 100 here and is sent now rather than on the next call.
                if (_requestSize > MaxRequestSizeMb * 1024 * 1024 || currentRequestCount >= BatchSize) //request size must not exceed 100MB per single request
                {

                    executeRequests = _organizationRequests;
                    _organizationRequests = new List<OrganizationRequest>();
                    _requestSize = 0;
                }

            }

            _tracing.Trace("executeRequests", 5, TracingCategory.Values, Name, executeRequests);
            ExecuteBatch(executeRequests, tracker);
            tracker?.IncrementRequested(executeRequests?.RecursiveCount());

            _tracing.Trace("End", 5, TracingCategory.Timing, Name);
        }

        /// <summary>
        /// Call after the last AddRangeAsync. It sends the leftover pool, waits for all batches
        /// including retries, rethrows any batch that gave up and closes the trace log.
        /// </summary>
        public async Task Finish(ProgressTracker tracker = null)
        {
            _tracing.Trace("Start", 5, TracingCategory.Timing, Name);
            _tracing.Trace("tracker", 5, TracingCategory.Parameters, Name, tracker);

            IsFaulted();

            //Execute remaining batch
            List<OrganizationRequest> executeRequests = null;
            lock (_countLock)
            {
                _tracing.Trace("_organizationRequests", 5, TracingCategory.Parameters, Name, _organizationRequests);
                if (_organizationRequests.Any())
                {
                    executeRequests = _organizationRequests;
                    _organizationRequests = new List<OrganizationRequest>();
                }
            }
            _tracing.Trace("executeRequests", 5, TracingCategory.Parameters, Name, executeRequests);
            ExecuteBatch(executeRequests, tracker);
            tracker?.IncrementRequested(executeRequests?.RecursiveCount());

            // Blocks until _taskCount reaches zero, which also covers retries started after the
            // snapshot below is taken.
            _allCompletedEvent.Wait();
            await Task.WhenAll(RunningTasksSnapshot());
            lock (_runningTasks)
                _runningTasks.Clear();

            // Checked again because a batch whose retry was refused sets LastException only while
            // it runs.
            IsFaulted();

            _tracing.Trace("End", 5, TracingCategory.Timing, Name);
            await _tracing.CloseLog();

        }

        /// <summary>
        /// Sends the leftover pool and blocks on the tasks running at that moment; unlike Finish it
        /// neither rethrows LastException nor closes the trace log.
        /// </summary>
        public void Dispose()
        {
            _tracing.Trace("Start", 5, TracingCategory.Timing, Name);
            //Execute remaining batch
            List<OrganizationRequest> executeRequests = null;
            lock (_countLock)
            {
                if (_organizationRequests.Any())
                {
                    executeRequests = _organizationRequests;
                    _organizationRequests = new List<OrganizationRequest>();
                }
            }
            _tracing.Trace("executeRequests", 5, TracingCategory.Parameters, Name, executeRequests);
            ExecuteBatch(executeRequests, null);

            Task.WaitAll(RunningTasksSnapshot());
            _tracing.Trace("End", 5, TracingCategory.Timing, Name);


        }


        private void ExecuteBatch(IEnumerable<OrganizationRequest> requests, ProgressTracker tracker)
        {
            if (requests == null)
                return;

            ExecuteBatch(new RequestInformation(requests), tracker);

        }

        private void ExecuteBatch(RequestInformation information, ProgressTracker tracker)
        {
            _tracing.Trace("Start", 5, TracingCategory.Timing, Name);

            // Prunes finished tasks so the list holds only batches still running.
            lock (_runningTasks)
                _runningTasks.RemoveAll(r => r.IsCompleted);

            try
            {
                // The reset and increment happen before the request is sent, so the continuation's
                // decrement cannot run first and leave the event signalled while work is pending.
                _allCompletedEvent.Reset();
                Interlocked.Increment(ref _taskCount);
                // The RequestInformation rides along as continuation state. Unwrap makes the
                // stored task complete when the async handler finishes, not when it starts.
                Task task = _connection
                    .Execute(information.Request, null, tracker)
                    .ContinueWith(RecieveExecuteMultipleResult, information).Unwrap();

                lock (_runningTasks)
                    _runningTasks.Add(task);
            }
            catch (LowDiskSpaceException)
            {
                // LowDiskSpaceException is rethrown without being traced; other exceptions are
                // traced first.
                throw;
            }
            catch (Exception ex)
            {
                _tracing.Trace(ex.Message, 5, TracingCategory.Error, Name, ex);
                throw;
            }

            _tracing.Trace("End", 5, TracingCategory.Timing, Name);
        }

        private async Task RecieveExecuteMultipleResult(Task<OrganizationResponse> task, object requestInformation)
        {
            // Fallback slot count released in finally when the state is not a RequestInformation;
            // replaced by the batch's real count below.
            int requestCount = Configuration.BatchSize;

            try
            {
                _tracing.Trace("Start", 5, TracingCategory.Timing, Name);
                _tracing.Trace("task", 5, TracingCategory.Parameters, Name, task);
                _tracing.Trace("_taskGateKeeper.Count", 3, TracingCategory.Values, Name, _taskGateKeeper.Count);

                var information = requestInformation as RequestInformation;
                _tracing.Trace("information", 5, TracingCategory.Parameters, Name, information);

                if (information == null)
                {
                    _tracing.Trace("Requestinformation not available for evaluating request response", 5, TracingCategory.Error, Name);
                    throw new Exception("Requestinformation not available for evaluating request response");
                }

                requestCount = information.Request.Requests.RecursiveCount();
                _tracing.Trace("requestCount", 4, TracingCategory.Parameters, Name, requestCount);

                if (task.IsFaulted)
                {
                    Exception taskException = task.Exception;
                    // Unwraps nested AggregateExceptions down to the innermost exception, so the
                    // timeout check and retry handlers see the underlying error.
                    while (taskException is AggregateException && taskException.InnerException != null)
                        taskException = taskException.InnerException;

                    _tracing.Trace("taskException", 5, TracingCategory.Values, Name, taskException);

                    if (taskException == null)
                    {
                        _tracing.Trace("Faulted task has no exceptions", 5, TracingCategory.Error, Name);
                        throw new Exception("Faulted task has no exceptions");
                    }

                    _tracing.Trace(taskException.Message, 5, TracingCategory.Error, Name, taskException);

                    // A timeout ends the batch without retry and without setting LastException, so
                    // Finish does not report it; its slots are still released.
                    if (taskException is TimeoutException)
                    {
                        _tracing.Trace("Timeout -> no Retry", 3, TracingCategory.Error, Name);
                        return;
                    }
                    else
                    {
                        // ErrorCount lives on the RequestInformation that is resent, so it counts
                        // attempts across retries: 1 after the first failure, 2 after the retry
                        // also fails.
                        information.ErrorCount++;

                        //Retry batch
                        bool retry = await OnRetryExecution(information.Request.Requests, taskException, information.ErrorCount);
                        if (!retry)
                        {
                            _tracing.Trace("Number of Execution of task exceeds the given maximum", 5, TracingCategory.Error, Name);
                            // Stored rather than thrown because this runs in a background
                            // continuation; IsFaulted rethrows it on the next AddRangeAsync or
                            // Finish.
                            LastException = new BatchFaultedException("Number of Execution of task exceeds the given maximum", taskException);
                        }
                        else
                        {
                            // Resends the same ExecuteMultipleRequest. Its ExecuteBatch increments
                            // _taskCount before the finally below decrements it, so the completion
                            // event is not set in between.
                            ExecuteBatch(information, null);
                            // Keeps the slots held; the retried batch's own continuation releases
                            // them.
                            requestCount = 0;
                        }

                    }
                }
                else
                {
                    // The task has already completed, so await only yields its result, cast to
                    // ExecuteMultipleResponse.
                    ExecuteMultipleResponse result = (ExecuteMultipleResponse)(await task);
                    OnBatchCompleted(information.Request, result);
                }

                _tracing.Trace("End", 5, TracingCategory.Timing, Name);
            }
            finally
            {
                if (Interlocked.Decrement(ref _taskCount) <= 0)
                {
                    _allCompletedEvent.Set();
                }

                _tracing.Trace("_taskGateKeeper.Count", 3, TracingCategory.Values, Name, _taskGateKeeper.Count);
                // Returns the slots taken in AddRangeAsync, zero when the batch was resent.
                _taskGateKeeper.Release(requestCount);
                _tracing.Trace("_taskGateKeeper.Count", 3, TracingCategory.Values, Name, _taskGateKeeper.Count);
            }
        }

        private void IsFaulted()
        {
            // Nothing in this class clears LastException, so once a batch gives up every later
            // AddRangeAsync and Finish throws the same instance.
            if (LastException != null)
                throw LastException;
        }

        public async Task<bool> OnRetryExecution(IEnumerable<OrganizationRequest> requests, Exception ex, int errorCount)
        {
            // With no subscribers the retry is refused. With several, all run but only the last
            // handler's task decides.
            return await (RetryExecution?.Invoke(this, new RetryBatchExecutionEventArgs(requests, ex, errorCount)) ?? Task.FromResult(false));
        }

        /// <summary>The running tasks, read under the lock that guards the list against the retries' threads.</summary>
        private Task[] RunningTasksSnapshot()
        {
            lock (_runningTasks)
                return _runningTasks.ToArray();
        }

    }
}
