/*
 * Row shape for a stored routine: name, definition text, type.
 */
namespace Scheduler.Model
{
	public class DBStoredProcModel
	{
		public string Name { get; set; }
		public string Definition { get; set; }

		public string Type { get; set; }
	}
}
