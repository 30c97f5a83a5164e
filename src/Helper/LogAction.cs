namespace Scheduler.Helper
{
    /// <summary>
    /// The logAction values of Utility.LogWriter: which of the processing, success or failed files it
    /// writes.
    /// </summary>
    public class LogAction
    {
        public const int PerformJob = 3;
        public const int PerformJobCompleted = 1;
        public const int Exception = 0;
    }
}
