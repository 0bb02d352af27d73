/*
 * Tests the extension's own parts: the search for the Scaly programs, the search for the Scaly
 * home, the launch settings saved for F5, and the discovery of test containers in an open folder.
 * Each test builds a new temporary folder through Repo, and Variables sets PATH and HOME and
 * restores them on disposal. Workspace and Folder fake the services that Visual Studio hands in:
 * they answer only CurrentWorkspace and Location and return null for every other call.
 */
using Microsoft.VisualStudio.TestWindow.Extensibility;
using Microsoft.VisualStudio.Workspace;
using Microsoft.VisualStudio.Workspace.VSIntegration.Contracts;
using Scaly.VisualStudio;
using Scaly.VisualStudio.Testing;
using Scaly.VisualStudio.Workspace;
using Xunit;

// The tests change PATH and HOME, which the whole process shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ExtensionTests
{
    [Fact]
    public async Task ProgramsAreFoundByTheirSettingOnPathThenUnderTheProfile()
    {
        // Each of the three copies of scalyls.exe sits at one of the places the search looks: the
        // setting, PATH, and the profile's .scaly/bin.
        var folder = Repo.Folder(false, ("set/scalyls.exe", ""), ("path/scalyls.exe", ""), ("home/.scaly/bin/scalyls.exe", ""));
        using var variables = new Variables().Set("PATH", Path.Combine(folder, "path")).Set("HOME", Path.Combine(folder, "home"));
        Assert.Equal(Path.Combine(folder, "set", "scalyls.exe"), ScalyPrograms.Find(Path.Combine(folder, "set", "scalyls.exe"), "scalyls"));
        // A setting that names a missing file is ignored, and the search goes on to PATH.
        Assert.Equal(Path.Combine(folder, "path", "scalyls.exe"), ScalyPrograms.Find(Path.Combine(folder, "missing.exe"), "scalyls"));
        Assert.Equal(Path.Combine(folder, "path", "scalyls.exe"), await ScalyPrograms.FindAsync(ScalySettings.ServerPath, "scalyls"));
        // Set keeps the value saved on its first call, so disposal still restores the PATH from
        // before the test.
        variables.Set("PATH", "");
        // This expects the user profile folder to follow HOME; with PATH empty, the profile's bin
        // folder is the only place holding scalyls.exe.
        Assert.Equal(Path.Combine(folder, "home", ".scaly", "bin", "scalyls.exe"), await ScalyPrograms.FindAsync(ScalySettings.ServerPath, "scalyls"));
        // No scaly.exe exists in any searched place, including toolchain/libexec, so the result is
        // null.
        Assert.Null(await ScalyPrograms.FindAsync(ScalySettings.ToolPath, "scaly"));
    }

    [Fact]
    public async Task TheHomeIsTheNearestScalyFolderAboveTheOpenFolderElseTheProfiles()
    {
        var folder = Repo.Folder(false, ("work/.scaly/lib.scaly", ""), ("work/app/src/main.scaly", ""));
        // HOME points at work/app, which has no .scaly folder of its own.
        using var variables = new Variables().Set("HOME", Path.Combine(folder, "work", "app"));
        // The walk up tries src and then app, both without .scaly, and stops at work, which has
        // one.
        Assert.Equal(Path.Combine(folder, "work", ".scaly"), await ScalyPrograms.HomeAsync(Path.Combine(folder, "work", "app", "src")));
        // A null folder skips the walk, and HOME's work/app/.scaly does not exist, so the result
        // is null.
        Assert.Null(await ScalyPrograms.HomeAsync(null));
        variables.Set("HOME", Path.Combine(folder, "work"));
        Assert.Equal(Path.Combine(folder, "work", ".scaly"), await ScalyPrograms.HomeAsync(null));
    }

    [Fact]
    public void LaunchSettingsAreSavedForF5AndKeepOtherFilesSections()
    {
        var folder = Repo.Folder(false);
        string main = Path.Combine(folder, "main.scaly"), other = Path.Combine(folder, "lib", "other.scaly");
        ScalyLaunchSettings.Save(folder, other, new ScalyLaunchSettings { Arguments = "other" });
        var settings = new ScalyLaunchSettings { Arguments = "Ada \"Grace Hopper\"", WorkingDirectory = "out" };
        // The expected result keeps A=1 and B=c=d: lines with no "=" or an empty name are dropped,
        // and a value keeps any later "=".
        settings.SetEnvironment("A=1\r\nno name\n=x\nB=c=d");
        ScalyLaunchSettings.Save(folder, main, settings);

        var loaded = ScalyLaunchSettings.Load(folder, main);
        Assert.Equal("Ada \"Grace Hopper\"", loaded.Arguments);
        Assert.Equal("out", loaded.WorkingDirectory);
        Assert.Equal([new("A", "1"), new("B", "c=d")], loaded.Environment);
        // Saving main's section left the section saved earlier for other intact.
        Assert.Equal("other", ScalyLaunchSettings.Load(folder, other).Arguments);

        // Empty settings take the file's section away.
        ScalyLaunchSettings.Save(folder, other, new ScalyLaunchSettings());
        Assert.True(ScalyLaunchSettings.Load(folder, other).IsEmpty);
        Assert.Equal("out", ScalyLaunchSettings.Load(folder, main).WorkingDirectory);
    }

    [Fact]
    public void EachProgramWithTestsInItOrItsModulesIsOneContainerAndChangesRefreshThem()
    {
        var folder = Repo.Folder(true);
        using var discoverer = new ScalyTestContainerDiscoverer(Workspace(folder));
        // ToList keeps this snapshot so it can be compared with a later one.
        var containers = discoverer.TestContainers.ToList();
        // greet.scaly is main's module, and notes.scaly has no test.
        Assert.Equal([Path.Combine(folder, "main.scaly")], containers.Select(c => c.Source));

        // Editing the module makes main's container newer.
        File.SetLastWriteTimeUtc(Path.Combine(folder, "greet.scaly"), DateTime.UtcNow.AddMinutes(1));
        // A positive CompareTo means the new snapshot is newer than the one taken before the edit.
        Assert.True(discoverer.TestContainers.Single().CompareTo(containers[0]) > 0);

        var updated = new SemaphoreSlim(0);
        discoverer.TestContainersUpdated += (_, _) => updated.Release();
        File.AppendAllText(Path.Combine(folder, "notes.scaly"), "\nfunction test_notes() returns int {\n}\n");
        // The event is raised on a file change, so the test waits up to ten seconds for it rather
        // than polling.
        Assert.True(updated.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(["main.scaly", "notes.scaly"], discoverer.TestContainers.Select(c => Path.GetFileName(c.Source)).Order());
    }

    // The open folder, as Visual Studio's folder workspace service hands it in
    internal static IVsFolderWorkspaceService Workspace(string folder) =>
        Fake.Of<IVsFolderWorkspaceService>((name, _) => name == "get_CurrentWorkspace" ? Folder(folder) : null);

    /// <summary>
    /// Only Location is answered: the folder itself.
    /// </summary>
    internal static IWorkspace Folder(string folder) => Fake.Of<IWorkspace>((name, _) => name == "get_Location" ? folder : null);
}
