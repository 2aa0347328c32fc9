/*
 * Holds one free-text message as a settable log entry.
 */
namespace Oblatix.CyveTor.Shared.Logging.LogEntries
{
    public class TextLogEntry
    {
        public TextLogEntry(string text)
        {
            Text = text;
        }

        public string Text { get; set; }
    }
}
