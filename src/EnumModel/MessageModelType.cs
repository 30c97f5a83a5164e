/*
 * Lists the message kinds a model can be; EmailMessage is 0, the default value.
 */
namespace Scheduler.EnumModel
{
    public enum MessageModelType
    {
        EmailMessage,
        TelegramMessage
    }
}
