/*
 * Quartz job that sends queued email and Telegram messages and records each outcome in the queue
 * table. SendQueuedMessages loads due entries, groups them by Discriminator and passes each group
 * to SendMessageQueueGroup with the matching sender function. Each entry is written twice: once as
 * sending before the attempt (MarkedAsSending) and once with its result afterwards (CheckIfSent).
 * Failed sends return to NotSent until their retry count reaches MaxRetryCount.
 */
using Quartz;
using Scheduler.EnumModel;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Service;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Scheduler.Quartz
{
    /// <summary>
    /// Quartz will not overlap runs of this job detail, so one run finishes its marking and sending
    /// before the next starts.
    /// </summary>
    [DisallowConcurrentExecution]
    public class MessageSenderJob : IJob
    {
        /// <summary>
        /// Cap on failed attempts: an entry at RetryCount 4 that fails again reaches 5 and becomes
        /// Failed.
        /// </summary>
        private const int MaxRetryCount = 5;

        public async System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            if (!Utility.IsDebug())
                JobPerformService.PerformGeneralJob(() => { return SendQueuedMessages(); });
        }

        private ResponseVM SendQueuedMessages()
        {
            var messageQueue = GetUnsentMessageQueue();
            var groupedMessageQueue = messageQueue.GroupBy(x => x.Discriminator);

            foreach (var singleDiscriminatorQueue in groupedMessageQueue)
            {
                // Discriminators that do not parse to MessageModelType, or that parse to a type
                // with no case below, are skipped. Those entries stay untouched and are fetched
                // again on every run.
                var discriminatorIsParsed = Enum.TryParse(singleDiscriminatorQueue.Key, out MessageModelType modelType);

                if (discriminatorIsParsed)
                {
                    switch (modelType)
                    {
                        case MessageModelType.EmailMessage:
                            SendMessageQueueGroup(singleDiscriminatorQueue, SendQueuedEmail);
                            break;
                        case MessageModelType.TelegramMessage:
                            SendMessageQueueGroup(singleDiscriminatorQueue, SendQueuedTelegram);
                            break;
                    }
                }
            }

            // Always reports success; failures of single entries are recorded only in their queue
            // rows.
            return ResponseVM.CreateSuccess();
        }

        /// <summary>
        /// Each entry is marked before sending, so a crash mid-send leaves it in SendingNow or
        /// Resending, which the query picks up again after an hour.
        /// </summary>
        private ResponseVM SendMessageQueueGroup(IEnumerable<MessageQueueModel> queuedMessages, Func<MessageQueueModel, ResponseVM> SenderFunction)
        {
            foreach (var queueEntry in queuedMessages)
            {
                MarkedAsSending(queueEntry);

                ResponseVM res;
                try
                {
                    // Any exception from the sender becomes a failed response, so one bad entry
                    // does not stop the rest of the group.
                    res = SenderFunction(queueEntry);
                }
                catch (Exception ex)
                {
                    res = ResponseVM.CreateFail(ex.Message, ex);
                }

                CheckIfSent(queueEntry, res);
            }

            return ResponseVM.CreateSuccess();
        }

        private ResponseVM SendQueuedEmail(MessageQueueModel emailQueueEntry)
        {
            MailServerViewModel serverVM = MailServerViewModel.GetMailServerVM(emailQueueEntry.CompanyID);
            // Reuses the company's mail server settings but overrides the display name with the
            // entry's sender name.
            serverVM.SMTPFromDisplayName = emailQueueEntry.SenderName;
            MailViewModel messageVM = MailViewModel.GetMailVM(emailQueueEntry);
            return MessageSenderService.SendEmail(serverVM, messageVM);
        }

        private ResponseVM SendQueuedTelegram(MessageQueueModel telegramQueueEntry)
        {
            var telegramMsg = TelegramViewModel.GetTelegramVM(telegramQueueEntry);
            return MessageSenderService.SendTelegram(telegramMsg);
        }

        private List<MessageQueueModel> GetUnsentMessageQueue()
        {
            // @CurrentTime and @OneHourAgo remove the whole seconds of now. For example,
            // 10:15:42.5 becomes 10:15:00.5, so an entry due at 10:15:30 waits for a later run.
            Dictionary<string, object> dbStringParameter = new Dictionary<string, object>
            {
                { "@SendStatus", EmailSentStatusType.NotSent },
                { "@CurrentTime", DateTime.UtcNow.AddSeconds(-DateTime.UtcNow.Second) },
                { "@Stuckstatus", EmailSentStatusType.SendingNow },
                { "@Resendingstatus", EmailSentStatusType.Resending },
                { "@OneHourAgo", DateTime.UtcNow.AddHours(-1).AddSeconds(-DateTime.UtcNow.Second) }
            };

            // Also fetches entries stuck in SendingNow or Resending whose send time is at least an
            // hour past, so they are retried.
            return SQLService.GetModelsFromRCCP<MessageQueueModel>("(SendStatus = @SendStatus AND TimeToSend <= @CurrentTime) OR ((SendStatus = @Stuckstatus OR SendStatus = @Resendingstatus) AND TimeToSend <= @OneHourAgo)", null, dbStringParameter);
        }

        private void MarkedAsSending(MessageQueueModel emailQueueEntry)
        {
            // An entry that has failed before is marked Resending and a first attempt is marked
            // SendingNow. Only the two listed columns are written.
            emailQueueEntry.SendStatus = emailQueueEntry.RetryCount > 0 ? EmailSentStatusType.Resending : EmailSentStatusType.SendingNow;
            emailQueueEntry.SentDateTime = DateTime.UtcNow;

            SQLService.UpdateModelInRCCP(emailQueueEntry, "ID = " + emailQueueEntry.ID,
                new List<string> { "SendStatus", "SentDateTime" });
        }

        private void CheckIfSent(MessageQueueModel queueEntry, ResponseVM response)
        {
            if (response.IsSuccessful)
            {
                queueEntry.SendStatus = EmailSentStatusType.Sent;
                queueEntry.SentDateTime = DateTime.UtcNow;
            }
            else
            {
                queueEntry.RetryCount++;
                // A first failure moves RetryCount from 0 to 1 and sets NotSent, so the next
                // due-query fetches the entry again. Reaching 5 sets Failed, a status the query
                // never selects.
                queueEntry.SendStatus = queueEntry.RetryCount >= MaxRetryCount ? EmailSentStatusType.Failed : EmailSentStatusType.NotSent;
                // Appends the JSON of the response's error message and exception to whatever error
                // text the entry already held.
                queueEntry.LastEncounteredError = queueEntry.LastEncounteredError.EmptyStringIfNull().AddStringIfNotNull(null, ",") + Utility.ToJsonString(new { response.ErrorMessage, response.ExceptionObj });
            }

            // Writes the four listed columns by ID. After a failure, SentDateTime keeps the time
            // set when the entry was marked.
            SQLService.UpdateModelInRCCP(queueEntry, "ID = " + queueEntry.ID, new List<string>
            { "SendStatus", "SentDateTime", "LastEncounteredError", "RetryCount" });
        }
    }
}
