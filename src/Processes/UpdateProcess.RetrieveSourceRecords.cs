/*
 * Fetches the source organization's records of one entity for the Update process. The query comes
 * from the QueryGenerator for QueryType.ActiveRecords, and the fetch runs through
 * _source.RetrieveRecords. Start, parameters and result are traced under one correlation id.
 */
using static CrmToOnline.Config;
using CrmToOnline.Connection;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using CrmToOnline.UserControls;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CrmToOnline.Processes
{
    public partial class UpdateProcess : CtoProcess
    {

        async Task<List<Entity>> RetrieveSourceRecords(IViewTracker getSourceTracker, string entityName)
        {
            // The correlation id is built from the tracker's activity type and the entity name, so
            // traces from several entities can be told apart.
            string correlationId = $"Update {getSourceTracker.Activitytype} {entityName}";
            Tracing.Trace("Start", 1, TracingCategory.Timing, correlationId);
            Tracing.Trace("getSourceTracker", 1, TracingCategory.Parameters, correlationId, getSourceTracker);
            Tracing.Trace("entityName", 1, TracingCategory.Parameters, correlationId, entityName);
            // The query is awaited before the retrieval starts. HandleRetryExecution is passed on
            // as the retry callback, and the tracker receives the retrieval's progress.
            var result = await _source.RetrieveRecords(await QueryGenerator.Generator.GetQuery(QueryType.ActiveRecords, new[] { entityName }), getSourceTracker, HandleRetryExecution);
            Tracing.Trace("result", 1, TracingCategory.Values, correlationId, result);
            return result;
        }
    }
}
