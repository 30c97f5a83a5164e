/*
 * Maps one FFCameraHourlyValues row, the in and out counts for a camera at a given hour plus a
 * timestamp. The class is internal by default.
 */
using System;

namespace Scheduler.DatabaseModel
{
    class FFCameraHourlyValue : IDatabaseModelInterface
    {
        public string TableName => "FFCameraHourlyValues";
        public DateTime ValueDateTime { get; set; }
        public DateTime ValueTimestamp { get; set; }
        public long CameraId { get; set; }
        public int ValueIn { get; set; }
        public int ValueOut { get; set; }
    }
}
