using System.Security.Cryptography;
using System.Text;
using CyveTor.Server.Migrator.Infrastructure;

namespace CyveTor.Server.Migrator
{
    public static class HashHelper
    {
        /// <summary>
        /// The 32 hash bytes become 52 Base32 characters, with no padding.
        /// </summary>
        public static string GetHashAsBase32String(string text)
        {
            return Base32.Encode(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }
}
