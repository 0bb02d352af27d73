using Microsoft.VisualStudio.Extensibility;
using Microsoft.VisualStudio.Extensibility.Commands;
using Microsoft.VisualStudio.Shell;
using System;

namespace Scaly.VisualStudio.Workspace
{
    /// <summary>
    /// Where Scaly's commands are offered: the Workspace Explorer's right-click menu and the
    /// code window's right-click menu.
    /// </summary>
    internal static class ScalyMenus
    {
        /// <summary>The Workspace Explorer's command set.</summary>
        private static readonly Guid WorkspaceExplorerCommandSet = new("cfb400f1-5c60-4f3c-856e-180d28def0b7");

        /// <summary>VsMenus.guidSHLMainMenu.</summary>
        private static readonly Guid ShellMainMenu = new("d309f791-903f-11d0-9efc-00a0c911004f");

        /// <summary>
        /// Command IDs inside the menus named by the GUIDs above.
        /// </summary>
        private const uint WorkspaceExplorerContextMenu = 0x0002;
        private const uint CodeWindowContextMenu = VsMenus.IDM_VS_CTXT_CODEWIN;

        /// <summary>
        /// One group, placed in both menus, holds the command, so it appears in either place.
        /// </summary>
        [VisualStudioContribution]
        public static CommandGroupConfiguration LaunchGroup => new(
            GroupPlacement.VsctParent(WorkspaceExplorerCommandSet, WorkspaceExplorerContextMenu, 0x0180),
            GroupPlacement.VsctParent(ShellMainMenu, CodeWindowContextMenu, 0x0700))
        {
            Children = new[] { GroupChild.Command<ScalyLaunchSettingsCommand>() },
        };
    }
}
