/*
 * Collects every appointment belonging to a recurring appointment series from the source CRM,
 * mapping each appointment's id to its scheduled start. The query is run page by page through the
 * base connection's ExecuteRetrieveMultiple with the caller's handler, and the loop stops once a
 * page reports no more records. Each stage is traced under a single correlation id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CrmToOnline.InformationEntities;
using CrmToOnline.OrganizationService;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace CrmToOnline.Connection
{
    /// <summary>
    /// Represents the source Crm connection
    /// </summary>
    public class SourceCrmConnection : CrmConnection
    {
        /// <summary>
        /// Creates a new source Crm connection object
        /// </summary>
        public SourceCrmConnection(ServiceLogin login) : base("SourceCrm Connection", login, EntityInformationCollection.Source)
        {
        }

        /// <summary>
        /// Retrieves Appointments from the masterappointment
        /// </summary>
        /// <param name="recurringappointmentmaster">The Appointment master</param>
        /// <returns>A dictionary containing the ids and time stamps of the appointments</returns>
        public async Task<Dictionary<Guid, DateTime>> GetAppointmentsFromMaster(EntityReference recurringappointmentmaster, RetryExecutionHandler handler)
        {
            // A fixed correlation id, so every trace entry from this call can be grouped together.
            string correlationId = "SourceCrmConnection";

            Tracing.Trace("Start", 2, TracingCategory.Timing, correlationId, null, "GetAppointmentsFromMaster");

            Tracing.Trace("recurringappointmentmaster", 2, TracingCategory.Parameters, correlationId, recurringappointmentmaster, "GetAppointmentsFromMaster"); 
            Tracing.Trace("handler", 2, TracingCategory.Parameters, correlationId, handler, "GetAppointmentsFromMaster");

            // The master must not be null, since its Id is read here. The query selects
            // appointments whose seriesid matches the master, fetching only scheduledstart,
            // starting at page 1 with no cookie and up to 5000 rows per page.
            QueryExpression query = new QueryExpression("appointment") { ColumnSet = new ColumnSet("scheduledstart"), Criteria = { Conditions = { new ConditionExpression("seriesid", ConditionOperator.Equal, recurringappointmentmaster.Id) } }, PageInfo = { PageNumber = 1, PagingCookie = null, Count = 5000 } };
            Dictionary<Guid, DateTime> result = new Dictionary<Guid, DateTime>();
            EntityCollection tmpResult = null;

            do
            {
                Tracing.Trace("query", 2, TracingCategory.Values, correlationId, query, "GetAppointmentsFromMaster");

                tmpResult = await ExecuteRetrieveMultiple(query, handler, 0);

                Tracing.Trace("tmpResult", 2, TracingCategory.Values, correlationId, tmpResult, "GetAppointmentsFromMaster");

                // Appointments without a scheduledstart are skipped. The indexer overwrites any
                // repeated id instead of throwing, as Add would.
                foreach (var e in tmpResult.Entities.Where(e => e.Contains("scheduledstart")))
                    result[e.Id] = e.GetAttributeValue<DateTime>("scheduledstart");
                // The next page needs both the advanced page number and the previous page's
                // cookie. For example, 12000 matches come back as 5000, 5000 and 2000 over three
                // calls.
                query.PageInfo.PageNumber++;
                query.PageInfo.PagingCookie = tmpResult.PagingCookie;
            }
            while (tmpResult.MoreRecords);

            Tracing.Trace("result", 2, TracingCategory.Values, correlationId, result, "GetAppointmentsFromMaster");

            Tracing.Trace("End", 2, TracingCategory.Timing, correlationId, null, "GetAppointmentsFromMaster");

            // The dictionary is empty when the series has no matching appointments.
            return result;
        }
    }
}
