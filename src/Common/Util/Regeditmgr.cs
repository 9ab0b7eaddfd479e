/*
 * Reads and writes string values under a per-user registry key. Reading never creates the key;
 * writing creates it when it is absent.
 */
using Microsoft.Win32;

namespace Rennevex.Common.Util
{
    /// <summary>
    /// String values under HKEY_CURRENT_USER\Software\&lt;key&gt;.
    /// </summary>
    public static class Regeditmgr
    {
        public static string ReadValue(string key, string name, string defaultValue)
        {
            using (RegistryKey subKey = Registry.CurrentUser.OpenSubKey(@"Software\" + key))
            {
                // A missing key gives a null subKey and a missing value gives null, so both return
                // defaultValue.
                object value = subKey?.GetValue(name);
                return value == null ? defaultValue : value.ToString();
            }
        }

        public static void SetValue(string key, string name, string value)
        {
            // CreateSubKey opens the key when it already exists.
            using (RegistryKey subKey = Registry.CurrentUser.CreateSubKey(@"Software\" + key))
            {
                subKey.SetValue(name, value);
            }
        }
    }
}
