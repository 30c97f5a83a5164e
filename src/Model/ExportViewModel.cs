/*
 * Pairs a database column name with the heading shown for it in an export. Through ResponseVM it
 * also carries success, error and timing details, alongside ExportedPath. The factory methods
 * differ only in how the display name is chosen.
 */
using Scheduler.EnumModel;
using Scheduler.Helper;

namespace Scheduler.Model
{
    public class ExportViewModel : ResponseVM
    {
        public string DisplayColumnName { get; set; }
        public string DBColumnName { get; set; }
        public string ExportedPath { get; set; }

        public ExportViewModel()
        {

        }

        public ExportViewModel(string dbColumnName, string displayColumnName)
        {
            DisplayColumnName = displayColumnName;
            DBColumnName = dbColumnName;
        }

        public static ExportViewModel Create(string dbColumnName, string displayColumnName)
        {
            return new ExportViewModel(dbColumnName, displayColumnName);
        }

        public static ExportViewModel Create(string dbColumnName)
        {
            // The display heading is the raw column name, unchanged.
            return Create(dbColumnName, dbColumnName);
        }

        public static ExportViewModel CreateWithSpace(string dbColumnName)
        {   
            string displayColumnName = dbColumnName.AddSpaceInFrontCapital();
            return Create(dbColumnName, displayColumnName);
        }
    }
}
