// Stand-in for the Chilkat mail library (MailMan and Email), which no registry serves: a small working
// replacement that hands the message to MimeKit and the sending to MailKit. Only the members that
// src/CvSMTPMgr.cs calls. UnlockComponent is Chilkat's licence check: this stand-in holds no key and
// refuses every code.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using MimeKit.IO;
using MimeKit.Utils;

namespace Chilkat
{
    public class Email
    {
        private MimeMessage message = new MimeMessage();
        // The body of a MIME file loaded with LoadEml; null when the message is built from its parts.
        private MimeEntity loadedBody;
        private readonly BodyBuilder builder = new BodyBuilder();
        private ContentEncoding? transferEncoding;

        public string Subject { get => message.Subject; set => message.Subject = value; }
        // The plain-text body.
        public string Body { get => builder.TextBody; set => builder.TextBody = value; }
        public string FromAddress { get; set; }
        public string FromName { get; set; }

        public string ReplyTo
        {
            get => message.ReplyTo.Mailboxes.FirstOrDefault()?.Address;
            set
            {
                message.ReplyTo.Clear();
                AddAddress(message.ReplyTo, null, value);
            }
        }

        // The size in bytes of the message as it would be sent.
        public int Size
        {
            get
            {
                using MeasuringStream measure = new MeasuringStream();
                Build().WriteTo(measure);
                return (int)measure.Length;
            }
        }

        public bool SetHtmlBody(string html)
        {
            builder.HtmlBody = html;
            return true;
        }

        // Loads a MIME file (.mhtml) as the message; false when it can't.
        public bool LoadEml(string path)
        {
            try
            {
                message = MimeMessage.Load(path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is FormatException)
            {
                return false;
            }
            loadedBody = message.Body;
            MailboxAddress from = message.From.Mailboxes.FirstOrDefault();
            FromAddress = from?.Address;
            FromName = from?.Name;
            return true;
        }

        public bool AddHeaderField(string name, string value)
        {
            if (name.Equals("Content-Transfer-Encoding", StringComparison.OrdinalIgnoreCase) && MimeUtils.TryParse(value, out ContentEncoding encoding))
            {
                // The message's parts go in that encoding.
                transferEncoding = encoding;
            }
            else
            {
                message.Headers.Add(name, value);
            }
            return true;
        }

        // Adds an inline related part and returns its Content-ID.
        public string AddRelatedData(string name, byte[] data)
        {
            return ContentIdOf(builder.LinkedResources.Add(name, data));
        }

        public string AddRelatedFile(string path)
        {
            return ContentIdOf(builder.LinkedResources.Add(path));
        }

        // Adds an inline related part under name, which is also its Content-ID.
        public bool AddRelatedFile2(string path, string name)
        {
            builder.LinkedResources.Add(name, File.ReadAllBytes(path)).ContentId = name;
            return true;
        }

        public bool AddStringAttachment(string name, string content)
        {
            builder.Attachments.Add(name, Encoding.UTF8.GetBytes(content)).ContentType.Charset = "utf-8";
            return true;
        }

        public bool AddDataAttachment2(string name, byte[] data, string contentType)
        {
            builder.Attachments.Add(name, data, ContentType.Parse(contentType));
            return true;
        }

        public bool AddFileAttachment(string path)
        {
            builder.Attachments.Add(path);
            return true;
        }

        public bool AddTo(string name, string address) => AddAddress(message.To, name, address);

        public bool AddCC(string name, string address) => AddAddress(message.Cc, name, address);

        public bool AddBcc(string name, string address) => AddAddress(message.Bcc, name, address);

        private static bool AddAddress(InternetAddressList list, string name, string address)
        {
            if (string.IsNullOrWhiteSpace(address) || !MailboxAddress.TryParse(address, out MailboxAddress mailbox))
            {
                return false;
            }
            mailbox.Name = name;
            list.Add(mailbox);
            return true;
        }

        private static string ContentIdOf(MimeEntity part)
        {
            part.ContentId ??= MimeUtils.GenerateMessageId();
            return part.ContentId;
        }

        // The message as it would be sent: the loaded MIME file with the parts added since, or the parts alone.
        internal MimeMessage Build()
        {
            message.From.Clear();
            AddAddress(message.From, FromName, FromAddress);
            if (loadedBody == null)
            {
                message.Body = builder.ToMessageBody();
            }
            else
            {
                message.Body = loadedBody;
                ReplaceLoadedText(false, builder.TextBody);
                ReplaceLoadedText(true, builder.HtmlBody);
                if (builder.LinkedResources.Count + builder.Attachments.Count > 0)
                {
                    Multipart mixed = new Multipart("mixed") { loadedBody };
                    foreach (MimeEntity part in builder.LinkedResources.Concat(builder.Attachments))
                    {
                        mixed.Add(part);
                    }
                    message.Body = mixed;
                }
            }
            if (transferEncoding != null)
            {
                foreach (MimePart part in message.BodyParts.OfType<MimePart>())
                {
                    part.ContentTransferEncoding = transferEncoding.Value;
                }
            }
            return message;
        }

        // A body set after LoadEml takes the place of the loaded file's body text of that kind.
        private void ReplaceLoadedText(bool html, string text)
        {
            TextPart part = message.BodyParts.OfType<TextPart>().FirstOrDefault(p => p.IsHtml == html && !p.IsAttachment);
            if (text != null && part != null)
            {
                part.SetText(Encoding.UTF8, text);
            }
        }
    }

