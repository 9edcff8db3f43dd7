/*
 * Builds a MIME message from the arguments and sends it over one SMTP connection per call, reading
 * the sender, server and credentials from EAppSetting.Email. The sender address is checked before
 * any connection opens, and GetSecureSocketOptions picks the TLS mode.
 */
using System.Net;
using BribeVik.Framework.Config;
using BribeVik.Framework.Dependency;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using MimeKit.Text;

namespace BribeVik.Framework.Net.Mail
{
    /// <summary>
    /// 经 SMTP（MailKit）发送邮件，发件人与服务器读取 Email:* 配置。
    /// </summary>
    public class SmtpEmailSender : IEmailSender, ITransientDependency
    {
        /// <inheritdoc />
        public void Send(string to, string subject, string body, bool isBodyHtml)
        {
            if (string.IsNullOrWhiteSpace(EAppSetting.Email.DefaultFromAddress))
            {
                throw new EException("未配置默认发件人地址 Email:DefaultFromAddress，无法发送邮件。");
            }

            var message = new MimeMessage();
            message.From.Add(new MailboxAddress(EAppSetting.Email.DefaultFromDisplayName, EAppSetting.Email.DefaultFromAddress));
            // Recipients are comma-separated, and blank entries are trimmed and dropped, so "a,
            // ,b" gives a and b. An invalid address makes Parse throw before any connection is
            // made.
            foreach (var address in to.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                message.To.Add(MailboxAddress.Parse(address));
            }

            message.Subject = subject;
            message.Body = new TextPart(isBodyHtml ? TextFormat.Html : TextFormat.Plain) { Text = body };

            // The using declaration disposes the client even when Connect, Authenticate or Send
            // throws.
            using var client = new SmtpClient();
            client.Connect(EAppSetting.Email.Smtp.Host, EAppSetting.Email.Smtp.Port, GetSecureSocketOptions());
            // A configured user name wins over default credentials. With neither set, the message
            // is sent without authenticating.
            if (!string.IsNullOrEmpty(EAppSetting.Email.Smtp.UserName))
            {
                client.Authenticate(new NetworkCredential(EAppSetting.Email.Smtp.UserName, EAppSetting.Email.Smtp.Password, EAppSetting.Email.Smtp.Domain));
            }
            else if (EAppSetting.Email.Smtp.UseDefaultCredentials)
            {
                client.Authenticate(CredentialCache.DefaultNetworkCredentials);
            }

            client.Send(message);
            client.Disconnect(true);
        }

        /// <summary>
        /// Email:Smtp:SecureSocketOption 指定的 TLS 模式；留空时启用 SSL 则 SslOnConnect，否则 Auto。
        /// </summary>
        private static SecureSocketOptions GetSecureSocketOptions()
        {
            var option = EAppSetting.Email.Smtp.SecureSocketOption;
            if (!string.IsNullOrWhiteSpace(option))
            {
                // Takes a case-insensitive name such as starttls; an unknown name makes Enum.Parse
                // throw ArgumentException.
                return Enum.Parse<SecureSocketOptions>(option, true);
            }

            // EnableSsl gives TLS from the first byte, as is common on port 465. Otherwise Auto
            // lets MailKit choose based on the port.
            return EAppSetting.Email.Smtp.EnableSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.Auto;
        }
    }
}
