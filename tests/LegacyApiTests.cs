// The legacy API that callers use after Init(), and the public helpers.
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
    /// Tests of the setter-style API that callers use after Init(), and of the public helpers
    /// IsValidEmail and ContainsHTMLElements.
    /// </summary>
    public class LegacyApiTests
    {
        /// <summary>
        /// Builds a manager ready to send. It calls Init, sets the recipients, then calls the
        /// twelve-argument SetParam with server, port, sender name and address, two empty strings,
        /// subject and a plain-text body. The remaining arguments stay false or 0.
        /// </summary>
        private static CvSMTPMgr Plain(int port, string to)
        {
            CvSMTPMgr manager = new CvSMTPMgr();
            manager.Init();
            manager.setTo(to);
            manager.SetParam("127.0.0.1", port, "Back end", "backend@example.com", "", "", "Status", "All jobs ran.", false, 0, false, 0);
            return manager;
        }

        /// <summary>
        /// Calls nearly every legacy setter before one sendMessage, then checks that each one left
        /// its mark on the received mail.
        /// </summary>
        [Fact]
        public void SendMessage_AfterTheLegacySetters_SendsAllTheyGave()
        {
            using SmtpPeer peer = new SmtpPeer();
            CvSMTPMgr manager = new CvSMTPMgr();
            manager.Init();
            manager.setTo("alice@example.com;bob@example.com");
            manager.setCcList("carol@example.com");
            manager.setBccList("dave@example.com");
            string summary = Mail.TempFile("summary-2.txt", "Jobs run: 42");
            // SetParams takes the summary file path as an attachment shown as summary.txt, plus an
            // HTML body. It returns false with the reason in error.
            Assert.True(manager.SetParams("127.0.0.1", peer.Port, "Back end", "backend@example.com", "", "", summary, "Status", "<p>All jobs ran.</p>", false, 0, true, 0,
                "summary.txt", false, null, false, null, null, null, null, true, out string error), error);
            // The setters are expected to return an empty string on success and a reason
            // otherwise.
            Assert.Equal("", manager.setReplyTo("help@example.com", "Help"));
            // setSender is expected to change only the envelope sender (MAIL FROM). The From
            // header keeps the SetParams address, as the assertions below check.
            Assert.Equal("", manager.setSender("relay@example.com", "Relay"));
            // setCC adds to the Cc given by setCcList, and both are expected in the envelope.
            Assert.Equal("", manager.setCC("erin@example.com"));
            Assert.Equal("", manager.AttachFile(Mail.TempFile("notes.txt", "notes")));
            // AttachFile1 is expected to rename a zip to Download_ followed by digits, so the
            // regex below checks only that shape.
            Assert.Equal("", manager.AttachFile1(Mail.TempFile("logs.zip", "PK")));
            // Attaches base64 bytes as a stream. true makes the part inline, with content ID
            // inline.png.
            Assert.Equal("", manager.AttachFilestream(Convert.ToBase64String(new byte[] { 1, 2, 3 }), "inline.png", true));
            // Embeds the GIF under content ID logo with an explicit MIME type. After
            // Setcid("brand"), the GIF part is expected under content ID brand instead.
            Assert.Equal("", manager.EmbedDiskImage(Mail.TempFile("logo.gif", "GIF"), "logo", "image/gif"));
            manager.Setcid("brand");
            manager.SetAttachmentInline();
            // The file's HTML is expected to be appended to the body, which gives "<p>All jobs
            // ran.</p><p>Footer</p>".
            manager.SetInlineMessage(Mail.TempFile("footer.txt", "<p>Footer</p>"));
            manager.SetHighPriority();
            // Subject is read back and reassigned, so the expected subject is "Status of Status".
            manager.Subject = "Status of " + manager.Subject;
            int errCode = 0;

            // sendMessage returns an empty string on success and reports the status through
            // errCode.
            Assert.Equal("", manager.sendMessage(ref errCode));

            Assert.Equal(0, errCode);
            Received mail = peer.Single();
            Assert.Equal("relay@example.com", mail.From);
            Assert.Equal("backend@example.com", mail.Message.From.Mailboxes.Single().Address);
            // Five envelope recipients: two from setTo, one from setCcList, one Bcc and one from
            // setCC. Unlike copySender, setSender adds nothing.
            Assert.Equal(new[] { "alice@example.com", "bob@example.com", "carol@example.com", "dave@example.com", "erin@example.com" }, mail.To.OrderBy(to => to));
            Assert.Equal("help@example.com", mail.Message.ReplyTo.Mailboxes.Single().Address);
            Assert.Equal("Status of Status", mail.Message.Subject);
            Assert.Equal("<p>All jobs ran.</p><p>Footer</p>", mail.Message.HtmlBody);
            Assert.Equal(MessageImportance.High, mail.Message.Importance);
            MimePart[] parts = mail.Message.BodyParts.OfType<MimePart>().ToArray();
            // Parts are matched by the Content-Type name parameter, which these legacy attachments
            // are expected to carry.
            Assert.Equal("Jobs run: 42", HostedSmtpTests.Text(parts.Single(part => part.ContentType.Name == "summary.txt")));
            Assert.Contains(parts, part => part.ContentType.Name == "notes.txt");
            Assert.Matches("^Download_[0-9]+\\.zip$", parts.Single(part => part.ContentType.Name?.EndsWith(".zip") == true).ContentType.Name);
            Assert.Equal(ContentDisposition.Inline, parts.Single(part => part.ContentId == "inline.png").ContentDisposition.Disposition);
            MimePart logo = parts.Single(part => part.ContentId == "brand");
            Assert.Equal(("image/gif", ContentDisposition.Inline), (logo.ContentType.MimeType, logo.ContentDisposition.Disposition));
        }

        /// <summary>
        /// The overload with a second argument of 5000 sends the same way. Body is read back and
        /// extended, and SetLowPriority maps to Low importance.
        /// </summary>
        [Fact]
        public void SendMessage_WithTimeout_SendsTheTextMessage()
        {
            using SmtpPeer peer = new SmtpPeer();
            CvSMTPMgr manager = Plain(peer.Port, "alice@example.com");
            // The appended text must arrive unchanged, since the body is plain text.
            manager.Body = manager.Body + " None failed.";
            manager.SetLowPriority();
            int errCode = 0;

            Assert.Equal("", manager.sendMessage(ref errCode, 5000));

            Received mail = peer.Single();
            Assert.Equal("All jobs ran. None failed.", mail.Message.TextBody);
            Assert.Equal(MessageImportance.Low, mail.Message.Importance);
        }

        /// <summary>
        /// FreePort returns a port whose listener has just been stopped, so the connection is
        /// expected to fail. The reason is expected to start with the GeneralFailure status.
        /// </summary>
        [Fact]
        public void SendMessage_NothingListening_GivesAnErrorCodeAndTheReason()
        {
            int errCode = 0;

            string message = Plain(SmtpPeer.FreePort(), "alice@example.com").sendMessage(ref errCode);

            Assert.NotEqual(0, errCode);
            Assert.StartsWith("SmtpStatusCode[GeneralFailure]", message);
        }

        /// <summary>
        /// With a recipient string argument, sendMessage sends one separate message per address.
        /// Both separators and the trailing comma are expected to yield exactly two deliveries.
        /// </summary>
        [Fact]
        public void SendMessage_PerRecipient_SendsOneMessageToEachAddress()
        {
            using SmtpPeer peer = new SmtpPeer();
            CvSMTPMgr manager = Plain(peer.Port, "");
            int errCode = 0;

            Assert.Equal("", manager.sendMessage("alice@example.com; bob@example.com,", ref errCode));

            Assert.Equal(new[] { "alice@example.com", "bob@example.com" }, peer.Mails.Select(mail => mail.To.Single()).OrderBy(to => to));
        }

        /// <summary>
        /// Transient = 1 makes the peer answer 452 to the first message it receives. The invalid
        /// first address is expected to be skipped. The first valid recipient should then be
        /// retried after the 452, and both valid recipients delivered with errCode 0.
        /// </summary>
        [Fact]
        public void SendMessage_PerRecipient_SkipsAnInvalidAddressAndRetriesATransientFailure_ThenGoesOn()
        {
            using SmtpPeer peer = new SmtpPeer { Transient = 1 };
            CvSMTPMgr manager = Plain(peer.Port, "");
            int errCode = 0;

            Assert.Equal("", manager.sendMessage("operator@localhost; alice@example.com; bob@example.com", ref errCode));

            Assert.Equal(0, errCode);
            // No OrderBy here, because deliveries are expected in the order the addresses were
            // listed.
            Assert.Equal(new[] { "alice@example.com", "bob@example.com" }, peer.Mails.Select(mail => mail.To.Single()));
        }

        /// <summary>
        /// The same refusal is checked through three send paths: the whole message, the overload
        /// with a timeout, and the per-recipient overload.
        /// </summary>
        [Theory]
        [InlineData("whole")]
        [InlineData("timeout")]
        [InlineData("perRecipient")]
        public void SendMessage_PeerRefusesTheRecipients_GivesErrorCode1AndTheFirstRefused(string send)
        {
            using SmtpPeer peer = new SmtpPeer(refuses: new[] { "alice@example.com", "carol@example.com" });
            CvSMTPMgr manager = new CvSMTPMgr();
            manager.Init();
            manager.setTo("alice@example.com");
            manager.setCcList("carol@example.com");
            manager.SetParam("127.0.0.1", peer.Port, "Back end", "backend@example.com", "", "", "Status", "All jobs ran.", false, 0, false, 0);
            int errCode = 0;

            string message = send == "whole" ? manager.sendMessage(ref errCode) : send == "timeout" ? manager.sendMessage(ref errCode, 5000) : manager.sendMessage("alice@example.com", ref errCode);

            // Although the Cc address is refused too, the expected text names only the first
            // refused recipient, in the form "RCPT: <address> ; ", with code 1.
            Assert.Equal((1, "RCPT: <alice@example.com> ; "), (errCode, message));
            Assert.Empty(peer.Mails);
        }

        /// <summary>
        /// IsValidEmail is expected to refuse a bare host domain and a doubled @.
        /// setFilterInvalidEmails(true) then drops such addresses from setTo before sending.
        /// </summary>
        [Fact]
        public void AddressValidation_FilterInvalidEmails_DropsWhatIsValidEmailRefuses()
        {
            using SmtpPeer peer = new SmtpPeer();
            CvSMTPMgr manager = new CvSMTPMgr();
            manager.Init();
            Assert.True(manager.IsValidEmail("alice@example.com"));
            Assert.False(manager.IsValidEmail("operator@localhost"));
            Assert.False(manager.IsValidEmail("alice@@example.com"));
            manager.setFilterInvalidEmails(true);
            manager.setTo("alice@example.com;operator@localhost");
            manager.SetParam("127.0.0.1", peer.Port, "Back end", "backend@example.com", "", "", "Status", "All jobs ran.", false, 0, false, 0);
            int errCode = 0;

            Assert.Equal("", manager.sendMessage(ref errCode));

            Assert.Equal("alice@example.com", peer.Single().To.Single());
        }

        /// <summary>
        /// Comparison signs that form no tag must not count as HTML, while a real element such as
        /// &lt;b&gt; must.
        /// </summary>
        [Fact]
        public void ContainsHTMLElements_TellsHtmlFromPlainText()
        {
            Assert.False(CvSMTPMgr.ContainsHTMLElements("Totals: 3 < 4 and 5 > 2"));
            Assert.True(CvSMTPMgr.ContainsHTMLElements("Totals: <b>3</b>"));
        }

        /// <summary>
        /// The five-argument SetParam overload works without Init. A leading {@...@} marker must
        /// hold digits, and a message without the marker is accepted.
        /// </summary>
        [Fact]
        public void SetParam_PersonalMessageKey_MustBeANumber()
        {
            CvSMTPMgr manager = new CvSMTPMgr();

            Assert.True(manager.SetParam("guid", 10, "/share", "{@42@}Have a look", "report.pdf"));
            Assert.True(manager.SetParam("guid", 10, "/share", "Have a look", "report.pdf"));
            Assert.False(manager.SetParam("guid", 10, "/share", "{@ab@}Have a look", "report.pdf"));
        }

        // report: the body is a report file's path, whose text is the HTML.
        [Theory]
        [InlineData(false, false)]
        [InlineData(false, true)]
        [InlineData(true, true)]
        public void SendSMTPMail_CheckForImageEmbedded_EmbedsTheImageFromTheProgramsFolder(bool chilkat, bool report)
        {
            // The file name differs per data row, so rows never share a file in the program
            // folder.
            string name = $"embedded-{chilkat}-{report}.png";
            // The image goes next to the test binaries, the folder a bare cid: name is expected to
            // resolve against.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, name), "PNG");
            using SmtpPeer peer = new SmtpPeer(SmtpPeer.Certificate);
            // The peer has the self-signed certificate, so STARTTLS can be offered when the first
            // argument asks for it.
            SendMailInfo info = Mail.To(peer.Port, "alice@example.com");
            info.smtpInfo.startTLS = chilkat;
            info.emailInfo.body = $"<p>Logo: <img src=\"cid:{name}\"></p>";
            if (report)
            {
                // With report set, the HTML is written to a .html file under Reports, and the body
                // becomes that file's path. The image is still expected in the mail.
                string path = Path.Combine(Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Reports")).FullName, name + ".html");
                File.WriteAllText(path, info.emailInfo.body);
                info.emailInfo.body = path;
            }
            // Asks the code to scan the body's cid: references and embed the matching files.
            info.emailInfo.checkForImageEmbedded = true;

            Assert.Equal(0, Mail.Send(info).code);

            MimePart image = peer.Single().Message.BodyParts.OfType<MimePart>().Single(part => part.ContentType.MimeType == "image/png");
            Assert.Equal("PNG", HostedSmtpTests.Text(image));
        }

        /// <summary>
        /// The HTML refers to images in two ways: by a bare file name and by cid:. Both files lie
        /// in the program folder, and each is expected to be embedded with its file name as content
        /// ID.
        /// </summary>
        [Fact]
        public void ComputeAndEmbedDiskImages_EmbedsTheLegacyMessagesImages()
        {
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "embedded-legacy.jpg"), "JPG");
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "embedded-seal.png"), "PNG");
            using SmtpPeer peer = new SmtpPeer();
            CvSMTPMgr manager = Plain(peer.Port, "alice@example.com");
            int errCode = 0;

            Assert.Equal("", manager.computeAndEmbedDiskImages("<p><img alt=\"seal\" src=\"embedded-seal.png\"/><img src=\"cid:embedded-legacy.jpg\"></p>"));
            Assert.Equal("", manager.sendMessage(ref errCode));

            MimePart[] images = peer.Single().Message.BodyParts.OfType<MimePart>().ToArray();
            Assert.Equal("JPG", HostedSmtpTests.Text(images.Single(part => part.ContentId == "embedded-legacy.jpg")));
            Assert.Equal("PNG", HostedSmtpTests.Text(images.Single(part => part.ContentId == "embedded-seal.png")));
        }

        /// <summary>
        /// Runs in the Environment collection because these tests change GALAXY_DIRECTORY,
        /// DEBUG_LEVEL and Console.Error.
        /// </summary>
        [Collection("Environment")]
        public class WithEnvironment
        {
            /// <summary>
            /// The body is the path of a report file. Only a file under &lt;galaxy&gt;/Reports
            /// whose request was not initiated by a user is expected to have its text sent.
            /// Otherwise the path itself goes out as the body.
            /// </summary>
            [Theory]
            [InlineData(true, false, true)]
            [InlineData(true, true, false)]
            [InlineData(false, false, false)]
            public void SendSMTPMail_ReportBody_IsTheFilesTextOnlyForReportsNotAskedByAUser(bool underReports, bool byUser, bool fileText)
            {
                using SmtpPeer peer = new SmtpPeer();
                using EnvironmentScope environment = new EnvironmentScope();
                string galaxy = environment.Galaxy();
                // CreateTempSubdirectory gives a fresh folder outside the galaxy folder for the
                // third row.
                string folder = underReports ? Path.Combine(galaxy, "Reports") : Directory.CreateTempSubdirectory("elsewhere").FullName;
                Directory.CreateDirectory(folder);
                string report = Path.Combine(folder, "report.txt");
                File.WriteAllText(report, "Jobs run: 42");
                SendMailInfo info = Mail.To(peer.Port, "alice@example.com");
                info.emailInfo.body = report;
                CvSMTPMgr manager = new CvSMTPMgr();
                // Set without Init, directly before the send.
                manager.SetIsReqInitiatedByUser(byUser);
                string message = string.Empty;

                Assert.Equal(0, manager.SendSMTPMail(info, ref message));

                Assert.Equal(fileText ? "Jobs run: 42" : report, peer.Single().Message.TextBody);
            }

            [Fact]
            public void SendSMTPMail_DebugLevel10_LogsTheRequestWithoutItsPassword()
            {
                using SmtpPeer peer = new SmtpPeer();
                using EnvironmentScope environment = new EnvironmentScope();
                // DEBUG_LEVEL 10 is expected to log the request to standard error, which
                // CaptureErrors collects.
                environment.Set("DEBUG_LEVEL", "10");
                StringWriter log = environment.CaptureErrors();
                // The password is given in its encrypted form, the base64 of its text.
                // userInfo.password holds that base64 text's UTF-8 bytes.
                string encrypted = Convert.ToBase64String(Encoding.UTF8.GetBytes("s3cret pass"));
                SendMailInfo info = Mail.To(peer.Port, "alice@example.com");
                info.smtpInfo.useAuthentication = true;
                info.smtpInfo.userInfo = new UserInfo { userName = "mailer", password = Encoding.UTF8.GetBytes(encrypted) };

                Assert.Equal(0, Mail.Send(info).code);

                Assert.Contains("Input XML to setParam Call [", log.ToString());
                Assert.Contains("Email Info Body All jobs ran.", log.ToString());
                // The log must contain neither the base64 of the password bytes nor the clear
                // text. The peer must still have received the decrypted password.
                Assert.DoesNotContain(Convert.ToBase64String(Encoding.UTF8.GetBytes(encrypted)), log.ToString());
                Assert.DoesNotContain("s3cret", log.ToString());
                Assert.Equal("s3cret pass", peer.Password);
            }
        }
    }
}
