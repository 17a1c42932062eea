/*
 * Wraps a set of requests in one ExecuteMultipleRequest that continues past per-request errors and
 * returns every response. It also carries the failure count that BatchHandler increments across
 * resubmissions of the same batch.
 */
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;

namespace CrmToOnline.ServerCalls
{
    public class RequestInformation
    {
        public ExecuteMultipleRequest Request;
        public int ErrorCount;
    
        public RequestInformation(IEnumerable<OrganizationRequest> requests) : this(requests, 0)
        {
        }
    
        /// <summary>
        /// retryCount seeds ErrorCount; the one-argument constructor starts it at zero.
        /// </summary>
        public RequestInformation(IEnumerable<OrganizationRequest> requests, int retryCount)
        {
            var request = new ExecuteMultipleRequest
            {
                Settings = new ExecuteMultipleSettings
                {
                    ContinueOnError = true,
                    ReturnResponses = true
                },
                Requests = new OrganizationRequestCollection()
            };
            request.Requests.AddRange(requests);
            Request = request;
            ErrorCount = retryCount;
        }
    }
}
