using System;

namespace Oblatix.CyveTor.Shared
{
    public static class StringExtensions
    {
        /// <summary>
        /// "\r\n" must come before "\n" and "\r": Split tries the separators in order, so a Windows
        /// line break gives one split, not two.
        /// </summary>
        private static readonly string[] LineSeparators = { "\r\n", "\n", "\r" };

        public static string[] SplitIntoLines(this string text, StringSplitOptions options)
        {
            return text.Split(LineSeparators, options);
        }
    }
}
