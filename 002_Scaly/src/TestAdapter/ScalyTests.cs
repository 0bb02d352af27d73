/*
 * Turns scaly's test listing and test output into test cases and results. Discover asks the tool
 * for tab-separated name, file and line columns. When there is no tool or the listing fails, it
 * scans the source and the module files it reaches for test functions instead. Run records every
 * test as started, runs a single process per file, and parses "test name ... ok|FAIL" lines,
 * including verdicts that arrive on a later line. It then reports exactly one result for each test
 * it was given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;
using Scaly.Modules;

namespace Scaly.TestAdapter
{
    static class ScalyTests
    {
        /// <summary>
        /// The discoverer, the executor and every TestCase use this value, so all three must stay
        /// equal.
        /// </summary>
        public const string ExecutorUri = "executor://scaly/v1";

        // Key for the hierarchy Test Explorer groups tests by:
        // container, folder, file name, test
        static readonly TestProperty Hierarchy = TestProperty.Register(
            "TestCase.Hierarchy", "Hierarchy",
            typeof(string[]), TestPropertyAttributes.Immutable, typeof(TestCase));

        // Output of "scaly test <file>"
        static readonly Regex ResultLine = new Regex(@"^test\s+(\S+)\s+\.\.\.\s*(ok|FAIL)?(.*)$");
        /// <summary>
        /// Matches a verdict printed after a test's own output, such as "FAIL (answered 3)"; the
        /// parenthesised part becomes the message.
        /// </summary>
        static readonly Regex TrailingVerdict = new Regex(@"^(ok|FAIL)( \(answered -?\d+\))?$");

        public static IEnumerable<TestCase> Discover(string source, ScalyRun run, IMessageLogger logger)
        {
            if (run.Tool != null)
            {
                // The listing is trusted only when the exit code is 0 and no line begins with "no
                // tests:".
                var (exit, output, errors) = run.Test(source, " --list");
                if (exit == 0 && !output.Any(l => l.StartsWith("no tests:", StringComparison.Ordinal)))
                {
                    var directory = Path.GetDirectoryName(source);
                    var tests = new List<TestCase>();
                    foreach (var listed in output)
                    {
                        var columns = listed.Split('\t');
                        if (columns.Length == 3 && int.TryParse(columns[2], out var line))
                            tests.Add(Test(columns[0], source, Path.GetFullPath(Path.Combine(directory, columns[1])), line));
                    }
                    return tests;
                }
                // The message quotes at most three lines, error lines before output lines.
                logger?.SendMessage(TestMessageLevel.Informational,
                    "Scaly: " + Path.GetFileName(source) + " did not list its tests (" +
                    string.Join(" ", errors.Concat(output).Take(3)) + "); they are read from the source instead.");
            }
            // Also reached without any message when no tool was found.
            return FromSource(source);
        }

        static TestCase Test(string label, string source, string file, int line)
        {
            // The label is also the fully qualified name, which Run matches against the names
            // scaly prints.
            var test = new TestCase(label, new Uri(ExecutorUri), source)
            {
                DisplayName = label, CodeFilePath = file, LineNumber = line
            };
            var directory = Path.GetDirectoryName(source).TrimEnd(Path.DirectorySeparatorChar);
            var fileDir = Path.GetDirectoryName(file).TrimEnd(Path.DirectorySeparatorChar);
            // The file's folder relative to the folder above the source's, or its full path otherwise
            var container = Path.GetDirectoryName(directory);
            // For source C:\p\app\main.scaly the container is C:\p, so a file in C:\p\app\lib
            // yields "app\lib". A file outside C:\p keeps its full folder path.
            var classNamespace = container != null &&
                fileDir.StartsWith(container + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ?
                fileDir.Substring(container.Length + 1) : fileDir;
            // The container level is left null; the folder, the file name and the label fill the
            // other three levels.
            test.SetPropertyValue(Hierarchy,
                new[] { null, classNamespace, Path.GetFileName(file), label });
            return test;
        }

        /// <summary>
        /// Matches a parameterless function or procedure named test, or test_ followed by word
        /// characters, that returns int.
        /// </summary>
        static readonly Regex TestFunction =
            new Regex(@"^\s*(?:function|procedure)\s+(test(?:_\w*)?)\s*\(\s*\)\s+returns\s+int\b");

        // When the binary does not list the tests: take the test functions from the source
        // and from the module files it reaches
        static IEnumerable<TestCase> FromSource(string source)
        {
            // Closure yields full paths with the source first. Files are read as enumeration
            // reaches them, and line numbers are reported 1-based.
            foreach (var file in ScalyModules.Closure(source))
            {
                var lines = File.ReadAllLines(file);
                for (var n = 0; n < lines.Length; n++)
                {
                    var match = TestFunction.Match(lines[n]);
                    if (match.Success)
                        yield return Test(match.Groups[1].Value, source, file, n + 1);
                }
            }
        }

        // Runs a file's tests with one scaly process; a test that ends the run
        // fails, and the tests not run before it ended are skipped
        public static void Run(string source, IReadOnlyCollection<TestCase> tests, ScalyRun run, IFrameworkHandle handle)
        {
            // All tests start together because a single process runs them all.
            foreach (var test in tests) handle.RecordStart(test);
            var started = DateTimeOffset.Now;
            var results = new Dictionary<string, (TestOutcome Outcome, string Message)>();
            var diagnostics = new List<string>();
            if (run.Tool == null)
                diagnostics.Add("scaly not found. Install it with 'irm https://toolchain.example/install.ps1 | iex' in PowerShell.");
            else
            {
                // Only a single test is passed as a filter; otherwise the whole file runs, and
                // results for tests that were not asked for are never reported.
                var filter = tests.Count == 1 ? " " + Quote(tests.First().FullyQualifiedName) : "";
                var (exit, output, errors) = run.Test(source, filter);
                // The complete output and error text is kept as the message for tests that end up
                // with no parsed result.
                diagnostics.AddRange(output);
                diagnostics.AddRange(errors);
                // open names a test whose result line had no verdict; its later lines collect in
                // hung until a trailing verdict or another result line arrives.
                string open = null;
                var hung = new List<string>();
                foreach (var line in output)
                {
                    var match = ResultLine.Match(line);
                    if (match.Success)
                    {
                        // A new result line closes any open test; if that test never gets a
                        // verdict, it later fails with the full diagnostics.
                        open = null;
                        // "test t ... FAIL (answered 2)" gives Failed with the message "(answered
                        // 2)", and "test t ... ok" gives Passed with an empty message.
                        if (match.Groups[2].Success)
                            results[match.Groups[1].Value] = (
                                match.Groups[2].Value == "ok" ? TestOutcome.Passed : TestOutcome.Failed,
                                match.Groups[3].Value.Trim());
                        else
                        {
                            // With no verdict on the line, group 3 is whatever text follows the
                            // dots, which may be empty.
                            open = match.Groups[1].Value;
                            hung.Clear(); hung.Add(match.Groups[3].Value);
                        }
                    }
                    else if (open != null)
                    {
                        var verdict = TrailingVerdict.Match(line);
                        if (verdict.Success)
                        {
                            results[open] = (verdict.Groups[1].Value == "ok" ? TestOutcome.Passed : TestOutcome.Failed,
                                verdict.Groups[2].Value.Trim());
                            open = null;
                        }
                        else hung.Add(line);
                    }
                }
                // A test still open here means output stopped inside it. It fails with its own
                // non-blank lines plus standard error, and only tests without a result are marked
                // skipped.
                if (open != null)
                {
                    hung.AddRange(errors);
                    var message = string.Join("\n", hung.Where(l => l.Trim().Length > 0));
                    results[open] = (TestOutcome.Failed, message.Length > 0 ? message : "the test ended the run");
                    foreach (var t in tests)
                        if (!results.ContainsKey(t.FullyQualifiedName))
                            results[t.FullyQualifiedName] = (TestOutcome.Skipped,
                                "not run: " + open + " ended the run before it");
                }
            }
            // Every test gets the same start time and the duration of the whole process.
            var elapsed = DateTimeOffset.Now - started;
            foreach (var test in tests)
            {
                var result = new TestResult(test) { Duration = elapsed, StartTime = started, EndTime = DateTimeOffset.Now };
                // Tests that no line named, including every test when scaly was not found, fail
                // with the entire diagnostics as the message.
                if (results.TryGetValue(test.FullyQualifiedName, out var r))
                {
                    result.Outcome = r.Outcome;
                    // A failure or skip with an empty message is reported as "failed".
                    if (r.Outcome != TestOutcome.Passed) result.ErrorMessage = r.Message.Length > 0 ? r.Message : "failed";
                }
                else
                {
                    result.Outcome = TestOutcome.Failed;
                    result.ErrorMessage = string.Join("\n", diagnostics);
                }
                // RecordEnd is called before RecordResult for each test.
                handle.RecordEnd(test, result.Outcome);
                handle.RecordResult(result);
            }
        }

        // One command-line argument, whatever quotes and backslashes it holds
        static string Quote(string argument)
        {
            // Follows the Windows command-line rules. Backslashes stay literal unless a quote
            // follows, in which case they are doubled and one more escapes the quote; trailing
            // backslashes are doubled before the closing quote. For example, a\"b becomes "a\\\"b"
            // and a\ becomes "a\\".
            var quoted = new StringBuilder("\"");
            var slashes = 0;
            foreach (var ch in argument)
            {
                if (ch == '\\') { slashes++; continue; }
                quoted.Append('\\', ch == '"' ? slashes * 2 + 1 : slashes);
                slashes = 0;
                quoted.Append(ch);
            }
            return quoted.Append('\\', slashes * 2).Append('"').ToString();
        }
    }
}
