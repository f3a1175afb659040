/*
 * Lazily builds one shared SmtpManager logger on first access, initializing LogUtil with the
 * current focus name.
 */
namespace GALLANIX.WebServer.Handlers
{
    using System.Resources;
    using CVWebLibStandard;
    using System.Net.Mail;
    using System.Net.Security;

    public static class SmtpMgrLogger
    {
        public static EvDebugStandardWrapper Logger
        {
            get
            {
                // Fast path: once set, the logger is returned without taking the lock.
                if (FileLogger != null)
                    return FileLogger;

                lock (loggerLock)
                {
                    // Rechecked under the lock so a thread that waited does not initialize LogUtil
                    // a second time.
                    if (FileLogger != null)
                        return FileLogger;

                    string fcsName = AppConf.getFocus();
                    LogUtil.Initialize("SmtpManager", fcsName, useColors: true);
                    FileLogger = LogUtil.getLogger("SmtpManager");
                    return FileLogger;
                }
            }
        }
        private static EvDebugStandardWrapper FileLogger = null;

        static readonly object loggerLock = new object();

    }
}
