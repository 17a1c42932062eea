/*
 * Event payloads that describe a retry: which component retries, the exception that caused it and
 * the attempt count. The base constructor is protected, so each subclass fixes the Source value;
 * the batch variant also carries the requests being resent.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Collections;
using System.Collections.Generic;

namespace CrmToOnline.OrganizationService
{
    public class RetryExecutionEventArgs
    {
        public RetryEventArgsSource Source;
        public Exception Exception;
        public int RetryCount;

        protected RetryExecutionEventArgs(RetryEventArgsSource source, Exception ex, int retryCount)
        {
            Source = source;
            Exception = ex;
            RetryCount = retryCount;
        }
    }

    public class RetryBatchExecutionEventArgs : RetryExecutionEventArgs
    {
        /// <summary>
        /// The requests of the batch that failed and are about to be sent again.
        /// </summary>
        public IEnumerable<OrganizationRequest> RequestCollection;

        public RetryBatchExecutionEventArgs(IEnumerable<OrganizationRequest> requests, Exception ex, int retryCount) : base(RetryEventArgsSource.BatchHandler, ex, retryCount)
        {
            RequestCollection = requests;
        }
    }

    public class RetryRetrieveExecutionEventArgs : RetryExecutionEventArgs
    {
        /// <summary>
        /// Used for retries raised from the connection, so it carries no request data.
        /// </summary>
        public RetryRetrieveExecutionEventArgs(Exception ex, int retryCount) : base(RetryEventArgsSource.CrmConnection, ex, retryCount)
        {
        }
    }
}
