/*
 * Holds one row of the NotificationTriggers table as settable properties; the nullable ids may be
 * absent, and TableName supplies the table name that IDatabaseModelInterface requires.
 */
using System;

namespace Scheduler.DatabaseModel
{
    public class NotificationTriggerModel : IDatabaseModelInterface
    {
        public long Id { get; set; }
        public string Output { get; set; }
        public int Threshold { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public string Type { get; set; }
        public long? CompanyId { get; set; }
        public int Level { get; set; }
        public long? LevelId { get; set; }
        public DateTime CreatedDateTime { get; set; }
        public DateTime UpdatedDateTime { get; set; }
        public long? NotificationSettingsId { get; set; }
        /// <summary>
        /// Expression-bodied, so it is read-only and every instance reports the same table.
        /// </summary>
        public string TableName => "NotificationTriggers";
    }
}
