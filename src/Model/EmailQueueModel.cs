/*
 * Holds one row of the EmailQueues table: an email waiting to be sent, plus its send state.
 * ToEmail, CcEmail, BccEmail and PathOfAttachments each pack several values joined by '|', which
 * MailViewModel.GetMailVM splits apart. RetryCount, SentDateTime, SendStatus and
 * LastEncounteredError hold the state of sending.
 */
using Scheduler.DatabaseModel;
using System;
using Scheduler.EnumModel;

namespace Scheduler.Model
{
    public class EmailQueueModel : IDatabaseModelInterface
    {
        public string TableName => "EmailQueues";
        public long ID { get; set; }
        public string Subject { get; set; }
        public string EmailContent { get; set; }
        public string FromEmail { get; set; }
        public string ToEmail { get; set; }
        public string CcEmail { get; set; }
        public string BccEmail { get; set; }
        public DateTime TimeToSend { get; set; }
        public string SenderName { get; set; }
        public string RecipientName { get; set; }
        public long RetryCount { get; set; }
        public DateTime? SentDateTime { get; set; }
        public EmailSentStatusType SendStatus { get; set; }
        public string LastEncounteredError { get; set; }
        public string PathOfAttachments { get; set; }
        public long? CompanyID { get; set; }
    }
}
