/*
 * Pairs an occupancy count with a numeric timestamp.
 */
namespace Scheduler.Model.OccupancyModel
{
    public class OccupancyWithTimestamp
    {
        public long Timestamp { get; set; }
        public int Occupancy { get; set; }
    }
}
