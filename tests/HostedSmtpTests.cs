// The hosted send over plain SMTP (System.Net.Mail), through SendSMTPMail and SetParam.
using System;
using System.IO;
using System.Linq;
using System.Text;
using AppMsg;
using GALLANIX.WebServer.Handlers;
using MimeKit;
using Xunit;

namespace SmtpManager.Tests
{
    /// <summary>
    /// Tests of CvSMTPMgr's hosted send path. Each test starts an SmtpPeer on a free loopback port
    /// and builds a request. It then checks the returned code and message, along with what the peer
    /// received, as MimeKit parsed it.
    /// </summary>
    public class HostedSmtpTests
    {
        /// <summary>
        /// One XML request that sets every field. The To entry holds three addresses split on both
        /// ';' and ','. copySender is expected to add the sender to the envelope, and Bcc addresses
        /// go in the envelope but not the headers. The body is XML-escaped, so it arrives as HTML.
        /// </summary>
        [Fact]
        public void SendSMTPMail_FromXml_DeliversTheWholeMessage()
        {
            using SmtpPeer peer = new SmtpPeer();
            // File-backed attachment: the file on disk supplies the content, and attachmentName
            // gives the name the receiver sees.
            string summary = Mail.TempFile("summary-1.txt", "Jobs run: 42");
            // This related file has no attachmentName. The last assertion expects its content ID
            // to default to the file's own name, logo.png.
            string logo = Mail.TempFile("logo.png", "logo bytes");
            // In this verbatim interpolated string, doubled quotes stand for literal quotes. The
            // second attachment and the chart carry base64 data instead of a path.
            string xml = $@"<SendMailInfo>
  <smtpInfo><smtpServer>127.0.0.1</smtpServer><smtpPort>{peer.Port}</smtpPort></smtpInfo>
  <emailInfo>
    <subject>Quarterly report</subject>
    <body>&lt;p&gt;Chart: &lt;img src=""cid:chart.png""/&gt;&lt;/p&gt;</body>
    <fromEmail><emailAddress>reports@example.com</emailAddress><displayName>Reports</displayName></fromEmail>
    <toEmail><Email><emailAddress>alice@example.com;bob@example.com, carol@example.com</emailAddress></Email></toEmail>
    <ccEmail><Email><emailAddress>dave@example.com</emailAddress></Email></ccEmail>
    <bccEmail><Email><emailAddress>erin@example.com</emailAddress></Email></bccEmail>
    <replyTo><emailAddress>help@example.com</emailAddress></replyTo>
    <copySender>true</copySender>
    <mailPriority>High</mailPriority>
    <attachments>
      <EmailAttachment><attachmentPath>{summary}</attachmentPath><attachmentName>summary.txt</attachmentName></EmailAttachment>
      <EmailAttachment><attachmentName>data.csv</attachmentName><data>{Convert.ToBase64String(Encoding.UTF8.GetBytes("a,b"))}</data></EmailAttachment>
    </attachments>
    <relatedFiles>
      <EmailAttachment><attachmentName>chart.png</attachmentName><data>AQID</data></EmailAttachment>
      <EmailAttachment><attachmentPath>{logo}</attachmentPath></EmailAttachment>
    </relatedFiles>
  </emailInfo>
</SendMailInfo>";
            string message = string.Empty;

            // The overload that takes an XML string returns the status code and reports its text
            // through the ref message.
            int code = new CvSMTPMgr().SendSMTPMail(xml, ref message);

            Assert.Equal(0, code);
            Assert.Equal("By SMTPClient: Email sent successfully.", message);
            Received mail = peer.Single();
            Assert.Equal("reports@example.com", mail.From);
            // Sorted so the check ignores envelope order. There are three To, one Cc and one Bcc
            // address, plus the sender added by copySender, which makes six.
            Assert.Equal(new[] { "alice@example.com", "bob@example.com", "carol@example.com", "dave@example.com", "erin@example.com", "reports@example.com" }, mail.To.OrderBy(to => to));
            Assert.Equal("Quarterly report", mail.Message.Subject);
            Assert.Contains("<img src=\"cid:chart.png\"/>", mail.Message.HtmlBody);
            Assert.Equal("help@example.com", mail.Message.ReplyTo.Mailboxes.Single().Address);
            Assert.Equal(MessageImportance.High, mail.Message.Importance);
            // The Bcc address reached the peer through the envelope above, but the received
            // headers must show no Bcc.
            Assert.Empty(mail.Message.Bcc);
            MimePart[] attachments = mail.Message.Attachments.OfType<MimePart>().ToArray();
            Assert.Equal("Jobs run: 42", Text(attachments.Single(part => part.FileName == "summary.txt")));
            Assert.Equal("a,b", Text(attachments.Single(part => part.FileName == "data.csv")));
            // Related files are expected as inline body parts whose Content-ID matches the cid:
            // reference in the HTML, with the MIME type taken from the .png name.
            MimePart chart = mail.Message.BodyParts.OfType<MimePart>().Single(part => part.ContentId == "chart.png");
            Assert.Equal(ContentDisposition.Inline, chart.ContentDisposition.Disposition);
            Assert.Equal("image/png", chart.ContentType.MimeType);
            Assert.Contains(mail.Message.BodyParts, part => part.ContentId == "logo.png");
        }

