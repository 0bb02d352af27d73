/*
 * Tests the test adapter's discoverer and executor, and the extension's build, against copies of
 * the repository's sample folder. Context hands the adapter a discovery or run context whose run
 * settings carry only a tool path. Discover gathers what the sink receives, and Run gathers the
 * recorded results keyed by display name. NoScaly empties PATH and points HOME at a new empty
 * folder, and each test's using block restores both when the test ends.
 */
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;
using Scaly.TestAdapter;
using Scaly.VisualStudio;
using Xunit;

public class AdapterTests
{
    /// <summary>
    /// Every discovered case is expected to carry this file as its Source, including cases declared
    /// in its modules.
    /// </summary>
    static readonly string Main = Path.Combine(Repo.Sample, "main.scaly");

    // Run settings as the extension's ScalyRunSettings writes them
    static T Context<T>(string tool) where T : class => Fake.Of<T>((name, _) => name == "get_RunSettings"
        ? Fake.Of<IRunSettings>((_, _) => $"<RunSettings><ScalyAdapter><Tool>{tool}</Tool><Home /></ScalyAdapter></RunSettings>")
        : null);

    /// <summary>
    /// Other.dll goes in with Main, and the first test requires every case's Source to be Main, so
    /// a source that is not .scaly must yield no case.
    /// </summary>
    static List<TestCase> Discover(string tool)
    {
        var found = new List<TestCase>();
        // The sink's first argument is the discovered TestCase; every other call on the fakes
        // returns null.
        new ScalyTestDiscoverer().DiscoverTests([Main, "other.dll"], Context<IDiscoveryContext>(tool), Fake.Of<IMessageLogger>((_, _) => null),
            Fake.Of<ITestCaseDiscoverySink>((_, args) => { found.Add((TestCase)args[0]!); return null; }));
        return found;
    }

    /// <summary>
    /// Dictionary.Add throws on a repeated display name, so a test reported twice fails the test
    /// that called Run.
    /// </summary>
    static Dictionary<string, TestResult> Run(string tool, IEnumerable<TestCase>? tests = null)
    {
        var results = new Dictionary<string, TestResult>();
        var handle = Fake.Of<IFrameworkHandle>((name, args) =>
        {
            if (name == "RecordResult") results.Add(((TestResult)args[0]!).TestCase.DisplayName, (TestResult)args[0]!);
            return null;
        });
        // With no cases given, the executor runs every test in Main; with cases, it runs only
        // those.
        if (tests == null) new ScalyTestExecutor().RunTests([Main], Context<IRunContext>(tool), handle);
        else new ScalyTestExecutor().RunTests(tests, Context<IRunContext>(tool), handle);
        return results;
    }

    static Variables NoScaly() => new Variables().Set("PATH", "").Set("HOME", Repo.Folder(false));

    [Fact]
    public void DiscoveryListsTheTestsOfTheFileAndItsModulesElseReadsTheSources()
    {
        var listed = Discover(Path.Combine(Repo.Stubs, "scaly.exe"));
        Assert.Equal(["test_hello", "test_greet", "test_shout", "test_stop", "test_after"], listed.Select(t => t.FullyQualifiedName));
        Assert.All(listed, t => Assert.Equal(Main, t.Source));
        Assert.Equal((Path.Combine(Repo.Sample, "greet.scaly"), 5), (listed[2].CodeFilePath, listed[2].LineNumber));

        using var _ = NoScaly();
        // The tool path names no file and nothing else offers one, so discovery must read the
        // sources itself and still find the same names, files and lines.
        var read = Discover(Path.Combine(Repo.Stubs, "missing.exe"));
        Assert.Equal(listed.Select(t => (t.FullyQualifiedName, t.CodeFilePath, t.LineNumber)), read.Select(t => (t.FullyQualifiedName, t.CodeFilePath, t.LineNumber)));
    }

    [Fact]
    public void ExecutionReportsEachOutcomeAndSkipsWhatARunEndingTestLeftOut()
    {
        var results = Run(Path.Combine(Repo.Stubs, "scaly.exe"));
        Assert.Equal(TestOutcome.Passed, results["test_hello"].Outcome);
        Assert.Equal(TestOutcome.Passed, results["test_greet"].Outcome);
        // A failing test's message is expected to be "(answered 2)".
        Assert.Equal((TestOutcome.Failed, "(answered 2)"), (results["test_shout"].Outcome, results["test_shout"].ErrorMessage));
        // The test that ended the run keeps its output and the tool's error line.
        Assert.Equal((TestOutcome.Failed, "stopping\naborted in test_stop"), (results["test_stop"].Outcome, results["test_stop"].ErrorMessage));
        // Test_after comes after test_stop, which ended the run, so it is never run and counts as
        // skipped.
        Assert.Equal(TestOutcome.Skipped, results["test_after"].Outcome);
    }

    [Fact]
    public void OneTestRunsAloneByName()
    {
        // The same test that a full run skips passes when it is run on its own.
        var after = Discover(Path.Combine(Repo.Stubs, "scaly.exe")).Single(t => t.FullyQualifiedName == "test_after");
        var results = Run(Path.Combine(Repo.Stubs, "scaly.exe"), [after]);
        Assert.Equal(TestOutcome.Passed, Assert.Single(results).Value.Outcome);
    }

    [Fact]
    public void WithoutTheToolEveryTestFailsWithHowToGetIt()
    {
        // The cases are found while the tool still exists, because discovery runs before NoScaly
        // takes it away.
        var tests = Discover(Path.Combine(Repo.Stubs, "scaly.exe"));
        using var _ = NoScaly();
        var results = Run(Path.Combine(Repo.Stubs, "missing.exe"), tests);
        Assert.All(results.Values, r => Assert.Equal(TestOutcome.Failed, r.Outcome));
        Assert.StartsWith("scaly not found.", results["test_hello"].ErrorMessage);
    }

    [Fact]
    public async Task BuildWritesTheProgramOrFails()
    {
        // Bad.scaly has no closing brace, and main.scaly comes from the sample copy.
        var folder = Repo.Folder(true, ("bad.scaly", "function main() returns int {\n    return 0\n"));
        // The stubs folder goes first on PATH, so FindAsync picks up its scaly.exe when no setting
        // names a file.
        using var _ = new Variables().Set("PATH", Repo.Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        var workspace = ExtensionTests.Folder(folder);
        Assert.True(await ScalyBuild.BuildAsync(workspace, Path.Combine(folder, "main.scaly"), default));
        Assert.True(File.Exists(ScalyBuild.ProgramOf(Path.Combine(folder, "main.scaly"))));
        Assert.False(await ScalyBuild.BuildAsync(workspace, Path.Combine(folder, "bad.scaly"), default));
        // A failed build leaves no program beside the source.
        Assert.False(File.Exists(ScalyBuild.ProgramOf(Path.Combine(folder, "bad.scaly"))));
    }
}
