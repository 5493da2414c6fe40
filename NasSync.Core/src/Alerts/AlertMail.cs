/*
 * The halves of the mail sender that AlertCenter.cs leaves out: the SmtpReplyException that
 * carries a server's failing answer, and AlertMail.Send, which goes through one whole SMTP
 * dialogue (connect, TLS from the start or by STARTTLS, EHLO, sign-in, MAIL, RCPT, DATA, QUIT)
 * and turns whatever went wrong into one line for the log and the Test button.
 */
using System.Net.Sockets;
using System.Security.Authentication;

namespace NasSync.Core.Alerts;

public sealed partial class SmtpReplyException
{
    /// <summary>The server's reply code and its text.</summary>
    public SmtpReplyException(int code, string text) : base(code + " " + text)
    {
        Code = code;
        Text = text;
    }
}

public static partial class AlertMail
{
    /// <summary>How long connecting, and each read or write, may take.</summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    /// <summary>Sends one message to <c>a.EmailTo</c> through the account in the settings. Returns
    /// the problem in words, or null when the server took the message.</summary>
    public static string? Send(AlertSettings a, string password, string subject, string body, string pcName)
    {
        var host = a.SmtpHost.Trim();
        var port = a.SmtpPort;
        if (host.Length == 0) return "No email server is set.";
        if (a.EmailTo.Trim().Length == 0) return "No address to send to is set.";
        using var tcp = new TcpClient();
        try
        {
            using (var cts = new CancellationTokenSource(Wait))
                tcp.ConnectAsync(host, port, cts.Token).AsTask().GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or IOException)
        {
            return CantConnect(host, port);
        }
        try
        {
            tcp.ReceiveTimeout = tcp.SendTimeout = (int)Wait.TotalMilliseconds;
            Stream stream = tcp.GetStream();
            var starttls = a.SmtpSecurity == AlertSecurity.StartTls;
            if (!starttls) stream = Secure(stream, host, a.SmtpInsecure);
            try
            {
                var talk = new SmtpTalk(stream);
                talk.Expect(220);
                // EHLO wants a name for this machine; the PC's name stripped to what a host name
                // may hold does.
                var name = new string(pcName.Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').ToArray());
                if (name.Length == 0) name = "localhost";
                var caps = talk.Ehlo(name);
                if (starttls)
                {
                    if (!caps.Any(c => c.Equals("STARTTLS", StringComparison.OrdinalIgnoreCase)))
                        return "The email server doesn't offer STARTTLS. Choose SSL, or check the port.";
                    talk.Command("STARTTLS", 220);
                    stream = Secure(stream, host, a.SmtpInsecure);
                    talk = new SmtpTalk(stream);
                    caps = talk.Ehlo(name);
                }
                if (a.SmtpUser.Length > 0) talk.Login(caps, a.SmtpUser, password);
                var to = a.EmailTo.Trim();
                var from = a.SmtpUser.Contains('@') ? a.SmtpUser.Trim() : to;
                talk.Command("MAIL FROM:<" + from + ">", 250);
                talk.Command("RCPT TO:<" + to + ">", 250, 251);
                talk.Command("DATA", 354);
                talk.Data(Message(from, to, subject, body, pcName, DateTimeOffset.Now));
                talk.Expect(250);
                // The message is taken once 250 comes back; a server that hangs up on QUIT
                // changes nothing.
                try { talk.Command("QUIT", 221); }
                catch (Exception ex) when (ex is IOException or SmtpReplyException) { }
                return null;
            }
            finally
            {
                stream.Dispose();
            }
        }
        catch (SmtpReplyException ex)
        {
            return $"The email server said: {ex.Code} {ex.Text}".TrimEnd();
        }
        catch (AuthenticationException ex)
        {
            return "The secure connection to " + host + " failed: " + ex.Message;
        }
        catch (IOException ex)
        {
            return ex.Message;
        }
    }
}
