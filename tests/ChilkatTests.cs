// The Chilkat path (stubs/Chilkat.cs): hosted send over STARTTLS or SSL, MIME (.mhtml) files, the legacy Chilkat send.
using System;
using System.IO;
using System.Linq;
using AppMsg;
using GALLANIX.WebServer.Handlers;
using MimeKit;
using Xunit;

namespace SmtpManager.Tests
{
    /// <summary>
    /// Each test builds a request, sends it through CvSMTPMgr to an SmtpPeer listening on a local
    /// port, then inspects the single message that peer received: its envelope sender and
    /// recipients, whether the session was encrypted, and the parsed MIME message.
    /// </summary>
    public class ChilkatTests
    {
        /// <summary>
        /// A saved web page as one MIME file: a multipart/related message whose HTML part shows an
        /// image by cid:pie.png, and an image part with Content-ID &lt;pie.png&gt;. MimeKit reports
        /// that Content-ID without the angle brackets, so tests look for "pie.png". Its own From
        /// and Subject let tests tell whether the file's headers or the request's were used.
        /// </summary>
        internal const string Mhtml = "From: Browser <saved@example.com>\r\nSubject: Dashboard snapshot\r\nMIME-Version: 1.0\r\n" +
            "Content-Type: multipart/related; boundary=\"b1\"; type=\"text/html\"\r\n\r\n" +
            "--b1\r\nContent-Type: text/html; charset=utf-8\r\n\r\n<html><body><p>Dashboard</p><img src=\"cid:pie.png\"/></body></html>\r\n" +
            "--b1\r\nContent-Type: image/png\r\nContent-ID: <pie.png>\r\nContent-Transfer-Encoding: base64\r\n\r\nAQID\r\n--b1--\r\n";

        /// <summary>
        /// Covers most request fields in one send over STARTTLS: several recipient kinds, a From, a
        /// Reply-To, a priority, three kinds of attachment and two inline related files.
        /// </summary>
        [Fact]
        public void SendSMTPMail_StartTLS_DeliversTheWholeMessage()
        {
            using SmtpPeer peer = new SmtpPeer(SmtpPeer.Certificate);
            // The recipients go in as one string split by a semicolon, and the assert below
            // expects each address to reach the peer on its own.
            SendMailInfo info = Mail.To(peer.Port, "alice@example.com;bob@example.com");
            info.smtpInfo.startTLS = true;
            info.emailInfo.body = "<p>Totals</p>";
            info.emailInfo.isHTML = true;
            info.emailInfo.ccEmail = Mail.Addresses("carol@example.com");
            info.emailInfo.bccEmail = Mail.Addresses("dave@example.com");
            info.emailInfo.fromEmail = new AppMsg.Email { emailAddress = "reports@example.com", displayName = "Reports" };
            info.emailInfo.replyTo = new AppMsg.Email { emailAddress = "help@example.com" };
            info.emailInfo.mailPriority = MailPriority.High;
            // Three attachment forms: a path alone, named after its file; a path with
            // attachmentName, which names the part instead of the file on disk; and data with a
            // name and no file.
            info.emailInfo.attachments = new()
            {
                new EmailAttachment { attachmentPath = Mail.TempFile("table.html", "<table></table>") },
                new EmailAttachment { attachmentPath = Mail.TempFile("export.bin", "%PDF"), attachmentName = "report.pdf" },
                new EmailAttachment { attachmentName = "data.csv", data = new byte[] { 97, 44, 98 } },
            };
            // Related files become inline parts that the HTML can refer to by Content-ID, one
            // given as data and one as a path with a name.
            info.emailInfo.relatedFiles = new()
            {
                new EmailAttachment { attachmentName = "chart.png", data = new byte[] { 1, 2, 3 } },
                new EmailAttachment { attachmentPath = Mail.TempFile("logo.gif", "GIF"), attachmentName = "brand.gif" },
            };

            (int code, string message) = Mail.Send(info);

            // SendSMTPMail puts "By Chilkat: " ahead of its message, unlike the legacy sendMessage
            // checked further down.
            Assert.Equal((0, "By Chilkat: Email sent successfully."), (code, message));
            Received mail = peer.Single();
            // The peer was reached on a plain port, so Secure here shows that the session was
            // upgraded with STARTTLS.
            Assert.True(mail.Secure);
            Assert.Equal("reports@example.com", mail.From);
            // Cc and Bcc addresses join the To addresses as envelope recipients; their order of
            // delivery isn't fixed, so the list is sorted before comparing.
            Assert.Equal(new[] { "alice@example.com", "bob@example.com", "carol@example.com", "dave@example.com" }, mail.To.OrderBy(to => to));
            Assert.Equal("Weekly report", mail.Message.Subject);
            Assert.Equal("<p>Totals</p>", mail.Message.HtmlBody);
            Assert.Equal("help@example.com", mail.Message.ReplyTo.Mailboxes.Single().Address);
            // High priority shows as X-Priority 1; the Low case in WithGlobalParams expects 5.
            Assert.Equal("1", mail.Message.Headers["X-Priority"]);
            MimePart[] attachments = mail.Message.Attachments.OfType<MimePart>().ToArray();
            Assert.Equal("<table></table>", HostedSmtpTests.Text(attachments.Single(part => part.FileName == "table.html")));
            // The part is named report.pdf though its file is export.bin, and its MIME type is
            // expected to follow that name.
            Assert.Equal("application/pdf", attachments.Single(part => part.FileName == "report.pdf").ContentType.MimeType);
            Assert.Equal("a,b", HostedSmtpTests.Text(attachments.Single(part => part.FileName == "data.csv")));
            // The part given as data has no Content-ID of its own, so any non-null one is
            // accepted; the part from a path with a name uses that name as its Content-ID.
            Assert.Contains(mail.Message.BodyParts, part => part.ContentType.Name == "chart.png" && part.ContentId != null);
            Assert.Contains(mail.Message.BodyParts, part => part.ContentId == "brand.gif");
        }

