/*
 * Data records: a company whose Key hashes its identity into a stable identifier, and the outcome
 * of one sync run.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Zaltavio
{
    public class TallyCompany
    {
        public string Name;
        public string BooksFrom;
        public string StartingFrom;
        public string Guid;
        public string AltVch;
        public string AltMst;
        public string Current;

        /// <summary>
        /// Key is the SHA-256 of the trimmed, lowercased basis, keeping the first 16 bytes as
        /// lowercase hex, so it is always 32 characters. Name must be non-null when Guid is empty.
        /// </summary>
        public string Key
        {
            get
            {
                // Stable identity that survives renames: GUID first, name as fallback.
                string basis = (string.IsNullOrEmpty(Guid) ? Name : Guid).Trim().ToLowerInvariant();
                using (var sha = SHA256.Create())
                {
                    byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(basis));
                    var sb = new StringBuilder();
                    for (int i = 0; i < 16; i++) sb.Append(h[i].ToString("x2"));
                    return sb.ToString();
                }
            }
        }
    }

    public class SyncResult
    {
        public string Company;
        public string Key;
        public string ViewerPath;
        public int Vouchers;
        public string SyncedAt;
    }
}
