/*
 * Collects the outcome of a run, exception objects and plain-text fault messages, and renders them
 * as a readable report whose sections appear only when they have content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CrmToOnline
{
    public class ProcessEndInformation
    {
        /// <summary>
        /// Recomputed on every read; FaultingProcess is ignored here, so a run can count as
        /// successful while still naming a stopped process.
        /// </summary>
        public bool Success => !Exceptions.Any() && !ProcessFaults.Any();

        public List<Exception> Exceptions = new List<Exception>();

        public List<string> ProcessFaults = new List<string>();

        public string FaultingProcess;

        public override string ToString()
        {
            var returnStringBuilder = new StringBuilder();
            if (!string.IsNullOrEmpty(FaultingProcess))
            {
                // The embedded NewLine plus AppendLine leaves a blank line before any following
                // section.
                returnStringBuilder.AppendLine($"The execution stopped after {FaultingProcess.ToString()}{Environment.NewLine}");
            }
            if (ProcessFaults.Any())
            {
                returnStringBuilder.AppendLine("The following problems were encountered during execution:");
                ProcessFaults.Aggregate(returnStringBuilder, (builder, s) => builder.AppendLine(s));
                returnStringBuilder.AppendLine();
            }
            if (Exceptions.Any())
            {
                returnStringBuilder.AppendLine("The following exception were thrown during the process:");
                // Only each exception's type and message are reported; stack traces and inner
                // exceptions are omitted.
                Exceptions.Aggregate(returnStringBuilder, (builder, exception) => builder.AppendLine($"Exceptions of type {exception.GetType()}: {exception.Message}"));
            }
            // Empty only when all three sections above were skipped.
            if (returnStringBuilder.Length == 0)
            {
                returnStringBuilder.AppendLine("The application finished successfully");
            }
            return returnStringBuilder.ToString();
        }
    }
}