        /// <summary>
        /// The install folder that Server/GlobalParams.xml is read under comes from the
        /// GALAXY_DIRECTORY environment variable, which every thread shares, so tests that change
        /// the environment go in one xUnit collection, whose tests run one at a time.
        /// </summary>
        [Collection("Environment")]
        public class WithGlobalParams
        {
            [Fact]
            public void SendSMTPMail_EnableSSL_SendsOverTlsWithTheGlobalParamsHeaders()
            {
                using EnvironmentScope environment = new EnvironmentScope();
                // Turns on two switches, checked below: base64 transfer encoding for the message's
                // parts and an Auto-Submitted header. One value is written TRUE and the other
                // true, and both are expected to take effect.
                environment.Galaxy(("GlobalParams.xml", "<GlobalParams><bUseBase64EncodingForChilkat>TRUE</bUseBase64EncodingForChilkat><bAddAutoSubmittedHeaderEmail>true</bAddAutoSubmittedHeaderEmail></GlobalParams>"));
                using SmtpPeer peer = new SmtpPeer(SmtpPeer.Certificate, secure: true);
                SendMailInfo info = Mail.To(peer.Port, "alice@example.com");
                // enableSSL means TLS from the start of the connection, so the peer is started
                // with secure: true instead of offering STARTTLS.
                info.smtpInfo.enableSSL = true;
                info.emailInfo.mailPriority = MailPriority.Low;

                Assert.Equal((0, "By Chilkat: Email sent successfully."), Mail.Send(info));

                Received mail = peer.Single();
                Assert.True(mail.Secure);
                // No fromEmail is set, so the sender is the one the request from Mail.To already
                // holds, the same as in the MIME-file tests below.
                Assert.Equal("backend@example.com", mail.From);
                Assert.Equal("All jobs ran.", mail.Message.TextBody);
                // With only a plain-text body and no attachments the message body is a single
                // part, so its transfer encoding can be read directly.
                Assert.Equal(ContentEncoding.Base64, ((MimePart)mail.Message.Body).ContentTransferEncoding);
                Assert.Equal("auto-generated", mail.Message.Headers["Auto-Submitted"]);
                Assert.Equal("5", mail.Message.Headers["X-Priority"]);
            }
        }

