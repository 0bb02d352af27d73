using Microsoft.VisualStudio.Extensibility;
using Microsoft.VisualStudio.Extensibility.Commands;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Workspace.VSIntegration.Contracts;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Scaly.VisualStudio.Workspace
{
    /// <summary>
    /// The command behind Launch Settings: a .scaly file's arguments, folder and environment
    /// before it is run, in .vs/scaly/launch.txt, where F5 reads them. It is offered on a
    /// .scaly file, in the folder view's and the code window's right-click menus.
    /// </summary>
    [VisualStudioContribution]
    internal sealed class ScalyLaunchSettingsCommand : Command
    {
        public override CommandConfiguration CommandConfiguration => new("%Scaly.LaunchSettings.DisplayName%")
        {
            VisibleWhen = ActivationConstraint.ClientContext(ClientContextKey.Shell.ActiveSelectionFileName, "\\.scaly$"),
        };

        /// <summary>
        /// The file is the selection: the item in the folder view, or the code window's file.
        /// Without a .scaly file selected, nothing happens.
        /// </summary>
        public override async Task ExecuteCommandAsync(IClientContext context, CancellationToken cancellationToken)
        {
            // Kept for ScalyPrograms, which reads it from this static.
            ScalyPrograms.Extensibility ??= this.Extensibility;
            System.Uri? selected = await context.GetSelectedPathAsync(cancellationToken);
            if (selected == null || !selected.IsFile || !ScalyBuild.IsScaly(selected.LocalPath))
            {
                return;
            }
            string source = selected.LocalPath;
            // Folder() requires the main thread, and so does the modal dialog.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            // Outside an open folder, the file's own folder holds the settings.
            string folder = Folder() ?? Path.GetDirectoryName(source)!;
            ScalyLaunchSettings settings = ScalyLaunchSettings.Load(folder, source);
            // Only OK saves; Cancel leaves the file untouched, even though the dialog wrote
            // nothing to the settings either.
            if (new ScalyLaunchSettingsDialog(Path.GetFileName(source), settings).ShowModal() == true)
            {
                ScalyLaunchSettings.Save(folder, source, settings);
            }
        }

        /// <summary>
        /// The open folder, which the component model's workspace service has as the current
        /// workspace. It runs on the main thread.
        /// </summary>
        internal static string? Folder()
        {
            // Throws when not on the main thread, so the global provider is always reached from
            // it.
            ThreadHelper.ThrowIfNotOnUIThread();
            if (Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider.GetService(typeof(Microsoft.VisualStudio.ComponentModelHost.SComponentModel)) is not Microsoft.VisualStudio.ComponentModelHost.IComponentModel components)
            {
                return null;
            }
            return components.GetService<IVsFolderWorkspaceService>()?.CurrentWorkspace?.Location;
        }
    }
}
