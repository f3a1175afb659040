// Stand-in for AppMgrCppSharp, the maker's managed wrapper of the platform's native library, which this
// repo lacks: the install folder, the platform's settings and password decryption.
// The stand-in's encrypted passwords are base64 of their UTF-8 text.
using System;
using System.IO;
using System.Text;

namespace AppMgrCppSharp
{
    public class CVPI_PlatformBaseCppSharp
    {
        // The install folder: GALAXY_DIRECTORY, else the folder of the running program; no trailing separator.
        public string getGalaxyDirectory()
        {
            string directory = Environment.GetEnvironmentVariable("GALAXY_DIRECTORY");
            if (string.IsNullOrEmpty(directory))
            {
                directory = AppContext.BaseDirectory;
            }
            return Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        }
    }

    public class CVPlatformInfoCppSharp
    {
        // Reads value from the environment variable named by key; leaves it as it was when that is unset.
        public void getValue(string section, string key, ref string value)
        {
            string setting = Environment.GetEnvironmentVariable(key);
            if (setting != null)
            {
                value = setting;
            }
        }
    }

    public static class QSDKApiCppSharp
    {
        // Writes the plain text of encrypted into decrypted and returns 0; non-zero when it can't.
        public static int QDecryptPasswordAnsi(string encrypted, StringBuilder decrypted, ref int size)
        {
            string plain;
            try
            {
                plain = Encoding.UTF8.GetString(Convert.FromBase64String(encrypted));
            }
            catch (FormatException)
            {
                return 1;
            }
            if (plain.Length >= size)
            {
                return 2;
            }
            decrypted.Clear().Append(plain);
            size = plain.Length;
            return 0;
        }
    }
}
