/*
 * Wraps one lazily built OrganizationServiceProxy with the bookkeeping OrganizationServicePool
 * uses to lend it out: an id, an availability flag and the last task run on it.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;

namespace CrmToOnline.ServerCalls
{
    public class TaskConnection
    {
        private static int _idManager = 0;
        /// <summary>
        /// Each instance takes the next value of a static counter, so ids run 0, 1, 2 across every
        /// pool in the process.
        /// </summary>
        public readonly int Id = _idManager++;
        public bool IsAvailable = true;
        public Task ExecuteTask;
        private DateTime _lastAuthTime;
        public OrganizationServiceProxy Connection
        {
            get
            {
                if (_organizationServiceProxy == null)
                {
                    _organizationServiceProxy = _builder.Invoke();
                }

                // Re-authenticates when there is no token, when the token expires within five
                // minutes, or when the last authentication is over 30 minutes old; last
                // authenticated at 10:00, a read at 10:31 triggers it because 10:01 > 10:00.
                if (_organizationServiceProxy.SecurityTokenResponse == null || _organizationServiceProxy.SecurityTokenResponse.Token.ValidTo < DateTime.UtcNow.AddMinutes(5) || DateTime.Now.AddMinutes(-30) > _lastAuthTime)
                {
                    _organizationServiceProxy.Authenticate();
                    _lastAuthTime = DateTime.Now;
                }

                return _organizationServiceProxy;
            }
        }
        private OrganizationServiceProxy _organizationServiceProxy;
        private readonly OrganizationServiceBulder _builder;

        public TaskConnection(OrganizationServiceBulder builder)
        {
            _builder = builder;
            // A completed task with a null result, so ToString can report a status before any call
            // has run.
            ExecuteTask = Task.FromResult<OrganizationResponse>(null);
            // Starts the 30-minute clock at construction.
            _lastAuthTime = DateTime.Now;
        }

        public override string ToString()
        {
            return $"TaskConnection with ID {Id} of type {ExecuteTask.GetType()} and ID {ExecuteTask.Id} with status {ExecuteTask.Status}; Connection last authenticated {_lastAuthTime}";
        }
    }
}
