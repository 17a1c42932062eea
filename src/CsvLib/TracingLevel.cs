namespace CsvLib
{
    /// <summary>
    /// Trace levels for <see cref="CrmToOnline.CsvTracing.Trace(string, int, CrmToOnline.TracingCategory, string, object, string)"/>:
    /// a trace is written when its level is at most the configured TracingLevel.
    /// </summary>
    public static class TracingLevel
    {
        /// <summary>
        /// Lower numbers are more important; a configured level of 3 writes Error and Values
        /// entries.
        /// </summary>
        public const int Error = 1;
        public const int Values = 3;
        public const int Verbose = 5;
    }
}
