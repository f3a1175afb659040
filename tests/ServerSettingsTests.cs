// The hosted send with the management server's SMTP settings (stand-in: files under <galaxy>/Server/).
using System;
using System.Linq;
using System.Text;
using AppMsg;
using Xunit;

namespace SmtpManager.Tests
{
    /// <summary>
    /// Every test here sets GALAXY_DIRECTORY, so the whole class runs in the Environment
    /// collection.
    /// </summary>
    [Collection("Environment")]
    public class ServerSettingsTests
    {
        /// <summary>
        /// SMTPInfo XML as the code reads it from Server/GetSMTPInfoReq.xml. extra is inserted
        /// inside the element.
        /// </summary>
        private static string Settings(int port, string extra = "") =>
            $"<SMTPInfo><smtpServer>127.0.0.1</smtpServer><smtpPort>{port}</smtpPort>{extra}</SMTPInfo>";

        /// <summary>
        /// Sender reply written to GetSenderForRecipientsReq.xml. It supplies the From and Reply-To
        /// the mail is expected to use.
        /// </summary>
        private const string Sender = "<EmailInfo><fromEmail><emailAddress>reports@server.example</emailAddress></fromEmail>" +
            "<replyTo><emailAddress>helpdesk@server.example</emailAddress></replyTo></EmailInfo>";

        // The stand-in's encrypted form of a password (base64 of its text), as the bytes of userInfo.password.
        private static byte[] Encrypted(string password) => Encoding.UTF8.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(password)));

        /// <summary>
        /// A request with smtpInfo set to null, which is expected to make the code fetch the
        /// server's settings. Port 0 is never contacted.
        /// </summary>
        private static SendMailInfo WithoutSmtpInfo()
        {
            SendMailInfo info = Mail.To(0, "alice@example.com");
            info.smtpInfo = null;
            return info;
        }

        [Theory]
        [InlineData(false, "By SMTPClient: Email sent successfully.")]
        [InlineData(true, "By Chilkat: Email sent successfully.")]
        public void SendSMTPMail_NoSmtpInfo_SendsWithTheServersSettingsAndSender(bool startTLS, string sent)
        {
            using SmtpPeer peer = new SmtpPeer(startTLS ? SmtpPeer.Certificate : null);
            using EnvironmentScope environment = new EnvironmentScope();
            // The second row adds startTLS, so the send takes the path whose message has the other
            // prefix.
            environment.Galaxy(("GetSMTPInfoReq.xml", Settings(peer.Port, startTLS ? "<startTLS>true</startTLS>" : "")), ("GetSenderForRecipientsReq.xml", Sender));
            environment.Set("DEBUG_LEVEL", "10");
            System.IO.StringWriter log = environment.CaptureErrors();
            SendMailInfo info = WithoutSmtpInfo();
            info.emailInfo.ccEmail = Mail.Addresses("bob@example.com");
            info.emailInfo.bccEmail = Mail.Addresses("carol@example.com");

            Assert.Equal((0, sent), Mail.Send(info));

            Received mail = peer.Single();
            Assert.Equal("reports@server.example", mail.From);
            Assert.Equal("helpdesk@server.example", mail.Message.ReplyTo.Mailboxes.Single().Address);
            // The envelope count of three covers the To, Cc and Bcc addresses.
            Assert.Equal(3, mail.To.Count);
            // The code is expected to fill info.smtpInfo in place, including a timeout of 30000
            // that the settings file does not give.
            Assert.Equal(30000, info.smtpInfo.timeout);
            // At debug level 10, the sender lookup is expected to list To, Cc and Bcc addresses
            // joined by commas, in that order.
            Assert.Contains("<recipientEmailAddresses>alice@example.com,bob@example.com,carol@example.com</recipientEmailAddresses>", log.ToString());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SendSMTPMail_UseAuthentication_LogsInWithTheDecryptedPassword(bool smtpInfoGiven)
        {
            using SmtpPeer peer = new SmtpPeer();
            using EnvironmentScope environment = new EnvironmentScope();
            // The file stores these bytes in base64, as a byte array appears in the XML. The peer
            // must see the decrypted text both when the request carries the settings and when the
            // file does.
            byte[] password = Encrypted("s3cret pass");
            environment.Galaxy(("GetSMTPInfoReq.xml", Settings(peer.Port,
                $"<useAuthentication>true</useAuthentication><userInfo><userName>mailer</userName><password>{Convert.ToBase64String(password)}</password></userInfo>" +
                "<senderInfo><senderAddress>backend@example.com</senderAddress></senderInfo>")));
            SendMailInfo info = smtpInfoGiven ? Mail.To(peer.Port, "alice@example.com") : WithoutSmtpInfo();
            if (smtpInfoGiven)
            {
                info.smtpInfo.useAuthentication = true;
                info.smtpInfo.userInfo = new UserInfo { userName = "mailer", password = password };
            }

            Assert.Equal(0, Mail.Send(info).code);

            Assert.Equal(("mailer", "s3cret pass"), (peer.User, peer.Password));
            Assert.Single(peer.Mails);
        }

        /// <summary>
        /// Three rows: no settings file at all, a file without smtpServer, and a password that
        /// cannot be decrypted. Each must fail with a reason that contains the given text.
        /// </summary>
        [Theory]
        [InlineData(null, "GetSMTPInfoReq")]
        [InlineData("<SMTPInfo><smtpPort>25</smtpPort></SMTPInfo>", "No host is specified. smtpServer is not set.")]
        [InlineData("<SMTPInfo><smtpServer>127.0.0.1</smtpServer><useAuthentication>true</useAuthentication><userInfo><userName>mailer</userName><password>IyMj</password></userInfo></SMTPInfo>", "Failed to decrypt smtp password")]
        public void SendSMTPMail_SettingsThatCannotServe_FailsWithTheReason(string settings, string reason)
        {
            using EnvironmentScope environment = new EnvironmentScope();
            // null means an install folder with an empty Server folder.
            environment.Galaxy(settings == null ? Array.Empty<(string, string)>() : new[] { ("GetSMTPInfoReq.xml", settings) });

            (int code, string message) = Mail.Send(WithoutSmtpInfo());

            Assert.NotEqual(0, code);
            Assert.Contains(reason, message);
        }
    }
}
