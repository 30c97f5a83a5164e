// Stand-in for the SMTP server (MailServer/MailPort, or the SMTP settings rows pointing here): EHLO/HELO,
// AUTH LOGIN/PLAIN (any credentials accepted), MAIL FROM, RCPT TO (501 for a recipient that is not an
// e-mail address), DATA with dot-unstuffing, RSET, NOOP, STARTTLS, QUIT. SMTP over TLS from connect (the
// SSL setting, port 465 servers) is served on the next port, MailPort + 1 (2526 with the stand-in
// Web.config). Both kinds of TLS use a certificate for 127.0.0.1 from the stand-in's authority
// (Certificates.cs). Each message is kept as mail/<yyyyMMddHHmmssfff>-<n>.eml, preceded by
// X-Envelope-From, X-Envelope-To and X-Auth-User.
using System.Net.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace HttpStandIn;

static class Smtp
{
    static readonly Regex Address = new(@"^[^@\s<>(),;:""]+@[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)*$");

    /// <summary>The address inside "FROM:&lt;a@b&gt; SIZE=1" or "TO: a@b", or null when the prefix is missing.</summary>
    static string Path(string arg, string prefix)
    {
        if (!arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
        string rest = arg[prefix.Length..].Trim();
        if (rest.StartsWith('<')) return rest.IndexOf('>') is int end && end > 0 ? rest[1..end] : null;
        return rest.Split(' ')[0];
    }

    static string Base64(string text)
    {
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(text.Trim())); } catch { return null; }
    }

    /// <summary>SMTP over TLS from connect.</summary>
    public static async Task ServeTls(Stream stream) => await Serve(await Tls(stream), true);

    static async Task<Stream> Tls(Stream stream)
    {
        var ssl = new SslStream(stream, false);
        await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = Certificates.For("127.0.0.1") });
        return ssl;
    }

    public static async Task Serve(Stream stream) => await Serve(stream, false);

    /// <summary>A session; after STARTTLS it goes on over TLS without a new greeting.</summary>
    static async Task Serve(Stream stream, bool tls, bool greet = true)
    {
        var reader = new Reader(stream);
        async Task Say(string line) => await stream.WriteAsync(Encoding.ASCII.GetBytes(line + "\r\n"));
        string from = null, user = null;
        var recipients = new List<string>();
        if (greet) await Say("220 rccp-standin ESMTP ready");
        for (string line; (line = await reader.ReadLine()) != null;)
        {
            int space = line.IndexOf(' ');
            string verb = (space < 0 ? line : line[..space]).ToUpperInvariant(), arg = space < 0 ? "" : line[(space + 1)..].Trim();
            switch (verb)
            {
                case "EHLO":
                    await Say("250-rccp-standin greets " + arg);
                    await Say("250-8BITMIME");
                    await Say("250-SIZE 104857600");
                    if (!tls) await Say("250-STARTTLS");
                    await Say("250 AUTH LOGIN PLAIN");
                    break;
                case "HELO":
                    await Say("250 rccp-standin greets " + arg);
                    break;
                case "AUTH":
                    var words = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    string mechanism = words.FirstOrDefault()?.ToUpperInvariant();
                    if (mechanism == "PLAIN")
                    {
                        if (words.Length < 2) await Say("334 ");
                        string plain = Base64(words.Length > 1 ? words[1] : await reader.ReadLine() ?? "");
                        user = plain?.Split('\0').Skip(1).FirstOrDefault();
                    }
                    else if (mechanism == "LOGIN")
                    {
                        if (words.Length < 2) await Say("334 VXNlcm5hbWU6");
                        user = Base64(words.Length > 1 ? words[1] : await reader.ReadLine() ?? "");
                        await Say("334 UGFzc3dvcmQ6");
                        await reader.ReadLine();
                    }
                    else { await Say("504 5.5.4 Unrecognized authentication type"); break; }
                    await Say(user == null ? "501 5.5.2 Cannot decode the credentials" : "235 2.7.0 Authentication successful");
                    break;
                case "MAIL":
                    from = Path(arg, "FROM:");
                    recipients.Clear();
                    await Say(from == null ? "501 5.5.4 Syntax: MAIL FROM:<address>" : "250 2.1.0 Ok");
                    break;
                case "RCPT":
                    string to = Path(arg, "TO:");
                    if (from == null) await Say("503 5.5.1 Need MAIL first");
                    else if (to == null || !Address.IsMatch(to)) await Say("501 5.1.3 Bad recipient address syntax");
                    else { recipients.Add(to); await Say("250 2.1.5 Ok"); }
                    break;
                case "DATA":
                    if (recipients.Count == 0) { await Say("503 5.5.1 Need RCPT first"); break; }
                    await Say("354 End data with <CR><LF>.<CR><LF>");
                    var message = new StringBuilder();
                    message.Append($"X-Envelope-From: <{from}>\r\nX-Envelope-To: {string.Join(", ", recipients)}\r\n");
                    if (user != null) message.Append($"X-Auth-User: {user}\r\n");
                    for (string data; (data = await reader.ReadLine()) != ".";)
                    {
                        if (data == null) return;
                        message.Append(data.StartsWith('.') ? data[1..] : data).Append("\r\n");
                    }
                    string file = Recorder.NewFile("mail", ".eml");
                    await File.WriteAllBytesAsync(file, Encoding.Latin1.GetBytes(message.ToString()));
                    from = null;
                    recipients.Clear();
                    await Say("250 2.0.0 Ok: queued as " + System.IO.Path.GetFileNameWithoutExtension(file));
                    break;
                case "RSET":
                    from = null;
                    recipients.Clear();
                    await Say("250 2.0.0 Ok");
                    break;
                case "NOOP":
                    await Say("250 2.0.0 Ok");
                    break;
                case "STARTTLS":
                    if (tls) { await Say("503 5.5.1 TLS already active"); break; }
                    await Say("220 2.0.0 Ready to start TLS");
                    await Serve(await Tls(stream), true, false);
                    return;
                case "QUIT":
                    await Say("221 2.0.0 Bye");
                    return;
                default:
                    await Say("502 5.5.2 Command not implemented");
                    break;
            }
        }
    }
}
