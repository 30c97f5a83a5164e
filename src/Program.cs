using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Scheduler.Service;

namespace Scheduler
{
    /// <summary>
    /// Runs the scheduler as a Windows service, or from a console until Ctrl+C. Mono reports no
    /// interactive user, so there the console start is asked for with --console.
    /// </summary>
    public class Program : ServiceBase
    {
        public static void Main(string[] args)
        {
            if (!Environment.UserInteractive && !args.Contains("--console"))
            {
                Run(new Program());
                return;
            }

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            SchedulerService.StartQuartzScheduler();
            stop.WaitOne();
            SchedulerService.StopQuartzScheduler();
        }

        protected override void OnStart(string[] args)
        {
            SchedulerService.StartQuartzScheduler();
        }

        protected override void OnStop()
        {
            SchedulerService.StopQuartzScheduler();
        }
    }
}
