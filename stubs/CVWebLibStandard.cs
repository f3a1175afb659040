// Stand-in for CVWebLibStandard, the maker's web server library, which this repo lacks: its logging, its
// settings and CVWebHandlerBase. CVWebHandlerBase stands in for the web server's link to the management
// server, which is not rebuilt: it answers from files under <galaxy directory>/Server/ (see stubs/galaxy).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace CVWebLibStandard
{
    public class EvDebugStandardWrapper
    {
        // The level comes from DEBUG_LEVEL, 1 when it is unset or not a number.
        public int GetLogLevel()
        {
            return int.TryParse(Environment.GetEnvironmentVariable("DEBUG_LEVEL"), out int level) ? level : 1;
        }

        // Writes one line to standard error when level is at most the log level.
        public void DebugLvl(string funcName, int level, string message, params object[] args)
        {
            if (level <= GetLogLevel())
            {
                string text = args.Length > 0 ? string.Format(message, args) : message;
                Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {funcName} {text}");
            }
        }

        public void logException(string funcName, Exception exception)
        {
            DebugLvl(funcName, 1, "{0}", exception);
        }
    }

    public static class LogUtil
    {
        private static readonly Dictionary<string, EvDebugStandardWrapper> loggers = new Dictionary<string, EvDebugStandardWrapper>();

        public static void Initialize(string name, string focus, bool useColors)
        {
            lock (loggers)
            {
                loggers[name] = new EvDebugStandardWrapper();
            }
        }

        // The logger that Initialize made under name; null before.
        public static EvDebugStandardWrapper getLogger(string name)
        {
            lock (loggers)
            {
                return loggers.GetValueOrDefault(name);
            }
        }
    }

    public static class AppConf
    {
        public static string getFocus()
        {
            return Environment.GetEnvironmentVariable("GALAXY_INSTANCE") ?? string.Empty;
        }
    }

    public class CVWebHandlerBase
    {
        private static string ServerFolder()
        {
            return Path.Combine(new AppMgrCppSharp.CVPI_PlatformBaseCppSharp().getGalaxyDirectory(), "Server");
        }

        // The text of the element named name in Server/GlobalParams.xml; empty when the file or the element is missing.
        public string GetGlobalParam(string name, string funcName, int line)
        {
            string path = Path.Combine(ServerFolder(), "GlobalParams.xml");
            if (!File.Exists(path))
            {
                return string.Empty;
            }
            return XDocument.Load(path).Descendants(name).FirstOrDefault()?.Value ?? string.Empty;
        }

        // The management server's answer to request: the T in Server/<the request's class name>.xml. Logs the request at level 10.
        public T ProcessMessage<T>(object request, bool waitForResponse, int timeout, int retries, string funcName) where T : new()
        {
            new EvDebugStandardWrapper().DebugLvl("CVWebHandlerBase::ProcessMessage", 10, "Request from {0} [{1}]", funcName, XmlManagedMsg.XMLEncoder.encode(request));
            string path = Path.Combine(ServerFolder(), request.GetType().Name + ".xml");
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The management server has no answer to " + request.GetType().Name + ": " + path + " is missing.", path);
            }
            return (T)XmlManagedMsg.XMLDecoder.ReadXml(File.ReadAllText(path), new T());
        }
    }
}
