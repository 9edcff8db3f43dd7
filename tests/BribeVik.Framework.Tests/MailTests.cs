/*
 * Checks that a failed outbound HTTP call sends one alert mail only when Exception:IsMail is true
 * and a sender address is set. SmtpListener is a minimal SMTP server on a loopback port chosen by
 * the OS. It answers commands with success, records the RCPT address and parses each DATA body
 * into a MimeMessage. A TestHttpServer returning 400 makes EchoClient fail, and the test then
 * polls the listener's queue for the mail.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MimeKit;

namespace BribeVik.Framework.Tests;

public class MailTests
{
    /// <summary>An SMTP listener on 127.0.0.1 that accepts every message and keeps it.</summary>
    private sealed class SmtpListener : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port, and Port reads the chosen one after Start.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

        public SmtpListener()
        {
            _listener.Start();
            // The loop serves one connection at a time until Stop ends the accept; the task is
            // discarded and never awaited.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    using var client = await _listener.AcceptTcpClientAsync();
                    await ServeAsync(client.GetStream());
                }
            });
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public ConcurrentQueue<(string Recipient, MimeMessage Message)> Messages { get; } = new();

        private async Task ServeAsync(NetworkStream stream)
        {
            using var reader = new StreamReader(stream, Encoding.ASCII);
            // SMTP replies need CRLF line endings, and AutoFlush sends each reply at once so the
            // client is not left waiting.
            await using var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            await writer.WriteLineAsync("220 test");
            string recipient = null;
            for (var line = await reader.ReadLineAsync(); line != null; line = await reader.ReadLineAsync())
            {
                var command = line.Split(' ')[0].ToUpperInvariant();
                // Keeps the address between the angle brackets; if several RCPT lines arrive, only
                // the last one is kept.
                if (command == "RCPT") recipient = line[(line.IndexOf('<') + 1)..line.IndexOf('>')];
                if (command == "QUIT") { await writer.WriteLineAsync("221 bye"); return; }
                // Every command other than QUIT and DATA gets a 250 reply, including the greeting,
                // MAIL and RCPT.
                if (command != "DATA") { await writer.WriteLineAsync("250 ok"); continue; }

                await writer.WriteLineAsync("354 go on");
                var data = new StringBuilder();
                // Reads up to the lone dot that ends DATA, restoring the CRLF endings that
                // ReadLineAsync strips before MimeKit parses the text.
                for (var text = await reader.ReadLineAsync(); text != "."; text = await reader.ReadLineAsync())
                {
                    data.Append(text).Append("\r\n");
                }

                Messages.Enqueue((recipient, MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(data.ToString())))));
                await writer.WriteLineAsync("250 queued");
            }
        }

        public void Dispose() => _listener.Stop();
    }

    [Theory]
    [InlineData("true", "alerts@example.com", 1)]
    [InlineData("false", "alerts@example.com", 0)]
    [InlineData("true", null, 0)]
    public async Task A_failed_outbound_call_mails_one_alert_when_mail_is_on_and_a_sender_is_set(string isMail, string from, int expected)
    {
        using var smtp = new SmtpListener();
        using var server = new TestHttpServer(_ => (400, "bad input"));
        TestSupport.ResetContainer();
        TestSupport.NoRequest();
        TestSupport.UseSettings(("Exception:IsMail", isMail), ("Exception:MailTo", "ops@example.com"), ("AppInfo:AppCode", "APP1"),
            ("Email:DefaultFromAddress", from), ("Email:Smtp:Host", "127.0.0.1"), ("Email:Smtp:Port", smtp.Port.ToString()),
            ("Email:Smtp:SecureSocketOption", "None"));

        await Assert.ThrowsAsync<EException>(() => new EchoClient { BaseUrl = server.BaseUrl }.EchoAsync("Ann"));
        // Polls up to 100 times, in 50 ms steps when a mail is expected and 5 ms steps when none
        // is, so the negative cases still wait briefly for a mail that should not arrive.
        for (var i = 0; i < 100 && smtp.Messages.IsEmpty; i++) await Task.Delay(expected == 0 ? 5 : 50);

        Assert.Equal(expected, smtp.Messages.Count);
        if (expected == 1)
        {
            var (recipient, message) = Assert.Single(smtp.Messages);
            Assert.Equal("ops@example.com", recipient);
            Assert.StartsWith("[出站调用异常] 应用编码：APP1 ", message.Subject);
            Assert.EndsWith("级别：Error", message.Subject);
            // The JSON request body that EchoAsync sent appears in the HTML body after the label.
            Assert.Contains("请求报文：<br />{\"name\":\"Ann\"}", message.HtmlBody);
        }
    }
}
