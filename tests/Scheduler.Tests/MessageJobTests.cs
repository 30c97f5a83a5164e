/*
 * Drives the message sending jobs against StandIns. Rows are queued in MessageQueues or
 * EmailQueues, a job is fired, and each row's status and retry count are read back along with the
 * mails and chat messages StandIns kept. The constructor empties both queues and both settings
 * tables, writes the report.txt attachment and calls Forget, so Kept holds only this test's
 * traffic. A failure raises RetryCount and puts the row back to NotSent until the fifth failure
 * marks it Failed.
 */
using System;
using System.IO;
using System.Linq;
using Scheduler.EnumModel;
using Scheduler.Helper;
using Xunit;

namespace Scheduler.Tests
{
    public class MessageJobTests : IClassFixture<StandIns>
    {
        /// <summary>
        /// The chat sends are expected to accept this token, while the other token used below is
        /// rejected as Unauthorized.
        /// </summary>
        private const string BotToken = "123456789:AAStandInRccpBotToken_0123456789abcdef";
        private readonly StandIns standIns;

        public MessageJobTests(StandIns standIns)
        {
            this.standIns = standIns;
            standIns.SetServer(ControlPanelJobTests.OrdinaryServer);
            standIns.Sql("delete from MessageQueues");
            standIns.Sql("delete from EmailQueues");
            standIns.Sql("delete from CompanySettings");
            standIns.Sql("delete from SystemSettings");
            File.WriteAllText(Utility.RCCPRoot() + @"Fensatix\bin\report.txt", "the report");
            standIns.Forget();
        }

        /// <summary>
        /// Inserts one row with a fixed subject and content. TimeToSend defaults to five minutes
        /// ago so the row is due, and the status is stored as the enum's int value.
        /// </summary>
        private void QueueMessage(string discriminator, string from, string to, string cc = null, string bcc = null, string attachments = null,
            long retryCount = 0, EmailSentStatusType status = EmailSentStatusType.NotSent, DateTime? timeToSend = null, long? companyId = null)
        {
            standIns.Sql("insert into MessageQueues (Discriminator, FromSender, ToRecipient, Cc, Bcc, PathOfAttachments, Subject, Content, SenderName, TimeToSend, RetryCount, SendStatus, CompanyID) " +
                "values (@p0, @p1, @p2, @p3, @p4, @p5, 'Occupancy alert', 'Branch 1 is full', 'RCCP', @p6, @p7, @p8, @p9)",
                discriminator, from, to, cc, bcc, attachments, timeToSend ?? DateTime.UtcNow.AddMinutes(-5), retryCount, (int)status, companyId);
        }

        private string[] Statuses(string table)
        {
            // Renders each row as status name/RetryCount in ID order, for example Sent/0 or
            // NotSent/1.
            return standIns.Rows("select ID, SendStatus, RetryCount from " + table + " order by ID").Select(x => (EmailSentStatusType)(int)x["SendStatus"] + "/" + x["RetryCount"]).ToArray();
        }

        [Fact]
        public void MessageSenderJobSendsEmailsAndTelegramsAndRecordsEachOutcome()
        {
            // Addresses and attachments are separated with |. The third row's address is invalid
            // and the sixth row's token is rejected, so each of those fails once while the rest
            // send.
            QueueMessage("EmailMessage", null, "manager@acme.test");
            QueueMessage("EmailMessage", null, "owner@acme.test|deputy@acme.test", "cc@acme.test", "audit@acme.test", @"Fensatix\bin\report.txt|http://127.0.0.1:18080/files/sample-attachment.txt");
            QueueMessage("EmailMessage", null, "not an address");
            QueueMessage("TelegramMessage", BotToken, "1001|1002");
            QueueMessage("TelegramMessage", BotToken, "1003");
            QueueMessage("TelegramMessage", "987654321:UnknownToken", "1004");
            StandIns.Start();

            StandIns.Fire("MessageSenderJob");

            Assert.Equal(new[] { "Sent/0", "Sent/0", "NotSent/1", "Sent/0", "Sent/0", "NotSent/1" }, Statuses("MessageQueues"));
            var mails = standIns.Kept("mail");
            Assert.Equal(2, mails.Count);
            // Every To, Cc and Bcc address of the second email appears on one comma-separated
            // envelope line.
            Assert.Contains("X-Envelope-To: owner@acme.test, deputy@acme.test, cc@acme.test, audit@acme.test", mails[1]);
            Assert.Contains("report.txt", mails[1]);
            // Both a local path relative to RCCPRoot and an http URL are accepted as attachments.
            Assert.Contains("sample-attachment.txt", mails[1]);
            // The 1001|1002 row sends one message per chat id.
            Assert.Equal(new[] { "1001", "1002", "1003" }, standIns.Kept("telegram").Select(x => (string)Newtonsoft.Json.Linq.JObject.Parse(x)["ChatId"]));
            // The error text is stored on the row that failed.
            Assert.Contains("Unauthorized", (string)standIns.Rows("select LastEncounteredError from MessageQueues where ToRecipient = '1004'")[0]["LastEncounteredError"]);
        }

        [Fact]
        public void SendQueuedEmailsSendsTheEmailQueue()
        {
            // Only the owner row has cc, bcc and an attachment, and the third address is invalid.
            foreach (var to in new[] { "manager@acme.test", "owner@acme.test", "not an address" })
                standIns.Sql("insert into EmailQueues (ToEmail, CcEmail, BccEmail, PathOfAttachments, Subject, EmailContent, SenderName, TimeToSend) values (@p0, @p1, @p2, @p3, 'Report', 'See attached', 'RCCP', @p4)",
                    to, to == "owner@acme.test" ? "cc@acme.test" : null, to == "owner@acme.test" ? "audit@acme.test" : null, to == "owner@acme.test" ? @"Fensatix\bin\report.txt" : null, DateTime.UtcNow.AddMinutes(-1));
            StandIns.Start();

            StandIns.Fire("SendQueuedEmails");

            Assert.Equal(new[] { "Sent/0", "Sent/0", "NotSent/1" }, Statuses("EmailQueues"));
            var mails = standIns.Kept("mail");
            Assert.Equal(2, mails.Count);
            Assert.Contains("X-Envelope-To: owner@acme.test, cc@acme.test, audit@acme.test", mails[1]);
        }

