using System;
using Newtonsoft.Json;

namespace CyveTor.Server.Migrator.Infrastructure.ConsoleLogging
{
    // Writes each console entry as one JSON object on its own line.
    public class JsonConsoleWriterOutput : IConsoleWriterOutput
    {
        public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
        {
            // Always a full line, whatever lineEnding is; the ending travels as a field so a
            // reader can rebuild the text.
            Console.Out.WriteLine(JsonConvert.SerializeObject(new
            {
                entryType = entryType.ToString(),
                text = entry,
                lineEnding = lineEnding.ToString()
            }));
            Console.Out.Flush();
        }
    }
}
