using System;

namespace Scheduler.Tests
{
    /// <summary>
    /// Runs the tests inside the scheduler program: the program's path code reads the entry
    /// assembly, which is the scheduler once its Main has run in this domain (started with no
    /// arguments it only asks for a service host and returns).
    /// </summary>
    public static class SchedulerProgram
    {
        private static readonly Lazy<int> joined = new Lazy<int>(() =>
        {
            // The program runs in its own folder, where relative paths of its settings lead.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            return AppDomain.CurrentDomain.ExecuteAssembly(typeof(Program).Assembly.Location);
        });

        public static void Join()
        {
            _ = joined.Value;
        }
    }
}
