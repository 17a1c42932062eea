/*
 * Declares a factory delegate that builds an OrganizationServiceProxy, an async retry-handler
 * delegate, and an enum naming where retry arguments come from.
 */
using CrmToOnline.ServerCalls;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;
using System.Security;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CrmToOnline.ServerCalls
{
    public delegate OrganizationServiceProxy OrganizationServiceBulder();

    public enum RetryEventArgsSource
    {
        BatchHandler,
        CrmConnection
    }

    /// <summary>
    /// The handler yields Task&lt;bool&gt;, so callers must await it before reading the bool.
    /// </summary>
    public delegate Task<bool> RetryExecutionHandler(object sender, RetryExecutionEventArgs args);
}
