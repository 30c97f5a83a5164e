/*
 * Turns queued message rows into mail and Telegram view models, and resolves which SMTP server
 * settings apply. GetMailVM splits each '|'-joined address or attachment field into a list, and
 * gives an empty list when the field is null or empty. GetMailServerVM tries company settings
 * first, then a system setting, then values from configuration. It then fills a missing From
 * address from the user name. GetTelegramVM reads chat ids, text and bot token from a
 * MessageQueueModel.
 */
using Scheduler.DatabaseModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Xml.Serialization;
using Scheduler.Helper;
using System.Data.SqlClient;
using Telegram.Bot.Types;
using Telegram.Bot;
using Scheduler.Service;
using Scheduler.EnumModel;

namespace Scheduler.Model
{
    public class MailViewModel
    {
        public string DisplayName { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<string> To { get; set; }
        public List<string> Cc { get; set; }
        public List<string> Bcc { get; set; }
        public List<string> Attachments { get; set; }
        public string SenderName { get; set; }
        public AlternateView AlternateView { get; set; }

        public static MailViewModel GetMailVM(EmailQueueModel emailQueueEntry)
        {
            MailViewModel mailViewModel = new MailViewModel();
            mailViewModel.DisplayName = emailQueueEntry.SenderName;
            mailViewModel.Subject = emailQueueEntry.Subject;
            mailViewModel.Body = emailQueueEntry.EmailContent;
            mailViewModel.To = emailQueueEntry.ToEmail.IsNullOrEmpty() ? new List<string>() : emailQueueEntry.ToEmail.Split('|').ToList();
            mailViewModel.Cc = emailQueueEntry.CcEmail.IsNullOrEmpty() ? new List<string>() : emailQueueEntry.CcEmail.Split('|').ToList();
            mailViewModel.Bcc = emailQueueEntry.BccEmail.IsNullOrEmpty() ? new List<string>() : emailQueueEntry.BccEmail.Split('|').ToList();
            // Paths starting with "http" in any letter case are kept as links. Any other path is
            // prefixed with Utility.RCCPRoot(), so "docs/a.pdf" becomes RCCPRoot() followed by
            // "docs/a.pdf".
            mailViewModel.Attachments = emailQueueEntry.PathOfAttachments.IsNullOrEmpty() ? new List<string>() : emailQueueEntry.PathOfAttachments.Split('|').Select(path => path.ToLower().StartsWith("http") ? path : Utility.RCCPRoot() + path).ToList();
            return mailViewModel;
        }

        /// <summary>
        /// Same mapping as the EmailQueueModel overload, but it reads Content for the body and
        /// ToRecipient for the To list.
        /// </summary>
        public static MailViewModel GetMailVM(MessageQueueModel emailQueueEntry)
        {
            MailViewModel mailViewModel = new MailViewModel();
            mailViewModel.DisplayName = emailQueueEntry.SenderName;
            mailViewModel.Subject = emailQueueEntry.Subject;
            mailViewModel.Body = emailQueueEntry.Content;
            mailViewModel.To = emailQueueEntry.ToRecipient.IsNullOrEmpty() ? new List<string>() : emailQueueEntry.ToRecipient.Split('|').ToList();
            mailViewModel.Cc = emailQueueEntry.Cc.IsNullOrEmpty() ? new List<string>() : emailQueueEntry.Cc.Split('|').ToList();
            mailViewModel.Bcc = emailQueueEntry.Bcc.IsNullOrEmpty() ? new List<string>() : emailQueueEntry.Bcc.Split('|').ToList();
            mailViewModel.Attachments = emailQueueEntry.PathOfAttachments.IsNullOrEmpty() ? new List<string>() : emailQueueEntry.PathOfAttachments.Split('|').Select(path => path.ToLower().StartsWith("http") ? path : Utility.RCCPRoot() + path).ToList();
            return mailViewModel;
        }
    }

    public class MailServerViewModel
    {
        public bool SMTPUse { get; set; }

        public string SMTPServer { get; set; }

        public int SMTPPort { get; set; }

        public SSLType SMTPUseSSL { get; set; }

        public bool SMTPRequiredAuthentication { get; set; }

        public string SMTPUsername { get; set; }
        public string SMTPPassword { get; set; }
        public string SMTPFromDisplayName { get; set; }
        public string SMTPFrom { get; set; }

        public static MailServerViewModel GetMailServerVM(long? CompanyID)
        {
            MailServerViewModel mailServerViewModel = null;

            // Company settings are looked up only when an id is given. The filter admits only rows
            // with SMTPUse set, so a matching row always passes the later SMTPUse check.
            if (CompanyID != null)
            {
                mailServerViewModel = SQLService.GetModelFromRCCP<MailServerViewModel>("CompanySettings", null, "SMTPUse = 1 AND CompanyId = " + CompanyID);
            }
            if (mailServerViewModel == null)
            {
                mailServerViewModel = SQLService.GetSystemSetting<MailServerViewModel>("SMTP_Config");
            }
            // Reached when no company row matched and the SMTP_Config system setting is missing or
            // has SMTPUse off. The object built here comes wholly from configuration, with SSL off
            // and authentication on.
            if (mailServerViewModel == null || !mailServerViewModel.SMTPUse)
            {
                mailServerViewModel = new MailServerViewModel() { 
                    SMTPServer = Utility.GetRCCPConfig("MailServer"),
                    SMTPPort = Convert.ToInt16(Utility.GetRCCPConfig("MailPort")),
                    SMTPUseSSL = SSLType.None,
                    SMTPRequiredAuthentication = true,
                    SMTPUsername = Utility.GetRCCPConfig("MailAddress"),
                    SMTPPassword = Utility.GetRCCPConfig("MailPassword"),
                    SMTPFrom = Utility.GetRCCPConfig("MailFrom"),
                };
            }

            // Runs after every branch and passes SMTPUsername to DefaultStringIfNullOrEmpty as the
            // fallback for SMTPFrom.
            mailServerViewModel.SMTPFrom = mailServerViewModel.SMTPFrom.DefaultStringIfNullOrEmpty(mailServerViewModel.SMTPUsername);
            return mailServerViewModel;
        }
    }

    public class TelegramViewModel
    {
        public List<string> ChatIds { get; set; }
        public string Message { get; set; }
        public string BotToken { get; set; }

        public static TelegramViewModel GetTelegramVM(MessageQueueModel telegramQueueEntry)
        {
            TelegramViewModel telegramViewModel = new TelegramViewModel();
            // ToRecipient must be non-null here, since unlike the mail mapping it is split without
            // a null or empty check.
            telegramViewModel.ChatIds =  telegramQueueEntry.ToRecipient.Split('|').ToList();
            telegramViewModel.Message = telegramQueueEntry.Content;
            // The bot token comes from the row's FromSender column.
            telegramViewModel.BotToken = telegramQueueEntry.FromSender;
            return telegramViewModel;
        }
    }
}
