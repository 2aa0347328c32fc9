using System.Text;

namespace CyveTor.Server.Migrator.Infrastructure
{
    public static class Base32
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static string Encode(byte[] data)
        {
            // Capacity is the unpadded length, e.g. 8 bytes give (64 + 4) / 5 = 13 characters.
            var result = new StringBuilder((data.Length * 8 + 4) / 5);
            int buffer = 0;
            int bits = 0;

            foreach (var b in data)
            {
                // Only the low bits are read: at most 12 are unread, and older bits shifted out
                // were already emitted.
                buffer = (buffer << 8) | b;
                bits += 8;

                while (bits >= 5)
                {
                    bits -= 5;
                    result.Append(Alphabet[(buffer >> bits) & 0x1f]);
                }
            }

            // Leftover bits are filled with zeros on the right, and no '=' padding is added.
            if (bits > 0)
            {
                result.Append(Alphabet[(buffer << (5 - bits)) & 0x1f]);
            }

            return result.ToString();
        }
    }
}
