/*
 * Registers as the discoverer for .scaly sources and names the executor by the shared URI. For
 * each source ending in .scaly in any case, it forwards every case that ScalyTests.Discover
 * returns to the sink.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;

namespace Scaly.TestAdapter
{
    [FileExtension(".scaly")]
    [DefaultExecutorUri(ScalyTests.ExecutorUri)]
    public sealed class ScalyTestDiscoverer : ITestDiscoverer
    {
        public void DiscoverTests(IEnumerable<string> sources, IDiscoveryContext discoveryContext,
            IMessageLogger logger, ITestCaseDiscoverySink discoverySink)
        {
            // One ScalyRun serves all sources, so the settings are parsed and the tool is searched
            // for once per call.
            var run = ScalyRun.From(discoveryContext?.RunSettings?.SettingsXml);
            foreach (var source in sources.Where(s => s.EndsWith(".scaly", System.StringComparison.OrdinalIgnoreCase)))
                foreach (var test in ScalyTests.Discover(source, run, logger))
                    discoverySink.SendTestCase(test);
        }
    }
}
