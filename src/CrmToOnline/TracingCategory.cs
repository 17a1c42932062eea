/*
 * Flags enum of tracing categories on bits 6 to 13. All is -1, which sets every bit, so it
 * includes any combination of them.
 */
using System;

namespace CrmToOnline
{
    [Flags]
    public enum TracingCategory
    {
        None = 0,
        Parameters = 1 << 6,
        Timing = 1 << 7,
        Results = 1 << 8,
        Values = 1 << 9,
        Controllflow = 1 << 10,
        Licence = 1 << 11,
        Other = 1 << 12,
        Error = 1 << 13,
        All = -1
    }

}
