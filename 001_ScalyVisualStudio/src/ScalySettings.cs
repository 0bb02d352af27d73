using Microsoft.VisualStudio.Extensibility;
using Microsoft.VisualStudio.Extensibility.Settings;

namespace Scaly.VisualStudio
{
    /// <summary>
    /// Tools > Options > Scaly: where the Scaly programs are. An empty path means the program is
    /// found by name.
    /// </summary>
    internal static class ScalySettings
    {
        /// <summary>The Scaly page.</summary>
        [VisualStudioContribution]
        internal static SettingCategory Category { get; } = new("scaly", "%Scaly.Settings.Category.DisplayName%");

        /// <summary>The path of the language server, scalyls.</summary>
        [VisualStudioContribution]
        internal static Setting.String ServerPath { get; } = new("serverPath", "%Scaly.Settings.ServerPath.DisplayName%", Category, defaultValue: "");

        /// <summary>The path of the toolchain, scaly, which builds programs and runs their tests.</summary>
        [VisualStudioContribution]
        internal static Setting.String ToolPath { get; } = new("toolPath", "%Scaly.Settings.ToolPath.DisplayName%", Category, defaultValue: "");
    }
}
