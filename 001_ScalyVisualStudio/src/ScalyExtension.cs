using Microsoft.VisualStudio.Extensibility;

namespace Scaly.VisualStudio
{
    /// <summary>
    /// The extension itself. It runs inside Visual Studio's process, since its parts use MEF and
    /// the VS SDK.
    /// </summary>
    [VisualStudioContribution]
    internal sealed class ScalyExtension : Extension
    {
        /// <summary>In-process hosting; the identity and the assets are in the VSIX manifest.</summary>
        public override ExtensionConfiguration ExtensionConfiguration => new()
        {
            RequiresInProcessHosting = true,
        };
    }
}
