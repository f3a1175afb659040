// Stand-in for AppMsg, the maker's library of the back end's messages, which this repo lacks.
// Only the messages and members that src/CvSMTPMgr.cs uses. Each member whose is<name>Set flag the
// code reads sets that flag in its setter, so decoding and the code's own assignments both mark it set;
// the flags are not written to XML.
using System.Collections.Generic;
using System.Xml.Serialization;

namespace AppMsg
{
    public enum MailPriority { Normal, High, Low }

    public class SendMailInfo
    {
        public SMTPInfo smtpInfo { get; set; }
        public EmailInfo emailInfo { get; set; }
    }

    public class SMTPInfo
    {
        private bool _enableSSL, _startTLS, _useAuthentication, _filterInvalidEmails;
        private int _maxMailServerSize;
        private long _timeout;

        public string smtpServer { get; set; }
        public int smtpPort { get; set; }
        public bool enableSSL { get => _enableSSL; set { _enableSSL = value; isenableSSLSet = true; } }
        public bool startTLS { get => _startTLS; set { _startTLS = value; isstartTLSSet = true; } }
        public int maxMailServerSize { get => _maxMailServerSize; set { _maxMailServerSize = value; ismaxMailServerSizeSet = true; } }
        public bool useAuthentication { get => _useAuthentication; set { _useAuthentication = value; isuseAuthenticationSet = true; } }
        public UserInfo userInfo { get; set; }
        public long timeout { get => _timeout; set { _timeout = value; istimeoutSet = true; } }
        public SenderInfo senderInfo { get; set; }
        public bool filterInvalidEmails { get => _filterInvalidEmails; set { _filterInvalidEmails = value; isfilterInvalidEmailsSet = true; } }

        [XmlIgnore] public bool isenableSSLSet { get; private set; }
        [XmlIgnore] public bool isstartTLSSet { get; private set; }
        [XmlIgnore] public bool ismaxMailServerSizeSet { get; private set; }
        [XmlIgnore] public bool isuseAuthenticationSet { get; private set; }
        [XmlIgnore] public bool istimeoutSet { get; private set; }
        [XmlIgnore] public bool isfilterInvalidEmailsSet { get; private set; }
    }

    public class UserInfo
    {
        public string userName { get; set; }
        public byte[] password { get; set; }
    }

    public class SenderInfo
    {
        public string senderAddress { get; set; }
        public string senderName { get; set; }
    }

    public class EmailInfo
    {
        private string _body;
        private bool _isHTML, _checkForImageEmbedded, _isReport;
        private List<EmailAttachment> _attachments, _relatedFiles;
        private EmailAttachment _mimeFile;
        private Email _fromEmail;

        public string subject { get; set; }
        public string body { get => _body; set { _body = value; isbodySet = true; } }
        public bool isHTML { get => _isHTML; set { _isHTML = value; isisHTMLSet = true; } }
        public List<EmailAttachment> attachments { get => _attachments; set { _attachments = value; isattachmentsSet = true; } }
        public List<EmailAttachment> relatedFiles { get => _relatedFiles; set { _relatedFiles = value; isrelatedFilesSet = true; } }
        public EmailAttachment mimeFile { get => _mimeFile; set { _mimeFile = value; ismimeFileSet = true; } }
        public bool checkForImageEmbedded { get => _checkForImageEmbedded; set { _checkForImageEmbedded = value; ischeckForImageEmbeddedSet = true; } }
        public bool isReport { get => _isReport; set { _isReport = value; isisReportSet = true; } }
        public Email fromEmail { get => _fromEmail; set { _fromEmail = value; isfromEmailSet = true; } }
        public List<Email> toEmail { get; set; }
        public List<Email> ccEmail { get; set; }
        public List<Email> bccEmail { get; set; }
        public Email replyTo { get; set; }
        public bool copySender { get; set; }
        public MailPriority mailPriority { get; set; }

        [XmlIgnore] public bool isbodySet { get; private set; }
        [XmlIgnore] public bool isisHTMLSet { get; private set; }
        [XmlIgnore] public bool isattachmentsSet { get; private set; }
        [XmlIgnore] public bool isrelatedFilesSet { get; private set; }
        [XmlIgnore] public bool ismimeFileSet { get; private set; }
        [XmlIgnore] public bool ischeckForImageEmbeddedSet { get; private set; }
        [XmlIgnore] public bool isisReportSet { get; private set; }
        [XmlIgnore] public bool isfromEmailSet { get; private set; }
    }

    public class EmailAttachment
    {
        private string _attachmentPath, _attachmentName;
        private byte[] _data;

        public string attachmentPath { get => _attachmentPath; set { _attachmentPath = value; isattachmentPathSet = true; } }
        public string attachmentName { get => _attachmentName; set { _attachmentName = value; isattachmentNameSet = true; } }
        public byte[] data { get => _data; set { _data = value; isdataSet = true; } }

        [XmlIgnore] public bool isattachmentPathSet { get; private set; }
        [XmlIgnore] public bool isattachmentNameSet { get; private set; }
        [XmlIgnore] public bool isdataSet { get; private set; }
    }

    public class Email
    {
        private string _emailAddress;

        public string emailAddress { get => _emailAddress; set { _emailAddress = value; isemailAddressSet = true; } }
        public string displayName { get; set; }

        [XmlIgnore] public bool isemailAddressSet { get; private set; }
    }

    public class GetSenderForRecipientsReq
    {
        public string recipientEmailAddresses { get; set; }
    }

    public class GetSMTPInfoReq
    {
    }
}
