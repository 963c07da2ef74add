/*
 * Signs a set of request parameters. All keys except any named hmac are sorted, joined as
 * key=value pairs with '|', and hashed with HMAC-SHA256 under a secret key, giving a Base64
 * string.
 */
using System;
using System.Linq;
using System.Text;
using System.ServiceProcess;
using log4net;
using Microsoft.Win32;
using System.Management;
using System.Security.Cryptography;
using System.Collections.Specialized;

namespace Torritix.Core.DawsClient
{
    internal class Encryption
    {
        #region Public
        /// <summary>
        /// Keys are ordered by the default string comparer. hmac is skipped in any letter case, so
        /// a collection already carrying its signature hashes the same: {b=2, a=1, HMAC=x} hashes
        /// "a=1|b=2".
        /// </summary>
        public static string ComputeHash(string secretKey, NameValueCollection nvc)
        {
            var sortedKeyValuePairs = new StringBuilder();
            foreach (var key in nvc.AllKeys.OrderBy(k => k))
            {
                if (key.ToLower() == "hmac")
                    continue;

                sortedKeyValuePairs.AppendFormat("{0}={1}|", key, nvc[key]);
            }
            string sortedKeyValueString = sortedKeyValuePairs.ToString().TrimEnd(new char[] { '|' });
            return ComputeHash(secretKey, sortedKeyValueString);
        }
        #endregion

        #region Private Helpers
        /// <summary>
        /// Key and text are UTF-8 encoded; the 32-byte digest becomes 44 Base64 characters.
        /// </summary>
        private static string ComputeHash(string secretKey, string stringToHash)
        {
            var keyBytes = Encoding.UTF8.GetBytes(secretKey);
            var stringToHashBytes = Encoding.UTF8.GetBytes(stringToHash);
            string hmac;
            using (var hmacsha256 = new HMACSHA256(keyBytes))
            {
                var stringToHashHashBytes = hmacsha256.ComputeHash(stringToHashBytes);
                hmac = Convert.ToBase64String(stringToHashHashBytes);
            }
            return hmac;
        }
        #endregion
    }
}
