namespace Scheduler.EnumModel
{
    /// <summary>
    /// How often an automatic export runs; stored as an int in AutoExportSettings.Frequency.
    /// </summary>
    public enum ExportReportFrequencyEnum
    {
        Daily,
        Weekly,
        Hourly,
        Monthly
    }
}
