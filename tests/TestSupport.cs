// Test helpers: an SMTP peer on 127.0.0.1 that keeps what it receives, a temporary install folder, and
// a scope for environment variables (its tests run in the Environment collection, one at a time).
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using AppMsg;
using GALLANIX.WebServer.Handlers;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Xunit;

namespace SmtpManager.Tests
{
    /// <summary>
    /// One message as the peer saw it: envelope sender, envelope recipients (Bcc included), parsed
    /// content, and whether the connection was TLS at delivery.
    /// </summary>
    public sealed record Received(string From, IReadOnlyList<string> To, MimeMessage Message, bool Secure);

    /// <summary>
    /// An in-process SMTP server built on the SmtpServer library. It listens on loopback from
    /// construction until Dispose.
    /// </summary>
    public sealed class SmtpPeer : IDisposable
    {
        /// <summary>
        /// Dispose cancels this token to stop the server.
        /// </summary>
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly Task running;

        public int Port { get; }
        /// <summary>
        /// A concurrent queue, because the server stores messages from its own tasks while the test
        /// thread reads them.
        /// </summary>
        public ConcurrentQueue<Received> Mails { get; } = new ConcurrentQueue<Received>();
        public string User { get; private set; }
        public string Password { get; private set; }
        // How many messages to answer with a transient failure (452) before taking them.
        public int Transient { get; set; }

        // certificate: STARTTLS is offered, or with secure, TLS from the start; refuses: recipients to refuse.
        public SmtpPeer(X509Certificate2 certificate = null, bool secure = false, int port = 0, params string[] refuses)
        {
            // Port 0 means pick one that was free a moment ago.
            Port = port != 0 ? port : FreePort();
            ISmtpServerOptions options = new SmtpServerOptionsBuilder().ServerName("localhost").Endpoint(builder =>
            {
                // Authentication is optional but allowed over a plain connection, so tests without
                // TLS can still log in.
                builder.Endpoint(new IPEndPoint(IPAddress.Loopback, Port)).IsSecure(secure)
                    .AllowUnsecureAuthentication(true).AuthenticationRequired(false);
                if (certificate != null)
                {
                    builder.Certificate(certificate);
                }
            }).Build();
            // The service provider supplies the message store, the recipient filter and the
            // authenticator to the server.
            ServiceProvider services = new ServiceProvider();
            services.Add(new Store(this));
            services.Add(new Filter(refuses));
            // Accepts any credentials and records the last user and password, so tests can check
            // what the client sent.
            services.Add(new DelegatingUserAuthenticator((user, password) => { User = user; Password = password; return true; }));
            // StartAsync runs in the background. The loop below waits until the port accepts
            // connections.
            running = new SmtpServer.SmtpServer(options, services).StartAsync(stop.Token);
            // Retries a connect every 100 ms. After 50 failures the when filter turns false, so
            // the 51st SocketException propagates out of the constructor.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using TcpClient probe = new TcpClient();
                    probe.Connect(IPAddress.Loopback, Port);
                    break;
                }
                catch (SocketException) when (tries < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Assert.Single fails unless exactly one message was received, and returns that message.
        /// </summary>
        public Received Single() => Assert.Single(Mails);

        /// <summary>
        /// The listener binds to port 0 so the OS picks a port, then is stopped. The number is
        /// returned with nothing holding it.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Created once and shared by every peer that offers TLS.
        /// </summary>
        public static X509Certificate2 Certificate { get; } = SelfSigned();

        /// <summary>
        /// A certificate for CN=localhost, self-signed and valid from one day ago to one day ahead.
        /// </summary>
        private static X509Certificate2 SelfSigned()
        {
            using RSA key = RSA.Create(2048);
            CertificateRequest request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            // Exporting to PFX and loading it back gives a certificate with its private key that
            // outlives the disposed original.
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        }

        public void Dispose()
        {
            // Cancels, then waits up to five seconds. A cancelled or failed task surfaces from
            // Wait as an AggregateException, which is ignored here.
            stop.Cancel();
            try
            {
                running.Wait(5000);
            }
            catch (AggregateException)
            {
            }
        }

        /// <summary>
        /// Stores each accepted message in the peer's queue, or turns it away while the transient
        /// count lasts.
        /// </summary>
        private sealed class Store : MessageStore
        {
            private readonly SmtpPeer peer;

            public Store(SmtpPeer peer) => this.peer = peer;

            public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
            {
                // Each turned-away message uses up one count. 452 is a transient reply, so the
                // client may retry the same message.
                if (peer.Transient > 0)
                {
                    peer.Transient--;
                    return Task.FromResult(new SmtpResponse(SmtpReplyCode.InsufficientStorage, "Try again later"));
                }
                // Parses the raw DATA bytes with MimeKit, so tests can inspect headers and parts.
                MimeMessage message = MimeMessage.Load(new MemoryStream(buffer.ToArray()));
                // Envelope addresses come from the transaction, not the headers, which is how Bcc
                // recipients show up in To.
                peer.Mails.Enqueue(new Received(transaction.From.AsAddress(), transaction.To.Select(to => to.AsAddress()).ToList(), message, context.Pipe.IsSecure));
                return Task.FromResult(SmtpResponse.Ok);
            }
        }

        /// <summary>
        /// Refuses the listed recipients at RCPT time, so a refused address never gets a message.
        /// </summary>
        private sealed class Filter : MailboxFilter
        {
            private readonly string[] refuses;

            public Filter(string[] refuses) => this.refuses = refuses;

            public override Task<bool> CanDeliverToAsync(ISessionContext context, IMailbox to, IMailbox from, CancellationToken cancellationToken)
            {
                return Task.FromResult(!refuses.Contains(to.AsAddress()));
            }
        }
    }

