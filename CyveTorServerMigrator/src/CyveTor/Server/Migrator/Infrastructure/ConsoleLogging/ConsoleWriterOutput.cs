using System;

namespace CyveTor.Server.Migrator.Infrastructure.ConsoleLogging
{
    public class ConsoleWriterOutput : IConsoleWriterOutput
    {
        public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
        {
            var color = GetColor(entryType);
            // Colour is only set when the output goes to an interactive console.
            var colored = color.HasValue && !Console.IsOutputRedirected;
            if (colored)
            {
                Console.ForegroundColor = color.Value;
            }

            try
            {
                Console.Out.Write(entry);
            }
            finally
            {
                // The reset is in finally so that a failed write doesn't leave the console
                // coloured.
                if (colored)
                {
                    Console.ResetColor();
                }
            }

            // The line break is written after the reset, without colour.
            if (lineEnding == ConsoleLineEnding.End)
            {
                Console.Out.WriteLine();
            }

            // Every entry is flushed so that continued progress text shows at once.
            Console.Out.Flush();
        }

        private static ConsoleColor? GetColor(ConsoleWriterEntryType entryType)
        {
            switch (entryType)
            {
                // Info returns null here and keeps the console's default colour.
                case ConsoleWriterEntryType.Warning:
                    return ConsoleColor.Yellow;
                case ConsoleWriterEntryType.Success:
                    return ConsoleColor.Green;
                case ConsoleWriterEntryType.Error:
                    return ConsoleColor.Red;
                default:
                    return null;
            }
        }
    }
}
