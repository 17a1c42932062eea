/*
 * Runs Microsoft.Xrm.Sdk organization service calls over a fixed set of reusable connections, so
 * no more calls run at once than there are connections. Each public method traces its inputs,
 * borrows a free connection through GetOpenConnection, and runs the synchronous SDK call on the
 * thread pool. In a finally block it marks the connection free again and releases the semaphore.
 * The semaphore and the IsAvailable flags are the shared state: the semaphore limits how many
 * callers go on, and the lock decides which connection each one gets.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static CrmToOnline.Config;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;

namespace CrmToOnline.ServerCalls
{
    /// <summary>
    /// Each pool has its own tracer, connections and semaphore; separate pool instances share none
    /// of them.
    /// </summary>
    public class OrganizationServicePool
    {
        /// <summary>
        /// Guards the scan-and-claim in GetOpenConnection, so two callers that both got past the
        /// semaphore cannot claim the same connection.
        /// </summary>
        private readonly object _connectionLock = new object();
        /// <summary>
        /// One entry per allowed concurrent call; the array is built once in the constructor and
        /// its length never changes.
        /// </summary>
        private readonly TaskConnection[] _taskThreads;
        private readonly CsvTracing _tracing;
        /// <summary>
        /// Starts with the same count as the connection array, so the number of callers past
        /// WaitAsync never exceeds the number of connections.
        /// </summary>
        private readonly SemaphoreSlim _semaphore;
        private readonly string _poolName;

        public OrganizationServicePool(string poolName, int openConnections, OrganizationServiceBulder builder)
        {
            _poolName = poolName;
            // The tracer is created per pool name, and every trace call below also passes that
            // name.
            _tracing = CsvTracing.Create(_poolName);
            _tracing.Trace("Start", 1, TracingCategory.Timing, _poolName, null, ".ctor");
            _tracing.Trace("poolName", 1, TracingCategory.Parameters, _poolName, poolName, ".ctor");
            _tracing.Trace("openConnections", 1, TracingCategory.Parameters, _poolName, openConnections, ".ctor");
            _tracing.Trace("builder", 1, TracingCategory.Parameters, _poolName, builder, ".ctor");

            // A count of 0 would create no connections and a semaphore every caller waits on
            // forever, and a negative count would make Enumerable.Range throw, so both are raised
            // to 1.
            if (openConnections < 1)
            {
                _tracing.Trace("openConnections set to minimum 1", 1, TracingCategory.Timing, _poolName, null, ".ctor");
                openConnections = 1;
            }

            // Every TaskConnection is built from the same builder; for openConnections = 4 this
            // gives four connections and a semaphore count of 4.
            _taskThreads = Enumerable.Range(0, openConnections).Select(_ => new TaskConnection(builder)).ToArray();
            _semaphore = new SemaphoreSlim(openConnections);
            _tracing.Trace("End", 1, TracingCategory.Timing, _poolName, null, ".ctor");
        }

        /// <summary>
        /// Waits for a semaphore slot, then under the lock claims the first connection flagged
        /// available. First throws InvalidOperationException if none is flagged, so callers must
        /// set IsAvailable back to true before each Release, which each method here does in its
        /// finally block.
        /// </summary>
        private async Task<TaskConnection> GetOpenConnection()
        {
            _tracing.Trace("Start", 5, TracingCategory.Timing, _poolName, null, "GetOpenConnection");
            // No cancellation token or timeout is passed, so a caller waits as long as it takes
            // for another call to finish.
            await _semaphore.WaitAsync();

            TaskConnection connection;
            lock (_connectionLock)
            {
                _tracing.Trace("_taskThreads", 5, TracingCategory.Parameters, _poolName, _taskThreads, "GetOpenConnection");
                connection = _taskThreads.First(t => t.IsAvailable);
                // The flag is cleared inside the lock so that no other caller can pick this
                // connection between the check and the claim.
                connection.IsAvailable = false;
            }

            _tracing.Trace("End", 5, TracingCategory.Timing, _poolName, null, "GetOpenConnection");
            return connection;
        }

        /// <summary>
        /// Runs the request without impersonation by passing Guid.Empty as the caller.
        /// </summary>
        public async Task<OrganizationResponse> ExecuteAsync(OrganizationRequest request,
            ProgressTracker tracker = null)
        {
            return await ExecuteAsync(request, Guid.Empty, tracker);
        }

        public async Task<OrganizationResponse> ExecuteAsync(OrganizationRequest request, Guid userId,
            ProgressTracker tracker = null)
        {
            _tracing.Trace("Start", 5, TracingCategory.Timing, _poolName, null, "ExecuteAsync");
            _tracing.Trace("request", 5, TracingCategory.Parameters, _poolName, request, "ExecuteAsync");
            _tracing.Trace("userId", 5, TracingCategory.Parameters, _poolName, userId, "ExecuteAsync");
            _tracing.Trace("tracker", 5, TracingCategory.Parameters, _poolName, tracker, "ExecuteAsync");

            var connection = await GetOpenConnection();
            _tracing.Trace("connection", 5, TracingCategory.Values, _poolName, connection, "ExecuteAsync");

            // CallerId lives on the shared connection, so it is set only after the connection is
            // claimed and is reset in finally; without the reset, the next borrower would run as
            // this user.
            connection.Connection.CallerId = userId;

            // The SDK Execute call is synchronous; Task.Run moves it onto the thread pool so the
            // awaiting caller's thread is not blocked.
            var response = Task.Run(() => connection.Connection.Execute(request));

            connection.ExecuteTask = response;
            // The tracker is counted as soon as the request starts, before it completes, so
            // requests that later fail are counted too.
            tracker?.IncrementSendBatches();

            try
            {
                // If the request throws, await rethrows only after finally has freed the
                // connection, and the trailing trace lines are then skipped.
                await response;
            }
            finally
            {
                connection.Connection.CallerId = Guid.Empty;
                connection.IsAvailable = true;
                _semaphore.Release();
            }

            _tracing.Trace("response", 5, TracingCategory.Results, _poolName, response, "ExecuteAsync");
            _tracing.Trace("End", 5, TracingCategory.Timing, _poolName, null, "ExecuteAsync");
            // The task has already completed here, so Result returns without blocking.
            return response.Result;
        }

        public async Task<Entity> RetrieveAsync(string entityName, Guid id, ColumnSet columnSet)
        {
            _tracing.Trace("Start", 5, TracingCategory.Timing, _poolName, null, "RetrieveAsync");
            _tracing.Trace("entityName", 5, TracingCategory.Parameters, _poolName, entityName, "RetrieveAsync");
            _tracing.Trace("id", 5, TracingCategory.Parameters, _poolName, id, "RetrieveAsync");
            _tracing.Trace("columnSet", 5, TracingCategory.Parameters, _poolName, columnSet, "RetrieveAsync");

            var connection = await GetOpenConnection();
            _tracing.Trace("connection", 5, TracingCategory.Values, _poolName, connection, "RetrieveAsync");

            // CallerId is not set here, so the call runs with whatever the connection holds; the
            // methods that take a userId reset it to Guid.Empty when they finish.
            var retrieve = Task.Run(() => connection.Connection.Retrieve(entityName, id, columnSet));

            connection.ExecuteTask = retrieve;

            try
            {
                await retrieve;
            }
            finally
            {
                connection.IsAvailable = true;
                _semaphore.Release();
            }

            _tracing.Trace("Result", 5, TracingCategory.Results, _poolName, retrieve.Result, "RetrieveAsync");
            _tracing.Trace("End", 5, TracingCategory.Timing, _poolName, null, "RetrieveAsync");
            return retrieve.Result;
        }

        public async Task AssociateAsync(string entityName, Guid id, Relationship relationship,
            EntityReferenceCollection referenceCollection)
        {
            _tracing.Trace("Start", 5, TracingCategory.Timing, _poolName, null, "AssociateAsync");
            _tracing.Trace("entityName", 5, TracingCategory.Parameters, _poolName, entityName, "AssociateAsync");
            _tracing.Trace("id", 5, TracingCategory.Parameters, _poolName, id, "AssociateAsync");
            _tracing.Trace("relationship", 5, TracingCategory.Parameters, _poolName, relationship, "AssociateAsync");
            _tracing.Trace("referenceCollection", 5, TracingCategory.Parameters, _poolName, referenceCollection, "AssociateAsync");

            var connection = await GetOpenConnection();
            _tracing.Trace("connection", 5, TracingCategory.Values, _poolName, connection, "AssociateAsync");

            // Associate returns nothing, so there is no result to trace or return; only failures
            // come back, as exceptions from the await.
            var associate =
                Task.Run(() => connection.Connection.Associate(entityName, id, relationship, referenceCollection));

            connection.ExecuteTask = associate;

            try
            {
                await associate;
            }
            finally
            {
                connection.IsAvailable = true;
                _semaphore.Release();
            }

            _tracing.Trace("End", 5, TracingCategory.Timing, _poolName, null, "AssociateAsync");
        }

        public async Task DisassociateAsync(string entityName, Guid id, Relationship relationship,
            EntityReferenceCollection referenceCollection)
        {
            _tracing.Trace("Start", 5, TracingCategory.Timing, _poolName, null, "DisassociateAsync");
            _tracing.Trace("entityName", 5, TracingCategory.Parameters, _poolName, entityName, "DisassociateAsync");
            _tracing.Trace("id", 5, TracingCategory.Parameters, _poolName, id, "DisassociateAsync");
            _tracing.Trace("relationship", 5, TracingCategory.Parameters, _poolName, relationship, "DisassociateAsync");
            _tracing.Trace("referenceCollection", 5, TracingCategory.Parameters, _poolName, referenceCollection, "DisassociateAsync");

            var connection = await GetOpenConnection();
            _tracing.Trace("connection", 5, TracingCategory.Values, _poolName, connection, "DisassociateAsync");

            var disassociate =
                Task.Run(() => connection.Connection.Disassociate(entityName, id, relationship, referenceCollection));

            connection.ExecuteTask = disassociate;

            try
            {
                await disassociate;
            }
            finally
            {
                connection.IsAvailable = true;
                _semaphore.Release();
            }

            _tracing.Trace("End", 5, TracingCategory.Timing, _poolName, null, "DisassociateAsync");
        }

        /// <summary>
        /// Runs the query without impersonation by passing Guid.Empty as the caller.
        /// </summary>
        public async Task<EntityCollection> RetrieveMultipleAsync(QueryBase query)
        {
            return await RetrieveMultipleAsync(query, Guid.Empty);
        }

        public async Task<EntityCollection> RetrieveMultipleAsync(QueryBase query, Guid userId)
        {
            _tracing.Trace("Start", 5, TracingCategory.Timing, _poolName, null, "RetrieveMultipleAsync");
            _tracing.Trace("query", 5, TracingCategory.Parameters, _poolName, query, "RetrieveMultipleAsync");
            _tracing.Trace("userId", 5, TracingCategory.Parameters, _poolName, userId, "RetrieveMultipleAsync");

            var connection = await GetOpenConnection();
            _tracing.Trace("connection", 5, TracingCategory.Values, _poolName, connection, "RetrieveMultipleAsync");
            // Set after claiming and reset in finally, for the same reason as in ExecuteAsync.
            connection.Connection.CallerId = userId;

            var retrieveMultiple = Task.Run(() => connection.Connection.RetrieveMultiple(query));

            connection.ExecuteTask = retrieveMultiple;
            try
            {
                await retrieveMultiple;
            }
            finally
            {
                connection.Connection.CallerId = Guid.Empty;
                connection.IsAvailable = true;
                _semaphore.Release();
            }

            _tracing.Trace("Result", 5, TracingCategory.Results, _poolName, retrieveMultiple.Result, "RetrieveMultipleAsync");
            _tracing.Trace("End", 5, TracingCategory.Timing, _poolName, null, "RetrieveMultipleAsync");


            return retrieveMultiple.Result;
        }

        public async Task<Guid> CreateAsync(Entity entity)
        {
            _tracing.Trace("Start", 5, TracingCategory.Timing, _poolName, null, "CreateAsync");
            _tracing.Trace("entity", 5, TracingCategory.Parameters, _poolName, entity, "CreateAsync");

            var connection = await GetOpenConnection();
            _tracing.Trace("connection", 5, TracingCategory.Values, _poolName, connection, "CreateAsync");

            // Create returns the id of the new record, which becomes the result of this method.
            var create = Task.Run(() => connection.Connection.Create(entity));

            connection.ExecuteTask = create;
            try
            {
                await create;
            }
            finally
            {
                connection.IsAvailable = true;
                _semaphore.Release();
            }

            _tracing.Trace("Result", 5, TracingCategory.Results, _poolName, create.Result, "CreateAsync");
            _tracing.Trace("End", 5, TracingCategory.Timing, _poolName, null, "CreateAsync");
            return create.Result;
        }
    }
}
