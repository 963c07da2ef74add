using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Torritix.Core
{
    public static class EncryptionUtils
    {
        /// <summary>Mixed into MD5WithSalt so the value cannot be recomputed from the text alone.</summary>
        private const string Salt = "Torritix.DigitalDelivery.Salt";

        /// <summary>
        /// MD5 of the file's content as 32 lowercase hex digits, the form of DigitalDownload.Hash.
        /// </summary>
        public static string ComputeHashString(string path)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
                return ToHex(md5.ComputeHash(stream));
        }

        /// <summary>
        /// Hex hashes are equal whatever their letter case.
        /// </summary>
        public static bool CompareHashes(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// MD5 of the salt and the text, as 32 hex digits (no '.', so it can be part of a
        /// '.'-separated BITS job name).
        /// </summary>
        public static string MD5WithSalt(string s)
        {
            using (var md5 = MD5.Create())
                return ToHex(md5.ComputeHash(Encoding.UTF8.GetBytes(Salt + s)));
        }

        public static bool VerifyMD5WithSalt(string s, string hash)
        {
            return CompareHashes(MD5WithSalt(s), hash);
        }

        private static string ToHex(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }
    }
}
