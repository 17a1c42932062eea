/*
 * Carries the underlying failure of a batch that BatchHandler stopped retrying.
 */
using System;

namespace CrmToOnline.ServerCalls
{
    public class BatchFaultedException : Exception
    {
        public BatchFaultedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
