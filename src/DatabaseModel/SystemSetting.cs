/*
 * Defines two setting shapes. SystemSetting maps a name and value row of the SystemSettings table,
 * and HouseCleaningSetting pairs an enabled flag with a list of URLs.
 */
using System.Collections.Generic;

namespace Scheduler.DatabaseModel
{
    public class SystemSetting : IDatabaseModelInterface
    {
        public string TableName => "SystemSettings";
        public long ID { get; set; }
        public string SettingName { get; set; }
        public string SettingValue { get; set; }
    }

    public class HouseCleaningSetting
    {
        public bool IsEnabled { get; set; }

        public List<string> HouseCleaningUrlList { get; set; }
    }
}
