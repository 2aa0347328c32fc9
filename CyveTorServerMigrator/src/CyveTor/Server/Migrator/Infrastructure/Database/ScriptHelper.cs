/*
 * Splits a SQL script into commands at lines holding only GO, in any letter case and with any
 * surrounding whitespace, and yields the commands lazily.
 */
using System.Collections.Generic;
using System.Text;
using Oblatix.CyveTor.Shared;

namespace CyveTor.Server.Migrator.Infrastructure.Database
{
    public static class ScriptHelper
    {
        public static IEnumerable<string> GetScriptCommands(string script)
        {
            var sb = new StringBuilder();
            foreach (var scriptLine in script.SplitIntoLines(System.StringSplitOptions.RemoveEmptyEntries))
            {
                // A line such as "GO 5" is not a separator and stays in the command text.
                if (string.Compare(scriptLine.Trim(), "go", System.StringComparison.OrdinalIgnoreCase) == 0)
                {
                    var sqlLine = sb.ToString().Trim();
                    // Leading or repeated GO lines yield nothing, because the trimmed buffer is
                    // empty.
                    if (sqlLine != string.Empty)
                    {
                        yield return sqlLine;
                    }

                    sb.Length = 0;
                    continue;
                }

                sb.AppendLine(scriptLine);
            }

            // Last command from script
            var lastLine = sb.ToString().Trim();
            if (lastLine != string.Empty)
            {
                yield return lastLine;
            }
        }
    }
}