        /// <summary>
        /// Without fromEmail, the sender is expected to come from smtpInfo.senderInfo. A body with
        /// no HTML tags is expected to be sent as text only, so HtmlBody is null.
        /// </summary>
        [Fact]
        public void SendSMTPMail_FromSendMailInfo_SendsPlainTextFromTheSmtpSender()
        {
            using SmtpPeer peer = new SmtpPeer();
            SendMailInfo info = Mail.To(peer.Port, "alice@example.com");
            info.emailInfo.mailPriority = MailPriority.Low;

            (int code, string message) = Mail.Send(info);

            Assert.Equal((0, "By SMTPClient: Email sent successfully."), (code, message));
            Received mail = peer.Single();
            Assert.Equal("backend@example.com", mail.From);
            Assert.Equal("Back end", mail.Message.From.Mailboxes.Single().Name);
            Assert.Equal("All jobs ran.", mail.Message.TextBody);
            Assert.Null(mail.Message.HtmlBody);
            Assert.Equal(MessageImportance.Low, mail.Message.Importance);
        }

        /// <summary>
        /// Legacy two-step flow: Init, then SetParam with the request encoded to XML, then
        /// SendSMTPMail(ref code), which returns the message. The code starts at -5, so the final
        /// assertion proves the send overwrote it.
        /// </summary>
        [Fact]
        public void InitSetParamAndSend_SendsTheMail()
        {
            using SmtpPeer peer = new SmtpPeer();
            CvSMTPMgr manager = new CvSMTPMgr();
            manager.Init();
            int code = -5;

            Assert.True(manager.SetParam(XmlManagedMsg.XMLEncoder.encode(Mail.To(peer.Port, "alice@example.com")), null));
            string message = manager.SendSMTPMail(ref code);

            Assert.Equal((0, "By SMTPClient: Email sent successfully."), (code, message));
            Assert.Equal("alice@example.com", peer.Single().To.Single());
        }

        /// <summary>
        /// The XML is cut off mid-element. The test expects code 1 and a non-empty reason before
        /// any connection is made, so no peer is started.
        /// </summary>
        [Fact]
        public void SendSMTPMail_XmlThatDoesNotParse_Returns1()
        {
            string message = string.Empty;

            Assert.Equal(1, new CvSMTPMgr().SendSMTPMail("<SendMailInfo><smtpInfo>", ref message));
            Assert.NotEmpty(message);
        }

        [Fact]
        public void SendSMTPMail_OverMaxMailServerSize_Returns10AndSendsNothing()
        {
            using SmtpPeer peer = new SmtpPeer();
            SendMailInfo info = Mail.To(peer.Port, "alice@example.com");
            // A limit of 1 against a 2000-character body. The size check is expected to reject the
            // mail with code 10 before anything reaches the peer.
            info.smtpInfo.maxMailServerSize = 1;
            info.emailInfo.body = new string('x', 2000);

            (int code, string message) = Mail.Send(info);

            Assert.Equal(10, code);
            Assert.Contains("greater than the maximum size", message);
            Assert.Empty(peer.Mails);
        }

