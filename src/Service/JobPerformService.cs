using System;
using System.Diagnostics;
using Scheduler.Helper;
using Scheduler.Model;

namespace Scheduler.Service
{
    /// <summary>
    /// Runs a job's work, times it, and logs its outcome to the function log files and the job
    /// logs of SpecializedLogService.
    /// </summary>
    public class JobPerformService
    {
        public static ResponseVM PerformGeneralJob(Func<ResponseVM> job, string directory = null, string functionName = null)
        {
            return Perform(functionName ?? GetFunctionName(job), directory, job);
        }

        /// <summary>
        /// Runs the job only on the central server; elsewhere it does nothing.
        /// </summary>
        public static ResponseVM PerformGeneralJobCentral(Func<ResponseVM> job)
        {
            return Utility.IsCentralServer ? PerformGeneralJob(job) : null;
        }

        /// <summary>
        /// The job returns the number of rows it affected. The clean-up, when given, runs after the
        /// job whatever its outcome.
        /// </summary>
        public static ResponseVM PerformDBJob(Func<int> job, Func<object> cleanUp = null)
        {
            try
            {
                return Perform(GetFunctionName(job), null, () =>
                {
                    int rowsAffected = job();
                    return new ResponseVM(true, rowsAffected + " row(s) affected") { ExtraInformation = rowsAffected };
                });
            }
            finally
            {
                cleanUp?.Invoke();
            }
        }

        private static ResponseVM Perform(string functionName, string directory, Func<ResponseVM> job)
        {
            Utility.LogWriter(functionName, LogAction.PerformJob, directory: directory);
            var stopwatch = Stopwatch.StartNew();
            ResponseVM response;
            try
            {
                response = job();
            }
            catch (Exception ex)
            {
                response = ResponseVM.CreateFail(ex);
            }
            response.TimeTaken = stopwatch.ElapsedMilliseconds;

            if (response.IsSuccessful)
                Utility.LogWriter(functionName, LogAction.PerformJobCompleted, directory: directory);
            else
                Utility.LogWriter(functionName, LogAction.Exception, response.ExceptionObj ?? new Exception(response.ErrorMessage), directory);
            SpecializedLogService.WriteDBLogDateTime(functionName, response);
            return response;
        }

        /// <summary>
        /// A method group gives its own name; a lambda gives the name of the job class it is in.
        /// </summary>
        private static string GetFunctionName(Delegate job)
        {
            return job.Method.Name.StartsWith("<") ? job.Method.DeclaringType.Name : job.Method.Name;
        }
    }
}
