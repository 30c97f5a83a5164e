/*
 * Carries the list of scheduler ids in a report-generation result.
 */
using System.Collections.Generic;

namespace Scheduler.Model
{
    public class generateReportReturn
    {
        public List<long> schedulerID { get; set; }
    }
}
