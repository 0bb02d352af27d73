// Stand-in for Visual Studio's Open Folder debug-launch types (Microsoft.VisualStudio.Workspace.Extensions.VS),
// which no registry serves: the declarations and members that the extension implements or calls.
// Visual Studio's Open Folder supplies the real ones and calls the providers at run time.
using System;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Workspace;
using Microsoft.VisualStudio.Workspace.Debug;

namespace Microsoft.VisualStudio.Workspace.Extensions.VS.Debug
{
    // Exports a provider that starts the files with the given extensions under the debugger.
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class ExportVsDebugLaunchTargetAttribute : ExportAttribute
    {
        public ExportVsDebugLaunchTargetAttribute(string type, string[] fileExtensions, ProviderPriority priority)
            : base(typeof(IVsDebugLaunchTargetProvider))
        {
            Type = type;
            SupportedFileExtensions = fileExtensions;
            Priority = priority;
        }

        public string Type { get; }
        public string[] SupportedFileExtensions { get; }
        public ProviderPriority Priority { get; }
    }

    // Fills in the debugger's target for a launch configuration.
    public interface IVsDebugLaunchTargetProvider
    {
        void SetupDebugTargetInfo(ref VsDebugTargetInfo vsDebugTargetInfo, DebugLaunchActionContext debugLaunchContext);
    }

    // Launches the target itself, asynchronously.
    public interface IVsDebugLaunchTargetProvider4
    {
        Task LaunchDebugTargetAsync(IWorkspace workspaceContext, IServiceProvider serviceProvider, VsDebugTargetInfo4 vsDebugTargetInfo, DebugLaunchActionContext debugLaunchContext, CancellationToken cancellationToken);
    }
}
