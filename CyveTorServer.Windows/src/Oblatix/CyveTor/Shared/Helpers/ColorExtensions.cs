using System.Drawing;

namespace Oblatix.CyveTor.Shared.Helpers
{
    public static class ColorExtensions
    {
        // A colour that is always the same for the same text (string.GetHashCode differs between runs).
        public static Color GetRandomColor(this string text)
        {
            uint hash = 2166136261;
            foreach (char c in text)
            {
                // uint arithmetic wraps on overflow in the default unchecked context.
                hash = (hash ^ c) * 16777619;
            }

            // Red, green and blue come from the hash's three low bytes. Alpha is always 255.
            return Color.FromArgb(255, (int)(hash & 0xFF), (int)((hash >> 8) & 0xFF), (int)((hash >> 16) & 0xFF));
        }

        public static string ToRgbString(this Color color)
        {
            return $"{color.R:X2}{color.G:X2}{color.B:X2}";
        }
    }
}
