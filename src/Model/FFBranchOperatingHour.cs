/*
 * One weekday's opening and closing times for a branch, or a flag marking it a day off.
 */
using System;

namespace Scheduler.Model
{
	public class FFBranchOperatingHour
	{
		public Int64 ID { get; set; }
		public DateTime StartTime { get; set; }
		public DateTime EndTime { get; set; }
		public int Day { get; set; }
		public Boolean isDayOff { get; set; }
		public Int64 BranchId { get; set; }
	}
}
