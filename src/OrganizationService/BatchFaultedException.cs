/*
 * Exception that BatchHandler stores in LastException once a retry is refused.
 */
using System;

namespace CrmToOnline.OrganizationService
{
    public class BatchFaultedException:Exception
    {
        public BatchFaultedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
