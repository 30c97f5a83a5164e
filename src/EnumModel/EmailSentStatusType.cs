namespace Scheduler.EnumModel
{
    /// <summary>
    /// Lifecycle of a queued e-mail; the spelling Unsend is part of the enum name.
    /// </summary>
    public enum EmailSentStatusType
    {
        Unsend,
        Sending,
        Sent,
        Retrying,
        Failed
    }
}