        /// <summary>
        /// The same saved-page file is handed over in three ways: as the only attachment, as
        /// mimeFile, or as the body's text naming the file's path. Each way is expected to send
        /// that file's message.
        /// </summary>
        [Theory]
        [InlineData("attachment")]
        [InlineData("mimeFile")]
        [InlineData("body")]
        public void SendSMTPMail_MimeFile_SendsThatFilesMessageToTheGivenRecipients(string where)
        {
            using SmtpPeer peer = new SmtpPeer(SmtpPeer.Certificate);
            string path = Mail.TempFile("dashboard.mhtml", Mhtml);
            SendMailInfo info = Mail.To(peer.Port, "alice@example.com");
            // Only the attachment case leaves startTLS off; Secure isn't asserted in this test.
            info.smtpInfo.startTLS = where != "attachment";
            if (where == "attachment")
            {
                info.emailInfo.attachments = new() { new EmailAttachment { attachmentPath = path } };
            }
            else if (where == "mimeFile")
            {
                info.emailInfo.mimeFile = new EmailAttachment { attachmentPath = path };
            }
            else
            {
                info.emailInfo.body = path;
            }

            Assert.Equal((0, "By Chilkat: Email sent successfully."), Mail.Send(info));

            Received mail = peer.Single();
            Assert.Equal(new[] { "alice@example.com" }, mail.To);
            Assert.Equal("backend@example.com", mail.From);
            Assert.Equal("Dashboard snapshot", mail.Message.Subject);
            Assert.Contains("<p>Dashboard</p>", mail.Message.HtmlBody);
            Assert.Contains(mail.Message.BodyParts, part => part.ContentId == "pie.png");
        }

        // mhtml: the attachment is an inline .mhtml file, the message; else an ordinary file to attach.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LegacySendMessage_OverSslOnPort465_SendsTheFile(bool mhtml)
        {
            using SmtpPeer peer = new SmtpPeer(SmtpPeer.Certificate, secure: true, port: 465);
            CvSMTPMgr manager = new CvSMTPMgr();
            // The legacy path is driven by calls in this order: Init, setTo, SetParams, then
            // sendMessage, which reports its code through errCode.
            manager.Init();
            manager.setTo("alice@example.com");
            int errCode = 0;
            string file = mhtml ? Mail.TempFile("dashboard.mhtml", Mhtml) : Mail.TempFile("summary.txt", "Jobs run: 42");

            // SetParams returns false with the reason in error, and passing error as the assert's
            // message shows that reason when it fails.
            Assert.True(manager.SetParams("127.0.0.1", 465, "Back end", "backend@example.com", "", "", file,
                "Dashboard of the week", "<p>This week</p>", mhtml, 1, true, 0, "", out string error), error);
            // Unlike SendSMTPMail, the legacy message has no "By Chilkat: " prefix.
            Assert.Equal("Email sent successfully.", manager.sendMessage(ref errCode));

            Assert.Equal(0, errCode);
            Received mail = peer.Single();
            Assert.True(mail.Secure);
            Assert.Equal(("backend@example.com", "alice@example.com"), (mail.From, mail.To.Single()));
            Assert.Equal("Dashboard of the week", mail.Message.Subject);
            // In the mhtml case the given HTML body is expected to take the place of the file's
            // own HTML, while the file's image part stays.
            Assert.Equal("<p>This week</p>", mail.Message.HtmlBody);
            if (mhtml)
            {
                Assert.Contains(mail.Message.BodyParts, part => part.ContentId == "pie.png");
            }
            else
            {
                Assert.Equal("Jobs run: 42", HostedSmtpTests.Text(mail.Message.Attachments.OfType<MimePart>().Single(part => part.FileName == "summary.txt")));
            }
        }

        [Fact]
        public void SendSMTPMail_NothingListening_Returns2()
        {
            // FreePort gives a port with nothing listening, so the connection is refused and
            // SendSMTPMail is expected to return 2.
            SendMailInfo info = Mail.To(SmtpPeer.FreePort(), "alice@example.com");
            info.smtpInfo.startTLS = true;

            (int code, string message) = Mail.Send(info);

            Assert.Equal(2, code);
            // Contains, not Equal: only this sentence of the message is checked.
            Assert.Contains("SMTP Mail Server either not listening to given port number or port number is blocked.", message);
        }

        [Fact]
        public void SendSMTPMail_OverMaxMailServerSize_Returns10AndSendsNothing()
        {
            using SmtpPeer peer = new SmtpPeer(SmtpPeer.Certificate);
            SendMailInfo info = Mail.To(peer.Port, "alice@example.com");
            info.smtpInfo.startTLS = true;
            // The 2000-character body is far over a limit of 1, so the size check fails with code
            // 10.
            info.smtpInfo.maxMailServerSize = 1;
            info.emailInfo.body = new string('x', 2000);

            (int code, string message) = Mail.Send(info);

            Assert.Equal(10, code);
            Assert.Equal("By Chilkat: Failed to send email as email size is greater than the maximum size allowed for SMTP Mail server.", message);
            // Nothing reached the peer, so the size check comes before any mail is sent.
            Assert.Empty(peer.Mails);
        }
    }
}
