/*
 * Builds and sends one email over SMTP through one of two transports: the .NET SmtpClient with a
 * MailMessage, or the Chilkat MailMan with a Chilkat Email. The structured path starts at
 * SendSMTPMail. It calls Init to create fresh message objects, decrypts the password, and then
 * calls SetParam, which picks the transport, fills in the server settings and message content, and
 * hands off to the matching send method. When a request carries no server settings, SetParam
 * fetches them through ProcessMessage, gets the decrypted stored password, resolves a sender and
 * calls itself again. The useChilkat flag, both message objects and the size counter are instance
 * state shared by every step, so an instance holds one message at a time. The Legacy region keeps
 * an older setter-based API, in which recipients and reply-to are stored by separate calls before
 * SetParams and sendMessage run.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Xml;
using System.Text;
using Chilkat;
using System.Reflection;
using System.Threading;
using HtmlAgilityPack;
using Microsoft.AspNetCore.StaticFiles;
using CVWebLibStandard;
using SendMailInfo = AppMsg.SendMailInfo;
using SMTPInfo = AppMsg.SMTPInfo;
using EmailInfo = AppMsg.EmailInfo;
using SenderInfo = AppMsg.SenderInfo;
using EmailAttachment = AppMsg.EmailAttachment;
using Email = AppMsg.Email;
using GetSenderForRecipientsReq = AppMsg.GetSenderForRecipientsReq;
using GetSMTPInfoReq = AppMsg.GetSMTPInfoReq;

namespace GALLANIX.WebServer.Handlers
{
    /// <summary>
    /// Handler that holds the state of one outgoing message. Init must run before any setter or
    /// SetParam, because it creates the mailMessage, mailman and email objects that every later
    /// step writes into.
    /// </summary>
    public class CvSMTPMgr: CVWebHandlerBase
    {
        /// <summary>
        /// Set by Init from a global parameter. When true, Chilkat messages built from subject and
        /// body get a base64 Content-Transfer-Encoding header.
        /// </summary>
        private bool useBase64EncodingForChilkat = false;
        private bool addAutoSubmittedHeaderEmail = false;
        private EvDebugStandardWrapper logger = SmtpMgrLogger.Logger;
        /// <summary>
        /// Message used on the SmtpClient path. It is filled by setSMTPClientEmailInfo or by the
        /// legacy setters and disposed by the send methods, so Init must run again before another
        /// message is built.
        /// </summary>
        private MailMessage mailMessage;
        private SmtpClient mailClient;
        /// <summary>
        /// The last attachment created by the legacy Attach methods. Setcid and SetAttachmentInline
        /// change this attachment afterwards, so they must be called after it is added.
        /// </summary>
        private Attachment attachFile;
        private NetworkCredential cred;
        /// <summary>
        /// Chilkat connection and message objects, used in place of mailClient and mailMessage
        /// whenever useChilkat is true.
        /// </summary>
        private Chilkat.MailMan mailman;
        private Chilkat.Email email;
        /// <summary>
        /// Attempt counter for the legacy sendMessage retries. It starts at 1 and is set back to 1
        /// before every return, so the values 2 to 4 appear only inside a chain of retries.
        /// </summary>
        private int retryCount = 1;
        /// <summary>
        /// Strings stored by the legacy setters. strTo, strCc and strBcc are read only by the
        /// legacy SetParams. strReplyTo is also the fallback reply-to in setChilkatEmailInfo.
        /// </summary>
        private string strTo;
        private string strReplyTo;
        private string strCc;
        private string strBcc;
        /// <summary>
        /// When true, setMailRecipient and the string overload of setMailRecipientList drop any
        /// address that fails IsValidEmail. When false, every address is passed on unchecked.
        /// </summary>
        private bool bFilterInvalidEmails;
        /// <summary>
        /// Chooses the transport. It must be decided before recipients are added, because the
        /// recipient helpers and image embedding write to email or to mailMessage depending on this
        /// flag.
        /// </summary>
        private bool useChilkat;
        /// <summary>
        /// Size limit in kilobytes, compared with email.Size or smtpClientEmailSize times 1024
        /// before sending. A value of 0 turns the check off.
        /// </summary>
        private int maxEmailSizeAllowed;
        /// <summary>
        /// SmtpClient timeout copied from smtpInfo.timeout. A value of 0 or less makes
        /// sendEmailBySMTPClient use 300000 instead.
        /// </summary>
        private int connectTimeout;
        /// <summary>
        /// Running size total for the SmtpClient path. It adds body and subject lengths in
        /// characters and attachment lengths in bytes, and is fed by setSMTPClientEmailInfo and the
        /// getAttachment helpers.
        /// </summary>
        private long smtpClientEmailSize;
        /// <summary>
        /// Root directory read in Init. canReadFileContents accepts body file paths only under its
        /// Reports subfolder.
        /// </summary>
        private string contentStorePath = "";
        /// <summary>
        /// Set through SetIsReqInitiatedByUser and not cleared by Init. While it is true, the body
        /// is never read from a file.
        /// </summary>
        private bool isReqInitiatedByUser;
        public void Init()
       {
           // Each call replaces both message objects, so anything set before Init is discarded.
           // The flags and counters below are reset for the same reason.
           mailMessage = new System.Net.Mail.MailMessage();
           mailman = new global::Chilkat.MailMan();
           // The Chilkat component is unlocked before any MailMan method is used.
           mailman.UnlockComponent("CHILKAT_UNLOCK_CODE");
           email = new global::Chilkat.Email();
           useChilkat = false;
           bFilterInvalidEmails = false;
           maxEmailSizeAllowed = 0;
           connectTimeout = 0;
           smtpClientEmailSize = 0;

           // Only the text "true", in any letter case, enables the option. Any other value,
           // including an empty one, leaves the field unchanged.
           string bUseBase64EncodingForChilkat = GetGlobalParam("bUseBase64EncodingForChilkat","Init",44);

           if (string.Equals(bUseBase64EncodingForChilkat, "true", StringComparison.OrdinalIgnoreCase))
           {
                 useBase64EncodingForChilkat = true;
           }

           string bAddAutoSubmittedHeaderEmail = GetGlobalParam("bAddAutoSubmittedHeaderEmail", "Init", 49);
           if (string.Equals(bAddAutoSubmittedHeaderEmail, "true", StringComparison.OrdinalIgnoreCase))
           {
               addAutoSubmittedHeaderEmail = true;
           }

           // The directory comes from the platform layer. It is the prefix that limits which body
           // files canReadFileContents may read.
           AppMgrCppSharp.CVPI_PlatformBaseCppSharp galDir = new();
           contentStorePath = galDir.getGalaxyDirectory();
        }

        public bool SetParam(string xml, string password)
        {
            string errorString = string.Empty;
            // Overload that discards the error text, so callers see only true or false.
            return SetParam(xml, password, out errorString);
        }
        public bool SetParam(string xml, string password,out string errorString)
        {
            SendMailInfo sendMailInfo = new();
            // Decodes the XML into a SendMailInfo and passes it to the structured overload.
            // Decoding errors are not caught here and reach the caller.
            sendMailInfo = (SendMailInfo)XmlManagedMsg.XMLDecoder.ReadXml(xml, sendMailInfo);
            return SetParam(sendMailInfo, password,out errorString);
        }
        /// <summary>
        /// Configures the transport and the message from sendMailInfo. It returns false with
        /// errorString set on any failure. When smtpInfo is present, the work is done in one pass.
        /// When smtpInfo is missing, the settings are fetched, a sender is resolved, and the method
        /// calls itself once with smtpInfo filled in, so the email content is applied in that inner
        /// call.
        /// </summary>
        public bool SetParam(SendMailInfo sendMailInfo, string password,out string errorString)
        {
            errorString = string.Empty;
            bool containsMimeinAttachment = false;
            string inputXml = "";
            try
            {
                // The XML is built only at log level 10 or higher, and through
                // EncodeWithoutPassword so the password bytes are kept out of the log.
                if (logger.GetLogLevel() >= 10)
                {
                    inputXml = EncodeWithoutPassword(sendMailInfo, sendMailInfo.smtpInfo);
                    logger.DebugLvl("SetParam", 10, "Input XML to setParam Call [" + inputXml + "]");
                }
                if(sendMailInfo.smtpInfo !=null)
                {
                    // A single .mhtml attachment forces Chilkat, because that file is loaded as
                    // the whole message. containsMimeinAttachment later stops the same file from
                    // also being attached.
                    if (ContainsMIMEFileInAttachment(sendMailInfo.emailInfo))
                    {
                        useChilkat = true;
                        containsMimeinAttachment = true;
                        logger.DebugLvl("SetParam", 5, "Mime file in attachment. Using chilkat");
                        setChilkatMailServer(sendMailInfo.smtpInfo, password);
                    }
                    else
                    {
                        // Use chilkat if it service provider needs STARTTLS
                        if ((sendMailInfo.smtpInfo.isenableSSLSet && sendMailInfo.smtpInfo.enableSSL)
                            || ((sendMailInfo.smtpInfo.isstartTLSSet && sendMailInfo.smtpInfo.startTLS)))
                        {
                            useChilkat = true;
                            logger.DebugLvl("SetParam", 5, "Enable SSL or StartTLs set. So using Chilkat");
                            setChilkatMailServer(sendMailInfo.smtpInfo, password);
                        }
                        else
                        {
                            // Connections without SSL or STARTTLS use SmtpClient, so on this path
                            // setSMTPClientMailServerInfo sees neither flag set.
                            setSMTPClientMailServerInfo(sendMailInfo.smtpInfo, password);
                        }
                    }

                    // These limits apply to both transports. They are set before the message is
                    // built, so recipient filtering during the build uses them.
                    if (sendMailInfo.smtpInfo.ismaxMailServerSizeSet)
                    {
                        maxEmailSizeAllowed = sendMailInfo.smtpInfo.maxMailServerSize;
                    }
                    if (sendMailInfo.smtpInfo.isfilterInvalidEmailsSet)
                    {
                        bFilterInvalidEmails = sendMailInfo.smtpInfo.filterInvalidEmails;
                    }
                }
                else
                {
                    // No server settings were sent, so the stored configuration is loaded; that
                    // lookup also returns the decrypted password.
                    SMTPInfo smtpInfoResponse = new ();
                    string decryptedSMTPPassword = string.Empty;
                    string response = string.Empty;
                    // GetEmailConfigDetails returns the settings and the decrypted password
                    // together, so no separate decryption step is needed on this path.
                    ApiMsg.GenericResp genericResp = GetEmailConfigDetails(out smtpInfoResponse, out decryptedSMTPPassword);

                    if (logger.GetLogLevel() >= 10)
                    {
                        response = EncodeWithoutPassword(smtpInfoResponse, smtpInfoResponse);
                        logger.DebugLvl("SetParam", 10, "Getting email config details from DB [" + response + "]");
                    }
                    // An error from the lookup is reported before the null check, so errorString
                    // carries the lookup's own message.
                    if (genericResp.errorCode != 0)
                    {
                        errorString = genericResp.errorMessage;
                        return false;
                    }
                    if (smtpInfoResponse == null)
                    {
                        errorString = "Smtp info retrieved as null";
                        return false;
                    }
                    // With smtpInfo now filled in, the recursive call below takes the first
                    // branch, so the recursion is never more than one level deep.
                    sendMailInfo.smtpInfo = smtpInfoResponse;

                    // The sender is resolved only after the configuration is known, because
                    // setSenderInformation first checks the configured senderAddress.
                    genericResp = setSenderInformation(sendMailInfo);
                    if (genericResp.errorCode != 0)
                    {
                        errorString = genericResp.errorMessage;
                        return false;
                    }
                    // The inner call does the rest of the work, including the emailInfo handling
                    // below, and its result is returned unchanged.
                    return SetParam(sendMailInfo, decryptedSMTPPassword,out errorString);
                    
                }

                // Without emailInfo, only the server is configured and the method still returns
                // true.
                if (sendMailInfo.emailInfo != null)
                {
                    // Clean up the recipient list if its a local install. Remove all the invalid entries
                    ApiMsg.GenericResp resp = CleanRecipientsForLocalCV(sendMailInfo);
                    if (resp.errorCode != 0)
                    {
                        errorString = resp.errorMessage;
                        return false;
                    }
                    // Set the empty body
                    if (!(sendMailInfo.emailInfo.isbodySet) || sendMailInfo.emailInfo.body==null)
                    {
                        // An unset or null body becomes empty, so the later file check, HTML test
                        // and size count always receive a string.
                        sendMailInfo.emailInfo.body = string.Empty;
                    }
                    // The flag chosen above decides which builder runs. The other message object
                    // is never sent, so content must go into the matching one.
                    if (useChilkat)
                    {
                       setChilkatEmailInfo(sendMailInfo.emailInfo, sendMailInfo.smtpInfo?.senderInfo, containsMimeinAttachment);
                    }
                    else
                    {
                       setSMTPClientEmailInfo(sendMailInfo.emailInfo, sendMailInfo.smtpInfo?.senderInfo);
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception during setup, such as a malformed MailAddress, ends up as the
                // message plus the stack trace. Settings applied before the failure stay on the
                // instance until the next Init.
                errorString = ex.Message + ex.StackTrace;
                return false;
            }

            return true;
        }
        /// <summary>
        /// Serializes message for logging with smtpInfo's password bytes removed. The password is
        /// put back in the finally block, even when encoding throws, so the caller's object ends as
        /// it started. message and smtpInfo may be the same object, as in the stored-configuration
        /// log call.
        /// </summary>
        private static string EncodeWithoutPassword(object message, SMTPInfo smtpInfo)
        {
            // The array reference is kept so that the same array is put back afterwards.
            byte[] savedPassword = smtpInfo?.userInfo?.password;
            if (savedPassword != null)
            {
                smtpInfo.userInfo.password = null;
            }
            try
            {
                return XmlManagedMsg.XMLEncoder.encode(message);
            }
            finally
            {
                if (savedPassword != null)
                {
                    smtpInfo.userInfo.password = savedPassword;
                }
            }
        }
        /// <summary>
        /// When the configured server matches one fixed host name, keeps only the To, Cc and Bcc
        /// entries whose trimmed, lower-cased address ends with one fixed domain suffix. For any
        /// other server, the lists are left untouched. Exceptions, such as an entry with a null
        /// address, are logged and returned as errorCode 1, which makes SetParam fail.
        /// </summary>
        private ApiMsg.GenericResp CleanRecipientsForLocalCV(SendMailInfo sendMailInfo)
        {
            ApiMsg.GenericResp resp = new ApiMsg.GenericResp();
            try
            {
                // The host comparison is exact after trimming, so a host written in different
                // letter case is not filtered.
                if ((sendMailInfo?.smtpInfo?.smtpServer?.Trim() == "smtp.pelvevel.example"))
                {
                    logger.DebugLvl("cvSMTPMgr::CleanRecipientsForLocalCV", 10, "Cleaning up recipients for local cv");
                    if (sendMailInfo?.emailInfo?.toEmail?.Count > 0)
                    {
                        // The list is replaced by a new filtered list. It can become empty,
                        // leaving that field with no recipients.
                        sendMailInfo.emailInfo.toEmail = sendMailInfo.emailInfo.toEmail.Where(x => x.emailAddress.Trim().ToLower().EndsWith("@pelvevel.example")).ToList();
                    }
                    if (sendMailInfo?.emailInfo?.ccEmail?.Count > 0)
                    {
                        sendMailInfo.emailInfo.ccEmail = sendMailInfo.emailInfo.ccEmail.Where(x => x.emailAddress.Trim().ToLower().EndsWith("@pelvevel.example")).ToList();
                    }
                    if (sendMailInfo?.emailInfo?.bccEmail?.Count > 0)
                    {
                        sendMailInfo.emailInfo.bccEmail = sendMailInfo.emailInfo.bccEmail.Where(x => x.emailAddress.Trim().ToLower().EndsWith("@pelvevel.example")).ToList();
                    }
                }
                else
                {
                    logger.DebugLvl("cvSMTPMgr::CleanRecipientsForLocalCV", 10, "Cleaning up recipients is not required");
                }
            }
            catch (Exception ex)
            {
                logger.logException("cvSMTPMgr::CleanRecipientsForLocalCV", ex);
                resp.errorCode = 1;
                resp.errorMessage = ex.Message;
                return resp;
            }

            return resp;
        }
        /// <summary>
        /// Looks up a sender for the recipients, but only when neither emailInfo.fromEmail nor the
        /// configured senderAddress holds an address. A sender that is found is written to
        /// sendMailInfo.emailInfo.fromEmail. A reply-to that is found goes through setReplyTo into
        /// mailMessage and strReplyTo. Failures are logged and returned as errorCode 1.
        /// </summary>
        private ApiMsg.GenericResp setSenderInformation(SendMailInfo sendMailInfo)
        {
            ApiMsg.GenericResp resp = new ApiMsg.GenericResp();
            if ((string.IsNullOrWhiteSpace(sendMailInfo?.emailInfo?.fromEmail?.emailAddress) && (string.IsNullOrWhiteSpace(sendMailInfo?.smtpInfo?.senderInfo?.senderAddress))))
            {

                logger.DebugLvl("cvSMTPMgr::setSenderInformation", 10, "getting sender");
                try
                {
                    string emailAddresses = string.Empty;
                    if (sendMailInfo?.emailInfo?.toEmail?.Count > 0)
                    {
                        // Addresses are trimmed and joined with commas across To, Cc and Bcc. For
                        // To [a@x, b@x] and Cc [c@x], the request gets "a@x,b@x,c@x"; with no
                        // recipients, it gets an empty string.
                        emailAddresses += string.Join(",", (sendMailInfo.emailInfo.toEmail.Select(x => x.emailAddress.Trim())));
                    }
                    if (sendMailInfo?.emailInfo?.ccEmail?.Count > 0)
                    {
                        emailAddresses += (emailAddresses.Length > 0 ? "," : "") + string.Join(",", (sendMailInfo.emailInfo.ccEmail.Select(x => x.emailAddress.Trim())));
                    }
                    if (sendMailInfo?.emailInfo?.bccEmail?.Count > 0)
                    {
                        emailAddresses += (emailAddresses.Length > 0 ? "," : "") + string.Join(",", (sendMailInfo.emailInfo.bccEmail.Select(x => x.emailAddress.Trim())));
                    }

                    GetSenderForRecipientsReq getSenderReq = new GetSenderForRecipientsReq();
                    getSenderReq.recipientEmailAddresses = emailAddresses;
                    // The request goes through the base handler and the reply is read as an
                    // EmailInfo. An exception, or a null reply that fails on the property access
                    // below, lands in the catch.
                    EmailInfo emailResp = ProcessMessage <EmailInfo>(getSenderReq, true, -1, -1, "setSenderInformation");
                    
                    // emailInfo is created when missing, so the resolved sender has somewhere to
                    // be stored.
                    if (sendMailInfo.emailInfo == null)
                    {
                        sendMailInfo.emailInfo = new EmailInfo();
                    }

                    if (emailResp.fromEmail != null && !string.IsNullOrEmpty(emailResp.fromEmail.emailAddress))
                    {
                        sendMailInfo.emailInfo.fromEmail = emailResp.fromEmail;
                    }

                    // The reply-to is not stored in emailInfo. setReplyTo puts it on mailMessage
                    // and in strReplyTo, and setChilkatEmailInfo falls back to strReplyTo when
                    // emailInfo.replyTo is null.
                    if (emailResp.replyTo != null && !string.IsNullOrEmpty(emailResp.replyTo.emailAddress))
                    {
                        setReplyTo(emailResp.replyTo.emailAddress, emailResp.replyTo.displayName);
                    }
                }
                catch (Exception ex)
                {
                    logger.logException("cvSMTPMgr::setSenderInformation", ex);
                    resp.errorCode = 1;
                    resp.errorMessage = ex.Message;
                    return resp;
                }
            }
            else
            {
                logger.DebugLvl("cvSMTPMgr::setSenderInformation", 10, "Sender is already set");
            }
            return resp;
        }

        /// <summary>
        /// Returns true only when attachments are set, there is exactly one, it has a path, and
        /// that path's extension is .mhtml in any letter case. Two attachments, or a single .mht
        /// file, give false.
        /// </summary>
        private bool ContainsMIMEFileInAttachment(EmailInfo emailInfo)
        {
            if (emailInfo.isattachmentsSet)
            {
                if (emailInfo.attachments?.Count == 1 && emailInfo.attachments[0].isattachmentPathSet)
                {
                    return System.IO.Path.GetExtension(emailInfo.attachments[0].attachmentPath).Equals(".mhtml", StringComparison.InvariantCultureIgnoreCase);
                }
            }
            return false;
        }
        /// <summary>
        /// Points a new SmtpClient at the server and port, adding credentials when authentication
        /// is on. STARTTLS and SSL both turn on EnableSsl, since SmtpClient has a single switch for
        /// both. The timeout is only stored here; sendEmailBySMTPClient applies it.
        /// </summary>
        private void setSMTPClientMailServerInfo(SMTPInfo smtpInfo, string password)
        {
            mailClient = new SmtpClient(smtpInfo.smtpServer, smtpInfo.smtpPort);
            if (smtpInfo.isuseAuthenticationSet && smtpInfo.useAuthentication)
            {
                // userName is null when userInfo is missing. The password passed in is the already
                // decrypted one.
                cred = new NetworkCredential(smtpInfo.userInfo?.userName, password);
                mailClient.Credentials = cred;
            }

            if ((smtpInfo.isstartTLSSet && smtpInfo.startTLS))
            {
                mailClient.EnableSsl = true;
            }
            else if ((smtpInfo.isenableSSLSet && smtpInfo.enableSSL))
            {
                mailClient.EnableSsl = true;
            }
            else
            {
                mailClient.EnableSsl = false;
            }

            if (smtpInfo.istimeoutSet)
            {
                // The value is cast to int and later becomes the SmtpClient Timeout, which is
                // counted in milliseconds.
                connectTimeout = (int)smtpInfo.timeout;
            }
        }
        /// <summary>
        /// Fills in the MailMan connection settings. When both flags are set, STARTTLS wins and
        /// SmtpSsl stays false; only SSL on its own turns SmtpSsl on. The username is trimmed, but
        /// the password is used exactly as given.
        /// </summary>
        private void setChilkatMailServer(SMTPInfo smtpInfo, string password)
        {
            mailman.SmtpHost = smtpInfo.smtpServer;
            mailman.SmtpPort = smtpInfo.smtpPort;
            if (smtpInfo.isuseAuthenticationSet && smtpInfo.useAuthentication)
            {
                mailman.SmtpUsername = smtpInfo?.userInfo?.userName?.Trim();
                mailman.SmtpPassword = password;
            }
            if (smtpInfo.isstartTLSSet && smtpInfo.startTLS)
            {
                mailman.SmtpSsl = false;
                mailman.StartTLS = true;
            }
            else if (smtpInfo.isenableSSLSet && smtpInfo.enableSSL)
            {
                mailman.SmtpSsl = true;
                mailman.StartTLS = false;
            }
            else
            {
                mailman.SmtpSsl = false;
                mailman.StartTLS = false;
            }
            if (smtpInfo.istimeoutSet)
            {
                mailman.ConnectTimeout = (int)smtpInfo.timeout;
            }
        }
        /// <summary>
        /// Reports whether the file can be opened for reading with no sharing allowed. Any
        /// IOException counts as locked. Since FileNotFoundException is an IOException, a missing
        /// file also returns true. Other exception types, such as access denied, are not caught
        /// here.
        /// </summary>
        private bool IsFileLocked(string Path)
        {
            FileStream stream = null;

            try
            {
                //try to open the file in readonly mode
                stream = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException e) //the file is unavailable because it is: still being written to or being processed by another thread or does not exist (has already been processed)
            {
                logger.DebugLvl("cvSMTPMgr::IsFileLocked", 1, e.Message);
                return true;
            }
            finally
            {
                // The stream is closed at once, because the open was only a probe.
                if (stream != null)
                    stream.Close();
            }

            return false;
        }
        /// <summary>
        /// Checks the file once per second, up to secondsToWait checks, and returns false as soon
        /// as the file is free. With 5, it makes at most 5 checks, sleeping after each failed one
        /// (about 5 seconds in all), then returns true. With 0, it returns true without checking.
        /// </summary>
        private bool SleepIfFileLocked(string Path, int secondsToWait)
        {
            for (int i = 0; i < secondsToWait; i++)
            {
                if (!IsFileLocked(Path))
                    return false;
                
                Thread.Sleep(1000);
            }
            return true;
        }
        /// <summary>
        /// Returns the file's text, or an empty string when the file stays locked through 5
        /// one-second checks. A busy file therefore gives an empty body rather than an error.
        /// </summary>
        private string readBodyFromFile(string Path)
        {
            logger.DebugLvl("cvSMTPMgr::readBodyFromFile", 4, "Reading file. Path: "+Path);
            if (SleepIfFileLocked(Path, 5))
            {
                logger.DebugLvl("cvSMTPMgr::readBodyFromFile", 1, "Body content file is still locked after waiting for 5 seconds, skipping path: " + Path);
                return string.Empty;
            }
            else
            {
                return System.IO.File.ReadAllText(Path);
            }      
        }
        /// <summary>
        /// Builds the Chilkat email. The content comes from the first source that applies:
        /// emailInfo.mimeFile, then a body that is an existing .mhtml path, then the single .mhtml
        /// attachment, and otherwise the subject and body. Related files, attachments, sender,
        /// recipients, reply-to, priority and headers are added afterwards in that order. Failures
        /// in the image, related-file and attachment steps are logged and skipped, so the rest of
        /// the email is still built.
        /// </summary>
        private void setChilkatEmailInfo(EmailInfo emailInfo, SenderInfo senderInfo, bool containsMimeinAttachment)
        {
            string body = string.Empty;

            string emailXml = string.Empty;
            string senderXml = string.Empty;
            if (logger.GetLogLevel() >= 10)
            {
                if (emailInfo != null)
                {
                    emailXml = XmlManagedMsg.XMLEncoder.encode(emailInfo);
                }
                if (senderInfo != null)
                {
                    senderXml = XmlManagedMsg.XMLEncoder.encode(senderInfo);
                }
                logger.DebugLvl("cvSMTPMgr::setChilkatEmailInfo", 10, $"setChilkatEmailInfo called with emailInfo {emailXml} and senderInfo {senderXml} ");
            }

            // Loading an EML replaces the message content. In these three cases the local body
            // stays empty, so the image embedding and cid rewriting below find no HTML in it.
            if (emailInfo.ismimeFileSet && emailInfo.mimeFile.isattachmentPathSet)
            {
                email.LoadEml(emailInfo.mimeFile.attachmentPath);
            }
            else if(System.IO.File.Exists(emailInfo.body) && System.IO.Path.GetExtension(emailInfo.body).Equals(".mhtml", StringComparison.InvariantCultureIgnoreCase))
            {
                email.LoadEml(emailInfo.body);
            }
            else if (containsMimeinAttachment)
            {
                email.LoadEml(emailInfo.attachments[0].attachmentPath);
            }
            else
            {
                email.Subject = emailInfo.subject;
                // The body is read from disk only when canReadFileContents allows it. Otherwise
                // the body text is used as given, even if it looks like a path.
                if (canReadFileContents(emailInfo.body))
                {
                    body = readBodyFromFile(emailInfo.body);
                }
                else
                {
                    body = emailInfo.body;
                }

                // An explicit isHTML decides the body type. Without it, the text is checked with
                // ContainsHTMLElements: "Hello" becomes a plain body and "<p>Hello</p>" an HTML
                // body.
                if (emailInfo.isisHTMLSet)
                {
                    if (emailInfo.isHTML)
                    {
                        email.SetHtmlBody(body);
                    }
                    else
                    {
                        email.Body = body;
                    }
                }
                else
                {
                    if (ContainsHTMLElements(body))
                    {
                        email.SetHtmlBody(body);
                    }
                    else
                    {
                        email.Body = body;
                    }
                }
                // The base64 header is added only on this build-from-body branch, so loaded EML
                // messages keep their own encoding.
                if (useBase64EncodingForChilkat)
                {
                    email.AddHeaderField("Content-Transfer-Encoding", "base64");
                }
            }

            try
            {
                logger.DebugLvl("cvSMTPMgr::setChilkatEmailInfo", 4, "processing html disk image");
                // Images referenced as cid: in the body are embedded from the executable's folder.
                // This reads the local body, not a loaded EML.
                if (emailInfo.ischeckForImageEmbeddedSet && emailInfo.checkForImageEmbedded)
                {
                    computeAndEmbedHTMLDiskImages(body);
                }
            }
            catch (Exception e)
            {
                logger.logException("cvSMTPMgr::setChilkatEmailInfo", e);
            }

            try
            {
                logger.DebugLvl("cvSMTPMgr::setChilkatEmailInfo", 4, "Processing related files");
                if (emailInfo.isrelatedFilesSet && emailInfo.relatedFiles != null)
                {
                    foreach (EmailAttachment attachment in emailInfo.relatedFiles)
                    {
                        if (attachment.isdataSet && attachment.isattachmentNameSet)
                        {
                            // AddRelatedData returns a content id for the new part. For reports,
                            // "cid:name" references in the body are rewritten to it. With name
                            // chart.png and returned id X, "cid:chart.png" becomes "cid:X".
                            string cid = "cid:" + email.AddRelatedData(attachment.attachmentName, attachment.data);
                            if (emailInfo.isisReportSet && emailInfo.isReport)
                            {
                                string imgsrc = "cid:" + attachment.attachmentName;
                                body = body.Replace(imgsrc, cid);
                            }
                        }
                        else if ((attachment.isattachmentPathSet) && (!string.IsNullOrWhiteSpace(attachment.attachmentPath)) && System.IO.File.Exists(attachment.attachmentPath))
                        {
                            // Waiting for 10 seconds for the file to be created 
                            if (SleepIfFileLocked(attachment.attachmentPath, 10))
                            {
                                // A file still locked after 10 one-second checks is logged and
                                // skipped, and the email is built without it.
                                logger.DebugLvl("cvSMTPMgr::setChilkatEmailInfo", 1, "Embedding file is still locked after waiting for 10 seconds, skipping path: " + attachment.attachmentPath);
                                continue;
                            }
                            // When a different display name is given, it is kept through
                            // AddRelatedFile2. Only the plain AddRelatedFile case rewrites cid
                            // references in the body.
                            if ((attachment.isattachmentNameSet) && (!string.IsNullOrWhiteSpace(attachment.attachmentName)) && attachment.attachmentName != System.IO.Path.GetFileName(attachment.attachmentPath))
                            {
                                email.AddRelatedFile2(attachment.attachmentPath, attachment.attachmentName);
                            }
                            else
                            {
                                string cid = "cid:" + email.AddRelatedFile(attachment.attachmentPath);
                                if (emailInfo.isisReportSet && emailInfo.isReport)
                                {
                                    string imgsrc = "cid:" + attachment.attachmentName;
                                    body = body.Replace(imgsrc, cid);
                                }
                            }
                        } 
                    }
                    // The rewritten body is set again so the cid changes take effect. For report
                    // mail without isHTML set to true, it is set as the plain body even if the
                    // original was sent as HTML.
                    if (emailInfo.isisReportSet && emailInfo.isReport)
                    {
                        if (emailInfo.isisHTMLSet && emailInfo.isHTML)
                        {
                            email.SetHtmlBody(body);
                        }
                        else
                        {
                            email.Body = body;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.logException("cvSMTPMgr::setChilkatEmailInfo", e);
            }

            try
            {
                logger.DebugLvl("cvSMTPMgr::setChilkatEmailInfo", 4, "Processing attachments");
                // The .mhtml attachment is skipped because it was already loaded as the whole
                // message. Unlike the SmtpClient path, isattachmentsSet is not checked here, only
                // that the list is not null.
                if (!(containsMimeinAttachment) && emailInfo.attachments != null)
                {
                    foreach (EmailAttachment attachment in emailInfo.attachments)
                    {
                        if ((attachment.isattachmentPathSet) && (!string.IsNullOrWhiteSpace(attachment.attachmentPath)) && System.IO.File.Exists(attachment.attachmentPath))
                        {
                            // Waiting for 10 seconds for the file to be created
                            if (SleepIfFileLocked(attachment.attachmentPath, 10))
                            {
                                logger.DebugLvl("cvSMTPMgr::setChilkatEmailInfo", 1, "Attachment file is still locked after waiting for 10 seconds, skipping path: " + attachment.attachmentPath);
                                continue;
                            }
                            // Files ending in .html are read as text and added as a string
                            // attachment, so their markup travels as an attachment, not as the
                            // body.
                            if (System.IO.Path.GetExtension(attachment.attachmentPath).Equals(".html", StringComparison.InvariantCultureIgnoreCase))
                            {
                                var fileContent = System.IO.File.ReadAllText(attachment.attachmentPath);
                                email.AddStringAttachment((attachment.isattachmentNameSet && (!string.IsNullOrWhiteSpace(attachment.attachmentName))) ? (attachment.attachmentName) : System.IO.Path.GetFileName(attachment.attachmentPath), fileContent);
                            }
                            else
                            {
                                // When the given name differs from the file name, the bytes are
                                // attached under that name and the MIME type comes from the name's
                                // extension. For report.pdf, GetMimeType(".pdf") gives
                                // application/pdf.
                                if ((attachment.isattachmentNameSet) && (!string.IsNullOrWhiteSpace(attachment.attachmentName)) && attachment.attachmentName != System.IO.Path.GetFileName(attachment.attachmentPath))
                                {
                                    email.AddDataAttachment2(attachment.attachmentName, System.IO.File.ReadAllBytes(attachment.attachmentPath), GetMimeType(System.IO.Path.GetExtension(attachment.attachmentName)));
                                }
                                else
                                {
                                    // The name matches the file on disk, so the file is attached
                                    // by its path.
                                    email.AddFileAttachment(attachment.attachmentPath);
                                }
                            }
                        }
                        else if (attachment.isdataSet && attachment.isattachmentNameSet)
                        {
                            email.AddDataAttachment2(attachment.attachmentName, attachment.data, GetMimeType(System.IO.Path.GetExtension(attachment.attachmentName)));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.logException("cvSMTPMgr::setChilkatEmailInfo", e);
            }

            // An explicit from address in emailInfo wins over the configured sender. If both are
            // missing, FromAddress is set to null.
            if (emailInfo.isfromEmailSet && emailInfo.fromEmail.isemailAddressSet && !string.IsNullOrWhiteSpace(emailInfo.fromEmail.emailAddress))
            {
                email.FromAddress = emailInfo.fromEmail.emailAddress.Trim();
                email.FromName = emailInfo.fromEmail.displayName?.Trim();
            }
            else
            {
                email.FromAddress = senderInfo?.senderAddress?.Trim();
                email.FromName = senderInfo?.senderName?.Trim();
            }
            logger.DebugLvl("cvSMTPMgr::setChilkatEmailInfo", 10, "Email FromAddress {0} fromName {1}",
                string.IsNullOrEmpty(email.FromAddress) ? "" : email.FromAddress,
                string.IsNullOrEmpty(email.FromName) ? "" : email.FromName);

            // Recipients are added only after the sender is set, and each list passes through the
            // optional invalid-address filter.
            if (emailInfo.toEmail != null)
            {
                setMailRecipientList(emailInfo.toEmail, MailType.TO);
            }
            if (emailInfo.ccEmail != null)
            {
                setMailRecipientList(emailInfo.ccEmail, MailType.CC);
            }
            if (emailInfo.bccEmail != null)
            {
                setMailRecipientList(emailInfo.bccEmail, MailType.BCC);
            }
            // emailInfo.replyTo wins. strReplyTo, set by setReplyTo during the sender lookup or by
            // a legacy call, is the fallback.
            if (emailInfo.replyTo !=null)
            {
                email.ReplyTo = emailInfo?.replyTo?.emailAddress?.Trim();
            }
            else if (!string.IsNullOrEmpty(strReplyTo))
            {
                email.ReplyTo = strReplyTo.Trim();
            }

            // copySender adds the final from address as a Cc, so it must run after the sender is
            // decided.
            if (emailInfo.copySender)
            {
                email.AddCC(email?.FromName?.Trim(), email?.FromAddress?.Trim());
            }

            // X-Priority 1 marks high priority and 5 marks low. Normal priority adds no header.
            if (emailInfo.mailPriority == AppMsg.MailPriority.High)
            {
                email.AddHeaderField("X-Priority", "1");
            }
            else if (emailInfo.mailPriority == AppMsg.MailPriority.Low)
            {
                email.AddHeaderField("X-Priority", "5");
            }

            if(addAutoSubmittedHeaderEmail)
            {
                email.AddHeaderField("Auto-Submitted", "auto-generated");
            }
        }

        /// <summary>
        /// Reads a value through the platform layer. An exception is logged and an empty string is
        /// returned, so a missing value and a failure look the same.
        /// </summary>
        private string getRegistryValue(string sectionName, string registryKey)
        {
            AppMgrCppSharp.CVPlatformInfoCppSharp platformSharp = new();

            string strValOut = String.Empty;
            try
            {
                platformSharp.getValue(sectionName, registryKey, ref strValOut);
            }
            catch (Exception ex)
            {
                logger.logException("cvSMTPMgr::getRegistryValue", ex);
            }

            return strValOut;
        }

        /// <summary>
        /// Decides whether emailBody names a file whose text should become the body. It returns
        /// false for user-initiated requests and for paths that don't exist. An existing file is
        /// accepted only if its full path starts with contentStorePath, a separator and Reports;
        /// for example, contentStorePath /data gives the prefix /data/Reports. Linux compares with
        /// letter case, other systems ignore it.
        /// </summary>
        private bool canReadFileContents(string emailBody)
        {
            if (isReqInitiatedByUser)
            {
                return false;
            }

            if (System.IO.File.Exists(emailBody))
            {
                string aSaveDirPath = contentStorePath + System.IO.Path.DirectorySeparatorChar.ToString() + "Reports";
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                {
                    if ((System.IO.Path.GetFullPath(emailBody).StartsWith(aSaveDirPath)))
                    {
                        return true;
                    }

                }
                else
                {
                    if ((System.IO.Path.GetFullPath(emailBody).StartsWith(aSaveDirPath, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        return true;
                    }
                }      
            }
            return false;
        }
        /// <summary>
        /// Builds the MailMessage for the SmtpClient path in the same order as the Chilkat builder:
        /// body, embedded images, related files, attachments, sender, recipients, reply-to, copy to
        /// sender, priority and header. Image, related-file and attachment failures are logged and
        /// skipped. It also adds to smtpClientEmailSize for the size check done at send time.
        /// </summary>
        private void setSMTPClientEmailInfo(EmailInfo emailInfo, SenderInfo senderInfo)
       {
            // UTF-8 body encoding is set before the body is assigned.
            mailMessage.BodyEncoding = System.Text.Encoding.UTF8;
            mailMessage.Subject = emailInfo?.subject;

            string emailXml = string.Empty;
            string senderXml = string.Empty;
            if (logger.GetLogLevel() >= 10)
            {
                if (emailInfo != null)
                {
                    emailXml = XmlManagedMsg.XMLEncoder.encode(emailInfo);
                }
                if (senderInfo != null)
                {
                    senderXml = XmlManagedMsg.XMLEncoder.encode(senderInfo);
                }
                logger.DebugLvl("cvSMTPMgr::setSMTPClientEmailInfo", 10, $"setSMTPClientEmailInfo called with emailInfo {emailXml} and senderInfo {senderXml} ");
            }
            logger.DebugLvl("cvSMTPMgr::setSMTPClientEmailInfo", 10, "Email Info Body " + emailInfo.body);
            string body = string.Empty;
            if (canReadFileContents(emailInfo.body))
            {
                body = readBodyFromFile(emailInfo.body);
            }
            else
            {
                body = emailInfo.body;
            }

            // An explicit isHTML decides the body type; otherwise the body is checked with
            // ContainsHTMLElements.
            if (emailInfo.isisHTMLSet)
            {
                mailMessage.IsBodyHtml = emailInfo.isHTML;
            }
            else
            {
                mailMessage.IsBodyHtml = ContainsHTMLElements(body);
            }

            mailMessage.Body = body;
            // Lengths are counted in characters, not encoded bytes. A 2000-character body with a
            // 20-character subject adds 2020.
            smtpClientEmailSize += body.Length + (emailInfo.subject?.Length ?? 0);
            try
            {
                logger.DebugLvl("cvSMTPMgr::setSMTPClientEmailInfo", 4, "Processing html disk images");
                if (emailInfo.ischeckForImageEmbeddedSet && emailInfo.checkForImageEmbedded)
                {
                    computeAndEmbedHTMLDiskImages(body);
                }
            }
            catch (Exception e)
            {
                logger.logException("cvSMTPMgr::setSMTPClientEmailInfo", e);
            }

            try
            {
                logger.DebugLvl("cvSMTPMgr::setSMTPClientEmailInfo", 4, "Processing related files");
                if (emailInfo.isrelatedFilesSet && emailInfo.relatedFiles != null)
                {
                    foreach (EmailAttachment attachment in emailInfo.relatedFiles)
                    {
                        if (attachment.isdataSet && attachment.isattachmentNameSet)
                        {
                            // Related files become attachments whose ContentId is their name, so
                            // the HTML can refer to them as cid:name. No body rewriting is done on
                            // this path.
                            mailMessage.Attachments.Add(getRelatedAttachment(attachment.data, attachment.attachmentName));

                        }
                        else if ((attachment.isattachmentPathSet) && (!string.IsNullOrWhiteSpace(attachment.attachmentPath)) && System.IO.File.Exists(attachment.attachmentPath))
                        {
                            // Waiting for 10 seconds for the file to be created 
                            if (SleepIfFileLocked(attachment.attachmentPath, 10))
                            {
                                logger.DebugLvl("cvSMTPMgr::setSMTPClientEmailInfo", 1, "Embedding file is still locked after waiting for 10 seconds, skipping path: " + attachment.attachmentPath);
                                continue;
                            }
                            mailMessage.Attachments.Add(getRelatedAttachment(attachment.attachmentPath, attachment.attachmentName));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.logException("cvSMTPMgr::setSMTPClientEmailInfo", e);
            }

            try
            {
                // Add attachment
                logger.DebugLvl("cvSMTPMgr::setSMTPClientEmailInfo", 4, "Processing attachements");
                // Unlike the Chilkat path, this also requires isattachmentsSet, so a list sent
                // without that flag is ignored.
                if (emailInfo.isattachmentsSet && emailInfo.attachments != null)
                {
                    foreach (EmailAttachment attachment in emailInfo.attachments)
                    {
                        if ((attachment.isattachmentPathSet) && (!string.IsNullOrWhiteSpace(attachment.attachmentPath)) && System.IO.File.Exists(attachment.attachmentPath))
                        {
                            // Waiting for 10 seconds for the file to be created 
                            if(SleepIfFileLocked(attachment.attachmentPath, 10))
                            {
                                logger.DebugLvl("cvSMTPMgr::setSMTPClientEmailInfo", 1, "Attachment file is still locked after waiting for 10 seconds, skipping path: " + attachment.attachmentPath);
                                continue;
                            }
                            mailMessage.Attachments.Add(getAttachment(attachment.attachmentPath, attachment.attachmentName));
                        }
                        else if (attachment.isdataSet && attachment.isattachmentNameSet)

                        {
                            mailMessage.Attachments.Add(getAttachment(attachment.data, attachment.attachmentName));
                        }
                    }
                }

            }
            catch (Exception e)
            {
                logger.logException("cvSMTPMgr::setSMTPClientEmailInfo", e);
            }

            // Set from 
            if (emailInfo.isfromEmailSet && emailInfo.fromEmail.isemailAddressSet && !string.IsNullOrWhiteSpace(emailInfo.fromEmail.emailAddress))
            {
                // MailAddress throws on a null or malformed address. That exception is not caught
                // here and makes SetParam return false.
                mailMessage.From = new MailAddress(emailInfo?.fromEmail?.emailAddress?.Trim(), emailInfo?.fromEmail?.displayName?.Trim());
            }
            else
            {
                mailMessage.From = new MailAddress(senderInfo?.senderAddress?.Trim(), senderInfo?.senderName?.Trim());
            }
            logger.DebugLvl("cvSMTPMgr::setSMTPClientEmailInfo", 10, "Email FromAddress {0} fromName {1}",
                string.IsNullOrEmpty(mailMessage.From.Address) ? "" : mailMessage.From.Address,
                string.IsNullOrEmpty(mailMessage.From.DisplayName) ? "" : mailMessage.From.DisplayName);

            // Adding recipients
            if (emailInfo.toEmail != null)
            {
                setMailRecipientList(emailInfo.toEmail, MailType.TO);
            }
            if (emailInfo.ccEmail != null)
            {
                setMailRecipientList(emailInfo.ccEmail, MailType.CC);
            }
            if (emailInfo.bccEmail != null)
            {
                setMailRecipientList(emailInfo.bccEmail, MailType.BCC);
            }
            if (emailInfo != null)
            {
                // A reply-to is added only when it has an address, and adding it also asks for a
                // delivery notice on failure.
                if (emailInfo.replyTo?.emailAddress!=null)
                {
                    mailMessage.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;
                    mailMessage.ReplyToList.Add(new MailAddress(emailInfo?.replyTo?.emailAddress?.Trim(), emailInfo?.replyTo?.displayName?.Trim()));
                }
            }

            if (emailInfo.copySender)
            {
                // From must already be set, because its address and display name are copied into
                // Cc.
                mailMessage.CC.Add(new MailAddress(mailMessage?.From?.Address,mailMessage?.From?.DisplayName));
            }

            // Setting mail priority
            if (emailInfo.mailPriority == AppMsg.MailPriority.High)
            {
                mailMessage.Priority = System.Net.Mail.MailPriority.High;
            }
            else if (emailInfo.mailPriority == AppMsg.MailPriority.Low)
            {
                mailMessage.Priority = System.Net.Mail.MailPriority.Low;
            }

            if(addAutoSubmittedHeaderEmail)
            {
                // The header goes on mailMessage.Headers, so it is sent alongside the standard
                // headers that SmtpClient writes.
                mailMessage.Headers.Add("Auto-Submitted", "auto-generated");
            }
        }
        /// <summary>
        /// Treats text as plain when HtmlAgilityPack parses it into exactly one node whose trimmed
        /// inner text equals the trimmed input, meaning a single text node. "Hello" gives one text
        /// node with the same text, so the result is false. "&lt;b&gt;Hi&lt;/b&gt;" gives one
        /// element whose inner text is "Hi", so the result is true. "Hi &lt;b&gt;there&lt;/b&gt;"
        /// gives two nodes, so the result is true.
        /// </summary>
        public static bool ContainsHTMLElements(string text)
        {
            var htmlDoc = new HtmlDocument();
            htmlDoc.LoadHtml(text);
            if (htmlDoc?.DocumentNode?.ChildNodes?.Count == 1)
            {
                return htmlDoc?.DocumentNode?.ChildNodes?[0]?.InnerText?.Trim() != text.Trim();
            }
            return true;
        }
        /// <summary>
        /// Looks the extension up in the ASP.NET Core extension map; for example, ".png" gives
        /// image/png. Unknown or empty extensions fall back to text/plain, and the fallback is
        /// logged.
        /// </summary>
        private string GetMimeType(string ext)
        {
            string funcName = "cvSMTPMgr::GetMimeType";
            var provider = new FileExtensionContentTypeProvider();
            string contentType;
            if (!provider.TryGetContentType(ext, out contentType))
            {
                contentType = "text/plain";
                logger.DebugLvl(funcName, 1, "Failed to determine MIME type of " + ext + ". Returning as " + contentType);

            }
            return contentType;
        }
        /// <summary>
        /// Creates a file attachment named filename, or the file's own name when filename is blank.
        /// The file's length is added to smtpClientEmailSize before the attachment is created.
        /// </summary>
        private Attachment getAttachment(string filePath, string filename)
        {
            if (string.IsNullOrWhiteSpace(filename))
            {
                filename = System.IO.Path.GetFileName(filePath);
            }
            smtpClientEmailSize += new FileInfo(filePath).Length;
            return new Attachment(filePath) { Name = filename };
        }
        /// <summary>
        /// Creates an in-memory attachment and adds its byte count to smtpClientEmailSize. The
        /// stream goes with the attachment and is released when the send methods dispose it.
        /// </summary>
        private Attachment getAttachment(byte[] fileData, string filename)
        {
            smtpClientEmailSize += fileData.Length;
            return new Attachment(new MemoryStream(fileData), filename);
        }
        /// <summary>
        /// Creates a related file whose ContentId equals its name, so HTML can refer to it as
        /// cid:name; the content type comes from the name's extension. With filePath /imgs/logo.png
        /// and an empty name, both Name and ContentId are logo.png.
        /// </summary>
        private Attachment getRelatedAttachment(string filePath, string filename)
        {
            if (string.IsNullOrWhiteSpace(filename))
            {
                filename = System.IO.Path.GetFileName(filePath);
            }
            smtpClientEmailSize += new FileInfo(filePath).Length;
            return new Attachment(filePath) { Name = filename, ContentId = filename, ContentType = new ContentType(GetMimeType(System.IO.Path.GetExtension(filename))) };
        }
        /// <summary>
        /// Same as the file version, but built from bytes and marked inline, so mail clients show
        /// it within the body rather than as a separate file.
        /// </summary>
        private Attachment getRelatedAttachment(byte[] fileData, string filename)
        {
            smtpClientEmailSize += fileData.Length;
            return new Attachment(new MemoryStream(fileData), filename) { Name = filename, ContentId = filename, ContentType = new ContentType(GetMimeType(System.IO.Path.GetExtension(filename))), ContentDisposition = { Inline = true, DispositionType = DispositionTypeNames.Inline } };
        }
        /// <summary>
        /// Finds every img whose src starts with cid:, removes the cid: text, and loads that name
        /// from the folder of the running assembly. For src cid:logo.png, the file is logo.png in
        /// that folder. On the SmtpClient path its ContentId becomes logo.png, matching the src. A
        /// missing file throws, and the callers log it.
        /// </summary>
        private void computeAndEmbedHTMLDiskImages(string htmlContent)
        {
            var htmlDoc = new HtmlAgilityPack.HtmlDocument();
            htmlDoc.LoadHtml(htmlContent);
            htmlDoc.DocumentNode.Descendants("img")
            .Where(e =>
            {
                string src = e.GetAttributeValue("src", null) ?? "";
                return !string.IsNullOrEmpty(src) && src.StartsWith("cid:");
            })
            .ToList()
            .ForEach(node =>
            {
                string imgPath = node.GetAttributeValue("src", null).Replace("cid:", "");
                // CodeBase is a file URI. UriBuilder turns it into a path and UnescapeDataString
                // decodes escapes such as %20 before the image name is appended.
                imgPath = System.IO.Path.Combine(Uri.UnescapeDataString(new UriBuilder(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase)).Path), imgPath);
                // useChilkat is read here, so the transport must be chosen before either builder
                // calls this method.
                if (useChilkat)
                {
                    email.AddRelatedFile(imgPath);
                }
                else
                {
                    mailMessage.Attachments.Add(getRelatedAttachment(imgPath, string.Empty));
                }
            });
        }
        /// <summary>
        /// Target header for the recipient helpers.
        /// </summary>
        public enum MailType { TO, CC, BCC };

        /// <summary>
        /// Adds each entry of the list to the given header. Entries without an address are skipped.
        /// An address holding commas or semicolons is split into several recipients, which lose the
        /// display name; "a@x; b@x" adds two unnamed recipients. An exception for one entry is
        /// logged and the loop goes on.
        /// </summary>
        private void setMailRecipientList(List<Email> mailRecipientList, MailType mailType)
        {
            foreach(Email emailDetail in mailRecipientList)
            {
                try
                {
                    logger.DebugLvl("cvSMTPMgr::setMailRecipientList", 4, "Setting mail recipients");
                    if (!emailDetail.isemailAddressSet || string.IsNullOrWhiteSpace(emailDetail.emailAddress))
                    {
                        continue;
                    }
                    else if (emailDetail.emailAddress.Contains(';') || emailDetail.emailAddress.Contains(','))
                    {
                        char[] delimiters = { ',', ';' };
                        foreach (string recp in emailDetail.emailAddress.Split(delimiters, StringSplitOptions.RemoveEmptyEntries))
                        {
                            setMailRecipient(recp, mailType);
                        }
                    }
                    else
                    {
                        setMailRecipient(emailDetail.emailAddress, mailType, emailDetail.displayName);
                    }

                }
                catch (Exception ex)
                {
                    logger.logException("cvSMTPMgr::setMailRecipientList", ex);
                }

            }
        }
        /// <summary>
        /// Adds one address to To, Cc or Bcc on the active transport, after an optional
        /// IsValidEmail check. A null display name stays null after the ?. trim. A failure, such as
        /// a malformed address rejected by MailAddress, is logged and that recipient is dropped.
        /// </summary>
        private void setMailRecipient(string emailAddress, MailType mailType, string displayName = "")
        {
            if(!bFilterInvalidEmails || IsValidEmail(emailAddress.Trim()))
            {
                try
                {
                    if (useChilkat)
                    {
                        if (mailType == MailType.TO)
                        {
                            email.AddTo(displayName?.Trim(), emailAddress?.Trim());
                        }
                        else if (mailType == MailType.CC)
                        {
                            email.AddCC(displayName?.Trim(), emailAddress?.Trim());
                        }
                        else if (mailType == MailType.BCC)
                        {
                            email.AddBcc(displayName?.Trim(), emailAddress?.Trim());
                        }
                    }
                    else
                    {
                        if (mailType == MailType.TO)
                        {
                            mailMessage.To.Add(new System.Net.Mail.MailAddress(emailAddress?.Trim(),displayName?.Trim()));
                        }
                        else if (mailType == MailType.CC)
                        {
                            mailMessage.CC.Add(new System.Net.Mail.MailAddress(emailAddress?.Trim(), displayName?.Trim()));
                        }
                        else if (mailType == MailType.BCC)
                        {
                            mailMessage.Bcc.Add(new System.Net.Mail.MailAddress(emailAddress?.Trim(), displayName?.Trim()));
                        }
                    }
                    logger.DebugLvl("cvSMTPMgr::setMailRecipient", 4, $"Adding mail recipients : Email {emailAddress}, displayname {displayName}, mail type {mailType}");


                }
                catch(Exception ex)
                {
                    logger.logException("cvSMTPMgr::setMailRecipient", ex);
                    logger.DebugLvl("cvSMTPMgr::setMailRecipient", 1, $"Error in adding mail recipients : Email {emailAddress}, displayname {displayName}, mail type {mailType}");

                }
            }
        }
        /// <summary>
        /// Sends mailMessage through mailClient, returns a status text and sets errorCode: 0 on
        /// success, 10 when over size, 11 on timeout, 6 for failed recipients, a GetErrorCode value
        /// for other SMTP errors, and -1 otherwise. The message, its attachments and the client are
        /// disposed in every case, so a new Init and SetParam are needed before another send.
        /// </summary>
        private string sendEmailBySMTPClient(ref int errorCode)
        {
            errorCode = 0;
            string errMessage = "";

            // maxEmailSizeAllowed is in kilobytes. With 500, the limit is 512000, so a total of
            // 600000 returns code 10 without contacting the server.
            if (maxEmailSizeAllowed > 0 && smtpClientEmailSize > (maxEmailSizeAllowed * 1024))
            {
                errorCode = 10;
                logger.DebugLvl("cvSMTPMgr::sendEmailBySMTPClient", 1, "Failed to send email as email size is greater than the maximum size allowed for SMTP Mail server.");
                return "Failed to send email as email size is greater than the maximum size allowed for SMTP Mail server.";
            }
            try
            {
                mailClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                // A missing or non-positive timeout falls back to 300000 ms, which is five
                // minutes.
                if (connectTimeout <= 0)
                {
                    mailClient.Timeout = 300000;
                }
                else
                {
                    mailClient.Timeout = connectTimeout;
                }
                // Send is synchronous and throws on failure; the catches below turn the exceptions
                // into codes.
                mailClient.Send(mailMessage);
                errMessage = "Email sent successfully.";
                logger.DebugLvl("cvSMTPMgr::sendEmailBySMTPClient", 4, "Email sent successfully.");
            }
            catch (TimeoutException te)
            {
                errorCode = 11;
                errMessage = te.Message + ", " + te.InnerException?.ToString() + ", Timeout was set to [" + mailClient.Timeout.ToString() + "]";
                logger.logException("cvSMTPMgr::sendEmailBySMTPClient", te);
                logger.DebugLvl("cvSMTPMgr::sendEmailBySMTPClient", 1, "Timeout exception in Sending email");
            }
            catch (InvalidOperationException ioe)
            {
                errorCode = -1;
                errMessage = ioe.Message + ", " + ioe.InnerException?.ToString();
                logger.logException("cvSMTPMgr::sendEmailBySMTPClient", ioe);
                logger.DebugLvl("cvSMTPMgr::sendEmailBySMTPClient", 1, "Timeout exception in Sending email");
            }
            catch (SmtpFailedRecipientsException smp)
            {
                //email not delivered to recipient 
                errorCode = 6;
                // SmtpFailedRecipientsException is caught before SmtpException because it derives
                // from it. Only the first failed recipient is named in the message.
                if (smp.InnerExceptions.Length > 0)
                {
                    errMessage = "RCPT: " + smp.InnerExceptions[0].FailedRecipient + " ; ";
                }
                errMessage = errMessage + smp.Message + ", " + smp.InnerException?.ToString();
                logger.DebugLvl("cvSMTPMgr::sendEmailBySMTPClient", 1, "SmtpFailedRecipientsException in Sending email with message " + errMessage);
            }
            catch (SmtpException smtpe)
            {
                // mail delivery failed 
                errorCode = GetErrorCode(smtpe.StatusCode);
               // The status code name and the innermost exception's message are both included in
               // the returned text.
               errMessage = "SmtpStatusCode[" + smtpe.StatusCode.ToString() + "]: " + smtpe.GetBaseException().Message + ", " + smtpe.InnerException?.ToString();
                logger.DebugLvl("cvSMTPMgr::sendEmailBySMTPClient", 1, "SmtpException in Sending email with message " + errMessage);
            }
            catch (Exception ex)
            {
                errorCode = -1;
                errMessage = ex.Message + ", " + ex.InnerException?.ToString();
                logger.DebugLvl("cvSMTPMgr::sendEmailBySMTPClient", 1, "Exception in Sending email with message " + errMessage);
            }
            finally
            {
                // Attachments are disposed before the message so their files and streams are
                // released even when sending failed.
                logger.DebugLvl("cvSMTPMgr::sendEmailBySMTPClient", 4, "Cleanup: Disposing mail attachments and mail message");
                if (mailMessage != null)
                {
                    if (mailMessage.Attachments != null)
                    {
                        foreach (Attachment att in mailMessage.Attachments)
                        {
                            att.Dispose();
                        }
                    }
                    mailMessage.Dispose();
                }
                if (mailClient != null) {
                    mailClient.Dispose(); 
                }

            }

            return errMessage;
        }
        /// <summary>
        /// Sends through MailMan after the same kilobyte size check as the SmtpClient path, but
        /// using Chilkat's own email.Size. On failure, LastErrorText is mapped by GetErrorMessage
        /// to a code and a short message, and both the mapped text and the raw log are returned.
        /// The SMTP connection is closed after each attempt. Exceptions give -1 and the exception's
        /// message.
        /// </summary>
        private string sendEmailByChilkat(ref int errorCode)
        {
            errorCode = 0;
            try
            {
                // Here the size comes from the built Chilkat message itself rather than from a
                // running count.
                if (maxEmailSizeAllowed > 0 && email.Size > (maxEmailSizeAllowed * 1024))
                {
                    errorCode = 10;
                    logger.DebugLvl("sendEmailByChilkat", 1, "Failed to send email as email size is greater than the maximum size allowed for SMTP Mail server.");
                    return "Failed to send email as email size is greater than the maximum size allowed for SMTP Mail server.";
                }

                if (!mailman.SendEmail(email))
                {
                    // The error text is read before CloseSmtpConnection, so the returned log
                    // describes the failed send.
                    Tuple<string, int> mailErrorString = GetErrorMessage(mailman.LastErrorText);
                    errorCode = mailErrorString.Item2;
                    string chilkatErrorText = mailman.LastErrorText;
                    mailman.CloseSmtpConnection();
                    return string.Format("Error message : {0} Chilkat log : {1}", mailErrorString.Item1, chilkatErrorText);
                }
                else
                {
                    mailman.CloseSmtpConnection();
                    logger.DebugLvl("sendEmailByChilkat", 1, "Email sent successfully.");
                    return "Email sent successfully.";
                }
            }
            catch (Exception ex)
            {
                errorCode = -1;
                return ex.Message;
            }
        }
        public int SendSMTPMail(string sendMailInfoXml, ref string errorString)
        {
            // Entry point for an XML request. A decoding failure returns 1 with the exception's
            // message; otherwise the decoded request goes to the structured overload.
            logger.DebugLvl("cvSMTPMgr::SendSMTPMail", 4, "Processing request xml string");
            SendMailInfo sendMailInfo = new();
            try
            {
                sendMailInfo = (SendMailInfo)XmlManagedMsg.XMLDecoder.ReadXml(sendMailInfoXml, sendMailInfo);
            }
            catch (Exception ex)
            {
                logger.logException("cvSMTPMgr::SendSMTPMail", ex);
                errorString  = ex.Message;
                return 1;
            }
       
            return SendSMTPMail(sendMailInfo, ref errorString);
        }

        /// <summary>
        /// Runs the full send: Init, then password decryption when server settings are supplied,
        /// then SetParam, then the send itself. It returns the decryption error code, 1 when
        /// SetParam fails, or the send's code, where 0 means sent.
        /// </summary>
        public int SendSMTPMail(SendMailInfo sendMailInfo, ref string errorString)
        {
            int erroCode = 0;
            logger.DebugLvl("cvSMTPMgr::SendSMTPMail", 4, "Initialize");
            Init();

            logger.DebugLvl("cvSMTPMgr::SendSMTPMail", 4, "Set Parameters");
            // When smtpInfo is null, the password stays null here. SetParam then loads the stored
            // configuration and gets that password itself.
            string smtpDecryptedPassword = null;
            if (sendMailInfo.smtpInfo != null)
            {
                ApiMsg.GenericResp genericResp = DecryptSmtpPassword(sendMailInfo.smtpInfo, out smtpDecryptedPassword);
                if (genericResp.errorCode != 0)
                {
                    errorString = genericResp.errorMessage;
                    return genericResp.errorCode;
                }
            }
            if (!SetParam(sendMailInfo, smtpDecryptedPassword, out errorString))
            {
                logger.DebugLvl("cvSMTPMgr::SendSMTPMail", 1, "Failed to setParam. Error Message[{0}]", errorString);
                return 1;
            }

            logger.DebugLvl("cvSMTPMgr::SendSMTPMail", 4, "Send email");
            errorString = SendSMTPMail(ref erroCode);
            if(erroCode != 0)
            {
                logger.DebugLvl("cvSMTPMgr::SendSMTPMail", 1, "Failed to send mail with Error Code[{0}], Error Message[{1}]", erroCode, errorString);
                return erroCode;
            }

            logger.DebugLvl("cvSMTPMgr::SendSMTPMail", 4, "Email sent successfully");
            return erroCode;
        }

        /// <summary>
        /// Sends with the transport chosen in SetParam and prefixes the result with its name, e.g.
        /// "By SMTPClient: Email sent successfully.". An exception outside the send methods returns
        /// a fixed text and leaves erroCode unchanged.
        /// </summary>
        public string SendSMTPMail(ref int erroCode)
        {
            try
           {
                if (useChilkat)
                {
                    return "By Chilkat: " + sendEmailByChilkat(ref erroCode);
                }
                else
                {
                    return "By SMTPClient: " + sendEmailBySMTPClient(ref erroCode);
                }
            }
            catch (Exception e)
            {
                logger.DebugLvl("SendSMTPMail", 1, "Error when sending email. Usechilkat: {0}. ",useChilkat);
                logger.logException("SendSMTPMail", e);
                return "Error in sending email. Please refer to CvSMTPManager.log for more details";
            }
        }

        /// <summary>
        /// Maps Chilkat's LastErrorText to a code and a message by substring, checked in a fixed
        /// order where the first match wins: 1 host not resolved, 2 port blocked, 3 connection
        /// rejected, 4 SSL handshake, 5 TLS handshake, 6 invalid recipient, 7 no valid recipients,
        /// 8 no from address. Anything else gives -1 with the original text.
        /// </summary>
        private Tuple<string,int> GetErrorMessage(string errorString)
        {
            string errorMsg = string.Empty;
            int errorCode = 0;
            if (errorString.Contains("WSAHOST_NOT_FOUND"))
            {
                errorCode = 1;
                errorMsg = "Unable to resolve the SMTP host. Check your SMTP server name\t.";
            }
            else if (errorString.Contains("WSAEWOULDBLOCK"))
            {
                errorCode = 2;
                errorMsg = "SMTP Mail Server either not listening to given port number or port number is blocked.";
            }
            else if (errorString.Contains("WSAEINVAL"))
            {
                errorCode = 3;
                errorMsg = "SMTP Mail Server rejected the socket connection.";
            }
            else if (errorString.Contains("Failed to get initial SMTP response.."))
            {
                errorCode = 4;
                errorMsg = "SSL Encryption is enabled on SMTP mail server, failed to authenticate the connection.";
            }
            else if (errorString.Contains("Expected ServerHello but did not receive it."))
            {
                errorCode = 5;
                errorMsg = "TLS Encryption is enabled on SMTP mail server, failed to authenticate the connection.";
            }
            else if(errorString.Contains("A valid address is required."))
            {
                errorCode = 6;
                errorMsg = "One or more recipient email address(s) not valid or SMTP mail server not able to send email to some recipient(s).";
            }
            else if(errorString.Contains("No valid recipients"))
            {
                errorCode = 7;
                errorMsg = "Failed to send email as no email is valid, please check recipient(s) emails.";
            }
            else if (errorString.Contains("No From Address"))
            {
                errorCode = 8;
                errorMsg = "Sender email information is not set, failed to send the email.";

            }
            else
            {
                errorCode = -1;
                errorMsg = errorString;
            }

            return Tuple.Create(errorMsg, errorCode);
        }

        /// <summary>
        /// Maps an SmtpClient status to this class's error numbers; for example, MailboxUnavailable
        /// gives 1, MustIssueStartTlsFirst gives 5 and InsufficientStorage gives 10. Statuses that
        /// aren't listed give -1.
        /// </summary>
        private int GetErrorCode(SmtpStatusCode stCode)
        {
            switch (stCode)
            {
                case SmtpStatusCode.MailboxUnavailable:
                case SmtpStatusCode.CannotVerifyUserWillAttemptDelivery:
                    return 1;
                case SmtpStatusCode.MailboxNameNotAllowed:
                    return 2;
                case SmtpStatusCode.ClientNotPermitted:
                    return 3;
                case SmtpStatusCode.MustIssueStartTlsFirst:
                    return 5;
                case SmtpStatusCode.ExceededStorageAllocation:
                case SmtpStatusCode.InsufficientStorage:
                    return 10;
                case SmtpStatusCode.UserNotLocalTryAlternatePath:
                    return 6;
                default:
                    return -1;
            }

        }

        #region Legacy

        /// <summary>
        /// Legacy overload without the sender, inline image or calendar options. The result of
        /// SetParams is discarded.
        /// </summary>
        public void SetParam(string smtpAddress, int smtpPort, string strDisplayName, string strFrom, string strUsername, string strPassword, string strAttachment, string strSubject, string strBody, bool isInline, int isSSL, bool isHTML, int reqCred, string attachmentName)
        {
            SetParam(smtpAddress, smtpPort, strDisplayName, strFrom, strUsername, strPassword, strAttachment, strSubject, strBody, isInline, isSSL, isHTML, reqCred, attachmentName, false, null, false, null, null, null, null, false);
        }

        /// <summary>
        /// Legacy overload that fills the extra options with false or null and returns the success
        /// flag and error text.
        /// </summary>
        public bool SetParams(string smtpAddress, int smtpPort, string strDisplayName, string strFrom, string strUsername, string strPassword, string strAttachment, string strSubject, string strBody, bool isInline, int isSSL, bool isHTML, int reqCred, string attachmentName, out string errorMsg)
        {
            return SetParams(smtpAddress, smtpPort, strDisplayName, strFrom, strUsername, strPassword, strAttachment, strSubject, strBody, isInline, isSSL, isHTML, reqCred, attachmentName, false, null, false, null, null, null, null, false, out errorMsg);
        }


        /// <summary>
        /// Legacy overload that forwards every option and drops the result.
        /// </summary>
        public void SetParam(string smtpAddress, int smtpPort, string strDisplayName, string strFrom, string strUsername, string strPassword, string strAttachment, string strSubject, string strBody, bool isInline,
           int isSSL, bool isHTML, int reqCred, string attachmentName,
           bool isbase64Attachment, string attachmentDataAsBase64, bool isInlineImage, string senderSmtp, string senderName, Attachment icsRSVP, Attachment icsSch, bool isRequiredNotification)
        {
            string errorMsg = string.Empty;
            SetParams(smtpAddress, smtpPort, strDisplayName, strFrom, strUsername, strPassword, strAttachment, strSubject, strBody, isInline, isSSL, isHTML, reqCred, attachmentName, isbase64Attachment, attachmentDataAsBase64, isInlineImage, senderSmtp, senderName, icsRSVP, icsSch, isRequiredNotification, out errorMsg);
        }
        /// <summary>
        /// Legacy setup used together with setTo, setCcList, setBccList and setReplyTo, which must
        /// be called first because this method reads the strings they store. Chilkat is used for an
        /// inline .mhtml file, or for port 465 with isSSL 1. Everything else goes through
        /// SmtpClient. Returns false with the exception's text on failure.
        /// </summary>
        public bool SetParams(string smtpAddress, int smtpPort, string strDisplayName, string strFrom, string strUsername, string strPassword, string strAttachment, string strSubject, string strBody, bool isInline,
        int isSSL, bool isHTML, int reqCred, string attachmentName,
        bool isbase64Attachment, string attachmentDataAsBase64, bool isInlineImage, string senderSmtp, string senderName, Attachment icsRSVP, Attachment icsSch, bool isRequiredNotification, out string errorMsg)
        {
            bool success = true;
            errorMsg = string.Empty;

            // strAttachment is read here, outside any try, so it must not be null; the shorter
            // overloads pass "" when there is no file.
            if ((isInline && strAttachment.EndsWith(".mhtml")) || (smtpPort == 465 && isSSL == 1))
            {
                try
                {
                    // A non-.mhtml file is attached. An .mhtml file is loaded as the whole
                    // message, and a failed load stops setup here.
                    if (!string.IsNullOrEmpty(strAttachment) && !strAttachment.EndsWith(".mhtml"))
                    {
                        email.AddFileAttachment(strAttachment);
                    }
                    else if (!string.IsNullOrEmpty(strAttachment))
                    {
                        success = email.LoadEml(strAttachment);
                        if (!success)
                        {
                            errorMsg = "Failed to load Eml.";
                            return success;
                        }
                    }

                    // useChilkat is set before the recipient calls below, which choose the Chilkat
                    // email only when this flag is true.
                    useChilkat = true;
                    mailman.SmtpHost = smtpAddress;
                    // Subject and body are set after LoadEml, so they replace those parts of a
                    // loaded .mhtml message.
                    email.Subject = strSubject;
                    if (isHTML)
                    {
                        email.SetHtmlBody(strBody);
                    }
                    else
                    {
                        email.Body = strBody;
                    }

                    email.FromAddress = strFrom.Trim();
                    email.FromName = strDisplayName.Trim();

                    mailman.SmtpPort = smtpPort;
                    if (reqCred == 1)
                    {
                        mailman.SmtpUsername = strUsername;
                        mailman.SmtpPassword = strPassword;
                    }
                    // Port 465 expects SSL from the start of the connection, so SmtpSsl follows
                    // isSSL and STARTTLS is turned off.
                    mailman.SmtpSsl = isSSL == 1;
                    mailman.StartTLS = false;

                    if (!string.IsNullOrEmpty(strTo))
                    {
                        setMailRecipientList(strTo.Trim(), MailType.TO);
                    }
                    if (!string.IsNullOrEmpty(strCc))
                    {
                        setMailRecipientList(strCc.Trim(), MailType.CC);
                    }
                    if (!string.IsNullOrEmpty(strBcc))
                    {
                        setMailRecipientList(strBcc.Trim(), MailType.BCC);
                    }
                    if (!string.IsNullOrEmpty(strReplyTo))
                    {
                        email.ReplyTo = strReplyTo.Trim();
                    }

                }
                catch (Exception e)
                {
                    errorMsg = e.Message + e.StackTrace;
                    success = false;
                    return success;
                }
            }
            else
            {

                try
                {
                    // On the SmtpClient branch, the properties are set on the mailMessage that
                    // Init created.
                    mailMessage.BodyEncoding = Encoding.UTF8;
                    if (isHTML)
                    {
                        mailMessage.IsBodyHtml = true;
                    }
                    mailClient = new System.Net.Mail.SmtpClient(smtpAddress, smtpPort);

                    setFrom(strFrom, strDisplayName);
                    this.Subject = strSubject;
                    this.Body = strBody;

                    // A Sender failure stops setup and returns its error text.
                    if (!string.IsNullOrEmpty(senderSmtp))
                    {
                        errorMsg = setSender(senderSmtp, senderName);
                        if (!string.IsNullOrEmpty(errorMsg))
                        {
                            success = false;
                            return success;
                        }
                    }

                    if (!string.IsNullOrEmpty(strTo))
                    {
                        setMailRecipientList(strTo, MailType.TO);
                    }
                    if (!string.IsNullOrEmpty(strCc))
                    {
                        setMailRecipientList(strCc, MailType.CC);
                    }
                    if (!string.IsNullOrEmpty(strBcc))
                    {
                        setMailRecipientList(strBcc, MailType.BCC);
                    }

                    // An empty strAttachment means no file. Otherwise the file is attached, or,
                    // when isInline is set, its text is appended to the body.
                    if (strAttachment != "")
                    {
                        if (!isInline)
                        {
                            errorMsg = AttachFile(strAttachment, attachmentName);
                            if (!string.IsNullOrEmpty(errorMsg))
                            {
                                success = false;
                                return success;
                            }
                        }
                        else
                        {
                            SetInlineMessage(strAttachment);
                        }
                    }

                    // The base64 attachment is added in addition to any file attachment, and it
                    // can be marked inline.
                    if (isbase64Attachment && !string.IsNullOrEmpty(attachmentDataAsBase64))
                    {

                        errorMsg = AttachFilestream(attachmentDataAsBase64, attachmentName, isInlineImage);
                        if (!string.IsNullOrEmpty(errorMsg))
                        {
                            success = false;
                            return success;
                        }
                    }

                    // Calendar attachments are added as the caller built them, and they are
                    // disposed with the message after a successful send.
                    if (icsRSVP != null)
                    {
                        mailMessage.Attachments.Add(icsRSVP);
                    }

                    if (icsSch != null)
                    {
                        mailMessage.Attachments.Add(icsSch);
                    }

                    if (isRequiredNotification)
                    {
                        mailMessage.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;
                    }

                    // Only the value 1 counts as true for isSSL and reqCred.
                    if (1 == isSSL)
                    {
                        mailClient.EnableSsl = true;
                    }

                    if (1 == reqCred)
                    {
                        cred = new NetworkCredential(strUsername, strPassword);
                        mailClient.Credentials = cred;
                    }
                }
                catch (Exception e)
                {
                    errorMsg = e.Message + e.StackTrace;
                    success = false;
                    return success;
                }
            }
            return success;
        }

        public void SetParam(string smtpAddress, int smtpPort, string strDisplayName, string strFrom, string strUsername, string strPassword, string strSubject, string strBody, bool isInline,
            int isSSL, bool isHTML, int reqCred)
        {
            SetParam(smtpAddress, smtpPort, strDisplayName, strFrom, strUsername, strPassword, "", strSubject, strBody, isInline, isSSL, isHTML, reqCred, "");
        }

        public void SetHighPriority()
        {
            // Priority affects only the SmtpClient message; the Chilkat email is not changed.
            this.mailMessage.Priority = MailPriority.High;
        }

        public void SetLowPriority()
        {
            this.mailMessage.Priority = MailPriority.Low;
        }

        /// <summary>
        /// Appends the file's full text to the current body. A missing file leaves the body
        /// unchanged.
        /// </summary>
        public void SetInlineMessage(string strAttachment)
        {
            if (System.IO.File.Exists(strAttachment))
            {
                using (System.IO.StreamReader sr = System.IO.File.OpenText(strAttachment))
                {
                    this.Body = this.Body + sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Legacy send with a caller-supplied timeout. On SmtpException it calls itself again while
        /// retryCount is below 4, so there are at most four attempts, and it returns the last
        /// attempt's result. Other failures return at once with errCode 1 or 2. errCode is written
        /// only on failure, so a success leaves the caller's value as it was. The message is
        /// disposed only after a successful SmtpClient send.
        /// </summary>
        public string sendMessage(ref int errCode, int timeout)
        {

            string outStr = "";
            if (!useChilkat)
            {


                try
                {
                    this.mailClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                    // A timeout of 0 or less means 300000 ms.
                    if (timeout <= 0)
                    {
                        this.mailClient.Timeout = 300000;
                    }
                    else
                    {
                        this.mailClient.Timeout = timeout;
                    }
                    this.mailClient.Send(mailMessage);
                    // Attachments are disposed before the message to release their files and
                    // streams. This happens only after a successful send.
                    foreach (Attachment att in mailMessage.Attachments)
                    {
                        att.Dispose();
                    }
                    mailMessage.Dispose();
                    retryCount = 1;
                    return outStr;
                }
                catch (System.TimeoutException te)
                {
                    errCode = 1;
                    retryCount = 1;
                    return te.Message + ", " + te.InnerException?.ToString() + ", Timeout was set to [" + this.mailClient.Timeout.ToString() + "]";
                }
                catch (System.InvalidOperationException ioe)
                {
                    errCode = 1;
                    retryCount = 1;
                    return ioe.Message + ", " + ioe.InnerException?.ToString();
                }
                catch (SmtpFailedRecipientsException smp)
                {
                    //email not delivered to recipient 
                    outStr = "RCPT: ";
                    errCode = 1;
                    // When the exception names no recipients, control leaves the catch and the
                    // method returns "RCPT: " with errCode 1.
                    if (smp.InnerExceptions.Length > 0)
                    {
                        outStr += smp.InnerExceptions[0].FailedRecipient + " ; ";
                        retryCount = 1;
                        return outStr;
                    }
                }
                catch (SmtpException smtpe)
                {
                    // mail delivery failed 
                    if (retryCount < 4)
                    {
                        // retryCount goes 1 to 2 to 3 to 4 over three nested calls. An
                        // SmtpException on the fourth attempt maps the status code instead of
                        // retrying.
                        retryCount++;
                        outStr = sendMessage(ref errCode, timeout);
                        retryCount = 1;
                        return outStr;
                    }
                    // MapErrorCode turns GeneralFailure into 1 and ClientNotPermitted into 2.
                    errCode = MapErrorCode(smtpe.StatusCode);
                    retryCount = 1;
                    return "SmtpStatusCode[" + smtpe.StatusCode.ToString() + "]: " + smtpe.GetBaseException().Message + ", " + smtpe.InnerException?.ToString();
                }
                catch (Exception ex)
                {
                    errCode = 2;
                    retryCount = 1;
                    return ex.Message + ", " + ex.InnerException?.ToString();
                }
            }
            else
            {
                try
                {
                    // On the Chilkat branch, the same kilobyte size check is done, followed by one
                    // send attempt with no retry. The connection is closed both on success and on
                    // a reported failure.
                    if (maxEmailSizeAllowed > 0 && email.Size > (maxEmailSizeAllowed * 1024))
                    {
                        errCode = 10;
                        outStr = "Failed to send email as email size is greater than the maximum size allowed for SMTP Mail server.";
                    }
                    else if (!mailman.SendEmail(email))
                    {
                        var mailErrorString = GetErrorMessage(mailman.LastErrorText);
                        outStr = mailErrorString.Item1;
                        errCode = mailErrorString.Item2;
                    }
                    else
                    {
                        outStr = "Email sent successfully.";
                    }
                    mailman.CloseSmtpConnection();
                }
                catch (Exception ex)
                {
                    errCode = 2;
                    retryCount = 1;
                    return ex.Message;
                }

            }
            retryCount = 1;
            return outStr;
        }


        /// <summary>
        /// Same as the timeout overload, but with a fixed 300000 ms timeout and the same retry
        /// limit and error codes.
        /// </summary>
        public string sendMessage(ref int errCode)
        {

            string outStr = "";
            if (!useChilkat)
            {


                try
                {
                    this.mailClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                    this.mailClient.Timeout = 300000;
                    this.mailClient.Send(mailMessage);

                    foreach (Attachment att in mailMessage.Attachments)
                    {
                        att.Dispose();
                    }
                    mailMessage.Dispose();
                    retryCount = 1;
                    return outStr;
                }
                catch (System.TimeoutException te)
                {
                    errCode = 1;
                    retryCount = 1;
                    return te.Message + ", " + te.InnerException?.ToString() + ", Timeout was set to [" + this.mailClient.Timeout.ToString() + "]";
                }
                catch (System.InvalidOperationException ioe)
                {
                    errCode = 1;
                    retryCount = 1;
                    return ioe.Message + ", " + ioe.InnerException?.ToString();
                }
                catch (SmtpFailedRecipientsException smp)
                {
                    //email not delivered to recipient 
                    outStr = "RCPT: ";
                    errCode = 1;
                    if (smp.InnerExceptions.Length > 0)
                    {
                        outStr += smp.InnerExceptions[0].FailedRecipient + " ; ";
                        retryCount = 1;
                        return outStr;
                    }
                }
                catch (SmtpException smtpe)
                {
                    // mail delivery failed 
                    if (retryCount < 4)
                    {
                        retryCount++;
                        outStr = sendMessage(ref errCode);
                        retryCount = 1;
                        return outStr;
                    }
                    errCode = MapErrorCode(smtpe.StatusCode);
                    retryCount = 1;
                    return "SmtpStatusCode[" + smtpe.StatusCode.ToString() + "]: " + smtpe.GetBaseException().Message + ", " + smtpe.InnerException?.ToString();
                }
                catch (Exception ex)
                {
                    errCode = 2;
                    retryCount = 1;
                    return ex.Message + ", " + ex.InnerException?.ToString();
                }
            }
            else
            {
                try
                {
                    if (maxEmailSizeAllowed > 0 && email.Size > (maxEmailSizeAllowed * 1024))
                    {
                        errCode = 10;
                        outStr = "Failed to send email as email size is greater than the maximum size allowed for SMTP Mail server.";
                    }
                    else if (!mailman.SendEmail(email))
                    {
                        var mailErrorString = GetErrorMessage(mailman.LastErrorText);
                        outStr = mailErrorString.Item1;
                        errCode = mailErrorString.Item2;
                    }
                    else
                    {
                        outStr = "Email sent successfully.";
                    }
                    mailman.CloseSmtpConnection();
                }
                catch (Exception ex)
                {
                    errCode = 2;
                    retryCount = 1;
                    return ex.Message;
                }

            }
            retryCount = 1;
            return outStr;
        }

        public string setFrom(string fromAddress, string strDisplayName)
        {
            string outStr = "";
            try
            {
                // Sets the From address. Returns "" on success, or the exception's text, for
                // example for a malformed address.
                this.mailMessage.From = new MailAddress(fromAddress, strDisplayName);
                return outStr;
            }
            catch (Exception e)
            {
                outStr = e.Message;
                return outStr;
            }
        }

        public string setSender(string senderAddress, string strDisplayName)
        {
            string outStr = "";
            try
            {
                // Sets the Sender header, which is separate from From, with the same return
                // convention.
                this.mailMessage.Sender = new MailAddress(senderAddress, strDisplayName);
                return outStr;
            }
            catch (Exception e)
            {
                outStr = e.Message;
                return outStr;
            }
        }

        public string setCC(string ccAddress)
        {
            string outStr = "";
            try
            {
                // Adds one Cc directly to mailMessage, without the invalid-address filter.
                MailAddress cc = new MailAddress(ccAddress);
                this.mailMessage.CC.Add(cc);
                return outStr;
            }
            catch (Exception e)
            {
                outStr = e.Message;
                return outStr;
            }
        }

        public void setTo(string toAddress)
        {
            // Only stores the string. SetParams later splits it on commas and semicolons.
            strTo = toAddress;
        }

        public string setReplyTo(string replyToAddress , string strDisplayName)
        {
            string outStr = "";
            try
            {
                // Adds the address to mailMessage's reply list and records it in strReplyTo, which
                // the Chilkat paths read. The address is recorded only if MailAddress accepted it.
                this.mailMessage.ReplyToList.Add(new MailAddress(replyToAddress, strDisplayName));
                strReplyTo = replyToAddress;
                return outStr;
            }
            catch (Exception e)
            {
                outStr = e.Message;
                return outStr;
            }
        }

        public void setCcList(string toAddress)
        {
            // Stored for SetParams, like setTo.
            strCc = toAddress;
        }
        public void setBccList(string toAddress)
        {
            // Stored for SetParams, like setTo.
            strBcc = toAddress;
        }
        public string AttachFile(string filePath)
        {
            string outStr = "";
            try
            {
                // Attaches the file under its own name and keeps it in attachFile for a later
                // Setcid or SetAttachmentInline call.
                attachFile = new Attachment(filePath);
                mailMessage.Attachments.Add(attachFile);
                return outStr;
            }
            catch (Exception e)
            {
                outStr = e.Message;
                return outStr;
            }
        }

        public string AttachFile(string filePath, string attachmentName)
        {
            string outStr = "";
            try
            {
                // Same as the one-argument AttachFile, but the recipient sees attachmentName
                // instead of the file name.
                attachFile = new Attachment(filePath);
                attachFile.Name = attachmentName;
                mailMessage.Attachments.Add(attachFile);
                return outStr;
            }
            catch (Exception e)
            {
                outStr = e.Message;
                return outStr;
            }
        }

        public string AttachFilestream(string attachmentDataAsBase64, string attachmentName, bool isInlineImage)
        {
            string outStr = "";
            try
            {
                // Invalid base64 throws a FormatException here, and its text is returned. When
                // isInlineImage is set, the content id is the name, so HTML can refer to
                // cid:attachmentName.
                byte[] bytes = Convert.FromBase64String(attachmentDataAsBase64);
                MemoryStream stream = new MemoryStream(bytes);
                attachFile = new Attachment(stream, attachmentName);
                if (isInlineImage)
                {
                    attachFile.ContentId = attachmentName;
                    attachFile.ContentDisposition.Inline = true;
                    attachFile.ContentDisposition.DispositionType = DispositionTypeNames.Inline;
                }

                mailMessage.Attachments.Add(attachFile);
                return outStr;
            }
            catch (Exception e)
            {
                outStr = e.Message;
                return outStr;
            }
        }

        public string AttachFilestream(string attachmentDataAsBase64, string attachmentName)
        {
            return AttachFilestream(attachmentDataAsBase64, attachmentName, false);
        }

        public string EmbedDiskImage(string imageFilePath, string cidName, string imageContentType)
        {
            string outStr = "";
            try
            {
                // Attaches an image file with the given content id and content type, so HTML can
                // show it through cid:cidName.
                attachFile = new Attachment(imageFilePath);
                attachFile.Name = System.IO.Path.GetFileName(imageFilePath);
                attachFile.ContentId = cidName;

                ContentType cType = new ContentType(imageContentType);
                attachFile.ContentType = cType;

                mailMessage.Attachments.Add(attachFile);

                return outStr;
            }
            catch (Exception e)
            {
                outStr = e.Message;
                return outStr;
            }
        }

        /// <summary>
        /// Older string-based scan for img tags in htmlContent. Each tag is cut out, made
        /// self-closing if needed, and parsed as XML. Its src, without cid:, is resolved against
        /// the assembly's folder and embedded, as image/jpeg on the SmtpClient path. Returns "" or
        /// the first exception's message; images before the failing tag stay embedded.
        /// </summary>
        public string computeAndEmbedDiskImages(string htmlContent)
        {
            int start = 0;
            try
            {
                while ((start = htmlContent.IndexOf("<img", start)) >= 0)
                {
                    System.Xml.XmlDocument mDoc = new System.Xml.XmlDocument();
                    // end becomes the > that closes this tag. That is the > after the slash when
                    // the first "/>" comes before any other >, and otherwise the first >. For <img
                    // src='a.png'/>, end is the index of the final >.
                    int end = htmlContent.IndexOf("/>", start);
                    if ((end > htmlContent.IndexOf(">", start)) || (end == -1))
                    {
                        end = htmlContent.IndexOf(">", start);
                    }
                    else
                    {
                        end++;
                    }

                    // A tag with no closing > ends the scan instead of throwing.
                    if ((end == -1) || ((end <= start)))
                    {
                        break;
                    }

                    string img = htmlContent.Substring(start, end - start + 1);

                    // An unclosed tag such as <img src="cid:a.png"> becomes <img
                    // src="cid:a.png"/>, so XmlDocument can parse it. Every > in the cut text is
                    // replaced, not only the last one.
                    if (img.EndsWith(">") && !img.EndsWith("/>"))
                    {
                        img = img.Replace(">", "/>");
                    }

                    // Tags that aren't well-formed XML, such as ones with unquoted attribute
                    // values, throw here and end the scan.
                    mDoc.LoadXml(img); // Convert string XML to XmlDocument

                    XmlNodeList img_Nodes = mDoc.GetElementsByTagName("img");

                    foreach (XmlNode imgNode in img_Nodes)
                    {
                        if (imgNode.Attributes["src"] != null)
                        {
                            string imgName = imgNode.Attributes["src"].Value;

                            if (imgName.StartsWith("cid:"))
                            {
                                imgName = imgName.Replace("cid:", "");
                            }
                            // The path is built from the folder of the running assembly, so image
                            // names are relative to the installed binaries.
                            string diskAccessFile = System.IO.Path.Combine(Uri.UnescapeDataString(new UriBuilder(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase)).Path), imgName);
                            if (useChilkat)
                            {
                                email.AddRelatedFile(diskAccessFile);
                            }
                            else
                            {
                                EmbedDiskImage(diskAccessFile, imgName, "image/jpeg");
                            }
                        }
                    }
                    // The search resumes just after the tag that was handled.
                    start = end + 1;
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
            return "";
        }

        public string Subject
        {
            // Subject and Body read and write mailMessage directly, so they affect only the
            // SmtpClient path.
            get { return mailMessage.Subject; }
            set { mailMessage.Subject = value; }
        }

        public string Body
        {
            get { return mailMessage.Body; }
            set { mailMessage.Body = value; }
        }

        public void Setcid(string cid)
        {
            // Changes the content id of the last attachment added by the legacy methods. Without
            // one, it does nothing.
            if (attachFile != null)
            {
                attachFile.ContentId = cid;
            }
        }

        public void SetAttachmentInline()
        {
            // Marks the last legacy attachment as inline. An attachment must have been added
            // first.
            attachFile.ContentDisposition.Inline = true;
            attachFile.ContentDisposition.DispositionType = DispositionTypeNames.Inline;
        }


        /// <summary>
        /// Legacy mapping: GeneralFailure gives 1, ClientNotPermitted gives 2, and every other
        /// status gives 0.
        /// </summary>
        public int MapErrorCode(SmtpStatusCode stCode)
        {
            int errCode = 0;
            switch (stCode)
            {
                case SmtpStatusCode.GeneralFailure:
                    errCode = 1;
                    break;
                case SmtpStatusCode.ClientNotPermitted:
                    errCode = 2;
                    break;

            }


            return errCode;
        }

        public bool IsValidEmail(string strIn)
        {
            if (string.IsNullOrEmpty(strIn))
                return false;

            // Return true if strIn is in valid e-mail format. 
            try
            {
                bool isEmailMatch = Regex.IsMatch(strIn,
                     @"^(?("")(""[^""]+?""@)|(([0-9a-z_]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))" +
      @"(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9]{2,17}))$",
      RegexOptions.IgnoreCase);
                if (!isEmailMatch)
                {
                    logger.DebugLvl("IsValidEmail", 1, "Email address " + strIn + " not valid");
                }
                return isEmailMatch;
            }
            catch (Exception e)
            {
                logger.logException("IsValidEmail", e);
                logger.DebugLvl("IsValidEmail", 1, "Exception in validating email address " + strIn + ". ");

                return false;
            }
        }

        public void setFilterInvalidEmails(bool filter)
        {
            // Legacy switch for the same filter that SetParam sets from filterInvalidEmails.
            bFilterInvalidEmails = filter;
        }

        /// <summary>
        /// Attaches a file. A .zip is renamed to Download_, followed by the current Unix seconds
        /// and .zip; other files keep their own name. The extension check is case-sensitive, so a
        /// .ZIP file keeps its name.
        /// </summary>
        public string AttachFile1(string filePath)
        {
            string outStr = "";
            string fileName = "";
            try
            {
                attachFile = new Attachment(filePath);
                if (System.IO.Path.GetExtension(filePath) == ".zip")
                {
                    fileName = "Download_" + GetUnixTime().ToString() + ".zip";
                }
                else
                {
                    fileName = System.IO.Path.GetFileName(filePath);
                }

                attachFile.Name = fileName;
                mailMessage.Attachments.Add(attachFile);
                return outStr;
            }
            catch (Exception e)
            {
                outStr = e.Message;
                return outStr;
            }
        }

        public static long GetUnixTime()
        {
            // Whole seconds since the Unix epoch, truncated by the cast to long.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
        }

        /// <summary>
        /// Sends the same message separately to each valid address in strTo, clearing To before
        /// each send so recipients don't see each other. Invalid entries are skipped without an
        /// error, because IsValidEmail is applied here whatever bFilterInvalidEmails says. Returns
        /// "" when every send succeeded.
        /// </summary>
        public string sendMessage(string strTo, ref int errCode)
        {

            string outStr = "";
            char[] delimiters = { ',', ';' };
            int position = 0;
            foreach (string recp in strTo.Split(delimiters, StringSplitOptions.RemoveEmptyEntries))
            {
                position++;
                mailMessage.To.Clear();
                if (IsValidEmail(recp.Trim()))
                {
                    mailMessage.To.Add(new System.Net.Mail.MailAddress(recp.Trim()));
                }
                else
                {
                    continue;
                }
                try
                {
                    mailClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                    mailClient.Timeout = 300000;
                    mailClient.Send(mailMessage);
                }
                catch (System.TimeoutException te)
                {
                    errCode = 1;
                    retryCount = 1;
                    return te.Message + ", " + te.InnerException?.ToString() + ", Timeout was set to [" + mailClient.Timeout.ToString() + "]";
                }
                catch (System.InvalidOperationException ioe)
                {
                    errCode = 1;
                    retryCount = 1;
                    return ioe.Message + ", " + ioe.InnerException?.ToString();
                }
                catch (SmtpFailedRecipientsException smp)
                {
                    //email not delivered to recipient 
                    outStr = "RCPT: ";
                    errCode = 1;
                    if (smp.InnerExceptions.Length > 0)
                    {
                        outStr += smp.InnerExceptions[0].FailedRecipient + " ; ";
                        retryCount = 1;
                        return outStr;
                    }
                }
                catch (SmtpException smtpe)
                {
                    // mail delivery failed 
                    if (retryCount < 4)
                    {
                        // For "a,b,c" failing at b, position is 2, so Skip(1) gives "b,c" and a is
                        // not sent again.
                        retryCount++;
                        // the retry sends to this recipient and to those after it
                        outStr = sendMessage(string.Join(",", strTo.Split(delimiters, StringSplitOptions.RemoveEmptyEntries).Skip(position - 1)), ref errCode);
                        retryCount = 1;
                        return outStr;
                    }
                    errCode = MapErrorCode(smtpe.StatusCode);
                    retryCount = 1;
                    return "SmtpStatusCode[" + smtpe.StatusCode.ToString() + "]: " + smtpe.GetBaseException().Message + ", " + smtpe.InnerException?.ToString();
                }
                catch (Exception ex)
                {
                    errCode = 2;
                    retryCount = 1;
                    return ex.Message + ", " + ex.InnerException?.ToString();
                }
            }
            // The message is disposed once, after the last recipient, because the same message
            // object is reused for every send.
            foreach (Attachment att in mailMessage.Attachments)
            {
                att.Dispose();
            }
            mailMessage.Dispose();
            retryCount = 1;
            return outStr;
        }

        public bool SetParam(string userGUID, long attachmentSize, string urlSuffix, string personalMessage, string attachment)
        {
            try
            {
                if (!string.IsNullOrEmpty(personalMessage))
                {
                    // IndexOf gives -1 when {@ is absent, so indexKey becomes 1 and the index
                    // check below fails.
                    var indexKey = personalMessage.IndexOf("{@") + 2;
                    var endKey = personalMessage.IndexOf("@}");

                    if (endKey > indexKey && indexKey == 2)
                    {
                        var key = personalMessage.Substring(indexKey, endKey - indexKey);
                        int.Parse(key);
                        // LCRM-121 We should remove the key from the personal Message
                        personalMessage = personalMessage.Substring(endKey + 2);
                    }

                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Legacy recipient setter for a comma- or semicolon-separated list. "a@x; b@x,,c@x" gives
        /// three recipients, because empty pieces are dropped. Addresses get no display name, and a
        /// failure for one address is ignored without logging, unlike the list overload.
        /// </summary>
        public void setMailRecipientList(string mailRecipientList, MailType mailType)
        {
            if (mailRecipientList.Length > 0)
            {
                char[] delimiters = { ',', ';' };
                foreach (string recp in mailRecipientList.Split(delimiters, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!bFilterInvalidEmails || IsValidEmail(recp.Trim()))
                    {
                        try
                        {
                            if (useChilkat)
                            {
                                if (mailType == MailType.TO)
                                {
                                    email.AddTo("", recp.Trim());
                                }
                                else if (mailType == MailType.CC)
                                {
                                    email.AddCC("", recp.Trim());
                                }
                                else if (mailType == MailType.BCC)
                                {
                                    email.AddBcc("", recp.Trim());
                                }
                            }
                            else
                            {
                                if (mailType == MailType.TO)
                                {
                                    mailMessage.To.Add(new System.Net.Mail.MailAddress(recp.Trim()));
                                }
                                else if (mailType == MailType.CC)
                                {
                                    mailMessage.CC.Add(new System.Net.Mail.MailAddress(recp.Trim()));
                                }
                                else if (mailType == MailType.BCC)
                                {
                                    mailMessage.Bcc.Add(new System.Net.Mail.MailAddress(recp.Trim()));
                                }
                            }

                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Loads the stored SMTP configuration through ProcessMessage and checks it. A failed call,
        /// a null reply or a blank server name each give errorCode 1. It then decrypts the password
        /// and fills in defaults: a timeout of 30000 when none was stored, and filterInvalidEmails
        /// false.
        /// </summary>
        private ApiMsg.GenericResp GetEmailConfigDetails(out SMTPInfo smtpInfoResponse, out string decryptedSMTPPassword)
        {
            logger.DebugLvl("cvSMTPMgr::GetEmailConfigDetails", 4, "Getting Email config details");
            ApiMsg.GenericResp resp = new ();
            smtpInfoResponse = new SMTPInfo();
            decryptedSMTPPassword = "";

            try
            {
                GetSMTPInfoReq getSMTPInfo = new GetSMTPInfoReq();
                // The request is sent with no fields set, and the handler's reply is read as an
                // SMTPInfo.
                smtpInfoResponse = ProcessMessage<SMTPInfo>(getSMTPInfo, true, -1, -1, "GetEmailConfigDetails");
            }
            catch (Exception ex)
            {
                logger.logException("cvSMTPMgr::GetEmailConfigDetails", ex);
                resp.errorCode = 1;
                resp.errorMessage = ex.Message;
                return resp;
            }


            if(smtpInfoResponse == null)
            {
                resp.errorCode = 1;
                resp.errorMessage = "Failed to get SMTP Info. smtpInfoResponse is null.";
                return resp;
            }

            if (string.IsNullOrWhiteSpace(smtpInfoResponse.smtpServer))
            {
                resp.errorCode = 1;
                resp.errorMessage = "No host is specified. smtpServer is not set.";
                return resp;
            }
            resp = DecryptSmtpPassword(smtpInfoResponse, out decryptedSMTPPassword);
            if (resp.errorCode != 0)
            {
                return resp;
            }

            if (!smtpInfoResponse.istimeoutSet)
            {
                smtpInfoResponse.timeout = 30000;
            }
            if (!smtpInfoResponse.isfilterInvalidEmailsSet)
            {
                smtpInfoResponse.filterInvalidEmails = false;
            }

            return resp;
        }
        /// <summary>
        /// Calls the platform decryptor with the output buffer and its size passed by reference. A
        /// non-zero return means failure.
        /// </summary>
        private static int DecryptString(string encryptedString, ref StringBuilder decryptedString, ref int size)
        {

            return (int)AppMgrCppSharp.QSDKApiCppSharp.QDecryptPasswordAnsi(encryptedString, decryptedString, ref size);

        }

        /// <summary>
        /// Decrypts the stored password only when authentication is on and password bytes exist.
        /// Otherwise the output stays empty and the result is success. A non-zero decrypt result or
        /// an exception gives errorCode 1.
        /// </summary>
        private ApiMsg.GenericResp DecryptSmtpPassword(SMTPInfo smtpInfo,out string decryptedSMTPPassword)
        {
            logger.DebugLvl("cvSMTPMgr::DecryptSmtpPassword", 4, "Processing Smtp details");
            ApiMsg.GenericResp resp = new ApiMsg.GenericResp();
            decryptedSMTPPassword = "";
            if (smtpInfo.useAuthentication && smtpInfo?.userInfo?.password != null)
            {
                try { 
                       // The stored bytes hold the encrypted password as text, and UTF-8 turns
                       // them back into the string the decryptor expects.
                       string password = System.Text.Encoding.UTF8.GetString(smtpInfo?.userInfo?.password);
                       StringBuilder decryptedPassword = new StringBuilder(1024);// QSDK_EIT_MAX_PWD_LEN
                       int dSize = decryptedPassword.Capacity;
                       if(DecryptString(password, ref decryptedPassword, ref dSize) != 0)
                       {
                           resp.errorCode = 1;
                           resp.errorMessage = "Failed to decrypt smtp password";
                           return resp;
                       }
                       if (decryptedPassword != null)
                       {
                            decryptedSMTPPassword = decryptedPassword.ToString();

                       }

                }
                catch (Exception ex)
                {
                    logger.logException("cvSMTPMgr::DecryptSmtpPassword", ex);
                    resp.errorCode = 1;
                    resp.errorMessage = ex.Message;
                    return resp;
                }
            }
            else
            {
                logger.DebugLvl("cvSMTPMgr::DecryptSmtpPassword", 4, "Authentication is not used or password not found");
            }
            return resp;
        }

        /// <summary>
        /// When true, canReadFileContents refuses every path, so a body that happens to name a file
        /// is sent as literal text. Init does not clear this value, so it carries over to later
        /// sends on the same instance.
        /// </summary>
        public void SetIsReqInitiatedByUser(bool i_isReqInitiatedByUser)
        {
            isReqInitiatedByUser = i_isReqInitiatedByUser;
        }
    }
}
