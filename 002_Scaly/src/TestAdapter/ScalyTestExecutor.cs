/*
 * Executes Scaly test cases by grouping them by source file and handing each group to
 * ScalyTests.Run, which uses one scaly process per file.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter;

namespace Scaly.TestAdapter
{
    [ExtensionUri(ScalyTests.ExecutorUri)]
    public sealed class ScalyTestExecutor : ITestExecutor
    {
        public void RunTests(IEnumerable<TestCase> tests, IRunContext runContext, IFrameworkHandle frameworkHandle)
        {
            // With no tests or no handle there is nothing to report to, so it returns silently.
            if (tests == null || frameworkHandle == null) return;
            var run = ScalyRun.From(runContext?.RunSettings?.SettingsXml);
            // Grouping by Source keeps one process per file, however many of its tests were
            // selected.
            foreach (var group in tests.GroupBy(t => t.Source))
                ScalyTests.Run(group.Key, group.ToList(), run, frameworkHandle);
        }

        // Running by source: the tests are discovered here first
        public void RunTests(IEnumerable<string> sources, IRunContext runContext, IFrameworkHandle frameworkHandle)
        {
            if (sources == null) return;
            var run = ScalyRun.From(runContext?.RunSettings?.SettingsXml);
            // Discovery uses the same settings, and the list is materialised before the other
            // overload parses the settings again.
            RunTests(sources.SelectMany(s => ScalyTests.Discover(s, run, frameworkHandle)).ToList(),
                runContext, frameworkHandle);
        }

        /// <summary>
        /// Nothing is cancelled here; a scaly process already started runs to its end.
        /// </summary>
        public void Cancel() { }
    }
}
