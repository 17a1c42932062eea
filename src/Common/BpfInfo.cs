/*
 * Carries the names and workflow reference that identify one business process flow.
 */
using Microsoft.Xrm.Sdk;

namespace CrmToOnline
{

    public class BpfInfo
    {
        public string BpfEntityName { get; set; }
        public EntityReference WorkflowReference { get; set; }
        public string PrimaryEntityName { get; set; }
    }
}
