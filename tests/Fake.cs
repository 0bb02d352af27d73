using System.Reflection;

// An interface whose calls go to one function, for the services that Visual Studio and VSTest hand in
public class Fake : DispatchProxy
{
    Func<string, object?[], object?> handle = null!;

    protected override object? Invoke(MethodInfo? method, object?[]? args) => handle(method!.Name, args ?? []);

    public static T Of<T>(Func<string, object?[], object?> handle) where T : class
    {
        var fake = Create<T, Fake>();
        ((Fake)(object)fake).handle = handle;
        return fake;
    }
}

// The repository's files, and folders and variables of a test's own
static class Repo
{
    public static readonly string Root = Up(AppContext.BaseDirectory);
    public static readonly string Stubs = Path.Combine(Root, "stubs");
    public static readonly string Sample = Path.Combine(Root, "examples", "folder");

    static string Up(string folder) => File.Exists(Path.Combine(folder, "Scaly.slnx")) ? folder : Up(Path.GetDirectoryName(folder.TrimEnd('/'))!);

    // A new folder holding the given files, and the sample's files when asked
    public static string Folder(bool sample, params (string Name, string Text)[] files)
    {
        var folder = Directory.CreateTempSubdirectory("scaly").FullName;
        foreach (var file in sample ? Directory.GetFiles(Sample) : [])
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        foreach (var (name, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, name))!);
            File.WriteAllText(Path.Combine(folder, name), text);
        }
        return folder;
    }
}

// Environment variables set for one test, and set back after it
sealed class Variables : IDisposable
{
    readonly Dictionary<string, string?> saved = [];

    public Variables Set(string name, string? value)
    {
        saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
        return this;
    }

    public void Dispose()
    {
        foreach (var (name, value) in saved) Environment.SetEnvironmentVariable(name, value);
    }
}