    /// <summary>
    /// xUnit runs the tests of this collection one at a time, and not in parallel with other
    /// collections.
    /// </summary>
    [CollectionDefinition("Environment", DisableParallelization = true)]
    public class EnvironmentCollection
    {
    }

    /// <summary>
    /// Changes process-wide state for one test and puts it back on Dispose.
    /// </summary>
    public sealed class EnvironmentScope : IDisposable
    {
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private TextWriter errors;

        public EnvironmentScope Set(string name, string value)
        {
            // TryAdd keeps the first saved value, so setting a name twice still restores what it
            // held before the scope.
            saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
            Environment.SetEnvironmentVariable(name, value);
            return this;
        }

        // A new install folder with the given files under Server/, set as GALAXY_DIRECTORY.
        public string Galaxy(params (string name, string xml)[] serverFiles)
        {
            // A new temp folder with a Server subfolder, which the code is expected to find
            // through GALAXY_DIRECTORY.
            string galaxy = Directory.CreateTempSubdirectory("galaxy").FullName;
            Directory.CreateDirectory(Path.Combine(galaxy, "Server"));
            foreach ((string name, string xml) in serverFiles)
            {
                File.WriteAllText(Path.Combine(galaxy, "Server", name), xml);
            }
            Set("GALAXY_DIRECTORY", galaxy);
            return galaxy;
        }

        // What the code writes to standard error until Dispose.
        public StringWriter CaptureErrors()
        {
            // ??= keeps the original stream even if CaptureErrors is called twice.
            errors ??= Console.Error;
            StringWriter captured = new StringWriter();
            Console.SetError(captured);
            return captured;
        }

        public void Dispose()
        {
            // The error stream is restored only if it was captured.
            if (errors != null)
            {
                Console.SetError(errors);
            }
            foreach (KeyValuePair<string, string> variable in saved)
            {
                // A saved null removes the variable again.
                Environment.SetEnvironmentVariable(variable.Key, variable.Value);
            }
        }
    }

    public static class Mail
    {
        public static SendMailInfo To(int port, params string[] recipients) => new SendMailInfo
        {
            smtpInfo = new SMTPInfo { smtpServer = "127.0.0.1", smtpPort = port, senderInfo = new SenderInfo { senderAddress = "backend@example.com", senderName = "Back end" } },
            emailInfo = new EmailInfo { subject = "Weekly report", body = "All jobs ran.", toEmail = Addresses(recipients) },
        };

        /// <summary>
        /// One Email entry per argument. Strings holding several addresses are passed through as
        /// they are.
        /// </summary>
        public static List<AppMsg.Email> Addresses(params string[] addresses) => addresses.Select(address => new AppMsg.Email { emailAddress = address }).ToList();

        /// <summary>
        /// Uses a fresh manager without Init, and returns the code together with the ref message.
        /// </summary>
        public static (int code, string message) Send(SendMailInfo info)
        {
            string message = string.Empty;
            int code = new CvSMTPMgr().SendSMTPMail(info, ref message);
            return (code, message);
        }

        /// <summary>
        /// Each file gets its own new temp folder, so tests can reuse a name without clashing.
        /// </summary>
        public static string TempFile(string name, string text)
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory("mail").FullName, name);
            File.WriteAllText(path, text);
            return path;
        }
    }
}
