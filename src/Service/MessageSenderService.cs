/*
 * Delivers one queued message per call and reports the outcome as a ResponseVM instead of
 * throwing. SendEmail assembles a System.Net.Mail message, converts it with MimeKit and sends it
 * through a MailKit SMTP client. SendTelegram posts the text to each chat through the bot API,
 * over an HttpClient that uses the configured proxy.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using MailKit.Security;
using MimeKit;
using Scheduler.EnumModel;
using Scheduler.Helper;
using Scheduler.Model;
using Telegram.Bot;

namespace Scheduler.Service
{
    /// <summary>
    /// Sends the queued messages: e-mail over SMTP and Telegram messages through the bot API.
    /// </summary>
    public class MessageSenderService
    {
        public static ResponseVM SendEmail(MailServerViewModel server, MailViewModel mail)
        {
            try
            {
                using (var message = new MailMessage())
                using (var client = new MailKit.Net.Smtp.SmtpClient())
                // Mono's MailMessage leaves its attachments, and so their files, open.
                using (message.Attachments)
                {
                    message.From = new MailAddress(server.SMTPFrom, server.SMTPFromDisplayName);
                    // Each address string is parsed on Add. One that does not parse throws, and
                    // the catch turns that into a failed response.
                    mail.To.ForEach(address => message.To.Add(address));
                    mail.Cc.ForEach(address => message.CC.Add(address));
                    mail.Bcc.ForEach(address => message.Bcc.Add(address));
                    message.Subject = mail.Subject;
                    message.Body = mail.Body;
                    // The body is always marked as HTML.
                    message.IsBodyHtml = true;
                    if (mail.AlternateView != null)
                        message.AlternateViews.Add(mail.AlternateView);
                    foreach (var attachment in mail.Attachments)
                    {
                        // A URL is downloaded first; any other path is attached as it is.
                        var path = attachment;
                        if (attachment.ToLower().StartsWith("http"))
                        {
                            // On success, the local path of the downloaded file is carried in
                            // ErrorMessage. A failed download is returned at once, before any SMTP
                            // connection is opened, so nothing is sent.
                            var download = Utility.DownloadFileIfExists(attachment);
                            if (!download.IsSuccessful)
                                return download;
                            path = download.ErrorMessage;
                        }
                        message.Attachments.Add(new Attachment(path));
                    }

                    // SSL is TLS from connect (port 465 servers), TLS is STARTTLS, Auto lets MailKit choose.
                    var security = server.SMTPUseSSL == SSLType.SSL ? SecureSocketOptions.SslOnConnect
                        : server.SMTPUseSSL == SSLType.TLS ? SecureSocketOptions.StartTls
                        : server.SMTPUseSSL == SSLType.Auto ? SecureSocketOptions.Auto : SecureSocketOptions.None;
                    // The message is fully built before connecting, so an attachment problem never
                    // opens a connection. Credentials are sent only when the server requires
                    // authentication.
                    client.Connect(server.SMTPServer, server.SMTPPort, security);
                    if (server.SMTPRequiredAuthentication)
                        client.Authenticate(new NetworkCredential(server.SMTPUsername, server.SMTPPassword));
                    using (var mime = MimeMessage.CreateFromMailMessage(message))
                        client.Send(mime);
                    // Passing true sends QUIT before closing the connection.
                    client.Disconnect(true);
                }
                return ResponseVM.CreateSuccess();
            }
            catch (Exception ex)
            {
                return ResponseVM.CreateFail(ex);
            }
        }

        public static ResponseVM SendTelegram(TelegramViewModel telegram)
        {
            try
            {
                // GetProxyServer gives null when the proxy is disabled, and the handler then falls
                // back to its default proxy handling.
                using (var httpClient = new HttpClient(new HttpClientHandler { Proxy = RCMService.GetProxyServer() }))
                {
                    var bot = new TelegramBotClient(telegram.BotToken, httpClient);
                    // Chats are sent to one at a time, blocking on each. A failure ends the loop,
                    // so earlier chats already have the message, later ones never get it, and the
                    // whole call reports failure.
                    foreach (var chatId in telegram.ChatIds)
                        bot.SendMessage(chatId, telegram.Message).GetAwaiter().GetResult();
                }
                return ResponseVM.CreateSuccess();
            }
            catch (Exception ex)
            {
                return ResponseVM.CreateFail(ex);
            }
        }
    }
}