        [Fact]
        public void MessageSenderJobSendsThroughACompanySmtpServerSetToSsl()
        {
            // Company 1's SMTP settings point at port 2526 with SSL and authentication on.
            standIns.Sql("insert into CompanySettings (CompanyId, SMTPUse, SMTPServer, SMTPPort, SMTPUseSSL, SMTPRequiredAuthentication, SMTPUsername, SMTPPassword, SMTPFrom) values (1, 1, '127.0.0.1', 2526, @p0, 1, 'acme-mailer', 'secret', 'alerts@acme.test')", (int)SSLType.SSL);
            QueueMessage("EmailMessage", null, "a@acme.test", companyId: 1);
            StandIns.Start();

            StandIns.Fire("MessageSenderJob");

            Assert.Equal(new[] { "Sent/0" }, Statuses("MessageQueues"));
            Assert.Contains("X-Envelope-To: a@acme.test", standIns.Kept("mail").Single());
        }

        [Fact]
        public void AFailingMessageGoesBackToNotSentUntilItsFifthFailure()
        {
            // Starting at 3 retries, the next failure gives NotSent/4 and the one after gives
            // Failed/5. A Failed row is not picked up again.
            QueueMessage("EmailMessage", null, "not an address", retryCount: 3);
            StandIns.Start();

            StandIns.Fire("MessageSenderJob");
            Assert.Equal(new[] { "NotSent/4" }, Statuses("MessageQueues"));
            StandIns.Fire("MessageSenderJob");
            Assert.Equal(new[] { "Failed/5" }, Statuses("MessageQueues"));
            StandIns.Fire("MessageSenderJob");
            Assert.Equal(new[] { "Failed/5" }, Statuses("MessageQueues"));
        }

        [Fact]
        public void AMessageStuckInSendingNowOrResendingIsPickedUpAfterAnHourAndNotBefore()
        {
            // A SendingNow row 90 minutes old counts as stuck and is sent, while a 30-minute-old
            // one is left alone. A Resending row past the hour is sent and keeps its RetryCount of
            // 1.
            QueueMessage("EmailMessage", null, "late@acme.test", status: EmailSentStatusType.SendingNow, timeToSend: DateTime.UtcNow.AddMinutes(-90));
            QueueMessage("EmailMessage", null, "recent@acme.test", status: EmailSentStatusType.SendingNow, timeToSend: DateTime.UtcNow.AddMinutes(-30));
            QueueMessage("EmailMessage", null, "retried@acme.test", retryCount: 1, status: EmailSentStatusType.Resending, timeToSend: DateTime.UtcNow.AddMinutes(-90));
            StandIns.Start();

            StandIns.Fire("MessageSenderJob");

            Assert.Equal(new[] { "Sent/0", "SendingNow/0", "Sent/1" }, Statuses("MessageQueues"));
        }

        [Fact]
        public void AGroupWhoseDiscriminatorIsNoMessageTypeStaysQueued()
        {
            // SmsMessage matches neither the email nor the chat discriminator, so the row is not
            // touched and is not even counted as a failure.
            QueueMessage("SmsMessage", null, "+6500000000");
            StandIns.Start();

            StandIns.Fire("MessageSenderJob");

            Assert.Equal(new[] { "NotSent/0" }, Statuses("MessageQueues"));
        }

        [Fact]
        public void TheSmtpSettingsFallBackFromTheCompanyToTheSystemSettingToTheConfig()
        {
            // Company 1 has its own SMTP settings but company 2 has none. Company 2 first falls
            // back to the configured sender, then, once SMTP_Config exists in SystemSettings, to
            // that setting's sender.
            standIns.Sql("insert into CompanySettings (CompanyId, SMTPUse, SMTPServer, SMTPPort, SMTPUseSSL, SMTPRequiredAuthentication, SMTPUsername, SMTPPassword, SMTPFrom) values (1, 1, '127.0.0.1', 2525, 0, 1, 'acme-mailer', 'secret', 'alerts@acme.test')");
            QueueMessage("EmailMessage", null, "a@acme.test", companyId: 1);
            StandIns.Start();
            StandIns.Fire("MessageSenderJob");
            QueueMessage("EmailMessage", null, "b@acme.test", companyId: 2);
            StandIns.Fire("MessageSenderJob");
            standIns.Sql("insert into SystemSettings (SettingName, SettingValue) values ('SMTP_Config', @p0)",
                "{\"SMTPUse\":true,\"SMTPServer\":\"127.0.0.1\",\"SMTPPort\":2525,\"SMTPUseSSL\":0,\"SMTPRequiredAuthentication\":false,\"SMTPFrom\":\"system@rccp.test\"}");
            QueueMessage("EmailMessage", null, "c@acme.test", companyId: 2);
            StandIns.Fire("MessageSenderJob");

            // Takes the first X-Envelope-From line of each mail, in send order.
            var senders = standIns.Kept("mail").Select(x => x.Split('\n').First(line => line.StartsWith("X-Envelope-From")).Trim()).ToArray();
            Assert.Equal(new[] { "X-Envelope-From: <alerts@acme.test>", "X-Envelope-From: <noreply@rccp.test>", "X-Envelope-From: <system@rccp.test>" }, senders);
        }
    }
}
