/*
 * Pairs each request sent in an ExecuteMultiple batch with its response item, so results can be
 * reported per record. Both sides are flattened into keys made of an outer position and an inner
 * position. A nested ExecuteTransaction contributes one key per inner request. The two lists are
 * then inner-joined on those keys, so a request with no matching response is dropped from
 * Responses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;

namespace CrmToOnline.ServerCalls
{
    public class BatchCompletedEventArgs : EventArgs
    {
        public List<ResponseTupel> Responses;
        public bool HasFault;

        /// <summary>
        /// For example, requests [Create, Transaction(Update, Delete)] give the keys (0,0), (1,0)
        /// and (1,1). A plain request always takes inner index 0.
        /// </summary>
        public BatchCompletedEventArgs(ExecuteMultipleRequest request, ExecuteMultipleResponse response, Dictionary<EntityReference, EntityReference> relatedRecordLookup)
        {
            HasFault = response.IsFaulted;
            var listRequest = request.Requests.SelectMany((item, index) =>
            {
                if (item is ExecuteTransactionRequest transactionRequest)
                {
                    return transactionRequest.Requests.Select((req, innerIndex) => ((index, innerIndex), req));
                }

                return new[] {((index, 0), item)};
            });

            var listResponse = response.Responses.SelectMany((item, index) =>
            {
                if (item.Response is ExecuteTransactionResponse transactionResponse)
                {
                    return transactionResponse.Responses.Select((res, innerIndex) => ((index, innerIndex),
                        new ExecuteMultipleResponseItem()
                        {
                            Response = res,
                            Fault = item.Fault,
                            RequestIndex = item.RequestIndex
                        }));
                }

                // A failed transaction comes back as a single item whose fault names the inner
                // request that failed. Keying that item by FaultedRequestIndex, for example (1,1),
                // pairs the fault with the Delete rather than with the first request.
                return new[] {((index, item.Fault is ExecuteTransactionFault transactionFault ? transactionFault.FaultedRequestIndex : 0), item)};
            });

            Responses = listResponse.Join(listRequest, res => res.Item1, req => req.Item1,
                    (res, req) => new ResponseTupel(req.Item2, res.Item2, relatedRecordLookup))
                .ToList();
        }

        public override string ToString()
        {
            return $"Responses: {Responses.Count} - Faulted: {HasFault}";
        }
    }
}
