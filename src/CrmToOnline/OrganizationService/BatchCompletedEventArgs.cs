/*
 * Pairs each request sent in an ExecuteMultiple batch with its response item. ExecuteTransaction
 * wrappers are flattened so that each inner request becomes its own pairing. Requests and
 * responses are both keyed by (outer position, inner position) and inner-joined on that key. Each
 * pairing becomes a ResponseTupel that receives the shared related-record lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;

namespace CrmToOnline.OrganizationService
{
    public class BatchCompletedEventArgs : EventArgs
    {
        public List<ResponseTupel> Responses;
        public bool HasFault;

        public BatchCompletedEventArgs(ExecuteMultipleRequest request, ExecuteMultipleResponse response, Dictionary<EntityReference, EntityReference> relatedRecordLookup)
        {
            HasFault = response.IsFaulted;
            // A plain request gets key (i, 0); a transaction at outer position i contributes (i,
            // 0), (i, 1) and so on for its inner requests.
            var requests = request.Requests.SelectMany((item, index) =>
                item is ExecuteTransactionRequest transaction
                    ? transaction.Requests.Select((req, innerIndex) => ((index, innerIndex), req))
                    : new ((int, int), OrganizationRequest)[] {((index, 0), item)}
            );
            // Keys use the position in response.Responses, so pairing relies on that list lining
            // up with request.Requests. A faulted transaction yields one item keyed to its
            // FaultedRequestIndex. For [Create, Transaction{Update, Delete}] failing at inner
            // index 1, only key (1,1) exists and it matches Delete, so Update gets no tuple.
            var responsesRaw = response.Responses.SelectMany(
                (item, index) =>
                    item.Response is not ExecuteTransactionResponse batchResponse
                        ? new((int, int), ExecuteMultipleResponseItem)[] {((index, item.Fault is ExecuteTransactionFault transactionFault ? transactionFault.FaultedRequestIndex : 0), item)}
                        : item.Fault == null
                            ? batchResponse.Responses
                                .Select((res, innerIndex) => ((index, innerIndex), new ExecuteMultipleResponseItem
                                {
                                    Response = res
                                }))
                            : new((int, int), ExecuteMultipleResponseItem)[]
                            {
                                ((index,
                                        item.Fault is ExecuteTransactionFault ? (item.Fault as ExecuteTransactionFault).FaultedRequestIndex : 0),
                                    new ExecuteMultipleResponseItem
                                    {
                                        Fault = item.Fault
                                    })
                            }
            );
            // This is an inner join, so any request without a response under the same key is left
            // out of Responses.
            Responses = responsesRaw.Join(requests, res => res.Item1, req => req.Item1,
                    (res, req) => new ResponseTupel(req.Item2, res.Item2, relatedRecordLookup))
                .ToList();
        }

        public override string ToString() => $"Responses: {Responses.Count} - Faulted: {HasFault}";
    }
}
