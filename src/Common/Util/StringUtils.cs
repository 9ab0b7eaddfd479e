/*
 * Hashes a string to its 32-character lowercase hex MD5 digest.
 */
using System.Security.Cryptography;
using System.Text;

namespace Rennevex.Common.Util
{
    public static class StringUtils
    {
        /// <summary>
        /// Lowercase hex MD5 of the UTF-8 bytes of s.
        /// </summary>
        public static string GetStringMd5(string s)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(s));
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    // "x2" pads each byte to two lowercase digits, so 0x0A becomes "0a" and the 16
                    // hash bytes give 32 characters.
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }
}
