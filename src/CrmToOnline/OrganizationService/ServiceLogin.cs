/*
 * Holds the organization address and one or more credential sets for a CRM endpoint. It verifies
 * them, hands out service clients, and creates a single shared connection object. The setters for
 * address, user name, password and single account mark the login dirty, and TryLogin retests only
 * when it is dirty. TryLogin runs one call at a time under a semaphore and tests every credential
 * set in parallel. On success it records the server version and loads the round-robin queue that
 * GetCrmServiceClient draws from. Status changes are published through StatusChanged.
 */
using Microsoft.Xrm.Tooling.Connector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CrmToOnline.OrganizationService
{
    public class ServiceLogin
    {
        #region Constructors

        public ServiceLogin(string address = null)
        {
            // The random id tells instances apart in the trace output.
            LoginId = RandomHost.Random.Next(9999);
            _tracing = CsvTracing.Create(CtoStage.Start, $"ServiceLogin({LoginId})", false);
            // This timeout is static on CrmServiceClient, so each new ServiceLogin sets it for the
            // whole process.
            CrmServiceClient.MaxConnectionTimeout = TimeSpan.FromHours(1);
            SetAddress(address);
        }

        #endregion

        #region Fields

        /// <summary>
        /// This suffix is stripped from entered addresses, so Address holds the organization root.
        /// </summary>
        private const string ServiceEndPoint = "/XRMServices/2011/Organization.svc";
        /// <summary>
        /// Admits one TryLogin at a time. Callers that waited usually get the cached result,
        /// because the first caller already cleared the dirty flag.
        /// </summary>
        private readonly SemaphoreSlim _testingLogin = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Starts true so the first TryLogin always tests. It is set again by any change to the
        /// address or to single-account credentials.
        /// </summary>
        private bool _isDirty = true;
        private readonly object _dirtyLock = new object();
        private readonly CsvTracing _tracing;

        #endregion

        #region Properties

        public event EventHandler<string> StatusChanged;

        public LoginStatus Status { get; private set; }
        public Uri Address { get; private set; }

        public bool IsEmpty => Address == null;

        public Version Version { get; set; } = new Version(5, 0);

        public List<CrmCredentials> Credentials { get; } = new List<CrmCredentials>();

        /// <summary>
        /// Meaningful only with at most one credential set: with several, the getter returns null
        /// and the setter does nothing.
        /// </summary>
        public CrmCredentials SingleAccount
        {
            get
            {
                if (IsMultiAccount)
                {
                    return null;
                }
                return Credentials.FirstOrDefault();
            }
            set
            {
                if (IsMultiAccount)
                {
                    return;
                }

                lock (_dirtyLock)
                {
                    _isDirty = true;
                }
                // Setting null leaves the credential list empty.
                Credentials.Clear();
                if (value != null)
                {
                    Credentials.Add(value);
                }
            }
        }

        public bool IsMultiAccount => Credentials.Count > 1;

        public int LoginId { get; }

        #endregion

        public bool SetAddress(string address)
        {
            const string correlationId = nameof(ServiceLogin);
            _tracing.Trace("Start", 1, TracingCategory.Timing, correlationId, null, nameof(SetAddress));
            _tracing.Trace("address", 1, TracingCategory.Parameters, correlationId, address, nameof(SetAddress));
            if (string.IsNullOrEmpty(address))
            {
                lock (_dirtyLock)
                {
                    _isDirty = true;
                }
                Address = null;
                _tracing.Trace("End - no address", 1, TracingCategory.Timing, correlationId, null,
                    nameof(SetAddress));
                return true;
            }

            // An address ending in the service endpoint path, with or without trailing slashes, is
            // cut back to the part before that path.
            address = address.Trim();
            if (address.EndsWith(ServiceEndPoint))
            {
                address = address.Replace(ServiceEndPoint, string.Empty).TrimEnd('/');
            }

            address = address.TrimEnd('/');
            // Returns false only when the normalized text equals the current AbsoluteUri. Any
            // difference marks the login dirty before parsing, so even an unparsable address
            // forces a retest.
            if (Address?.AbsoluteUri != address)
            {
                lock (_dirtyLock)
                {
                    _isDirty = true;
                }

                if (Uri.TryCreate(address, UriKind.Absolute, out var uri))
                {
                    Address = uri;
                }
                else
                {
                    // An unparsable address clears Address and still returns true, since the
                    // stored value did change.
                    Address = null;
                    _tracing.Trace("Could not parse Uri", 1, TracingCategory.Error, correlationId, address,
                        nameof(SetAddress));
                    _tracing.Trace("End - could not parse Uri", 1, TracingCategory.Timing, correlationId, null,
                        nameof(SetAddress));
                    return true;
                }

                _tracing.Trace("End", 1, TracingCategory.Timing, correlationId, null, nameof(SetAddress));
                return true;
            }

            _tracing.Trace("End - address unchanged", 1, TracingCategory.Timing, correlationId, null, nameof(SetAddress));
            return false;
        }

        public bool SetPassword(string password)
        {
            // Works only in single-account mode. Returns false when there is no single account or
            // the credential rejects the value, and in that case the dirty flag is left unchanged.
            if (!(SingleAccount?.SetPassword(password) ?? false))
            {
                return false;
            }

            lock (_dirtyLock)
            {
                _isDirty = true;
            }
            return true;
        }

        public bool SetUserName(string userName)
        {
            if (!(SingleAccount?.SetLogin(userName) ?? false))
            {
                return false;
            }

            lock (_dirtyLock)
            {
                _isDirty = true;
            }
            return true;
        }

        #region Login

        public async Task<bool> TryLogin()
        {
            const string correlationId = nameof(ServiceLogin);
            _tracing.Trace("Start", 1, TracingCategory.Timing, correlationId, null, nameof(TryLogin));
            await _testingLogin.WaitAsync();
            try
            {
                lock (_dirtyLock)
                {
                    // When nothing changed, returns the outcome of the last attempt without
                    // contacting the server.
                    if (!_isDirty)
                    {
                        return Status == LoginStatus.Ready;
                    }
                    // Cleared before the attempt, so a failed login is not retried until a setter
                    // marks it dirty again. Until then, calls just return false.
                    _isDirty = false;
                }
                Status = LoginStatus.Connecting;
                OnStatusChanged();

                if (Address == null)
                {
                    _tracing.Trace("End - no Address", 1, TracingCategory.Timing, correlationId, null, nameof(TryLogin));
                    Status = LoginStatus.Empty;
                    OnStatusChanged();
                    return false;
                }
                if (IsEmpty || !Credentials.Any())
                {
                    _tracing.Trace("End - Empty", 1, TracingCategory.Timing, correlationId, null, nameof(TryLogin));
                    Status = LoginStatus.Empty;
                    OnStatusChanged();
                    return false;
                }

                // Tests every credential set concurrently; incomplete sets count as failures.
                var testResults = await Task.WhenAll(Credentials.Select(async credentials =>
                {
                    _tracing.Trace("credentials", 1, TracingCategory.Values, correlationId, credentials, nameof(TryLogin));
                    if (credentials.IsEmpty())
                    {
                        _tracing.Trace("Incomplete Credentials", 1, TracingCategory.Timing, correlationId, null, nameof(TryLogin));
                        return false;
                    }

                    try
                    {
                        await credentials.TryLogin(Address);
                        if (!credentials.IsReady)
                        {
                            _tracing.Trace(credentials.LastCrmError, 1, TracingCategory.Error, correlationId, credentials.LastCrmError, nameof(TryLogin));
                            _tracing.Trace(credentials.LastCrmException.Message, 1, TracingCategory.Error, correlationId, credentials.LastCrmException, nameof(TryLogin));
                            return false;
                        }
                        _tracing.Trace("UserId", 1, TracingCategory.Values, correlationId, credentials.UserId, nameof(TryLogin));
                        return true;
                    }
                    catch (LowDiskSpaceException)
                    { throw; }
                    catch (Exception ex)
                    {
                        _tracing.Trace(ex.Message, 1, TracingCategory.Error, correlationId, ex, nameof(TryLogin));
                        return false;
                    }
                }));
                // All sets must succeed. One failure puts the whole login into Error, and the
                // status message lists each complete but unready set with its last error.
                var success = testResults.All(item => item);
                _tracing.Trace("success", 1, TracingCategory.Values, correlationId, success, nameof(TryLogin));
                if (!success)
                {
                    _tracing.Trace("End - Errors", 1, TracingCategory.Timing, correlationId, null, nameof(TryLogin));
                    Status = LoginStatus.Error;

                    OnStatusChanged(string.Join(Environment.NewLine, Credentials
                        .Where(credentials => !credentials.IsEmpty() && !credentials.IsReady)
                        .Select(credentials => $"{credentials} - {credentials.LastCrmError}")));
                    return false;
                }

                // Takes the first reported version. First throws when no set reports one, and the
                // outer catch turns that into a false result.
                Version = Credentials
                    .Where(item => item.CrmVersion != null)
                    .Select(item => item.CrmVersion)
                    .First();
                _tracing.Trace("Version", 1, TracingCategory.Values, correlationId, Version, nameof(TryLogin));
                
                lock (_credentialLock)
                {
                    // Rebuilt only after a successful test, so GetCrmServiceClient rotates over
                    // verified credentials.
                    _credentialQueue = new Queue<CrmCredentials>(Credentials);
                }

                _tracing.Trace("End", 1, TracingCategory.Timing, correlationId, null, nameof(TryLogin));
                Status = LoginStatus.Ready;
                OnStatusChanged();
                return true;
            }
            catch (Exception ex)
            {
                _tracing.Trace(ex.Message, 1, TracingCategory.Error, correlationId, ex, nameof(TryLogin));
                return false;
            }
            finally
            {
                _testingLogin.Release();
            }
        }
        #endregion

        private readonly object _credentialLock = new object();
        private Queue<CrmCredentials> _credentialQueue = new Queue<CrmCredentials>();

        /// <summary>
        /// Without an argument, takes the next credential in round-robin order and puts it back at
        /// the end. This needs a successful TryLogin first, because the queue is empty until then
        /// and Dequeue would throw.
        /// </summary>
        public Microsoft.Xrm.Tooling.Connector.CrmServiceClient GetCrmServiceClient(CrmCredentials credentials = null)
        {
            if (credentials == null)
            {
                lock (_credentialLock)
                {
                    credentials = _credentialQueue.Dequeue();
                    _credentialQueue.Enqueue(credentials);
                }
            }

            var client = credentials.GetClient(Address);
            // Turns off the client's built-in retries.
            client.MaxRetryCount = 0;
            return client;
        }

        protected virtual void OnStatusChanged(string message = null) => StatusChanged?.Invoke(this, message);

        #region Connection

        private readonly object _connectionLock = new object();
        private Connection.CrmConnection _connection;

        /// <summary>
        /// Creates the connection once, with its type set by the first call's T. Later calls return
        /// that same object, or null when it is not a T. A T other than the two handled types
        /// leaves the connection null, and connectionName is used only for a target connection.
        /// </summary>
        public T GetConnection<T>(string connectionName = null)
            where T : Connection.CrmConnection
        {
            lock (_connectionLock)
            {
                if (_connection == null)
                {
                    if (typeof(T) == typeof(Connection.SourceCrmConnection))
                    {
                        _connection = new Connection.SourceCrmConnection(this) as T;
                    }

                    if (typeof(T) == typeof(Connection.TargetCrmConnection))
                    {
                        _connection = new Connection.TargetCrmConnection(this, connectionName) as T;
                    }
                }
            }

            return _connection as T;
        }

        #endregion
    }
}
