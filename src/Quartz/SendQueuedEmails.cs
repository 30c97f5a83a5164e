/*
 * Email-only queue sender: it loads due NotSent entries, marks each as sending, sends it through
 * MessageSenderService and records the result. The per-entry flow matches MessageSenderJob's email
 * path. Its query selects only NotSent rows, so an entry left in SendingNow or Resending by an
 * interrupted run is not fetched again here.
 */
using Quartz;
using Scheduler.EnumModel;
using Scheduler.Helper;
using Scheduler.Model;
using Scheduler.Service;
using System;
using System.Collections.Generic;

namespace Scheduler.Quartz
{
    [DisallowConcurrentExecution]
    public class SendQueuedEmails : IJob
    {
        /// <summary>
        /// After five failed attempts an entry becomes Failed.
        /// </summary>
        private const int MaxRetryCount = 5;

        public async System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            if (!Utility.IsDebug())
                JobPerformService.PerformGeneralJob(() => { return SendQueuedEmail(); });
        }

        private ResponseVM SendQueuedEmail()
        {
            List<EmailQueueModel> emailQueueModels = GetUnsentEmailQueueModel();

            // Entries are handled one at a time in query order. A sender exception is caught per
            // entry, so the loop continues.
            emailQueueModels.ForEach(x =>
            {
                MarkedAsSending(x);
                ResponseVM response;
                try
                {
                    response = SendEmail(x);
                }
                catch (Exception ex)
                {
                    response = ResponseVM.CreateFail(ex.Message, ex);
                }
                CheckIfSent(x, response);
            });

            return ResponseVM.CreateSuccess();
        }

        private List<EmailQueueModel> GetUnsentEmailQueueModel()
        {
            // Removes the whole seconds of now, so 10:15:42.5 becomes 10:15:00.5 and anything due
            // later in that minute waits for the next run.
            Dictionary<string, object> dbStringParameter = new Dictionary<string, object>
            {
                { "@SendStatus", EmailSentStatusType.NotSent },
                { "@CurrentTime", DateTime.UtcNow.AddSeconds(-DateTime.UtcNow.Second) }
            };

            return SQLService.GetModelsFromRCCP<EmailQueueModel>("SendStatus = @SendStatus AND TimeToSend <= @CurrentTime", null, dbStringParameter);
        }

        private void MarkedAsSending(EmailQueueModel emailQueueEntry)
        {
            // Set to Resending after an earlier failure and to SendingNow otherwise. It is written
            // before the send, and only these two columns are updated.
            emailQueueEntry.SendStatus = emailQueueEntry.RetryCount > 0 ? EmailSentStatusType.Resending : EmailSentStatusType.SendingNow;
            emailQueueEntry.SentDateTime = DateTime.UtcNow;

            SQLService.UpdateModelInRCCP(emailQueueEntry, "ID = " + emailQueueEntry.ID,
                new List<string> { "SendStatus", "SentDateTime" });
        }

        private ResponseVM SendEmail(EmailQueueModel emailQueueEntry)
        {
            MailServerViewModel serverVM = MailServerViewModel.GetMailServerVM(emailQueueEntry.CompanyID);
            serverVM.SMTPFromDisplayName = emailQueueEntry.SenderName;
            MailViewModel messageVM = MailViewModel.GetMailVM(emailQueueEntry);
            return MessageSenderService.SendEmail(serverVM, messageVM);
        }

        private void CheckIfSent(EmailQueueModel emailQueueEntry, ResponseVM response)
        {
            if (response.IsSuccessful)
            {
                emailQueueEntry.SendStatus = EmailSentStatusType.Sent;
                emailQueueEntry.SentDateTime = DateTime.UtcNow;
            }
            else
            {
                emailQueueEntry.RetryCount++;
                // For example, RetryCount 4 failing becomes 5 and the entry is Failed. Lower
                // counts return to NotSent and are picked up by the next run.
                emailQueueEntry.SendStatus = emailQueueEntry.RetryCount >= MaxRetryCount ? EmailSentStatusType.Failed : EmailSentStatusType.NotSent;
                emailQueueEntry.LastEncounteredError = emailQueueEntry.LastEncounteredError.EmptyStringIfNull().AddStringIfNotNull(null, ",") + Utility.ToJsonString(new { response.ErrorMessage, response.ExceptionObj });
            }

            // Writes the four listed columns, keyed by the entry's ID.
            SQLService.UpdateModelInRCCP(emailQueueEntry, "ID = " + emailQueueEntry.ID, new List<string>
            { "SendStatus", "SentDateTime", "LastEncounteredError", "RetryCount" });
        }
    }
}
