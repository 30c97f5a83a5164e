namespace Scheduler.EnumModel
{
    /// <summary>
    /// Lifecycle of a queued e-mail.
    /// </summary>
    public enum EmailSentStatusType
    {
        NotSent,
        SendingNow,
        Sent,
        Resending,
        Failed
    }
}
