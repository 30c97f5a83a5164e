/*
 * A queued work item of some type and purpose, with completion and disabled flags, timestamps and
 * free-text extra information.
 */
using System;

namespace Scheduler.Model
{
	public class PulsarItem
	{
		public long RowId { get; set; }
		public int PurposeType { get; set; }
		public bool IsCompleted { get; set; }
		public int Type { get; set; }
		public long TypeId { get; set; }
		public DateTime CreationDateTime { get; set; }
		public DateTime? UpdatedDateTime { get; set; }
		public bool IsDisabled { get; set; }
		public string ExtraInformation { get; set; }
	}
}
