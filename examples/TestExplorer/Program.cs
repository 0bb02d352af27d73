// Does Test Explorer's part for a folder, and no more: asks the extension's
// ScalyTestContainerDiscoverer for the folder's test containers and prints each one's source and
// stamp. OpenFolder stands in for Visual Studio's folder workspace service, with the folder given.
using System.Reflection;
using Microsoft.VisualStudio.Workspace;
using Microsoft.VisualStudio.Workspace.VSIntegration.Contracts;
using Scaly.VisualStudio.Testing;

var folder = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
using var discoverer = new ScalyTestContainerDiscoverer(OpenFolder.Of<IVsFolderWorkspaceService>(folder));
// The stamp, the newest write time of the file and its modules, is the container's own.
var stamp = typeof(ScalyTestContainer).GetField("stamp", BindingFlags.NonPublic | BindingFlags.Instance)!;
foreach (var container in discoverer.TestContainers)
    Console.WriteLine($"{container.Source}\t{stamp.GetValue(container):u}");

// Stand-in for Visual Studio's folder workspace service and its workspace: the open folder is the given one
public class OpenFolder : DispatchProxy
{
    string folder = "";

    protected override object? Invoke(MethodInfo? method, object?[]? args) => method?.Name switch
    {
        "get_CurrentWorkspace" => Of<IWorkspace>(folder),
        "get_Location" => folder,
        _ => throw new NotSupportedException(method?.Name),
    };

    public static T Of<T>(string folder) where T : class
    {
        var proxy = Create<T, OpenFolder>();
        ((OpenFolder)(object)proxy).folder = folder;
        return proxy;
    }
}
