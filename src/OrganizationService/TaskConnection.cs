/*
 * Wraps one CrmServiceClient for the pool, with a numeric id, an availability flag and the task it
 * last ran. The client is built lazily from the login on first access to Connection. On every
 * access it is authenticated if not ready, and re-authenticated when its security token is within
 * five minutes of expiry.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Tooling.Connector;
using System;
using System.Threading.Tasks;

namespace CrmToOnline.OrganizationService
{
    public class TaskConnection
    {
        private static int _idManager = 0;
        /// <summary>
        /// Ids come from a static counter, so connections are numbered 0, 1, 2 and so on across all
        /// pools, in creation order.
        /// </summary>
        public readonly int Id = _idManager++;

        public CrmServiceClient Connection
        {
            get
            {
                var connection = _crmServiceClient ?? (_crmServiceClient = _login.GetCrmServiceClient());
                if (!connection.IsReady)
                {
                    connection.OrganizationServiceProxy?.Authenticate();
                }

                // A client with no proxy or no security token has nothing to refresh and is
                // returned as is.
                if (connection.OrganizationServiceProxy?.SecurityTokenResponse == null)
                {
                    return connection;
                }
                // Token lifetime is checked against UTC; for example, a token valid for 3 more
                // minutes fails the test (3 is not above 5) and is re-authenticated below.
                if ((connection.OrganizationServiceProxy.SecurityTokenResponse.Token.ValidTo - DateTime.UtcNow).TotalMinutes > 5)
                {
                    return connection;
                }

                connection.OrganizationServiceProxy.Authenticate();
                return connection;
            }
        }

        public bool IsAvailable = true;

        public Task ExecuteTask;
        private CrmServiceClient _crmServiceClient;
        private readonly ServiceLogin _login;

        public TaskConnection(ServiceLogin login)
        {
            _login = login;
            // Starts with a completed placeholder task so ToString can report a status before the
            // connection has run anything.
            this.ExecuteTask = Task.FromResult<OrganizationResponse>(null);
        }

        public override string ToString()
        {
            return $"TaskConnection with ID {Id} of type {ExecuteTask.GetType()} and ID {ExecuteTask.Id} with status {ExecuteTask.Status}.";
        }
    }
}
