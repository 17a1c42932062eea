/*
 * Shares a fixed set of CRM service connections among concurrent async callers. A SemaphoreSlim
 * whose count equals the number of connections gates entry, and GetOpenConnection then claims a
 * free connection under a lock by clearing its IsAvailable flag. Each public method runs one
 * synchronous SDK call on the thread pool through that connection. In a finally block, each one
 * sets IsAvailable back and releases the semaphore, so the semaphore count and the number of free
 * connections stay in step.
 */
using CrmToOnline.UserControls;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CrmToOnline.OrganizationService
{
    public class OrganizationServicePool
    {
        /// <summary>
        /// One TaskConnection per allowed concurrent call; the array length never changes after
        /// construction and matches the semaphore's initial count.
        /// </summary>
        readonly TaskConnection[] _connections;
        readonly CsvTracing _tracing;
        /// <summary>
        /// Counts free connections, so a caller that gets past WaitAsync is guaranteed a connection
        /// with IsAvailable set.
        /// </summary>
        readonly SemaphoreSlim _semaphore;
        /// <summary>
        /// Serialises the search for a free connection so two callers that both passed the
        /// semaphore cannot claim the same one.
        /// </summary>
        readonly object _connectionLock = new object();
        readonly string _poolName;


        #region Constructors

        public OrganizationServicePool(string poolName,
            int openConnections,
            ServiceLogin login)
        {
            _poolName = poolName;
            _tracing = CsvTracing.Create(CtoStage.Start, _poolName, true);
            _tracing.Trace("Start", 1, TracingCategory.Timing, _poolName);
            _tracing.Trace("poolName", 1, TracingCategory.Parameters, _poolName, poolName);
            _tracing.Trace("openConnections", 1, TracingCategory.Parameters, _poolName, openConnections);
            _tracing.Trace("login", 1, TracingCategory.Parameters, _poolName, login);

            // A pool of zero connections would create a semaphore with count zero, and every
            // caller would wait forever, so the count is raised to one; for example, an
            // openConnections of 0 or -3 becomes 1.
            if (openConnections < 1)
            {
                _tracing.Trace("openConnections set to minimum 1", 1, TracingCategory.Timing, _poolName);
                openConnections = 1;
            }

            // Only TaskConnection objects are built here; each one creates its CrmServiceClient
            // lazily on first access to Connection.
            this._connections = Enumerable.Range(0, openConnections).Select(_ => new TaskConnection(login)).ToArray();
            this._semaphore = new SemaphoreSlim(openConnections);

            _tracing.Trace("End", 1, TracingCategory.Timing, _poolName);
        }


        #endregion Constructors

        #region Private Methods

        /// <summary>
        /// Waits for a semaphore slot, then claims the first connection still marked available; the
        /// caller owns it until it sets IsAvailable back and releases the semaphore.
        /// </summary>
        private async Task<TaskConnection> GetOpenConnection()
        {
            _tracing.Trace("Start", 5, TracingCategory.Timing, _poolName);
            await _semaphore.WaitAsync();

            TaskConnection connection;
            lock (this._connectionLock)
            {
                _tracing.Trace("_connections", 5, TracingCategory.Parameters, _poolName, _connections);
                // First cannot find nothing here, because the semaphore lets in at most as many
                // callers as there are connections.
                connection = this._connections.First(t => t.IsAvailable);
                connection.IsAvailable = false;
            }
            _tracing.Trace("End", 5, TracingCategory.Timing, _poolName);

            return connection;
        }

        #endregion Private Methods

        #region Public Methods

        /// <summary>
        /// Runs an arbitrary request, optionally impersonating userId, and counts it on the tracker
        /// as a sent batch before awaiting the response.
        /// </summary>
        public async Task<OrganizationResponse> ExecuteAsync(OrganizationRequest request, Guid? userId = null, ProgressTracker tracker = null)
        {
            _tracing.Trace("Start", 5, TracingCategory.Timing, _poolName);
            _tracing.Trace("request", 5, TracingCategory.Parameters, _poolName, request);
            _tracing.Trace("userId", 5, TracingCategory.Parameters, _poolName, userId);
            _tracing.Trace("tracker", 5, TracingCategory.Parameters, _poolName, tracker);

            var connection = await GetOpenConnection();

            _tracing.Trace("connection", 5, TracingCategory.Values, _poolName, connection);
            // A null userId maps to Guid.Empty, which is the same value the finally block
            // restores, so the connection goes back to the pool without impersonation.
            connection.Connection.CallerId = userId ?? Guid.Empty;
            // The SDK call is synchronous, so Task.Run moves it onto the thread pool and the
            // caller's thread is not blocked.
            var getResponse = Task.Run(() => connection.Connection.Execute(request));
            // Stored so that TaskConnection.ToString, which tracing writes out, reports the type,
            // id and status of the call in progress.
            connection.ExecuteTask = getResponse;
            tracker?.IncrementSendBatches();

            OrganizationResponse response;
            try
            {
                response = await getResponse;
            }
            finally
            {
                // Resetting CallerId before the connection is freed keeps the next caller, which
                // may not set CallerId, from running as this user, even if the call threw.
                connection.Connection.CallerId = Guid.Empty;
                connection.IsAvailable = true;
                this._semaphore.Release();
            }

            _tracing.Trace("response", 5, TracingCategory.Results, _poolName, response);
            _tracing.Trace("End", 5, TracingCategory.Timing, _poolName);

            return response;
        }

        /// <summary>
        /// Retrieves one record by id. CallerId is not set here, so the call runs as whatever
        /// identity the connection currently carries, which is the reset value left by ExecuteAsync
        /// and RetrieveMultipleAsync.
        /// </summary>
        public async Task<Entity> RetrieveAsync(string entityName, Guid id, ColumnSet columnSet)
        {
            _tracing.Trace("Start", 5, TracingCategory.Timing, _poolName);
            _tracing.Trace("entityName", 5, TracingCategory.Parameters, _poolName, entityName);
            _tracing.Trace("id", 5, TracingCategory.Parameters, _poolName, id);
            _tracing.Trace("columnSet", 5, TracingCategory.Parameters, _poolName, columnSet);

            var connection = await GetOpenConnection();

            _tracing.Trace("connection", 5, TracingCategory.Values, _poolName, connection);
            var retrieve = Task.Run(() => connection.Connection.Retrieve(entityName, id, columnSet));
            connection.ExecuteTask = retrieve;

            Entity retrieveResult;
            try
            {
                retrieveResult = await retrieve;
            }
            finally
            {
                connection.IsAvailable = true;
                this._semaphore.Release();
            }

            _tracing.Trace("retrieveResult", 5, TracingCategory.Results, _poolName, retrieveResult);
            _tracing.Trace("End", 5, TracingCategory.Timing, _poolName);

            return retrieveResult;
        }

        /// <summary>
        /// Links the references to the target record through the relationship, holding one pooled
        /// connection until the call ends.
        /// </summary>
        public async Task AssociateAsync(string entityName, Guid id, Relationship relationship, EntityReferenceCollection referenceCollection)
        {
            _tracing.Trace("Start", 5, TracingCategory.Timing, _poolName);
            _tracing.Trace("entityName", 5, TracingCategory.Parameters, _poolName, entityName);
            _tracing.Trace("id", 5, TracingCategory.Parameters, _poolName, id);
            _tracing.Trace("relationship", 5, TracingCategory.Parameters, _poolName, relationship);
            _tracing.Trace("referenceCollection", 5, TracingCategory.Parameters, _poolName, referenceCollection);


            var connection = await GetOpenConnection();

            _tracing.Trace("connection", 5, TracingCategory.Values, _poolName, connection);
            var associate = Task.Run(() => connection.Connection.Associate(entityName, id, relationship, referenceCollection));
            connection.ExecuteTask = associate;

            try
            {
                await associate;
            }
            finally
            {
                connection.IsAvailable = true;
                this._semaphore.Release();
            }

            _tracing.Trace("End", 5, TracingCategory.Timing, _poolName);
        }

        /// <summary>
        /// Same flow as AssociateAsync, but it removes the links instead.
        /// </summary>
        public async Task DisassociateAsync(string entityName, Guid id, Relationship relationship, EntityReferenceCollection referenceCollection)
        {
            _tracing.Trace("Start", 5, TracingCategory.Timing, _poolName);
            _tracing.Trace("entityName", 5, TracingCategory.Parameters, _poolName, entityName);
            _tracing.Trace("id", 5, TracingCategory.Parameters, _poolName, id);
            _tracing.Trace("relationship", 5, TracingCategory.Parameters, _poolName, relationship);
            _tracing.Trace("referenceCollection", 5, TracingCategory.Parameters, _poolName, referenceCollection);


            var connection = await GetOpenConnection();

            _tracing.Trace("connection", 5, TracingCategory.Values, _poolName, connection);
            var disassociate = Task.Run(() => connection.Connection.Disassociate(entityName, id, relationship, referenceCollection));
            connection.ExecuteTask = disassociate;

            try
            {
                await disassociate;
            }
            finally
            {
                connection.IsAvailable = true;
                this._semaphore.Release();
            }
            _tracing.Trace("End", 5, TracingCategory.Timing, _poolName);
        }

        /// <summary>
        /// Overload that runs the query without impersonation by passing Guid.Empty as the caller.
        /// </summary>
        public Task<EntityCollection> RetrieveMultipleAsync(QueryBase query)
        {
            return RetrieveMultipleAsync(query, Guid.Empty);
        }

        public async Task<EntityCollection> RetrieveMultipleAsync(QueryBase query, Guid userId)
        {
            _tracing.Trace("Start", 5, TracingCategory.Timing, _poolName);
            _tracing.Trace("query", 5, TracingCategory.Parameters, _poolName, query);
            _tracing.Trace("userId", 5, TracingCategory.Parameters, _poolName, userId);

            var connection = await GetOpenConnection();

            _tracing.Trace("connection", 5, TracingCategory.Values, _poolName, connection);
            EntityCollection retrieveMultipleResult;
            try
            {
                // CallerId is set inside the try, so the finally block resets it even when the
                // query fails.
                connection.Connection.CallerId = userId;
                var retrieveMultiple = Task.Run(() => connection.Connection.RetrieveMultiple(query));
                connection.ExecuteTask = retrieveMultiple;
                retrieveMultipleResult = await retrieveMultiple;
            }
            catch (Exception ex)
            {
                // Failures are traced and then rethrown unchanged, so callers still see the
                // original exception and stack.
                _tracing.Trace(ex.Message, 1, TracingCategory.Error, _poolName, ex);
                throw;
            }
            finally
            {
                connection.Connection.CallerId = Guid.Empty;
                connection.IsAvailable = true;
                this._semaphore.Release();
            }

            _tracing.Trace("retrieveMultipleResult", 5, TracingCategory.Results, _poolName, retrieveMultipleResult);
            _tracing.Trace("End", 5, TracingCategory.Timing, _poolName);

            return retrieveMultipleResult;
        }

        /// <summary>
        /// Creates the record and returns the id the server assigns, tracing it as the result.
        /// </summary>
        public async Task<Guid> CreateAsync(Entity entity)
        {
            _tracing.Trace("Start", 5, TracingCategory.Timing, _poolName);
            _tracing.Trace("entity", 5, TracingCategory.Parameters, _poolName, entity);

            var connection = await GetOpenConnection();

            _tracing.Trace("connection", 5, TracingCategory.Values, _poolName, connection);
            var create = Task.Run(() => connection.Connection.Create(entity));
            connection.ExecuteTask = create;

            Guid recordId;
            try
            {
                recordId = await create;
            }
            finally
            {
                connection.IsAvailable = true;
                this._semaphore.Release();
            }

            _tracing.Trace("recordId", 5, TracingCategory.Results, _poolName, recordId);
            _tracing.Trace("End", 5, TracingCategory.Timing, _poolName);

            return recordId;
        }
        #endregion Public Methods
    }
}
