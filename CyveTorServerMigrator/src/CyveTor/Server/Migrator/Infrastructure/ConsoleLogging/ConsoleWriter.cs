namespace CyveTor.Server.Migrator.Infrastructure.ConsoleLogging
{
    /// <summary>
    /// Process-wide console output; the two flags pick the output format and how PreferContinue is
    /// treated.
    /// </summary>
    public static class ConsoleWriter
    {
        private static readonly object _lock = new object();

        public static string Serializer { get; set; }

        public static bool UseSerializableOutput { get; set; }

        public static bool UseNewLineInsteadPreferContinue { get; set; }

        public static void Info(string text, ConsoleLineEnding lineEnding)
        {
            Write(ConsoleWriterEntryType.Info, text, lineEnding);
        }

        public static void Warning(string text, ConsoleLineEnding lineEnding)
        {
            Write(ConsoleWriterEntryType.Warning, text, lineEnding);
        }

        public static void Success(string text)
        {
            Write(ConsoleWriterEntryType.Success, text, ConsoleLineEnding.End);
        }

        public static void Error(string text, bool continueLine)
        {
            Write(ConsoleWriterEntryType.Error, text, continueLine ? ConsoleLineEnding.Continue : ConsoleLineEnding.End);
        }

        public static void EmptyLine()
        {
            Write(ConsoleWriterEntryType.Info, string.Empty, ConsoleLineEnding.End);
        }

        private static void Write(ConsoleWriterEntryType entryType, string text, ConsoleLineEnding lineEnding)
        {
            // With the flag set, PreferContinue ends the line, so each progress fragment gets its
            // own line.
            if (lineEnding == ConsoleLineEnding.PreferContinue && UseNewLineInsteadPreferContinue)
            {
                lineEnding = ConsoleLineEnding.End;
            }

            // The lock keeps entries from concurrent threads from interleaving, including the
            // colour changes of the plain output.
            lock (_lock)
            {
                GetOutput().Write(entryType, text, lineEnding);
            }
        }

        private static IConsoleWriterOutput GetOutput()
        {
            // A new output is made for each entry, so changing UseSerializableOutput takes effect
            // from the next entry.
            if (!UseSerializableOutput)
            {
                return new ConsoleWriterOutput();
            }

            return new JsonConsoleWriterOutput();
        }
    }
}
