/*
 * Locates the scaly executable and runs "scaly test" on one source file, returning its exit code
 * and its output and error lines. From reads optional Tool and Home values from a ScalyAdapter
 * element under the run-settings root. When no configured tool exists on disk, it searches PATH
 * and then two folders under the user profile. Tool can still be null afterwards, and callers
 * check it before calling Test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Scaly.TestAdapter
{
    // Finding scaly and running scaly test are the same few lines everywhere
    sealed class ScalyRun
    {
        public string Tool { get; private set; }
        public string Home { get; private set; }

        public static ScalyRun From(string settingsXml)
        {
            var run = new ScalyRun();
            if (!string.IsNullOrEmpty(settingsXml))
            {
                try
                {
                    // A missing ScalyAdapter element leaves both values null, and the catch below
                    // does the same for malformed XML.
                    var adapter = XDocument.Parse(settingsXml).Root?.Element("ScalyAdapter");
                    run.Tool = NonEmpty(adapter?.Element("Tool")?.Value);
                    run.Home = NonEmpty(adapter?.Element("Home")?.Value);
                }
                catch (XmlException) { }
            }
            // A configured path that does not exist is replaced by the search result, which is
            // null when nothing is found.
            if (run.Tool == null || !File.Exists(run.Tool)) run.Tool = FindScaly();
            return run;
        }

        /// <summary>
        /// Blank or whitespace-only values count as unset; anything else is trimmed.
        /// </summary>
        static string NonEmpty(string text) =>
            string.IsNullOrWhiteSpace(text) ? null : text.Trim();

        static string FindScaly()
        {
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                // Empty entries, such as from a doubled or trailing separator, are skipped.
                if (dir.Length == 0) continue;
                try
                {
                    // PATH entries may be quoted; an entry with invalid path characters makes
                    // Path.Combine throw, and that entry is skipped.
                    var candidate = Path.Combine(dir.Trim('"'), "scaly.exe");
                    if (File.Exists(candidate)) return candidate;
                }
                catch (ArgumentException) { }
            }
            // The toolchain libexec copy is preferred over the bin copy.
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".scaly");
            foreach (var tool in new[]
                { Path.Combine(root, "toolchain", "libexec", "scaly.exe"), Path.Combine(root, "bin", "scaly.exe") })
                if (File.Exists(tool)) return tool;
            return null;
        }

        // "scaly test <file> <arguments>": exit code, output lines and error lines
        public (int Exit, List<string> Output, List<string> Errors) Test(string source, string arguments)
        {
            // The arguments are appended straight after the quoted source, so they must begin with
            // a space, as " --list" does.
            var info = new ProcessStartInfo(Tool, "test \"" + source + "\"" + arguments)
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(source)
            };
            if (Home != null) info.EnvironmentVariables["SCALY_HOME"] = Home;
            using (var process = Process.Start(info))
            {
                // Standard error is drained in the background while standard output is read, so a
                // full error pipe cannot stall the loop.
                var errors = process.StandardError.ReadToEndAsync();
                var output = new List<string>();
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null) output.Add(line);
                process.WaitForExit();
                // Splitting on '\n' and trimming '\r' yields the same lines for LF and CRLF
                // output.
                var diagnostics = errors.Result.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(l => l.TrimEnd('\r')).ToList();
                return (process.ExitCode, output, diagnostics);
            }
        }
    }
}