    public class MailMan
    {
        private SmtpClient client;

        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public string SmtpUsername { get; set; }
        public string SmtpPassword { get; set; }
        // TLS from the start of the connection.
        public bool SmtpSsl { get; set; }
        public bool StartTLS { get; set; }
        // Milliseconds; 0 keeps MailKit's own.
        public int ConnectTimeout { get; set; }
        public string LastErrorText { get; private set; } = string.Empty;

        // Chilkat's licence check: no key is held here, so every code is refused.
        public bool UnlockComponent(string code)
        {
            LastErrorText = "UnlockComponent: this stand-in holds no licence key and refuses every unlock code.";
            return false;
        }

        // True when the server took the mail; else false, with the cause in LastErrorText.
        public bool SendEmail(Email email)
        {
            MimeMessage message = email.Build();
            if (message.From.Count == 0)
            {
                LastErrorText = "No From Address";
                return false;
            }
            if (message.To.Count + message.Cc.Count + message.Bcc.Count == 0)
            {
                LastErrorText = "No valid recipients";
                return false;
            }
            try
            {
                if (client == null || !client.IsConnected)
                {
                    client = new SmtpClient();
                    if (ConnectTimeout > 0)
                    {
                        client.Timeout = ConnectTimeout;
                    }
                    // The server's certificate is taken as it is.
                    client.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
                    client.Connect(SmtpHost, SmtpPort, SmtpSsl ? SecureSocketOptions.SslOnConnect : StartTLS ? SecureSocketOptions.StartTls : SecureSocketOptions.None);
                    if (!string.IsNullOrEmpty(SmtpUsername))
                    {
                        client.Authenticate(SmtpUsername, SmtpPassword ?? string.Empty);
                    }
                }
                client.Send(message);
                LastErrorText = string.Empty;
                return true;
            }
            catch (SocketException e) when (e.SocketErrorCode is SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData)
            {
                LastErrorText = "WSAHOST_NOT_FOUND: " + e.Message;
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionRefused)
            {
                LastErrorText = "WSAEWOULDBLOCK: " + e.Message;
            }
            catch (Exception e)
            {
                LastErrorText = e.Message;
            }
            CloseSmtpConnection();
            return false;
        }

        public bool CloseSmtpConnection()
        {
            if (client != null)
            {
                if (client.IsConnected)
                {
                    client.Disconnect(true);
                }
                client.Dispose();
                client = null;
            }
            return true;
        }
    }
}
