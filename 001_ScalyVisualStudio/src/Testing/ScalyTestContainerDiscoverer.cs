using Microsoft.VisualStudio.TestWindow.Extensibility;
using Microsoft.VisualStudio.Workspace.VSIntegration;
using Microsoft.VisualStudio.Workspace.VSIntegration.Contracts;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Scaly.VisualStudio.Testing
{
    /// <summary>
    /// Finds a folder's tests: its .scaly files which contain a test, one container each, and
    /// raises TestContainersUpdated when a .scaly file of the folder changes.
    /// </summary>
    [Export(typeof(ITestContainerDiscoverer))]
    internal sealed class ScalyTestContainerDiscoverer : ITestContainerDiscoverer, IDisposable
    {
        /// <summary>The adapter's URI.</summary>
        public static readonly Uri Executor = new("executor://scaly/v1");

        /// <summary>A test is a function or procedure named test, or test_ followed by more.</summary>
        private static readonly Regex TestFunction = new(@"^\s*(?:function|procedure)\s+test(?:_\w*)?\s*\(", RegexOptions.Multiline);

        private readonly IVsFolderWorkspaceService workspaceService;
        private FileSystemWatcher? watcher;
        private string? watchedRoot;

        [ImportingConstructor]
        public ScalyTestContainerDiscoverer(IVsFolderWorkspaceService workspaceService)
        {
            this.workspaceService = workspaceService;
        }

        public Uri ExecutorUri => Executor;

        /// <summary>Raised when a .scaly file of the folder is saved, created, deleted or renamed.</summary>
        public event EventHandler? TestContainersUpdated;

        public IEnumerable<ITestContainer> TestContainers
        {
            get
            {
                string? root = workspaceService.CurrentWorkspace?.Location;
                if (root == null || !Directory.Exists(root))
                {
                    return Array.Empty<ITestContainer>();
                }
                Watch(root);

                // Every .scaly file in the folder and below it, read again on every request.
                List<string> files = Directory.EnumerateFiles(root, "*.scaly", SearchOption.AllDirectories).ToList();
                // Files imported by another file get no container of their own; the set holds full
                // paths.
                HashSet<string> modules = Scaly.Modules.ScalyModules.ModuleFiles(files);
                List<ITestContainer> containers = new();
                foreach (string file in files.Where(f => !modules.Contains(Path.GetFullPath(f))))
                {
                    // One container per file nobody imports: a module's tests run with the
                    // program that imports it, even when they sit in a file of their own.
                    List<string> closure = Scaly.Modules.ScalyModules.Closure(file);
                    // A file is offered when it or any file it imports has a test.
                    if (closure.Any(HasTests))
                    {
                        // The newest write time in the closure, so editing an imported module
                        // marks the container as changed.
                        containers.Add(new ScalyTestContainer(this, file, closure.Max(LastWrite)));
                    }
                }
                return containers;
            }
        }

        /// <summary>When the closure last changed, for telling the container it is out of date.</summary>
        private static DateTime LastWrite(string file)
        {
            try
            {
                return File.GetLastWriteTimeUtc(file);
            }
            catch (IOException)
            {
                // An unreadable file counts as oldest and does not hide the others' times.
                return DateTime.MinValue;
            }
        }

        private static bool HasTests(string file)
        {
            try
            {
                return TestFunction.IsMatch(File.ReadAllText(file));
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>The folder's .scaly files: one watcher per root, so reopening a folder does not stack them up.</summary>
        private void Watch(string root)
        {
            // The same root keeps its watcher; a new root replaces it.
            if (watchedRoot == root)
            {
                return;
            }
            watcher?.Dispose();
            watchedRoot = root;
            watcher = new FileSystemWatcher(root, "*.scaly") { IncludeSubdirectories = true };
            FileSystemEventHandler changed = (_, _) => TestContainersUpdated?.Invoke(this, EventArgs.Empty);
            watcher.Changed += changed;
            watcher.Created += changed;
            watcher.Deleted += changed;
            watcher.Renamed += (_, _) => TestContainersUpdated?.Invoke(this, EventArgs.Empty);
            // Every change to a .scaly file raises TestContainersUpdated, and the containers are
            // then searched again.
            watcher.EnableRaisingEvents = true;
        }

        public void Dispose() => watcher?.Dispose();
    }
}
