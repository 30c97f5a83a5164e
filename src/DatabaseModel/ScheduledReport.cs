/*
 * Maps one ScheduledEmails row: a report to be sent for a user group, company, branch and user,
 * with send time, change date and stored HTML and JSON parameters.
 */
using System;

namespace Scheduler.DatabaseModel
{
    public class ScheduledReport: IDatabaseModelInterface
    {
        public string TableName => "ScheduledEmails";
        public long ID { get; set; }
        public long ReportID { get; set; }
        public long UserGroupID { get; set; }
        public string CompanyCode { get; set; }
        public long BranchID { get; set; }
        public long UserID { get; set; }
        public DateTime SendTime { get; set; }
        public DateTime Date_Changed { get; set; }
        /// <summary>
        /// Active is an int, not a bool, so it holds a number rather than true or false.
        /// </summary>
        public int Active { get; set; }
        public string htmlTable { get; set; }
        public string paramJSON { get; set; }
    }
}
