/*
 * Thin wrappers over the Windows private-profile API that read and write single keys in INI files,
 * passing the section, key and path straight through.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace Rennevex.Launcher.Config
{
    public class IniFileHelper
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(
 string section, string key, string defaultValue, StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern int WritePrivateProfileString(
   string section, string key, string value, string filePath);

        /// <summary>
        /// The 255-character buffer caps the result, so at most 254 characters come back and longer
        /// values are truncated; a missing key yields defaultValue.
        /// </summary>
        public static string ReadValue(string filePath, string section, string key, string defaultValue = "")
        {
            StringBuilder sb = new StringBuilder(255);
            GetPrivateProfileString(section, key, defaultValue, sb, 255, filePath);
            return sb.ToString();
        }
        public static void WriteValue(string filePath, string section, string key, string value)
        {
            WritePrivateProfileString(section, key, value, filePath);
        }

    }
}
