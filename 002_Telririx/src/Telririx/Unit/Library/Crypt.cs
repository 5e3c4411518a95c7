using System.Security.Cryptography;
using System.Text;

namespace Telririx.Unit.Library
{
    /// <summary>
    /// The keyed hash that guards the unit's files (registration, IOU, licence) against edits.
    /// </summary>
    public static class Crypt
    {
        /// <summary>
        /// HMAC-SHA256 of the UTF-8 bytes of data, keyed with the UTF-8 bytes of salt, as
        /// lower-case hex. A null data or salt counts as empty.
        /// </summary>
        public static string Hash(string data, string salt)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(salt ?? string.Empty)))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(data ?? string.Empty));

                StringBuilder hex = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }
    }
}
