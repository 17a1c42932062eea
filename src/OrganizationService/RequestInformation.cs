/*
 * Wraps a set of requests in one ExecuteMultipleRequest and carries an error count. BatchHandler
 * increments the count on each failed attempt and hands it to retry handlers.
 */
using Microsoft.Xrm.Sdk.Messages;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;

namespace CrmToOnline.OrganizationService
{
    public class RequestInformation
    {
        public ExecuteMultipleRequest Request;
        public int ErrorCount;

        public RequestInformation(IEnumerable<OrganizationRequest> requests) : this(requests, 0)
        {

        }

        public RequestInformation(IEnumerable<OrganizationRequest> requests, int retryCount)
        {
            // ContinueOnError lets later requests run after one fails, and ReturnResponses makes
            // the response carry a result for each request.
            var multipleRequest =
                new ExecuteMultipleRequest()
                {

                    Settings = new ExecuteMultipleSettings()
                    {
                        ContinueOnError = true,
                        ReturnResponses = true
                    },
                    Requests = new OrganizationRequestCollection()
                };
            multipleRequest.Requests.AddRange(requests);

            Request = multipleRequest;
            ErrorCount = retryCount;
        }
    }
}
