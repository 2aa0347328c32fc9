using System;
using System.Security.Cryptography;

namespace CyveTor.Server.Migrator
{
    /// <summary>
    /// Sequence starts at 1 and Next adds 1. Random is drawn fresh each time, so two values with
    /// the same Sequence still differ.
    /// </summary>
    public class RandomSequence
    {
        private RandomSequence(int sequence, long random)
        {
            Sequence = sequence;
            Random = random;
        }

        public int Sequence { get; }

        public long Random { get; }

        public static RandomSequence CreateNew()
        {
            return new RandomSequence(1, CreateRandom());
        }

        public RandomSequence Next()
        {
            return new RandomSequence(Sequence + 1, CreateRandom());
        }

        public string Format()
        {
            // For Sequence 7 this gives "0000000007-" followed by 16 lowercase hex digits. A
            // negative Random is printed as its two's-complement bits and still takes 16 digits.
            return $"{Sequence:D10}-{Random:x16}";
        }

        public override string ToString()
        {
            return Format();
        }

        private static long CreateRandom()
        {
            return BitConverter.ToInt64(RandomNumberGenerator.GetBytes(8), 0);
        }
    }
}
