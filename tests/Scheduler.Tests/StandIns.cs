using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using Scheduler.Helper;
using Scheduler.Service;
using Xunit;

namespace Scheduler.Tests
{
    /// <summary>
    /// The stand-ins of a test class, started the way the README starts them, each class with its
    /// own run folder (database and what the stand-ins received).
    /// </summary>
    public class StandIns : IDisposable
    {
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        public readonly string Run = Path.Combine(Path.GetTempPath(), "rccp-test-" + Guid.NewGuid().ToString("N"));
        public string HttpData => Path.Combine(Run, "http-data");

        public StandIns()
        {
            SchedulerProgram.Join();
            CopyDirectory(Path.Combine(Stubs, "Http", "data"), HttpData);
            Script("start", Run, HttpData);
            ResetControlFile();
        }

        /// <summary>
        /// Each class starts from the control file that the program's start writes.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void ResetControlFile()
        {
            File.Delete(SchedulerControlService.SchedulerControlFullPath);
        }

        public void Dispose()
        {
            Script("stop", Run);
        }

        private static void Script(params string[] args)
        {
            var start = new ProcessStartInfo("bash", Path.Combine(Stubs, "standins.sh") + " " + string.Join(" ", args.Select(x => "'" + x + "'")))
            {
                UseShellExecute = false,
            };
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, "standins.sh " + args[0] + " failed: see " + args[1]);
            }
        }

        private static void CopyDirectory(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var dir in Directory.GetDirectories(from))
                CopyDirectory(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        /// <summary>
        /// Runs SQL on the stand-in database through the program's own SQL service.
        /// </summary>
        public int Sql(string command, params object[] values)
        {
            var parameters = values.Select((value, i) => new { name = "@p" + i, value }).ToDictionary(x => x.name, x => x.value ?? DBNull.Value);
            return SQLService.ExecuteRCCPNonQuery(command, sqlParameters: parameters);
        }

        public List<Dictionary<string, object>> Rows(string query)
        {
            return SQLService.GetListFromRCCPQuery(query);
        }

        public void SetServer(string guid)
        {
            Sql("delete from serverIdentifications");
            Sql("insert into serverIdentifications (GUID, ServerName, counterFirmwareReleaseConfig) values (@p0, @p1, @p2)",
                guid, "TestServer", "[{\"upgradeCount\":3,\"isBetaRelease\":false,\"counterCameraType\":\"Gen4\"}]");
        }

        /// <summary>
        /// The requests the HTTP stand-in received for one action, oldest first.
        /// </summary>
        public List<JObject> Received(string site, string action)
        {
            var dir = Path.Combine(Run, "received", site, action);
            return !Directory.Exists(dir) ? new List<JObject>()
                : Directory.GetFiles(dir).OrderBy(x => x).Select(x => JObject.Parse(File.ReadAllText(x))).ToList();
        }

        /// <summary>
        /// The job log entries that reached the central server for one function.
        /// </summary>
        public List<JToken> JobLogs(string functionName)
        {
            return Received("18081", "CreateDatabaseJobLog").SelectMany(x => JArray.Parse((string)x["Body"]))
                .Where(x => (string)x["JobName"] == functionName).ToList();
        }

        /// <summary>
        /// Makes the HTTP stand-in fail these actions ("Action" or "Action?key=value").
        /// </summary>
        public void FailActions(params string[] actions)
        {
            var file = Path.Combine(HttpData, "settings.json");
            var settings = JObject.Parse(File.ReadAllText(file));
            settings["FailingActions"] = new JArray(actions);
            File.WriteAllText(file, settings.ToString());
        }

        /// <summary>
        /// Forgets what the stand-ins received so far, so that a test reads only its own.
        /// </summary>
        public void Forget()
        {
            foreach (var kept in new[] { "received", "mail", "telegram" })
                Utility.DeleteDirectoryIfExists(Path.Combine(Run, kept));
        }

        /// <summary>
        /// The texts of the files one stand-in kept under a folder of the run (mail, telegram).
        /// </summary>
        public List<string> Kept(string folder)
        {
            var dir = Path.Combine(Run, folder);
            return !Directory.Exists(dir) ? new List<string>() : Directory.GetFiles(dir).OrderBy(x => x).Select(File.ReadAllText).ToList();
        }

        public static IScheduler Scheduler => StdSchedulerFactory.GetDefaultScheduler().Result;

        /// <summary>
        /// Starts the program's scheduler as the program does, with a listener that vetoes its cron
        /// triggers, so that only the jobs a test fires run (a job fired now, as Quartz does at its
        /// cron time, gets a simple trigger of its own).
        /// </summary>
        public static void Start()
        {
            Scheduler.ListenerManager.AddTriggerListener(new OnlyFiredNow(), EverythingMatcher<TriggerKey>.AllTriggers());
            SchedulerService.StartQuartzScheduler();
        }

        public static void Fire(string jobName, string group = null)
        {
            var key = new JobKey(jobName, group ?? jobName.Split('_')[0]);
            Assert.True(Scheduler.CheckExists(key).Result, jobName + " is not scheduled");
            var listener = new JobEnd(key);
            Scheduler.ListenerManager.AddJobListener(listener, KeyMatcher<JobKey>.KeyEquals(key));
            try
            {
                Scheduler.TriggerJob(key).Wait();
                Assert.True(listener.Done.Wait(TimeSpan.FromSeconds(60)), jobName + " did not end");
            }
            finally
            {
                Scheduler.ListenerManager.RemoveJobListener(listener.Name);
            }
        }

        private class OnlyFiredNow : ITriggerListener
        {
            public string Name => "test-only-fired-now";
            public Task TriggerFired(ITrigger trigger, IJobExecutionContext context, CancellationToken cancellationToken = default) => Task.CompletedTask;
            public Task<bool> VetoJobExecution(ITrigger trigger, IJobExecutionContext context, CancellationToken cancellationToken = default) => Task.FromResult(!(trigger is ISimpleTrigger));
            public Task TriggerMisfired(ITrigger trigger, CancellationToken cancellationToken = default) => Task.CompletedTask;
            public Task TriggerComplete(ITrigger trigger, IJobExecutionContext context, SchedulerInstruction triggerInstructionCode, CancellationToken cancellationToken = default) => Task.CompletedTask;
        }

        private class JobEnd : IJobListener
        {
            private readonly JobKey key;
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
            public JobEnd(JobKey key) { this.key = key; }
            public string Name => "test-" + key;
            public Task JobToBeExecuted(IJobExecutionContext context, CancellationToken cancellationToken = default) => Task.CompletedTask;
            public Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken cancellationToken = default) => Task.CompletedTask;
            public Task JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException, CancellationToken cancellationToken = default)
            {
                Done.Set();
                return Task.CompletedTask;
            }
        }
    }
}
