/*
 * Quartz job that summarises recent rows from the local ExceptionLogs table and posts the summary
 * to central RCCP. The job returns central's response.
 */
using Quartz;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Service;
using System.Collections.Generic;
using System.Linq;

namespace Scheduler.Quartz
{
    class SyncExceptionLogJob : IJob
    {
        public async System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            JobPerformService.PerformGeneralJob(SyncExceptionLogs);
        }

        ResponseVM SyncExceptionLogs()
        {
            // Rows are grouped per method, exception type and calendar day. Each group yields its
            // count and latest time, tagged with this server's GUID, and only from the cutoff that
            // GetSQLDateFromUTCDate(-1) builds. Methods containing "Local" are excluded.
            List<AllServerExceptionLog> exceptionLogs = SQLService.GetListFromRCCPQuery<AllServerExceptionLog>("Select convert(date, OccuredDateTime) as OccuredDateTime, @ServerGUID AS ServerGUID, Method, ExceptionType, COUNT(*) as ErrorCount, max(OccuredDateTime) as LastOccuredDateTime from ExceptionLogs where Method not like '%Local%' and OccuredDateTime >= "+SQLService.GetSQLDateFromUTCDate(-1)+"group by Method, ExceptionType, convert(date, OccuredDateTime) ", new Dictionary<string, object> { { "@ServerGUID", Utility.ServerGUID } });
            return Utility.PostUsingAPICall<ResponseVM>(Utility.CentralRCCPUrl + "/api/action/CreateAllServerExceptionLog", exceptionLogs);
        }
    }
}
