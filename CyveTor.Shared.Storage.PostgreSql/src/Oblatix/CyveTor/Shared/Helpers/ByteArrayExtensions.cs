using System;

namespace Oblatix.CyveTor.Shared.Helpers
{
    public static class ByteArrayExtensions
    {
        /// <summary>
        /// Lowercase, two characters per byte, e.g. { 0x0A, 0xFF } gives "0aff".
        /// </summary>
        public static string ToHexString(this byte[] bytes)
        {
            return Convert.ToHexStringLower(bytes);
        }
    }
}
