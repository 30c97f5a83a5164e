/*
 * Builds the SQL text that prunes old rows from the archived branch operating hours.
 */
using Scheduler.Service;

namespace Scheduler.Helper
{
    public class QueryString
    {
        public static string RemoveOldOperatingHourArchiveQuery(int days)
        {
            // Rows are ranked per branch, Day and calendar date of StartTime, latest StartTime
            // first, and those ranked above 2 are deleted, but only for dates before the cutoff
            // days back. Example: five rows for one branch, day and old date lose their three
            // earliest.
            return " DELETE FROM FFBranchOperatingHourArchives "+
                    " WHERE ID IN (" +
                        "select ID " +
                        " from(" +
                        "Select *, ROW_NUMBER() OVER(PARTITION BY BranchId, Day, CAST(StartTime AS DATE) ORDER BY Day, StartTime desc) as row_no " +
                        " from FFBranchOperatingHourArchives " +
                        " ) as x " +
                        " where row_no > 2 "+
                        " and CAST(StartTime AS DATE) < " + SQLService.GetSQLDateFromUTCDate(-days) + " " +
                    " ); ";
        }
    }
}
