// Stand-in for the OpenTIE game client, which is not part of this project: it plays nothing.
// It appends its arguments and its OPENTIE_*/COOP_* environment to Logs/launch.log in its
// working folder, so that what the launcher starts can be read, then ends.
using System;
using System.Collections;
using System.IO;
using System.Linq;

static class OpenTIE
{
    static void Main(string[] args)
    {
        var variables = Environment.GetEnvironmentVariables().Cast<DictionaryEntry>().Select(e => e.Key + "=" + e.Value)
            .Where(v => v.StartsWith("OPENTIE_", StringComparison.OrdinalIgnoreCase) || v.StartsWith("COOP_", StringComparison.OrdinalIgnoreCase)).OrderBy(v => v);
        Directory.CreateDirectory("Logs");
        File.AppendAllText(Path.Combine("Logs", "launch.log"), DateTime.Now.ToString("s") + " " +
            string.Join(" ", args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a).Concat(variables)) + Environment.NewLine);
    }
}
