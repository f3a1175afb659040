/*
 * Builds and sends a single email through either System.Net.Mail's SmtpClient or the Chilkat
 * MailMan/Email pair, choosing the transport from the request. In the structured path,
 * SendSMTPMail(SendMailInfo) first calls Init to reset state. It then decrypts the SMTP password
 * and calls SetParam, which fills either the MailMessage or the Chilkat Email, fetching server
 * settings and the sender from the server when no SMTP info is supplied. Finally SendSMTPMail(ref
 * int) dispatches on the useChilkat flag. A second path uses the string-based SetParam/SetParams
 * overloads together with setTo/setCcList/setBccList and the sendMessage overloads. Both paths
 * share the instance fields, so Init must run before any setup, and one instance holds one message
 * at a time.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Xml.Serialization;
using System.IO;
using System.Net;
using CVWebHandlerBase;
using CVWebLibStandard;
using AppMsg;
using ApiMsg;
using System.Text;
using AppMgrCppSharp;
using HtmlAgilityPack;
using System.Text.RegularExpressions;
using System.Net.Mime;
using System.Linq;
using Microsoft.AspNetCore.StaticFiles;

namespace GALLANIX.WebServer.Handlers
{
    /// <summary>
    /// Handler that owns one outgoing message plus the transport objects needed to send it. It uses
    /// base.ProcessMessage to ask the server for SMTP settings and for a sender address when the
    /// caller supplies neither. Failures are reported as an integer code plus a message string
    /// rather than as thrown exceptions.
    /// </summary>
    public class CvSMTPMgr : CVWebHandlerBase.CVWebHandlerBase
    {
        private CVWebLibStandard.EvDebugStandardWrapper logger = SmtpMgrLogger.Logger;
        /// <summary>
        /// Message used by the SmtpClient transport. It is disposed after a send attempt, so
        /// sending another message needs a fresh Init.
        /// </summary>
        private MailMessage mailMessage;
        private SmtpClient mailClient;
        /// <summary>
        /// Most recent attachment created by AttachFile, AttachFile1, AttachFilestream or
        /// EmbedDiskImage. Setcid and SetAttachmentInline modify this attachment afterwards.
        /// </summary>
        private System.Net.Mail.Attachment attachFile;
        private NetworkCredential cred;
        /// <summary>
        /// Chilkat transport objects: mailman holds the server settings and performs the send,
        /// while email holds the message content, recipients and attachments.
        /// </summary>
        private Chilkat.MailMan mailman;
        private Chilkat.Email email;

        /// <summary>
        /// Recipient strings stored by setTo, setCcList, setBccList and setReplyTo. They are
        /// applied only later, inside SetParams, so those setters must be called before it.
        /// </summary>
        private string strTo;
        private string strReplyTo;
        private string strCc;
        private string strBcc;
        /// <summary>
        /// When true, setMailRecipient and the string-based setMailRecipientList skip any address
        /// that IsValidEmail rejects.
        /// </summary>
        private bool bFilterInvalidEmails;
        /// <summary>
        /// Selects the transport. The Chilkat setup and send branches run when this is true, and
        /// the SmtpClient ones when it is false. Recipient helpers also read it to decide which
        /// message object to add addresses to.
        /// </summary>
        private bool useChilkat;
        /// <summary>
        /// Server size limit in kilobytes, where 0 means no limit. Senders compare it after
        /// multiplying by 1024, so a value of 1024 allows up to 1,048,576 bytes.
        /// </summary>
        private int maxEmailSizeAllowed;
        /// <summary>
        /// SmtpClient timeout in milliseconds taken from the request. Zero or less makes
        /// sendEmailBySMTPClient fall back to 300000.
        /// </summary>
        private int connectTimeout;
        /// <summary>
        /// Approximate size of the SmtpClient message, counted for the size check. It is the body
        /// length in characters plus the subject length plus the byte length of every attachment
        /// added through getAttachment or getRelatedAttachment.
        /// </summary>
        private long smtpClientEmailSize;
        /// <summary>
        /// Attempt counter for the recursive retries in the sendMessage overloads. It starts at 1
        /// and every exit path resets it to 1, so the next call starts with a fresh count.
        /// </summary>
        private int retryCount = 1;

        /// <summary>
        /// Target recipient field used by both setMailRecipientList overloads and by
        /// setMailRecipient.
        /// </summary>
        public enum MailType
        {
            TO = 0,
            CC = 1,
            BCC = 2,
        }

        /// <summary>
        /// Creates no mail objects. Init must be called before any SetParam, SetParams or setter
        /// overload that touches mailMessage or email.
        /// </summary>
        public CvSMTPMgr()
        {
        }

        #region Hosted Email Methods
        /// <summary>
        /// Creates fresh message and transport objects and clears the flags and counters a previous
        /// send may have left behind. SendSMTPMail(SendMailInfo) calls this first, and callers of
        /// the string-based overloads must call it themselves.
        /// </summary>
        public void Init()
        {
            mailMessage = new MailMessage();
            mailman = new Chilkat.MailMan();
            // Chilkat requires its component to be unlocked before MailMan can be used, so this
            // runs before any server settings are applied.
            mailman.UnlockComponent("<CHILKAT_UNLOCK_CODE>");
            email = new Chilkat.Email();
            useChilkat = false;
            bFilterInvalidEmails = false;
            maxEmailSizeAllowed = 0;
            connectTimeout = 0;
            smtpClientEmailSize = 0;
        }

        /// <summary>
        /// Convenience overload that discards the error text and keeps only the success flag.
        /// </summary>
        public bool SetParam(string xml, string password)
        {
            var error = string.Empty;
            return SetParam(xml, password, out error);
        }

        public bool SetParam(string xml, string password, out string errorString)
        {
            var sendMailInfo = new SendMailInfo();
            // Decodes the XML into a SendMailInfo. A malformed document throws out of this method,
            // because only the next overload catches exceptions.
            sendMailInfo = (SendMailInfo)XmlManagedMsg.XMLDecoder.ReadXml(xml, sendMailInfo);

            return SetParam(sendMailInfo, password, out errorString);
        }

        /// <summary>
        /// Prepares the message from structured input and returns false with errorString set on any
        /// failure. With SMTP info present, Chilkat is chosen when the only attachment is an .mhtml
        /// file or when SSL or StartTLS is requested, and SmtpClient otherwise. Without SMTP info,
        /// the settings and the sender are fetched from the server and the method recurses once.
        /// That recursion cannot repeat, because smtpInfo is filled before the recursive call.
        /// </summary>
        public bool SetParam(SendMailInfo sendMailInfo, string password, out string errorString)
        {
            errorString = string.Empty;
            var containsMimeinAttachment = false;
            try
            {
                if (sendMailInfo.smtpInfo != null)
                {
                    if (ContainsMIMEFileInAttachment(sendMailInfo.emailInfo))
                    {
                        // Both flags are set so that setChilkatEmailInfo later loads the
                        // attachment as the whole message instead of adding it as a file.
                        useChilkat = containsMimeinAttachment = true;
                        setChilkatMailServer(sendMailInfo.smtpInfo, password);
                    }
                    else if ((sendMailInfo.smtpInfo.isenableSSLSet && sendMailInfo.smtpInfo.enableSSL) ||
                        (sendMailInfo.smtpInfo.isstartTLSSet && sendMailInfo.smtpInfo.startTLS))
                    {
                        useChilkat = true;
                        setChilkatMailServer(sendMailInfo.smtpInfo, password);
                    }
                    else
                    {
                        setSMTPClientMailServerInfo(sendMailInfo.smtpInfo, password);
                    }

                    // These limits are applied after transport selection and are read later by the
                    // send methods and the recipient helpers.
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
                    // No SMTP info in the request, so the server configuration is fetched, which
                    // also validates the host and decrypts the stored password.
                    var smtpInfoResponse = new AppMsg.SMTPInfo();
                    var decryptedSMTPPassword = "";
                    var getEmailConfigResult = GetEmailConfigDetails(out smtpInfoResponse, out decryptedSMTPPassword);
                    if (getEmailConfigResult.errorCode != 0)
                    {
                        errorString = getEmailConfigResult.errorMessage;
                        return false;
                    }

                    if (smtpInfoResponse == null)
                    {
                        errorString = "Smtp info retrieved as null";
                        return false;
                    }

                    // The fetched info is attached before the sender lookup, so
                    // setSenderInformation can see whether the configuration already names a
                    // sender.
                    sendMailInfo.smtpInfo = smtpInfoResponse;
                    var senderInfoResult = setSenderInformation(sendMailInfo);
                    if (senderInfoResult.errorCode != 0)
                    {
                        errorString = senderInfoResult.errorMessage;
                        return false;
                    }

                    // Recurses with the password decrypted from the server configuration instead
                    // of the caller's password. Because smtpInfo is now set, the
                    // transport-selection branch runs on this second pass.
                    return SetParam(sendMailInfo, decryptedSMTPPassword, out errorString);
                }

                if (sendMailInfo.emailInfo != null)
                {
                    // Recipient lists are filtered before the message is built, so only the
                    // addresses that survive are added.
                    var localCvResult = CleanRecipientsForLocalCV(sendMailInfo);
                    if (localCvResult.errorCode != 0)
                    {
                        errorString = localCvResult.errorMessage;
                        return false;
                    }


                    // The body is forced to a non-null string because the builders pass it to
                    // File.Exists and to HTML parsing.
                    if (!sendMailInfo.emailInfo.isbodySet || sendMailInfo.emailInfo.body == null)
                    {
                        sendMailInfo.emailInfo.body = string.Empty;
                    }

                    // The configured senderInfo is passed along and used as the From address only
                    // when emailInfo carries none.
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
            catch (Exception e)
            {
                // The stack trace is appended so the caller's single error string shows where
                // setup failed.
                errorString = e.Message + e.StackTrace;
                return false;
            }

            return true;
        }

        /// <summary>
        /// When the trimmed SMTP server name equals one particular host, this keeps only recipients
        /// whose trimmed, lower-cased address ends with one particular domain, and it does so
        /// separately for To, Cc and Bcc. For example, an address at any other domain is removed
        /// even if written in capitals. An empty result stays an empty list, so nothing is added
        /// later. An entry with a null address throws inside the filter and is reported as
        /// errorCode 1.
        /// </summary>
        private ApiMsg.GenericResp CleanRecipientsForLocalCV(AppMsg.SendMailInfo sendMailInfo)
        {
            var response = new ApiMsg.GenericResp();
            try
            {
                if (sendMailInfo?.smtpInfo?.smtpServer?.Trim() == "smtp.corp.example")
                {
                    logger.DebugLvl("cvSMTPMgr::CleanRecipientsForLocalCV", 10, "Cleaning up recipients for local cv");
                    if (sendMailInfo?.emailInfo?.toEmail?.Count > 0)
                    {
                        // The list is replaced with a new one and not changed in place, so the
                        // caller's original list object is left as it was.
                        sendMailInfo.emailInfo.toEmail = sendMailInfo.emailInfo.toEmail.Where(x => x.emailAddress.Trim().ToLower().EndsWith("@corp.example")).ToList();
                    }

                    if (sendMailInfo?.emailInfo?.ccEmail?.Count > 0)
                    {
                        sendMailInfo.emailInfo.ccEmail = sendMailInfo.emailInfo.ccEmail.Where(x => x.emailAddress.Trim().ToLower().EndsWith("@corp.example")).ToList();
                    }

                    if (sendMailInfo?.emailInfo?.bccEmail?.Count > 0)
                    {
                        sendMailInfo.emailInfo.bccEmail = sendMailInfo.emailInfo.bccEmail.Where(x => x.emailAddress.Trim().ToLower().EndsWith("@corp.example")).ToList();
                    }
                }
                else
                {
                    logger.DebugLvl("cvSMTPMgr::CleanRecipientsForLocalCV", 10, "Cleaning up recipients is not required");
                }
            }
            catch (Exception exception)
            {
                logger.logException("cvSMTPMgr::CleanRecipientsForLocalCV", exception);
                response.errorCode = 1;
                response.errorMessage = exception.Message;
                return response;
            }

            return response;
        }

        /// <summary>
        /// Fills emailInfo.fromEmail only when neither the email nor the SMTP configuration names a
        /// sender. It does this by sending every recipient address to the server and using the
        /// Email it returns. Returns errorCode 1 with the exception message if the lookup fails.
        /// </summary>
        private ApiMsg.GenericResp setSenderInformation(AppMsg.SendMailInfo sendMailInfo)
        {
            var response = new ApiMsg.GenericResp();

            // If Email does not contain email address then get it from server
            if (string.IsNullOrWhiteSpace(sendMailInfo?.emailInfo?.fromEmail?.emailAddress))
            {
                // If SMTP does not contain Sender address then get it from the Server as the User might be part of Distribution groups
                if (string.IsNullOrWhiteSpace(sendMailInfo?.smtpInfo?.senderInfo?.senderAddress))
                {
                    // Server lookup path, used when no sender is known locally.
                    logger.DebugLvl("cvSMTPMgr::setSenderInformation", 10, "getting sender");
                    try
                    {
                        // Join the recipient addresses with ',' and ask the server for the matching sender
                        var recipients = string.Empty;
                        // The recipient string is built from To, then Cc, then Bcc, with a comma
                        // added only when something precedes it. For example, To [a@x] with Cc
                        // [b@y] and no Bcc gives "a@x,b@y".
                        if (sendMailInfo?.emailInfo?.toEmail?.Count > 0)
                        {
                            recipients += string.Join(",", sendMailInfo.emailInfo.toEmail.Select(x => x.emailAddress.Trim()));
                        }

                        if (sendMailInfo?.emailInfo?.ccEmail?.Count > 0)
                        {
                            if (recipients.Length > 0)
                            {
                                recipients += ",";
                            }

                            recipients += string.Join(",", sendMailInfo.emailInfo.ccEmail.Select(x => x.emailAddress.Trim()));
                        }

                        if (sendMailInfo?.emailInfo?.bccEmail?.Count > 0)
                        {
                            if (recipients.Length > 0)
                            {
                                recipients += ",";
                            }

                            recipients += string.Join(",", sendMailInfo.emailInfo.bccEmail.Select(x => x.emailAddress.Trim()));
                        }

                        var req = new AppMsg.GetSenderForRecipientsReq();
                        req.recipientEmailAddresses = recipients;
                        // The server answers with an AppMsg.Email, which is stored as the From
                        // address as it is.
                        var from = base.ProcessMessage<AppMsg.Email>(req);
                        // A request can arrive without emailInfo, so an empty one is created to
                        // hold the looked-up sender.
                        if (sendMailInfo.emailInfo == null)
                        {
                            sendMailInfo.emailInfo = new EmailInfo();
                        }

                        sendMailInfo.emailInfo.fromEmail = from;
                    }
                    catch (Exception exception)
                    {
                        logger.logException("cvSMTPMgr::setSenderInformation", exception);
                        response.errorCode = 1;
                        response.errorMessage = exception.Message;
                        return response;
                    }
                }
                else
                {
                    logger.DebugLvl("cvSMTPMgr::setSenderInformation", 10, "Sender is already set");
                }
            }
            else
            {
                logger.DebugLvl("cvSMTPMgr::setSenderInformation", 10, "Sender is already set");
            }

            return response;
        }

        /// <summary>
        /// Returns true only when there is exactly one attachment, it has a path, and that path's
        /// extension is .mhtml in any letter case. For example, a single "report.MHTML" gives true,
        /// while two attachments give false even if one of them is .mhtml.
        /// </summary>
        private bool ContainsMIMEFileInAttachment(AppMsg.EmailInfo emailInfo)
        {
            if (emailInfo.isattachmentsSet)
            {
                if (emailInfo.attachments?.Count == 1 && emailInfo.attachments[0].isattachmentPathSet)
                {
                    var extension = Path.GetExtension(emailInfo.attachments[0].attachmentPath);
                    return extension.Equals(".mhtml", StringComparison.InvariantCultureIgnoreCase);
                }
            }

            return false;
        }

        /// <summary>
        /// Configures SmtpClient, which has a single EnableSsl switch, so StartTLS and SSL both map
        /// to it. SetParam calls this only when neither flag is true, so in that path EnableSsl
        /// ends up false.
        /// </summary>
        private void setSMTPClientMailServerInfo(AppMsg.SMTPInfo smtpInfo, string password)
        {
            mailClient = new SmtpClient(smtpInfo.smtpServer, smtpInfo.smtpPort);
            if (smtpInfo.isuseAuthenticationSet && smtpInfo.useAuthentication)
            {
                cred = new System.Net.NetworkCredential(smtpInfo.userInfo?.userName, password);
                mailClient.Credentials = cred;
            }

            if (smtpInfo.isstartTLSSet && smtpInfo.startTLS)
            {
                mailClient.EnableSsl = true;
            }
            else if (smtpInfo.isenableSSLSet && smtpInfo.enableSSL)
            {
                mailClient.EnableSsl = true;
            }
            else
            {
                mailClient.EnableSsl = false;
            }

            // The timeout is kept in a field and applied only when sending, because
            // sendEmailBySMTPClient chooses between it and the 300000 ms default.
            if (smtpInfo.istimeoutSet)
            {
                connectTimeout = (int)smtpInfo.timeout;
            }
        }

        /// <summary>
        /// Applies host, port, credentials, encryption and timeout to MailMan. StartTLS takes
        /// precedence when both StartTLS and SSL are set, and the two modes are never enabled
        /// together. The username is trimmed but the password is used as given.
        /// </summary>
        private void setChilkatMailServer(AppMsg.SMTPInfo smtpInfo, string password)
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
        /// Tests for a lock by opening the file for reading with FileShare.None, and treats any
        /// IOException as locked. A missing file also counts as locked, since FileNotFoundException
        /// derives from IOException, so callers check File.Exists first. Exceptions that are not
        /// IOExceptions, such as access denied, propagate to the caller.
        /// </summary>
        private bool IsFileLocked(string Path)
        {
            FileStream stream = null;
            try
            {
                stream = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException ex)
            {
                logger.DebugLvl("cvSMTPMgr::IsFileLocked", 1, ex.Message);
                return true;
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }

            return false;
        }

        /// <summary>
        /// Polls once per second. Returns false as soon as the file opens, or true if it is still
        /// locked after secondsToWait checks. For example, a value of 5 gives at most 5 checks and
        /// about 5 seconds of sleep, while 0 returns true without checking at all.
        /// </summary>
        private bool SleepIfFileLocked(string Path, int secondsToWait)
        {
            for (int i = 0; i < secondsToWait; i++)
            {
                if (!IsFileLocked(Path))
                {
                    // return false as file is no longer locked
                    return false;
                }

                System.Threading.Thread.Sleep(1000);
            }

            // Return true as the file is still locked even after waiting.
            return true;
        }

        /// <summary>
        /// Reads the whole file as text. If the file stays locked for 5 seconds, it logs and
        /// returns an empty body instead of failing.
        /// </summary>
        private string readBodyFromFile(string Path)
        {
            logger.DebugLvl("cvSMTPMgr::readBodyFromFile", 4, "Reading file. Path: " + Path);
            if (SleepIfFileLocked(Path, 5))
            {
                logger.DebugLvl("cvSMTPMgr::readBodyFromFile", 1, "Body content file is still locked after waiting for 5 seconds, skipping path: " + Path);
                return string.Empty;
            }

            return File.ReadAllText(Path);
        }

        /// <summary>
        /// Builds the Chilkat message. The content comes from the first source that applies: the
        /// mimeFile, then a body that is a path to an existing .mhtml file, then the single .mhtml
        /// attachment, and otherwise the subject plus a text or HTML body. After that come image
        /// embedding, related files, attachments, sender, recipients, reply-to, sender copy and
        /// priority. Each embedding and attachment stage has its own try block, so a failure there
        /// is logged and the remaining stages still run.
        /// </summary>
        private void setChilkatEmailInfo(AppMsg.EmailInfo emailInfo, AppMsg.SenderInfo senderInfo, bool containsMimeinAttachment)
        {
            var bodyContent = string.Empty;
            // load from mhtml file
            if (emailInfo.ismimeFileSet && emailInfo.mimeFile.isattachmentPathSet)
            {
                email.LoadEml(emailInfo.mimeFile.attachmentPath);
            }
            // load directly from an mhtml file sent in body
            else if (File.Exists(emailInfo.body) &&
                Path.GetExtension(emailInfo.body).Equals(".mhtml", StringComparison.InvariantCultureIgnoreCase))
            {
                email.LoadEml(emailInfo.body);
            }
            // load the single mhtml file sent as the attachment
            else if (containsMimeinAttachment)
            {
                email.LoadEml(emailInfo.attachments[0].attachmentPath);
            }
            else
            {
                email.Subject = emailInfo.subject;
                // The body field may hold either literal text or the path of a file containing the
                // body.
                if (File.Exists(emailInfo.body))
                {
                    bodyContent = readBodyFromFile(emailInfo.body);
                }
                else
                {
                    bodyContent = emailInfo.body;
                }

                // An explicit isHTML flag wins. Only when it is unset does the markup check decide
                // between an HTML body and a plain-text body.
                if (emailInfo.isisHTMLSet)
                {
                    if (emailInfo.isHTML)
                    {
                        email.SetHtmlBody(bodyContent);
                    }
                    else
                    {
                        email.Body = bodyContent;
                    }
                }
                else if (ContainsHTMLElements(bodyContent))
                {
                    email.SetHtmlBody(bodyContent);
                }
                else
                {
                    email.Body = bodyContent;
                }
            }

            try
            {
                logger.DebugLvl("cvSMTPMgr::setChilkatEmailInfo", 4, "processing html disk image");
                if (emailInfo.ischeckForImageEmbeddedSet && emailInfo.checkForImageEmbedded)
                {
                    // Adds the images that the body refers to with "cid:" sources, resolving them
                    // next to the executing assembly.
                    computeAndEmbedHTMLDiskImages(bodyContent);
                }
            }
            catch (Exception exception)
            {
                logger.logException("cvSMTPMgr::setChilkatEmailInfo", exception);
            }

            try 
            {
                logger.DebugLvl("cvSMTPMgr::setChilkatEmailInfo", 4, "Processing related files");
                if (emailInfo.isrelatedFilesSet && emailInfo.relatedFiles != null)
                {
                    foreach (var relatedFile in emailInfo.relatedFiles)
                    {
                        if (relatedFile.isdataSet && relatedFile.isattachmentNameSet)
                        {
                            // AddRelatedData returns the content ID Chilkat generated. For report
                            // emails, the body's "cid:<attachmentName>" references are rewritten
                            // to it. For example, "cid:chart.png" becomes "cid:" followed by the
                            // generated ID.
                            string cid = "cid:" + email.AddRelatedData(relatedFile.attachmentName, relatedFile.data);
                            //If it is a Report email then replace the embedded image names with the Content ID generated
                            if (emailInfo.isisReportSet && emailInfo.isReport)
                            {
                                var oldName = "cid:" + relatedFile.attachmentName;
                                bodyContent = bodyContent.Replace(oldName, cid);
                            }
                        }
                        else
                        {
                            // Related files given by path are embedded only if they exist and
                            // become unlocked within 10 seconds. Otherwise they are skipped with a
                            // log entry.
                            if (relatedFile.isattachmentPathSet && !string.IsNullOrWhiteSpace(relatedFile.attachmentPath) && File.Exists(relatedFile.attachmentPath))
                            {
                                if (SleepIfFileLocked(relatedFile.attachmentPath, 10))
                                {
                                    logger.DebugLvl("cvSMTPMgr::setChilkatEmailInfo", 1, "Embedding file is still locked after waiting for 10 seconds, skipping path: " + relatedFile.attachmentPath);
                                }
                                else
                                {
                                    //If the name of the data is not same as the name of the file then specify the name so that it is accessible.
                                    if (relatedFile.isattachmentNameSet && !string.IsNullOrWhiteSpace(relatedFile.attachmentName) &&
                                        relatedFile.attachmentName != Path.GetFileName(relatedFile.attachmentPath))
                                    {
                                        // AddRelatedFile2 uses the supplied name as the related
                                        // item's name, so the body can refer to it by that name.
                                        // No content-ID rewrite is done on this branch.
                                        email.AddRelatedFile2(relatedFile.attachmentPath, relatedFile.attachmentName);
                                    }
                                    else
                                    {
                                        // AddRelatedFile returns a generated content ID that
                                        // replaces "cid:<attachmentName>" in report bodies. When
                                        // attachmentName is unset, the searched text is just
                                        // "cid:".
                                        var cid = "cid:" + email.AddRelatedFile(relatedFile.attachmentPath);
                                        // If it is a Report email then replace the embedded image names with the Content ID generated
                                        if (emailInfo.isisReportSet && emailInfo.isReport)
                                        {
                                            var oldName = "cid:" + relatedFile.attachmentName;
                                            bodyContent = bodyContent.Replace(oldName, cid);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //If it is a Report email then replace the embedded image names with the Content ID generated
                    if (emailInfo.isisReportSet && emailInfo.isReport)
                    {
                        // The body is set again because the rewritten bodyContent is a new string
                        // that the Chilkat email does not yet hold. The HTML choice here follows
                        // only the explicit flag, not the markup check.
                        if (emailInfo.isisHTMLSet && emailInfo.isHTML)
                        {
                            email.SetHtmlBody(bodyContent);
                        }
                        else
                        {
                            email.Body = bodyContent;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.logException("cvSMTPMgr::setChilkatEmailInfo", exception);
            }
            
            try 
            {
                logger.DebugLvl("cvSMTPMgr::setChilkatEmailInfo", 4, "Processing attachments");
                // When the single .mhtml attachment was loaded as the message itself, it is not
                // attached again.
                if (!containsMimeinAttachment && emailInfo.attachments != null)
                {
                    foreach (var attachment in emailInfo.attachments)
                    {
                        if (attachment.isattachmentPathSet && !string.IsNullOrWhiteSpace(attachment.attachmentPath) && File.Exists(attachment.attachmentPath))
                        {
                            if (SleepIfFileLocked(attachment.attachmentPath, 10))
                            {
                                logger.DebugLvl("cvSMTPMgr::setChilkatEmailInfo", 1, "Attachment file is still locked after waiting for 10 seconds, skipping path: " + attachment.attachmentPath);
                            }
                            else if (Path.GetExtension(attachment.attachmentPath).Equals(".html", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // .html files are attached as string content read from the file,
                                // named by attachmentName when given and by the file name
                                // otherwise.
                                email.AddStringAttachment(attachment.isattachmentNameSet && !string.IsNullOrWhiteSpace(attachment.attachmentName) ? attachment.attachmentName : Path.GetFileName(attachment.attachmentPath), File.ReadAllText(attachment.attachmentPath));
                            }
                            else
                            {
                                if (attachment.isattachmentNameSet && !string.IsNullOrWhiteSpace(attachment.attachmentName) && attachment.attachmentName != Path.GetFileName(attachment.attachmentPath))
                                {
                                    // A renamed attachment is read into memory, and its MIME type
                                    // is derived from the new name's extension. For example, a
                                    // file named "a.tmp" attached as "report.pdf" is sent as
                                    // application/pdf.
                                    email.AddDataAttachment2(attachment.attachmentName, File.ReadAllBytes(attachment.attachmentPath), GetMimeType(Path.GetExtension(attachment.attachmentName)));
                                }
                                else
                                {
                                    email.AddFileAttachment(attachment.attachmentPath); // adds an attachment from a file path. The Content-Type is determined automatically based on the file extension.
                                }
                            }
                        }
                        else if (attachment.isdataSet && attachment.isattachmentNameSet)
                        {
                            // In-memory attachment data is used only when no existing file path
                            // was given.
                            email.AddDataAttachment2(attachment.attachmentName, attachment.data, GetMimeType(Path.GetExtension(attachment.attachmentName)));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.logException("cvSMTPMgr::setChilkatEmailInfo", exception);
            }
            // The email's own From address takes precedence, and the configured senderInfo is the
            // fallback. From must be set before the copySender step below, which reads it back.
            if (emailInfo.isfromEmailSet && emailInfo.fromEmail.isemailAddressSet && !string.IsNullOrWhiteSpace(emailInfo.fromEmail.emailAddress))
            {
                // From Address
                email.FromAddress = emailInfo.fromEmail.emailAddress.Trim();
                email.FromName = emailInfo.fromEmail.displayName?.Trim();
            }
            else
            {
                // From Address
                email.FromAddress = senderInfo?.senderAddress?.Trim();
                email.FromName = senderInfo?.senderName?.Trim();
            }

            // Recipient lists go through setMailRecipientList, which adds them to the Chilkat
            // email because useChilkat is true on this path.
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

            if (emailInfo.replyTo != null)
            {
                // Only the reply-to address is used here, and any display name is dropped.
                email.ReplyTo = emailInfo?.replyTo?.emailAddress?.Trim();
            }

            if (emailInfo.copySender)
            {
                // The sender is copied as a Cc using the From name and address just set.
                email.AddCC(email?.FromName?.Trim(), email?.FromAddress?.Trim());
            }

            // Priority is expressed through the X-Priority header. Normal priority adds no header.
            if (emailInfo.mailPriority == AppMsg.MailPriority.HIGH)
            {
                // Setting High priority
                email.AddHeaderField("X-Priority", "1");
            }
            else if (emailInfo.mailPriority == AppMsg.MailPriority.LOW)
            {
                // Setting Low priority
                email.AddHeaderField("X-Priority", "5");
            }
        }

        /// <summary>
        /// Builds the MailMessage for SmtpClient in the same order as the Chilkat builder. Related
        /// files become attachments whose content ID is their name, and regular attachments go
        /// through getAttachment. Each of these updates smtpClientEmailSize for the size check done
        /// before sending.
        /// </summary>
        private void setSMTPClientEmailInfo(AppMsg.EmailInfo emailInfo, AppMsg.SenderInfo senderInfo)
        {
            // The body is encoded as UTF-8 so that text outside ASCII survives the SMTP transfer.
            mailMessage.BodyEncoding = UTF8Encoding.UTF8;
            mailMessage.Subject = emailInfo?.subject;
            var content = string.Empty;
            if (File.Exists(emailInfo.body))
            {
                content = readBodyFromFile(emailInfo.body);
            }
            else
            {
                content = emailInfo.body;
            }

            if (emailInfo.isisHTMLSet)
            {
                // An explicit flag wins. Otherwise the markup check decides, so "Hello" is sent as
                // plain text and "<b>Hi</b>" as HTML.
                mailMessage.IsBodyHtml = emailInfo.isHTML;
            }
            else
            {
                mailMessage.IsBodyHtml = ContainsHTMLElements(content);
            }

            mailMessage.Body = content;
            // Counts characters, not encoded bytes. For example, a 2000-character body with a
            // 20-character subject adds 2020.
            smtpClientEmailSize += content.Length + (emailInfo.subject?.Length ?? 0);
            try
            {
                logger.DebugLvl("cvSMTPMgr::setSMTPClientEmailInfo", 4, "Processing html disk images");
                if (emailInfo.ischeckForImageEmbeddedSet && emailInfo.checkForImageEmbedded)
                {
                    // Adds images referenced by "cid:" sources as inline attachments whose content
                    // ID is the file name.
                    computeAndEmbedHTMLDiskImages(content);
                }
            }
            catch (Exception exception)
            {
                logger.logException("cvSMTPMgr::setSMTPClientEmailInfo", exception);
            }

            try
            {
                logger.DebugLvl("cvSMTPMgr::setSMTPClientEmailInfo", 4, "Processing related files");
                if (emailInfo.isrelatedFilesSet && emailInfo.relatedFiles != null)
                {
                    foreach (var relatedFile in emailInfo.relatedFiles)
                    {
                        if (relatedFile.isdataSet && relatedFile.isattachmentNameSet)
                        {
                            // In-memory related data becomes an inline attachment whose content ID
                            // equals attachmentName, so the body's "cid:<name>" reference matches
                            // it.
                            mailMessage.Attachments.Add(getRelatedAttachment(relatedFile.data, relatedFile.attachmentName));
                        }
                        else
                        {
                            if (relatedFile.isattachmentPathSet && !string.IsNullOrWhiteSpace(relatedFile.attachmentPath) && File.Exists(relatedFile.attachmentPath))
                            {
                                if (SleepIfFileLocked(relatedFile.attachmentPath, 10))
                                {
                                    logger.DebugLvl("cvSMTPMgr::setSMTPClientEmailInfo", 1, "Embedding file is still locked after waiting for 10 seconds, skipping path: " + relatedFile.attachmentPath);
                                }
                                else
                                {
                                    // A related file given by path uses its attachmentName, or its
                                    // file name when that is blank, as the content ID.
                                    mailMessage.Attachments.Add(getRelatedAttachment(relatedFile.attachmentPath, relatedFile.attachmentName));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.logException("cvSMTPMgr::setSMTPClientEmailInfo", exception);
            }
            
            try
            {
                logger.DebugLvl("cvSMTPMgr::setSMTPClientEmailInfo", 4, "Processing attachements");
                // Unlike the Chilkat builder, this path also requires isattachmentsSet before
                // processing attachments.
                if (emailInfo.isattachmentsSet && emailInfo.attachments != null)
                {
                    foreach (var attachment in emailInfo.attachments)
                    {
                        if (attachment.isattachmentPathSet && !string.IsNullOrWhiteSpace(attachment.attachmentPath) && File.Exists(attachment.attachmentPath))
                        {
                            if (SleepIfFileLocked(attachment.attachmentPath, 10))
                            {
                                logger.DebugLvl("cvSMTPMgr::setSMTPClientEmailInfo", 1, "Attachment file is still locked after waiting for 10 seconds, skipping path: " + attachment.attachmentPath);
                            }
                            else
                            {
                                // getAttachment names the attachment after the file when
                                // attachmentName is blank and adds the file length to the size
                                // total.
                                mailMessage.Attachments.Add(getAttachment(attachment.attachmentPath, attachment.attachmentName));
                            }
                        }
                        else if (attachment.isdataSet && attachment.isattachmentNameSet)
                        {
                            mailMessage.Attachments.Add(getAttachment(attachment.data, attachment.attachmentName));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                logger.logException("cvSMTPMgr::setSMTPClientEmailInfo", exception);
            }
            
            if (emailInfo.isfromEmailSet && emailInfo.fromEmail.isemailAddressSet && !string.IsNullOrWhiteSpace(emailInfo.fromEmail.emailAddress))
            {
                // MailAddress throws on a null or malformed address. Because this is outside any
                // try block, the exception reaches SetParam, which returns false with the message.
                mailMessage.From = new MailAddress(emailInfo?.fromEmail?.emailAddress?.Trim(), emailInfo?.fromEmail?.displayName?.Trim());
            }
            else
            {
                // Fallback to the configured sender. If senderInfo has no address, MailAddress
                // throws and setup fails.
                mailMessage.From = new MailAddress(senderInfo?.senderAddress?.Trim(), senderInfo?.senderName?.Trim());
            }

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
            // The reply-to address is parsed with its display name, and adding it also turns on
            // failure delivery notifications.
            if (emailInfo?.replyTo?.emailAddress != null)
            {
                // This setting is required to get the delivery notifications from target email id if wrong emails were given in the recipient list
                mailMessage.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;
                mailMessage.ReplyToList.Add(new MailAddress(emailInfo?.replyTo?.emailAddress?.Trim(), emailInfo?.replyTo?.displayName?.Trim()));
            }

            if (emailInfo.copySender)
            {
                // Copies the sender into Cc using the From address set above.
                mailMessage.CC.Add(new MailAddress(mailMessage?.From?.Address, mailMessage?.From?.DisplayName));
            }

            // Normal priority leaves MailMessage at its default.
            if (emailInfo.mailPriority == AppMsg.MailPriority.HIGH)
            {
                mailMessage.Priority = System.Net.Mail.MailPriority.High;
            } 
            else if (emailInfo.mailPriority == AppMsg.MailPriority.LOW)
            {
                mailMessage.Priority = System.Net.Mail.MailPriority.Low;
            }
        }

        /// <summary>
        /// Treats text as plain only when HtmlAgilityPack parses it into exactly one top-level node
        /// whose trimmed inner text equals the trimmed input. Any other shape counts as HTML. For
        /// example, "Hello" gives one text node with the same text and returns false, while
        /// "&lt;b&gt;Hi&lt;/b&gt;" has inner text "Hi" and returns true, as does any input with two
        /// or more top-level nodes.
        /// </summary>
        public static bool ContainsHTMLElements(string text)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(text);
            if (doc?.DocumentNode?.ChildNodes?.Count == 1)
            {
                return doc?.DocumentNode?.ChildNodes?[0]?.InnerText?.Trim() != text.Trim();
            }
            return true;
        }

        /// <summary>
        /// Looks up the content type for an extension that includes its leading dot, such as ".png"
        /// giving "image/png". An unknown or empty extension falls back to text/plain and is
        /// logged.
        /// </summary>
        private string GetMimeType(string ext)
        {
            var context = "cvSMTPMgr::GetMimeType";
            
            var fileExtensionProvider = new FileExtensionContentTypeProvider();
            string contentType;
            if (!fileExtensionProvider.TryGetContentType(ext, out contentType))
            {
                contentType = "text/plain";
                logger.DebugLvl(context, 1, "Failed to determine MIME type of " + ext + ". Returning as " + contentType);
            }

            return contentType;
        }

        /// <summary>
        /// File attachment for SmtpClient. A blank name becomes the file name, and the file length
        /// is added to the size total. FileInfo throws if the file is missing.
        /// </summary>
        private System.Net.Mail.Attachment getAttachment(string filePath, string filename)
        {
            if (string.IsNullOrWhiteSpace(filename))
            {
                filename = Path.GetFileName(filePath);
            }

            smtpClientEmailSize += new FileInfo(filePath).Length;
            return new System.Net.Mail.Attachment(filePath)
            {
                Name = filename
            };
        }

        /// <summary>
        /// In-memory attachment. The MemoryStream is owned by the Attachment and is released when
        /// the attachments are disposed after sending.
        /// </summary>
        private System.Net.Mail.Attachment getAttachment(byte[] fileData, string filename)
        {
            smtpClientEmailSize += fileData.Length;
            return new System.Net.Mail.Attachment(new MemoryStream(fileData), filename);
        }

        /// <summary>
        /// Related file sent as an attachment whose content ID is its name, so an HTML reference
        /// like "cid:logo.png" resolves to the file attached as "logo.png". The content type comes
        /// from the name's extension.
        /// </summary>
        private System.Net.Mail.Attachment getRelatedAttachment(string filePath, string filename)
        {
            if (string.IsNullOrWhiteSpace(filename))
            {
                filename = Path.GetFileName(filePath);
            }

            smtpClientEmailSize += new FileInfo(filePath).Length;
            return new System.Net.Mail.Attachment(filePath)
            {
                Name = filename,
                ContentId = filename,
                ContentType = new System.Net.Mime.ContentType(GetMimeType(System.IO.Path.GetExtension(filename)))
            };
        }

        /// <summary>
        /// In-memory related data is explicitly marked inline, so mail clients show it within the
        /// body rather than as a separate attachment.
        /// </summary>
        private System.Net.Mail.Attachment getRelatedAttachment(byte[] fileData, string filename)
        {
            smtpClientEmailSize += fileData.Length;
            return new System.Net.Mail.Attachment(new MemoryStream(fileData), filename)
            {
                Name = filename,
                ContentId = filename,
                ContentType = new System.Net.Mime.ContentType(GetMimeType(System.IO.Path.GetExtension(filename))),
                ContentDisposition = { Inline = true, DispositionType = DispositionTypeNames.Inline }
            };
        }

        /// <summary>
        /// Finds every img element whose src starts with "cid:", removes that prefix, and resolves
        /// the rest against the directory of the executing assembly. CodeBase is a file URI, which
        /// UriBuilder turns into a path that is then unescaped. For example, "cid:logo.png" becomes
        /// "&lt;assembly directory&gt;/logo.png". The file is then embedded through whichever
        /// transport is active. The body text itself is not changed.
        /// </summary>
        private void computeAndEmbedHTMLDiskImages(string htmlContent)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(htmlContent);
            doc.DocumentNode.Descendants("img")
                 .Where(node =>
                 {
                     var imgSource = node.GetAttributeValue("src", null) ?? "";
                     return !string.IsNullOrEmpty(imgSource) && imgSource.StartsWith("cid:"); // Inline embeddable images
                 })
                 .ToList()
                 .ForEach(node =>
                 {
                     var imgName = node.GetAttributeValue("src", null).Replace("cid:", "");
                     var imgPath = Path.Combine(System.Uri.UnescapeDataString(new System.UriBuilder(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().CodeBase)).Path), imgName);

                     if (useChilkat)
                     {
                         email.AddRelatedFile(imgPath);
                     }
                     else
                     {
                         // embed as attachment
                         mailMessage.Attachments.Add(getRelatedAttachment(imgPath, string.Empty));
                     }
                 });
        }  

        /// <summary>
        /// Adds each list entry to the given field. An entry holding several addresses separated by
        /// commas or semicolons is split, and each part is added without a display name. For
        /// example, "a@x;b@y" adds two recipients. A failure on one entry is logged and the
        /// remaining entries are still processed.
        /// </summary>
        private void setMailRecipientList(List<AppMsg.Email> mailRecipientList, MailType mailType)
        {
            foreach (var mailRecipient in mailRecipientList)
            {
                try
                {
                    logger.DebugLvl("cvSMTPMgr::setMailRecipientList", 4, "Setting mail recipients");
                    if (!mailRecipient.isemailAddressSet || string.IsNullOrWhiteSpace(mailRecipient.emailAddress))
                    {
                        // Entries without an address are skipped rather than treated as an error.
                        continue;
                    }

                    char[] splitter = { ',', ';' };
                    // If there are multiple recipients then split them and process sequencially
                    if (mailRecipient.emailAddress.Contains(';') || mailRecipient.emailAddress.Contains(','))
                    {
                        foreach (var email in mailRecipient.emailAddress.Split(splitter, StringSplitOptions.RemoveEmptyEntries))
                        {
                            setMailRecipient(email, mailType, "");
                        }
                    }
                    else
                    {
                        setMailRecipient(mailRecipient.emailAddress, mailType, mailRecipient.displayName);
                    }
                }
                catch (Exception exception)
                {
                    logger.logException("cvSMTPMgr::setMailRecipientList", exception);
                }
            }
        }

        /// <summary>
        /// When filtering is on, invalid addresses are dropped silently. Otherwise a malformed
        /// address makes MailAddress throw, which is logged here and does not stop the other
        /// recipients. The target object is chosen from useChilkat at the time of the call.
        /// </summary>
        private void setMailRecipient(string emailAddress, MailType mailType, string displayName = "")
        {
            if (!bFilterInvalidEmails || IsValidEmail(emailAddress.Trim()))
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
                            mailMessage.To.Add(new MailAddress(emailAddress?.Trim(), displayName?.Trim()));
                        }
                        else if (mailType == MailType.CC)
                        {
                            mailMessage.CC.Add(new MailAddress(emailAddress?.Trim(), displayName?.Trim()));
                        }
                        else if (mailType == MailType.BCC)
                        {
                            mailMessage.Bcc.Add(new MailAddress(emailAddress?.Trim(), displayName?.Trim()));
                        }
                    }
                }
                catch (Exception exception)
                {
                    logger.logException("cvSMTPMgr::setMailRecipient", exception);
                }
            }
        }

        /// <summary>
        /// Sends through SmtpClient and returns the message text, with the result code in
        /// errorCode. The codes are 0 for success, 10 when the size is over the limit, 11 for a
        /// timeout, 6 for rejected recipients, GetErrorCode's mapping for other SMTP status codes,
        /// and -1 otherwise. The catch order matters because SmtpFailedRecipientsException derives
        /// from SmtpException. The finally block disposes the attachments, the message and the
        /// client, so a new send needs Init again.
        /// </summary>
        private string sendEmailBySMTPClient(ref int errorCode)
        {
            errorCode = 0;
            string errString = "";

            // Checked before connecting. For example, a limit of 1024 KB against a total of
            // 2,000,000 bytes returns code 10 without any network call.
            if (maxEmailSizeAllowed > 0 && smtpClientEmailSize > (maxEmailSizeAllowed * 1024))
            {
                errorCode = 10;
                return "Failed to send email as email size is greater than the maximum size allowed for SMTP Mail server.";
            }

            try
            {
                mailClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                if (connectTimeout <= 0)
                {
                    // Zero or a negative value means no timeout was configured, so five minutes
                    // (300000 ms) is used.
                    mailClient.Timeout = 300000;
                }
                else
                {
                    mailClient.Timeout = connectTimeout;
                }

                mailClient.Send(mailMessage);
                errString = "Email sent successfully.";
            }
            catch (System.TimeoutException timeEx)
            {
                errorCode = 11;
                errString = timeEx.Message + ", " + timeEx.InnerException + ", Timeout was set to [" + mailClient.Timeout + "]";
            }
            catch (System.InvalidOperationException invalidEx)
            {
                errorCode = -1;
                errString = invalidEx.Message + ", " + invalidEx.InnerException;
            }
            catch (System.Net.Mail.SmtpFailedRecipientsException smtpFail)
            {
                errorCode = 6;

                // Only the first failed recipient is named in the message.
                if (smtpFail.InnerExceptions.Length > 0)
                {
                    errString = "RCPT: " + smtpFail.InnerExceptions[0].FailedRecipient + " ; ";
                }

                errString += smtpFail.Message + ", " + smtpFail.InnerException;
            }
            catch (System.Net.Mail.SmtpException smtpException)
            {
                errorCode = GetErrorCode(smtpException.StatusCode);
                errString = "SmtpStatusCode[" + smtpException.StatusCode + "]: " + smtpException.GetBaseException().Message + ", " + smtpException.InnerException;
            }
            catch (Exception ex)
            {
                errorCode = -1;
                errString = ex.Message + ", " + ex.InnerException;
            }
            finally
            {
                //Sender send mail. Need to dispose attachment & mail
                logger.DebugLvl("cvSMTPMgr::sendEmailBySMTPClient", 4, "Cleanup: Disposing mail attachments and mail message");
                if (mailMessage != null)
                {
                    if (mailMessage.Attachments != null)
                    {
                        foreach (var attachment in mailMessage.Attachments)
                        {
                            attachment.Dispose();
                        }
                    }

                    mailMessage.Dispose();
                }

                if (mailClient != null)
                {
                    mailClient.Dispose();
                }
            }

            return errString;
        }

        /// <summary>
        /// Sends through Chilkat after the same kilobyte size check, using the size Chilkat
        /// computes for the message. On failure, LastErrorText is mapped by GetErrorMessage to a
        /// code and a friendly message, and the raw log is appended. The SMTP connection is closed
        /// after both success and failure. An exception gives code -1.
        /// </summary>
        private string sendEmailByChilkat(ref int errorCode)
        {
            errorCode = 0;
            try
            {
                if (maxEmailSizeAllowed > 0 && email.Size > (maxEmailSizeAllowed * 1024))
                {
                    errorCode = 10;
                    return "Failed to send email as email size is greater than the maximum size allowed for SMTP Mail server.";
                }

                if (!mailman.SendEmail(email))
                {
                    var errorTuple = GetErrorMessage(mailman.LastErrorText);
                    errorCode = errorTuple.Item2;

                    var errorMessageFromAPI = mailman.LastErrorText;
                    mailman.CloseSmtpConnection();
                    return string.Format("Error message : {0} Chilkat log : {1}", errorTuple.Item1, errorMessageFromAPI);
                }
                else
                {
                    mailman.CloseSmtpConnection();
                    return "Email sent successfully.";
                }
            }
            catch (Exception ex)
            {
                errorCode = -1;
                return ex.Message;
            }
        }
        #endregion

        /// <summary>
        /// Decodes the XML request, returning 1 with the exception message if decoding fails, and
        /// otherwise continues with the structured overload.
        /// </summary>
        public int SendSMTPMail(string sendMailInfoXml, ref string errorString)
        {
            logger.DebugLvl("cvSMTPMgr::SendSMTPMail", 4, "Processing request xml string");
            var sendMailInfo = new SendMailInfo();
            try
            {
                sendMailInfo = (SendMailInfo)XmlManagedMsg.XMLDecoder.ReadXml(sendMailInfoXml, sendMailInfo);
            }
            catch (Exception e)
            {
                logger.logException("cvSMTPMgr::SendSMTPMail", e);
                errorString = e.Message;
                return 1;
            }

            return SendSMTPMail(sendMailInfo, ref errorString);
        }

        /// <summary>
        /// Full send pipeline: Init, password decryption when SMTP info is supplied, SetParam, and
        /// then dispatch. It returns 0 on success, the decryption code or 1 when setup fails, and
        /// otherwise the transport's error code. Without SMTP info, the password comes from the
        /// server configuration inside SetParam instead.
        /// </summary>
        public int SendSMTPMail(AppMsg.SendMailInfo sendMailInfo, ref string errorString)
        {
            var response = 0;

            logger.DebugLvl("cvSMTPMgr::SendSMTPMail", 4, "Initialize");
            Init();

            logger.DebugLvl("cvSMTPMgr::SendSMTPMail", 4, "Set Parameters");
            var password = string.Empty;
            if (sendMailInfo.smtpInfo != null)
            {
                var smtpPasswordResp = DecryptSmtpPassword(sendMailInfo.smtpInfo, out password);
                if (smtpPasswordResp.errorCode != 0)
                {
                    errorString = smtpPasswordResp.errorMessage;
                    return smtpPasswordResp.errorCode;
                }
            }

            if (SetParam(sendMailInfo, password, out errorString) == false)
            {
                logger.DebugLvl("cvSMTPMgr::SendSMTPMail", 1, "Failed to setParam. Error Message[{0}]", errorString);
                return 1;
            }

            logger.DebugLvl("cvSMTPMgr::SendSMTPMail", 4, "Send email");
            // errorString is replaced by the dispatcher's message, which starts with the transport
            // name even on success.
            errorString = SendSMTPMail(ref response);
            if (response != 0)
            {
                logger.DebugLvl("cvSMTPMgr::SendSMTPMail", 1, "Failed to send mail with Error Code[{0}], Error Message[{1}]", response, errorString);
                return response;
            }

            logger.DebugLvl("cvSMTPMgr::SendSMTPMail", 4, "Email sent successfully");
            return response;
        }

        /// <summary>
        /// Dispatches on useChilkat and prefixes the transport name, so logs show which path
        /// produced the message.
        /// </summary>
        public string SendSMTPMail(ref int erroCode)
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

        /// <summary>
        /// Maps Chilkat's LastErrorText to a code from 1 to 8 and a readable message by searching
        /// for known substrings. The first match wins, so the order of the checks decides the
        /// result when several markers appear. For example, text containing "WSAHOST_NOT_FOUND"
        /// gives code 1. Unmatched text gives -1 with the raw text unchanged.
        /// </summary>
        private Tuple<string, int> GetErrorMessage(string errorString)
        {
            var errString = string.Empty;
            var errorCode = 0;
            if (errorString.Contains("WSAHOST_NOT_FOUND"))
            {
                errorCode = 1;
                errString = "Unable to resolve the SMTP host. Check your SMTP server name\t.";
            }
            else if (errorString.Contains("WSAEWOULDBLOCK"))
            {
                errorCode = 2;
                errString = "SMTP Mail Server either not listening to given port number or port number is blocked.";
            }
            else if (errorString.Contains("WSAEINVAL"))
            {
                errorCode = 3;
                errString = "SMTP Mail Server rejected the socket connection.";
            }
            else if (errorString.Contains("Failed to get initial SMTP response.."))
            {
                errorCode = 4;
                errString = "SSL Encryption is enabled on SMTP mail server, failed to authenticate the connection.";
            }
            else if (errorString.Contains("Expected ServerHello but did not receive it."))
            {
                errorCode = 5;
                errString = "TLS Encryption is enabled on SMTP mail server, failed to authenticate the connection.";
            }
            else if (errorString.Contains("A valid address is required."))
            {
                errorCode = 6;
                errString = "One or more recipient email address(s) not valid or SMTP mail server not able to send email to some recipient(s).";
            }
            else if (errorString.Contains("No valid recipients"))
            {
                errorCode = 7;
                errString = "Failed to send email as no email is valid, please check recipient(s) emails.";
            }
            else if (errorString.Contains("No From Address"))
            {
                errorCode = 8;
                errString = "Sender email information is not set, failed to send the email.";
            }
            else
            {
                errorCode = -1;
                errString = errorString;
            }

            return Tuple.Create(errString, errorCode);
        }

        /// <summary>
        /// Maps SmtpClient status codes onto the same numbers GetErrorMessage uses for Chilkat,
        /// such as 5 for TLS, 6 for recipients and 10 for storage or size. MailboxUnavailable and
        /// CannotVerifyUserWillAttemptDelivery both give 1. Unlisted status codes give -1.
        /// </summary>
        private int GetErrorCode(System.Net.Mail.SmtpStatusCode stCode)
        {
            switch (stCode)
            {
                case System.Net.Mail.SmtpStatusCode.MailboxUnavailable:
                    return 1;
                case System.Net.Mail.SmtpStatusCode.MailboxNameNotAllowed:
                    return 2;
                case System.Net.Mail.SmtpStatusCode.ClientNotPermitted:
                    return 3;
                case System.Net.Mail.SmtpStatusCode.CannotVerifyUserWillAttemptDelivery:
                    return 1;
                case System.Net.Mail.SmtpStatusCode.MustIssueStartTlsFirst:
                    return 5;
                case System.Net.Mail.SmtpStatusCode.InsufficientStorage:
                case System.Net.Mail.SmtpStatusCode.ExceededStorageAllocation:
                    return 10;
                case System.Net.Mail.SmtpStatusCode.UserNotLocalTryAlternatePath:
                    return 6;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// String-based setup without base64 data, inline image, sender, calendar attachments or
        /// delivery notification. Any error text is discarded.
        /// </summary>
        public void SetParam(string smtpAddress, int smtpPort,
                             string strDisplayName, string strFrom,
                             string strUsername, string strPassword,
                             string strAttachment, string strSubject,
                             string strBody, bool isInline, int isSSL,
                             bool isHTML, int reqCred, string attachmentName)
        {
            SetParam(smtpAddress, smtpPort,
                             strDisplayName, strFrom,
                             strUsername, strPassword,
                             strAttachment, strSubject,
                             strBody, isInline, isSSL,
                             isHTML, reqCred, attachmentName, false,
                             null, false,
                             null, null,
                             null, null, false);
        }

        /// <summary>
        /// Same defaults as the overload above, but it reports success and the error text.
        /// </summary>
        public bool SetParams(string smtpAddress, int smtpPort, string strDisplayName, string strFrom, string strUsername, string strPassword, string strAttachment, string strSubject, string strBody, bool isInline, int isSSL, bool isHTML, int reqCred, string attachmentName, out string errorMsg)
        {
            return SetParams(smtpAddress, smtpPort,
                             strDisplayName, strFrom,
                             strUsername, strPassword,
                             strAttachment, strSubject,
                             strBody, isInline, isSSL,
                             isHTML, reqCred, attachmentName, false,
                             null, false,
                             null, null,
                             null, null, false, out errorMsg);
        }

        /// <summary>
        /// Full string-based overload that discards the error text returned by SetParams.
        /// </summary>
        public void SetParam(string smtpAddress, int smtpPort,
                             string strDisplayName, string strFrom,
                             string strUsername, string strPassword,
                             string strAttachment, string strSubject,
                             string strBody, bool isInline, int isSSL,
                             bool isHTML, int reqCred, string attachmentName,
                             bool isbase64Attachment, string attachmentDataAsBase64,
                             bool isInlineImage,
                             string senderSmtp, string senderName,
                             System.Net.Mail.Attachment icsRSVP, System.Net.Mail.Attachment icsSch, bool isRequiredNotification)
        {
            var errorMsg = string.Empty;
            SetParams(smtpAddress, smtpPort,
                             strDisplayName, strFrom,
                             strUsername, strPassword,
                             strAttachment, strSubject,
                             strBody, isInline, isSSL,
                             isHTML, reqCred, attachmentName,
                             isbase64Attachment, attachmentDataAsBase64,
                             isInlineImage,
                             senderSmtp, senderName,
                             icsRSVP,
                             icsSch, isRequiredNotification, out errorMsg);
        }

        /// <summary>
        /// String-based setup. Chilkat is chosen when an inline .mhtml attachment is given or when
        /// SSL is requested on port 465, because &amp;&amp; binds tighter than ||. Otherwise
        /// SmtpClient is used, for example SSL on port 587. Recipients come from the values stored
        /// earlier by setTo, setCcList, setBccList and setReplyTo. Returns false with errorMsg set
        /// on the first failure.
        /// </summary>
        public bool SetParams(string smtpAddress, int smtpPort,
                             string strDisplayName, string strFrom,
                             string strUsername, string strPassword,
                             string strAttachment, string strSubject,
                             string strBody, bool isInline, int isSSL,
                             bool isHTML, int reqCred, string attachmentName,
                             bool isbase64Attachment, string attachmentDataAsBase64,
                             bool isInlineImage,
                             string senderSmtp, string senderName,
                             System.Net.Mail.Attachment icsRSVP,
                             System.Net.Mail.Attachment icsSch, bool isRequiredNotification, out string errorMsg)
        {
            bool success = true;
            errorMsg = string.Empty;
            if (isInline == true && strAttachment.EndsWith(".mhtml") || (isSSL == 1 && smtpPort == 465))
            {
                try
                {
                    // A non-.mhtml attachment is added as a file. An .mhtml one is loaded as the
                    // whole message, and then the subject, body and From set below replace what
                    // was loaded.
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

                    // Set before recipients are added, because setMailRecipientList picks the
                    // Chilkat email from this flag.
                    useChilkat = true;

                    mailman.SmtpHost = smtpAddress;
                    email.Subject = strSubject;
                    if (isHTML == true)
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

                    // This overload has no StartTLS option, so only implicit SSL or no encryption
                    // can be configured.
                    if (isSSL == 1)
                    {
                        mailman.SmtpSsl = true;
                        mailman.StartTLS = false;
                    }
                    else
                    {
                        mailman.SmtpSsl = false;
                        mailman.StartTLS = false;
                    }

                    // The stored recipient strings are split on commas and semicolons by the
                    // string overload of setMailRecipientList.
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
                        // The reply-to is applied to Chilkat from the string that setReplyTo
                        // stored.
                        email.ReplyTo = strReplyTo.Trim();
                    }
                }
                catch (Exception exp)
                {
                    errorMsg = exp.Message + exp.StackTrace;
                    return success = false;
                }
            }
            else
            {
                try
                {
                    // IsBodyHtml is only ever switched on here, so for a non-HTML call it keeps
                    // its current value.
                    mailMessage.BodyEncoding = UTF8Encoding.UTF8;
                    if (isHTML == true)
                    {
                        mailMessage.IsBodyHtml = true;
                    }

                    // The client is created here, so the sendMessage overloads can only be used
                    // after this branch has run.
                    mailClient = new SmtpClient(smtpAddress, smtpPort);
                    setFrom(strFrom, strDisplayName);
                    Subject = strSubject;
                    Body = strBody;

                    if (!string.IsNullOrEmpty(senderSmtp))
                    {
                        // The Sender header is set only when a sending address is given, and an
                        // invalid address stops setup.
                        errorMsg = setSender(senderSmtp, senderName);
                        if (!string.IsNullOrEmpty(errorMsg))
                        {
                            return success = false;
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

                    if (strAttachment != "")
                    {
                        // A regular attachment is added under attachmentName. An inline one has
                        // its file text appended to the body instead.
                        if (isInline == false)
                        {
                            errorMsg = AttachFile(strAttachment, attachmentName);
                            if (!string.IsNullOrEmpty(errorMsg))
                            {
                                return success = false;
                            }
                        }
                        else
                        {
                            SetInlineMessage(strAttachment);
                        }
                    }

                    // To attach file in multi part form 
                    if (isbase64Attachment == true &&
                        !string.IsNullOrEmpty(attachmentDataAsBase64))
                    {
                        // Base64 data is decoded into an attachment. When isInlineImage is true,
                        // it is marked inline with its name as the content ID.
                        errorMsg = AttachFilestream(attachmentDataAsBase64, attachmentName, isInlineImage);
                        if (!string.IsNullOrEmpty(errorMsg))
                        {
                            return success = false;
                        }
                    }

                    // Calendar attachments are added as the caller built them.
                    if (icsRSVP != null)
                    {
                        mailMessage.Attachments.Add(icsRSVP);
                    }

                    if (icsSch != null)
                    {
                        mailMessage.Attachments.Add(icsSch);
                    }

                    if (isRequiredNotification == true)
                    {
                        // This setting is required to get the delivery notifications from target email id if wrong emails were given in the recipient list
                        mailMessage.DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure;
                    }

                    // EnableSsl is only switched on here and is never explicitly cleared.
                    if (isSSL == 1)
                    {
                        mailClient.EnableSsl = true;
                    }

                    // reqCred must be exactly 1 for credentials to be sent.
                    if (reqCred == 1)
                    {
                        cred = new System.Net.NetworkCredential(strUsername, strPassword);
                        mailClient.Credentials = cred;
                    }
                }
                catch (Exception exp)
                {
                    errorMsg = exp.Message + exp.StackTrace;
                    return success = false;
                }
            }

            return success;
        }

        /// <summary>
        /// Shortest string overload, with no attachment and no attachment name.
        /// </summary>
        public void SetParam(string smtpAddress, int smtpPort,
                             string strDisplayName, string strFrom,
                             string strUsername, string strPassword,
                             string strSubject, string strBody,
                             bool isInline, int isSSL, bool isHTML, int reqCred)
        {
            SetParam(smtpAddress, smtpPort,
                          strDisplayName, strFrom,
                          strUsername, strPassword,
                          "", strSubject,
                          strBody, isInline, isSSL,
                          isHTML, reqCred, "");

        }

        /// <summary>
        /// Priority applies only to the MailMessage, so it has no effect on a Chilkat send.
        /// </summary>
        public void SetHighPriority()
        {
            mailMessage.Priority = System.Net.Mail.MailPriority.High;
        }

        public void SetLowPriority()
        {
            mailMessage.Priority = System.Net.Mail.MailPriority.Low;
        }

        /// <summary>
        /// Appends the file's full text to the current body. A missing file leaves the body
        /// unchanged.
        /// </summary>
        public void SetInlineMessage(string strAttachment)
        {
            if (File.Exists(strAttachment))
            {
                using (StreamReader sr = File.OpenText(strAttachment))
                {
                    Body += sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Legacy send with a caller-supplied timeout, where zero or less means 300000 ms. On the
        /// SmtpClient path, an SmtpException is retried by recursion while retryCount is below 4,
        /// which gives up to four attempts before MapErrorCode supplies the code. Other failures
        /// return code 1 or 2. A successful SmtpClient send returns an empty string, while a
        /// successful Chilkat send returns "Email sent successfully.".
        /// </summary>
        public string sendMessage(ref int errCode, int timeout)
        {
            string errString = "";

            if (useChilkat == false)
            {
                try
                {
                    mailClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                    if (timeout <= 0)
                    {
                        mailClient.Timeout = 300000;
                    }
                    else
                    {
                        mailClient.Timeout = timeout;
                    }
                    mailClient.Send(mailMessage);

                    //Sender send mail. Need to dispose attachment & mail
                    if (mailMessage.Attachments != null)
                    {
                        foreach (System.Net.Mail.Attachment ia in mailMessage.Attachments)
                        {
                            ia.Dispose();
                        }
                    }

                    // The message is disposed after a successful send, so the instance cannot send
                    // it again.
                    mailMessage.Dispose();
                    retryCount = 1; ;
                    return errString;
                }
                catch (System.TimeoutException timeEx)
                {
                    errCode = 1;
                    retryCount = 1;
                    return
                        timeEx.Message + ", " + timeEx.InnerException + ", Timeout was set to [" + mailClient.Timeout + "]";
                }
                catch (System.InvalidOperationException invalidEx)
                {
                    errCode = 1;
                    retryCount = 1;
                    return invalidEx.Message + ", " + invalidEx.InnerException;
                }
                catch (System.Net.Mail.SmtpFailedRecipientsException smtpFail)
                {
                    // Only the first failed recipient is added to the message before returning.
                    errString = "RCPT: ";
                    errCode = 1;
                    for (int i = 0; i < smtpFail.InnerExceptions.Length; i++)
                    {
                        errString += smtpFail.InnerExceptions[i].FailedRecipient + " ; ";
                        retryCount = 1;
                        return errString;
                    }
                }
                catch (System.Net.Mail.SmtpException smtpException)
                {
                    // For example, with retryCount at 1 the send is tried again at 2, 3 and 4. The
                    // fourth failure reaches the else branch, and each level resets the counter on
                    // the way out.
                    if (retryCount < 4)
                    {
                        retryCount++; errString = sendMessage(ref errCode, timeout);
                        retryCount = 1;
                        return errString;
                    }
                    else
                    {
                        // Only GeneralFailure and ClientNotPermitted map to non-zero codes.
                        errCode = MapErrorCode(smtpException.StatusCode);
                        retryCount = 1;
                        return
                            "SmtpStatusCode[" + smtpException.StatusCode + "]: " + smtpException.GetBaseException().Message + ", " + smtpException.InnerException;
                    }
                }
                catch (Exception ex)
                {
                    errCode = 2;
                    retryCount = 1;
                    return ex.Message + ", " + ex.InnerException;
                }
            }
            else
            {
                try
                {
                    // The Chilkat path uses the same kilobyte size check as sendEmailByChilkat,
                    // but returns only the mapped message without the raw log.
                    if (maxEmailSizeAllowed > 0 && email.Size > (maxEmailSizeAllowed * 1024))
                    {
                        errCode = 10;
                        errString = "Failed to send email as email size is greater than the maximum size allowed for SMTP Mail server.";
                    }
                    else if (mailman.SendEmail(email) == false)
                    {
                        var errorTuple = GetErrorMessage(mailman.LastErrorText);
                        errString = errorTuple.Item1;
                        errCode = errorTuple.Item2;
                    }
                    else
                    {
                        errString = "Email sent successfully.";
                    }

                    // The connection is closed whether the send succeeded, failed, or was refused
                    // for size.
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
            return errString;
        }

        /// <summary>
        /// Same behaviour as the overload above, but with a fixed 300000 ms timeout.
        /// </summary>
        public string sendMessage(ref int errCode)
        {
            string errString = "";

            if (useChilkat == false)
            {
                try
                {
                    mailClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                    mailClient.Timeout = 300000;
                    mailClient.Send(mailMessage);
                    //Sender send mail. Need to dispose attachment & mail
                    if (mailMessage.Attachments != null)
                    {
                        foreach (System.Net.Mail.Attachment ia in mailMessage.Attachments)
                        {
                            ia.Dispose();
                        }
                    }

                    mailMessage.Dispose();
                    retryCount = 1; ;
                    return errString;
                }
                catch (System.TimeoutException timeEx)
                {
                    errCode = 1;
                    retryCount = 1;
                    return
                        timeEx.Message + ", " + timeEx.InnerException + ", Timeout was set to [" + mailClient.Timeout + "]";
                }
                catch (System.InvalidOperationException invalidEx)
                {
                    errCode = 1;
                    retryCount = 1;
                    return invalidEx.Message + ", " + invalidEx.InnerException;
                }
                catch (System.Net.Mail.SmtpFailedRecipientsException smtpFail)
                {
                    errString = "RCPT: ";
                    errCode = 1;
                    for (int i = 0; i < smtpFail.InnerExceptions.Length; i++)
                    {
                        errString += smtpFail.InnerExceptions[i].FailedRecipient + " ; ";
                        retryCount = 1;
                        return errString;
                    }
                }
                catch (System.Net.Mail.SmtpException smtpException)
                {
                    if (retryCount < 4)
                    {
                        retryCount++; errString = sendMessage(ref errCode);
                        retryCount = 1;
                        return errString;
                    }
                    else
                    {
                        errCode = MapErrorCode(smtpException.StatusCode);
                        retryCount = 1;
                        return
                            "SmtpStatusCode[" + smtpException.StatusCode + "]: " + smtpException.GetBaseException().Message + ", " + smtpException.InnerException;
                    }
                }
                catch (Exception ex)
                {
                    errCode = 2;
                    retryCount = 1;
                    return ex.Message + ", " + ex.InnerException;
                }
            }
            else
            {
                try
                {
                    if (maxEmailSizeAllowed > 0 && email.Size > (maxEmailSizeAllowed * 1024))
                    {
                        errCode = 10;
                        errString = "Failed to send email as email size is greater than the maximum size allowed for SMTP Mail server.";
                    }
                    else if (mailman.SendEmail(email) == false)
                    {
                        var errorTuple = GetErrorMessage(mailman.LastErrorText);
                        errString = errorTuple.Item1;
                        errCode = errorTuple.Item2;
                    }
                    else
                    {
                        errString = "Email sent successfully.";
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
            return errString;
        }

        /// <summary>
        /// Sets From on the MailMessage. Returns an empty string on success, or the exception
        /// message for an invalid address.
        /// </summary>
        public string setFrom(string fromAddress, string strDisplayName)
        {
            string errString = "";
            try
            {
                mailMessage.From = new MailAddress(fromAddress, strDisplayName);
                return errString;
            }
            catch (Exception ex)
            {
                errString = ex.Message;
                return errString;
            }
        }

        /// <summary>
        /// Sets the Sender header, which is separate from From. Returns an error message when the
        /// address is invalid.
        /// </summary>
        public string setSender(string senderAddress, string strDisplayName)
        {
            string errString = "";
            try
            {
                mailMessage.Sender = new MailAddress(senderAddress, strDisplayName);
                return errString;
            }
            catch (Exception ex)
            {
                errString = ex.Message;
                return errString;
            }
        }

        /// <summary>
        /// Adds the address directly to the MailMessage's Cc list, so it affects only the
        /// SmtpClient transport.
        /// </summary>
        public string setCC(string ccAddress)
        {
            string errString = "";
            try
            {
                MailAddress copy = new MailAddress(ccAddress);
                mailMessage.CC.Add(copy);
                return errString;
            }
            catch (Exception ex)
            {
                errString = ex.Message;
                return errString;
            }
        }

        /// <summary>
        /// Only stores the string. SetParams splits it and adds the recipients.
        /// </summary>
        public void setTo(string toAddress)
        {
            strTo = toAddress;
        }

        /// <summary>
        /// Adds the reply-to to the MailMessage and stores it for the Chilkat branch of SetParams.
        /// Nothing is stored if the address fails to parse.
        /// </summary>
        public string setReplyTo(string replyToAddress, string strDisplayName)
        {
            string errString = "";
            try
            {
                mailMessage.ReplyToList.Add(new MailAddress(replyToAddress, strDisplayName));
                strReplyTo = replyToAddress;
                return errString;
            }
            catch (Exception ex)
            {
                errString = ex.Message;
                return errString;
            }
        }

        /// <summary>
        /// Stored for SetParams, like setTo.
        /// </summary>
        public void setCcList(string toAddress)
        {
            strCc = toAddress;
        }

        public void setBccList(string toAddress)
        {
            strBcc = toAddress;
        }

        /// <summary>
        /// Adds a file attachment and keeps it in attachFile, so Setcid or SetAttachmentInline can
        /// adjust it afterwards. Returns the error text if the file cannot be opened.
        /// </summary>
        public string AttachFile(string filePath)
        {
            string errString = "";

            try
            {
                attachFile = new System.Net.Mail.Attachment(filePath);
                mailMessage.Attachments.Add(attachFile);
                return errString;
            }
            catch (Exception ex)
            {
                errString = ex.Message;
                return errString;
            }
        }

        /// <summary>
        /// Same as above, but the attachment takes the caller's name instead of the file name.
        /// </summary>
        public string AttachFile(string filePath, string attachmentName)
        {
            string errString = "";

            try
            {
                attachFile = new System.Net.Mail.Attachment(filePath);
                attachFile.Name = attachmentName;
                mailMessage.Attachments.Add(attachFile);
                return errString;
            }
            catch (Exception ex)
            {
                errString = ex.Message;
                return errString;
            }
        }

        /// <summary>
        /// Decodes base64 data into an in-memory attachment. Invalid base64 throws FormatException,
        /// and its message is returned. An inline image gets its name as the content ID, so an HTML
        /// body can refer to "cid:&lt;name&gt;".
        /// </summary>
        public string AttachFilestream(string attachmentDataAsBase64, string attachmentName, bool isInlineImage)
        {
            string errString = "";

            try
            {
                Stream stream = new MemoryStream(Convert.FromBase64String(attachmentDataAsBase64));
                attachFile = new System.Net.Mail.Attachment(stream, attachmentName);
                if (isInlineImage == true)
                {
                    attachFile.ContentId = attachmentName;
                    attachFile.ContentDisposition.Inline = true;
                    attachFile.ContentDisposition.DispositionType = DispositionTypeNames.Inline;
                }
                mailMessage.Attachments.Add(attachFile);
                return errString;
            }
            catch (Exception ex)
            {
                errString = ex.Message;
                return errString;
            }
        }

        public string AttachFilestream(string attachmentDataAsBase64, string attachmentName)
        {
            /*
             * This method is kept the same for backward compatibility. 
             * default parameter for isInlineImage is false
             */
            return AttachFilestream(attachmentDataAsBase64, attachmentName, false);
        }

        /*
        * Method to support Process Server appending images to report content
        */
        public string EmbedDiskImage(string imageFilePath, string cidName, string imageContentType)
        {
            // Attaches an image file with the caller's content ID and content type, so an HTML
            // body's "cid:<cidName>" reference displays it.
            string errString = "";

            try
            {
                attachFile = new System.Net.Mail.Attachment(imageFilePath);
                attachFile.Name = Path.GetFileName(imageFilePath);
                attachFile.ContentId = cidName;
                ContentType thisContent = new ContentType(imageContentType);
                attachFile.ContentType = thisContent;
                mailMessage.Attachments.Add(attachFile);
                return errString;
            }
            catch (Exception ex)
            {
                errString = ex.Message;
                return errString;
            }
        }

        /// <summary>
        /// Scans raw HTML text for "&lt;img" tags, which are matched case-sensitively. Each tag is
        /// cut out, made self-closing and parsed as XML to read its src, which is resolved against
        /// the executing assembly's directory and then embedded. Any exception, such as a tag that
        /// is not well-formed XML, stops the scan and returns its message. An empty string means
        /// every image was processed.
        /// </summary>
        public string computeAndEmbedDiskImages(string htmlContent)
        {
            int startIndex = 0;
            try
            {
                while ((startIndex = htmlContent.IndexOf("<img", startIndex)) >= 0)
                {
                    var doc = new System.Xml.XmlDocument();
                    int endIndex = htmlContent.IndexOf("/>", startIndex);
                    // The tag ends at "/>" if that comes before the next ">", otherwise at the
                    // next ">". For example, in `<img src="a.png"/>` the "/>" starts at 16 and the
                    // next ">" is at 17, so endIndex becomes 17 and the whole tag is taken.
                    if (endIndex > htmlContent.IndexOf(">", startIndex) || endIndex == -1)
                        endIndex = htmlContent.IndexOf(">", startIndex);
                    else
                        endIndex++;
                    if (endIndex == -1) break;
                    if (endIndex <= startIndex) break;
                    String sImg = htmlContent.Substring(startIndex, endIndex - startIndex + 1);
                    // XmlDocument needs a closed element, so an open tag such as `<img
                    // src="a.png">` is rewritten to end in "/>".
                    if (sImg.EndsWith(">") && !sImg.EndsWith("/>"))
                        sImg = sImg.Replace(">", "/>");
                    doc.LoadXml(sImg);
                    foreach (System.Xml.XmlNode node in doc.GetElementsByTagName("img"))
                    {
                        if (node.Attributes["src"] != null)
                        {
                            String origSrc = node.Attributes["src"].Value;
                            String finalSrc = origSrc;

                            //Upload CV_BACKEND_UPLOAD will pass the "cid:" as in Diskimage name
                            if (origSrc.StartsWith("cid:"))
                                origSrc = origSrc.Replace("cid:", "");

                            //From webhandlers, we can't inline the diskimages, need a file path
                            //so the file will be inlined and attached as an attachment

                            // Need to match the pattern of getting path as done in 
                            // CVWebHandlerBase.cs SendSMTPMail method where current (executing) directory path
                            // is used to build the email attachment paths.
                            // Required to fetch/select correctly the ResourcePackDir value of the build package 
                            // or install directory of this package as applicable in case of AppMessage html templates.
                            finalSrc = Path.Combine(
                               Uri.UnescapeDataString(new UriBuilder(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().CodeBase)).Path)
                               , origSrc);

                            // In the SmtpClient path the image is attached as image/jpeg whatever
                            // its extension, and its content ID is the src with the "cid:" prefix
                            // removed.
                            if (useChilkat)
                            {
                                email.AddRelatedFile(finalSrc);
                            }
                            else
                            {
                                EmbedDiskImage(finalSrc, origSrc, "image/jpeg");
                            }
                        }
                    }
                    // Scanning resumes after this tag, so each tag is handled once.
                    startIndex = endIndex + 1;
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "";
        }

        /// <summary>
        /// Reads and writes the MailMessage subject only. The Chilkat email is not affected.
        /// </summary>
        public string Subject
        {
            get
            {
                return mailMessage.Subject;
            }
            set
            {
                mailMessage.Subject = value;
            }
        }

        /// <summary>
        /// Body of the MailMessage. SetInlineMessage appends to it through this property.
        /// </summary>
        public string Body
        {
            get { return mailMessage.Body; }
            set { mailMessage.Body = value; }
        }

        /// <summary>
        /// Changes the content ID of the most recent attachment, and does nothing if none has been
        /// created.
        /// </summary>
        public void Setcid(string cid)
        {
            if (attachFile == null) return;
            attachFile.ContentId = cid;
        }

        /// <summary>
        /// Marks the most recent attachment inline, and requires that one has already been created.
        /// </summary>
        public void SetAttachmentInline()
        {
            attachFile.ContentDisposition.Inline = true;
            attachFile.ContentDisposition.DispositionType = DispositionTypeNames.Inline;
        }

        /// <summary>
        /// Legacy mapping used by sendMessage: GeneralFailure gives 1, ClientNotPermitted gives 2,
        /// and every other status gives 0.
        /// </summary>
        public int MapErrorCode(System.Net.Mail.SmtpStatusCode stCode)
        {
            int errCode = 0;
            switch (stCode)
            {
                case System.Net.Mail.SmtpStatusCode.GeneralFailure:
                    errCode = 1;
                    break;
                case System.Net.Mail.SmtpStatusCode.ClientNotPermitted:
                    errCode = 2;
                    break;
            }
            return errCode;
        }

        public bool IsValidEmail(string strIn)
        {
            if (String.IsNullOrEmpty(strIn))
                return false;

            try
            {
                // Return true if strIn is in valid e-mail format. 
                return Regex.IsMatch(strIn,
                      @"^(?("")(""[^""]+?""@)|(([0-9a-z_]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))" +
                      @"(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9]{2,17}))$",
                      RegexOptions.IgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Turns address filtering on or off for later recipient additions.
        /// </summary>
        public void setFilterInvalidEmails(bool filter)
        {
            bFilterInvalidEmails = filter;
        }

        /// <summary>
        /// Like AttachFile, except that a ".zip" path (lower case only) is renamed with the current
        /// Unix time. For example, at time 1000 the name becomes "Download_1000.zip".
        /// </summary>
        public string AttachFile1(string filePath)
        {
            string errString = "";
            string attchName = "";
            try
            {
                attachFile = new System.Net.Mail.Attachment(filePath);
                if (Path.GetExtension(filePath) == ".zip")
                {
                    attchName = "Download_" + GetUnixTime().ToString() + ".zip";
                }
                else
                {
                    attchName = Path.GetFileName(filePath);
                }
                attachFile.Name = attchName;
                mailMessage.Attachments.Add(attachFile);
                return errString;
            }
            catch (Exception ex)
            {
                errString = ex.Message;
                return errString;
            }
        }


        /// <summary>
        /// Whole seconds elapsed since the Unix epoch in UTC, with the fractional part dropped by
        /// the cast.
        /// </summary>
        public static long GetUnixTime()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
        }

        /// <summary>
        /// Sends the same message once per address, clearing To before each send so every recipient
        /// gets an individual copy. Addresses that fail IsValidEmail are skipped whatever the
        /// filter setting. Any failure returns at once with the same codes as the other sendMessage
        /// overloads.
        /// </summary>
        public string sendMessage(string strTo, ref int errCode)
        {
            string errString = "";
            char[] splitter = { ',', ';' };
            int bCount = 0;
            string[] mailRecipient = strTo.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
            while (bCount < mailRecipient.Length)
            {
                // Clearing To ensures each send carries exactly one recipient.
                mailMessage.To.Clear();
                if (IsValidEmail(mailRecipient[bCount].Trim()))
                {
                    mailMessage.To.Add(new MailAddress(mailRecipient[bCount].Trim()));
                }
                else
                {
                    bCount++;
                    continue;
                }

                try
                {
                    mailClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                    mailClient.Timeout = 300000;
                    mailClient.Send(mailMessage);
                }
                catch (System.TimeoutException timeEx)
                {
                    errCode = 1;
                    retryCount = 1; return
                        timeEx.Message + ", " + timeEx.InnerException + ", Timeout was set to [" + mailClient.Timeout + "]";
                }
                catch (System.InvalidOperationException invalidEx)
                {
                    errCode = 1;
                    retryCount = 1; return invalidEx.Message + ", " + invalidEx.InnerException;
                }
                catch (System.Net.Mail.SmtpFailedRecipientsException smtpFail)
                {
                    errString = "RCPT: ";
                    errCode = 1;
                    for (int i = 0; i < smtpFail.InnerExceptions.Length; i++)
                    {
                        errString += smtpFail.InnerExceptions[i].FailedRecipient + " ; ";
                        retryCount = 1; return errString;
                    }
                }
                catch (System.Net.Mail.SmtpException smtpException)
                {
                    if (retryCount < 4)
                    {
                        // the retry sends to this recipient and to those after it
                        retryCount++; errString = sendMessage(string.Join(",", mailRecipient.Skip(bCount)), ref errCode);
                        retryCount = 1; return errString;
                    }
                    else
                    {
                        errCode = MapErrorCode(smtpException.StatusCode);
                        retryCount = 1; return
                            "SmtpStatusCode[" + smtpException.StatusCode + "]: " + smtpException.GetBaseException().Message + ", " + smtpException.InnerException;
                    }
                }
                catch (Exception ex)
                {
                    errCode = 2;
                    retryCount = 1; return ex.Message + ", " + ex.InnerException;
                }

                bCount++;
            }

            //Sender send mail. Need to dispose attachment & mail
            foreach (System.Net.Mail.Attachment ia in mailMessage.Attachments)
            {
                // Attachments and the message are disposed only after every recipient has been
                // sent to.
                ia.Dispose();
            }

            mailMessage.Dispose();
            retryCount = 1; ;
            return errString;
        }

        public bool SetParam(string userGUID, long attachmentSize,
                             string urlSuffix, string personalMessage, string attachment)
        {
            try
            {
                if (!String.IsNullOrEmpty(personalMessage))
                {
                    // When "{@" is missing, IndexOf returns -1, so cidStart becomes 1 and the
                    // check below skips parsing.
                    int cidStart = personalMessage.IndexOf("{@") + 2;
                    int cidEnd = personalMessage.IndexOf("@}");
                    if (cidEnd > cidStart && cidStart == 2)
                    {
                        String strTest = personalMessage.Substring(cidStart, cidEnd - cidStart);
                        int i = int.Parse(strTest);
                        personalMessage = personalMessage.Substring(cidEnd + 2);
                    }
                }
            }
            catch (Exception e)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Splits on commas and semicolons, dropping empty parts, and adds each trimmed address
        /// without a display name. For example, "a@x; b@y;" adds two recipients. The target is the
        /// Chilkat email or the MailMessage according to useChilkat at call time. Addresses that
        /// fail to parse are skipped silently.
        /// </summary>
        public void setMailRecipientList(string mailRecipientList, MailType mailType)
        {
            if (mailRecipientList.Length == 0)
                return;
            char[] splitter = { ',', ';' };
            int bCount = 0;
            string[] mailRecipient = mailRecipientList.Split(splitter, StringSplitOptions.RemoveEmptyEntries);

            while (bCount < mailRecipient.Length)
            {
                if (!bFilterInvalidEmails || IsValidEmail(mailRecipient[bCount].Trim()))
                {
                    try
                    {
                        if (useChilkat)
                        {
                            if (mailType == MailType.TO)
                            {
                                email.AddTo("", mailRecipient[bCount].Trim());
                            }
                            else if (mailType == MailType.CC)
                            {
                                email.AddCC("", mailRecipient[bCount].Trim());
                            }
                            else if (mailType == MailType.BCC)
                            {
                                email.AddBcc("", mailRecipient[bCount].Trim());
                            }
                        }
                        else
                        {
                            if (mailType == MailType.TO)
                            {
                                mailMessage.To.Add(new MailAddress(mailRecipient[bCount].Trim()));
                            }
                            else if (mailType == MailType.CC)
                            {
                                mailMessage.CC.Add(new MailAddress(mailRecipient[bCount].Trim()));
                            }
                            else if (mailType == MailType.BCC)
                            {
                                mailMessage.Bcc.Add(new MailAddress(mailRecipient[bCount].Trim()));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ;//just skip it 
                    }
                }
                bCount++;
            }
        }

        /// <summary>
        /// Asks the server for its SMTP configuration and fails with errorCode 1 when the call
        /// throws, returns null, or has no host. It then decrypts the stored password. An unset
        /// timeout defaults to 30000 ms and an unset filter flag to false.
        /// </summary>
        private ApiMsg.GenericResp GetEmailConfigDetails(out AppMsg.SMTPInfo smtpInfoResponse, out string decryptedSMTPPassword)
        {
            logger.DebugLvl("cvSMTPMgr::GetEmailConfigDetails", 4, "Getting Email config details");
            var response = new ApiMsg.GenericResp();
            smtpInfoResponse = new AppMsg.SMTPInfo();
            decryptedSMTPPassword = "";

            try
            {
                var req = new AppMsg.GetSMTPInfoReq();
                smtpInfoResponse = base.ProcessMessage<AppMsg.SMTPInfo>(req);
            }
            catch (Exception e)
            {
                logger.logException("cvSMTPMgr::GetEmailConfigDetails", e);
                response.errorCode = 1;
                response.errorMessage = e.Message;
                return response;
            }

            if (smtpInfoResponse == null)
            {
                response.errorCode = 1;
                response.errorMessage = "Failed to get SMTP Info. smtpInfoResponse is null.";
                return response;
            }

            if (string.IsNullOrWhiteSpace(smtpInfoResponse.smtpServer))
            {
                response.errorCode = 1;
                response.errorMessage = "No host is specified. smtpServer is not set.";
                return response;
            }

            response = DecryptSmtpPassword(smtpInfoResponse, out decryptedSMTPPassword);
            if (response.errorCode != 0)
            {
                return response;
            }

            if (!smtpInfoResponse.istimeoutSet)
            {
                smtpInfoResponse.timeout = 30000;
            }

            if (!smtpInfoResponse.isfilterInvalidEmailsSet)
            {
                smtpInfoResponse.filterInvalidEmails = false;
            }

            return response;
        }

        /// <summary>
        /// Calls the native decryption routine. size passes the buffer capacity in and may be
        /// updated on return, and a non-zero result means failure.
        /// </summary>
        private static int DecryptString(string encryptedString, ref StringBuilder decryptedString, ref int size)
        {
            return (int)AppMgrCppSharp.QSDKApiCppSharp.QDecryptPasswordAnsi(encryptedString, decryptedString, ref size);
        }

        /// <summary>
        /// Decrypts the configured password only when useAuthentication is true and password bytes
        /// exist. The bytes are read as UTF-8 to get the encrypted text, which is decrypted into a
        /// 1024-character buffer. Without authentication or a password, it succeeds and leaves an
        /// empty password.
        /// </summary>
        private ApiMsg.GenericResp DecryptSmtpPassword(AppMsg.SMTPInfo smtpInfo, out string decryptedSMTPPassword)
        {
            logger.DebugLvl("cvSMTPMgr::DecryptSmtpPassword", 4, "Processing Smtp details");
            var response = new ApiMsg.GenericResp();
            decryptedSMTPPassword = "";

            if (smtpInfo.useAuthentication)
            {
                if (smtpInfo?.userInfo?.password != null)
                {
                    try
                    {
                        string encryptedSmtpPassword = System.Text.Encoding.UTF8.GetString(smtpInfo?.userInfo?.password);
                        StringBuilder password = new StringBuilder(1024);
                        int size = password.Capacity;
                        // A non-zero return from the native call is treated as a decryption
                        // failure and reported as errorCode 1.
                        if (DecryptString(encryptedSmtpPassword, ref password, ref size) != 0)
                        {
                            response.errorCode = 1;
                            response.errorMessage = ("Failed to decrypt smtp password");
                            return response;
                        }

                        if (password != null)
                        {
                            decryptedSMTPPassword = password.ToString();
                        }
                    }
                    catch (Exception e)
                    {
                        logger.logException("cvSMTPMgr::DecryptSmtpPassword", e);
                        response.errorCode = 1;
                        response.errorMessage = e.Message;
                        return response;
                    }
                }
                else
                {
                    logger.DebugLvl("cvSMTPMgr::DecryptSmtpPassword", 4, "Authentication is not used or password not found");
                }
            }
            else
            {
                logger.DebugLvl("cvSMTPMgr::DecryptSmtpPassword", 4, "Authentication is not used or password not found");
            }

            return response;
        }
    }
}
