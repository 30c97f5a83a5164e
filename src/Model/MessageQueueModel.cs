/*
 * Holds one row of the MessageQueues table, which feeds both mail and Telegram:
 * MailViewModel.GetMailVM and TelegramViewModel.GetTelegramVM each build from it. Recipient, Cc,
 * Bcc and attachment fields hold values joined by '|'. For Telegram, FromSender carries the bot
 * token and ToRecipient the chat ids.
 */
using Scheduler.DatabaseModel;
using System;
using Scheduler.EnumModel;

namespace Scheduler.Model
{
    public class MessageQueueModel : IDatabaseModelInterface
    {
        public string TableName => "MessageQueues";
        public long ID { get; set; }
        public string Content { get; set; }
        public string FromSender { get; set; }
        public string ToRecipient { get; set; }
        public string Source { get; set; }
        public DateTime TimeToSend { get; set; }
        public long RetryCount { get; set; }
        public DateTime? SentDateTime { get; set; }
        public EmailSentStatusType SendStatus { get; set; }
        public string LastEncounteredError { get; set; }
        public string PathOfAttachments { get; set; }
        public long? CompanyID { get; set; } 
        public string Discriminator { get; set; } 
        public string Subject { get; set; } 
        public string Cc { get; set; }
        public string Bcc { get; set; }
        public string RecipientName { get; set; } 
        public string SenderName { get; set; } 
    }
}
