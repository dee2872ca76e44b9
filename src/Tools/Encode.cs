using System;
using System.Text;

namespace Mediatheque.Tools
{
    /// <summary>
    /// Base64 form of the connection settings kept in `parameters`.
    /// </summary>
    static class Encode
    {
        public static string Base64Encode(string plainText)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText ?? ""));
        }

        /// <summary>
        /// A missing setting (null or empty) decodes to an empty string.
        /// </summary>
        public static string Base64Decode(string encodedText)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(encodedText ?? ""));
        }
    }
}
