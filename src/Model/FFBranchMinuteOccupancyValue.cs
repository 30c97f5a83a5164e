/*
 * One minute's occupancy figures for a branch, tied to the FFBranchMinuteOccupancyValues table
 * through the database model interface.
 */
using Scheduler.Helper;
using System;

namespace Scheduler.Model
{
	public class FFBranchMinuteOccupancyValue : DatabaseModel.IDatabaseModelInterface
	{
		public string TableName => "FFBranchMinuteOccupancyValues";
		public Int64 ID { get; set; }
		public Int64 BranchId { get; set; }
		public DateTime ValueDateTime { get; set; }
		/// <summary>
		/// Calculated from ValueDateTime on every read, not stored, and separate from the
		/// ValueTimestamp property.
		/// </summary>
		public Int64 Timestamp => Utility.ConvertToTimestamp(ValueDateTime);
		public DateTime ValueTimestamp { get; set; }
		public string OperateStatus { get; set; }
		public int Occupancy { get; set; }
		public int PreCountOccupancy { get; set; }
		public int PLCountOccupancy { get; set; }
		public Boolean? IsAggregated { get; set; }
	}
}