        /// <summary>
        /// The peer refuses RCPT for this address. Its MailboxUnavailable status is expected to map
        /// to code 1 and to be named in the message.
        /// </summary>
        [Fact]
        public void SendSMTPMail_PeerRefusesTheRecipient_ReturnsMappedCode()
        {
            using SmtpPeer peer = new SmtpPeer(refuses: "nobody@example.com");

            (int code, string message) = Mail.Send(Mail.To(peer.Port, "nobody@example.com"));

            Assert.Equal(1, code);
            Assert.StartsWith("By SMTPClient: SmtpStatusCode[MailboxUnavailable]", message);
            Assert.Empty(peer.Mails);
        }

        [Fact]
        public void SetParam_LocalServer_KeepsOnlyItsOwnDomainRecipients()
        {
            // Port 25 is never contacted, because this test only runs SetParam's recipient
            // filtering.
            SendMailInfo info = Mail.To(25, "alice@pelvevel.example", "bob@example.com");
            info.smtpInfo.smtpServer = "smtp.pelvevel.example";
            // The domain match is expected to ignore case, so the upper-case Cc address is kept.
            info.emailInfo.ccEmail = Mail.Addresses("carol@example.com", "dave@PELVEVEL.example");
            CvSMTPMgr manager = new CvSMTPMgr();
            manager.Init();

            // If SetParam fails, its out error becomes the assertion's failure text.
            Assert.True(manager.SetParam(info, null, out string error), error);

            // SetParam is expected to edit the request's lists in place, so the test reads the
            // result back from info.
            Assert.Equal("alice@pelvevel.example", info.emailInfo.toEmail.Single().emailAddress);
            Assert.Equal("dave@PELVEVEL.example", info.emailInfo.ccEmail.Single().emailAddress);
        }

        [Fact]
        public void SendSMTPMail_FilterInvalidEmails_DropsTheInvalidRecipient()
        {
            using SmtpPeer peer = new SmtpPeer();
            // The second address is one that IsValidEmail rejects (see LegacyApiTests). With
            // filterInvalidEmails set, it is expected to be dropped silently while the send still
            // succeeds.
            SendMailInfo info = Mail.To(peer.Port, "alice@example.com", "operator@localhost");
            info.smtpInfo.filterInvalidEmails = true;

            Assert.Equal(0, Mail.Send(info).code);

            Assert.Equal("alice@example.com", peer.Single().To.Single());
        }

        /// <summary>
        /// Placed in the Environment collection, which runs without parallelism, because
        /// EnvironmentScope changes GALAXY_DIRECTORY for the whole process.
        /// </summary>
        [Collection("Environment")]
        public class WithGlobalParams
        {
            [Fact]
            public void SendSMTPMail_AutoSubmittedParamSet_AddsTheHeader()
            {
                using EnvironmentScope environment = new EnvironmentScope();
                // Galaxy writes GlobalParams.xml under <galaxy>/Server/. The flag is expected to
                // add an Auto-Submitted header to every sent mail.
                environment.Galaxy(("GlobalParams.xml", "<GlobalParams><bAddAutoSubmittedHeaderEmail>true</bAddAutoSubmittedHeaderEmail></GlobalParams>"));
                using SmtpPeer peer = new SmtpPeer();

                Assert.Equal(0, Mail.Send(Mail.To(peer.Port, "alice@example.com")).code);

                Assert.Equal("auto-generated", peer.Single().Message.Headers["Auto-Submitted"]);
            }
        }

        /// <summary>
        /// Returns a MIME part's content as UTF-8 text. LegacyApiTests also uses it.
        /// </summary>
        internal static string Text(MimePart part)
        {
            using MemoryStream content = new MemoryStream();
            // DecodeTo undoes the Content-Transfer-Encoding (for example base64), so callers
            // compare against the original text.
            part.Content.DecodeTo(content);
            return Encoding.UTF8.GetString(content.ToArray());
        }
    }
}
