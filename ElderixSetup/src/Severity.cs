namespace Elderix.Setup
{
    /// <summary>Message severity in the UI and the log.</summary>
    internal enum Severity
    {
        /// <summary>
        /// Values rise with severity, so Error compares greater than Warning.
        /// </summary>
        Info,
        Warning,
        Error,
    }
}
