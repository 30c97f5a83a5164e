/*
 * Shared static values: a wait interval, a retry cap, a job-data key name and a trigger group
 * name.
 */
namespace Scheduler.Quartz
{
    public class Constants
    {
        public static readonly int WaitInterval = 300;
        public static readonly int MaxRetries = 3;
        public static readonly string NumTriesKey = "numTriesKey";
        public static readonly string TriggerGroup = "failTriggerGroup";
    }
}
