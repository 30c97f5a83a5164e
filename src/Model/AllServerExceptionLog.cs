/*
 * Record of an exception logged for a server and method: its type, first and last occurrence
 * times, and a count.
 */
using System;

namespace Scheduler.Model
{
	public class AllServerExceptionLog
	{
		public Int64 ID { get; set; }
		public string ServerGUID { get; set; }

		public string Method { get; set; }
		public string ExceptionType { get; set; }
		public DateTime OccuredDateTime { get; set; }
		public DateTime LastOccuredDateTime { get; set; }
		public int ErrorCount { get; set; }
	}
}
