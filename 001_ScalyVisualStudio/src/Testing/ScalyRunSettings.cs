using Microsoft.VisualStudio.TestWindow.Extensibility;
using Microsoft.VisualStudio.Workspace.VSIntegration.Contracts;
using Microsoft.VisualStudio.Shell;
using System;
using System.ComponentModel.Composition;
using Task = System.Threading.Tasks.Task;

namespace Scaly.VisualStudio.Testing
{
    /// <summary>
    /// The adapter's section in the run settings, which Visual Studio hands to the adapter with
    /// every run. It fills in the toolchain executable and the Scaly home folder.
    /// </summary>
    [Export(typeof(IRunSettingsService))]
    internal sealed class ScalyRunSettings : IRunSettingsService
    {
        private readonly IVsFolderWorkspaceService workspaceService;

        [ImportingConstructor]
        public ScalyRunSettings(IVsFolderWorkspaceService workspaceService)
        {
            this.workspaceService = workspaceService;
        }

        public string Name => "ScalyAdapter";

        public System.Xml.XPath.IXPathNavigable AddRunSettings(System.Xml.XPath.IXPathNavigable inputRunSettingDocument, IRunSettingsConfigurationInfo configurationInfo, ILogger log)
        {
            // The open folder, if there is one.
            string? folder = workspaceService.CurrentWorkspace?.Location;
            (string tool, string home) = ThreadHelper.JoinableTaskFactory.Run(async () =>
                (await ScalyPrograms.FindAsync(ScalySettings.ToolPath, "scaly"),
                 await ScalyPrograms.HomeAsync(folder)));

            System.Xml.XmlDocument document = new();
            document.LoadXml(inputRunSettingDocument.CreateNavigator().OuterXml);
            if (!(document.DocumentElement is { } root))
            {
                // The document has no root element, so there is nowhere to add the section.
                return inputRunSettingDocument;
            }
            if (root.SelectSingleNode(Name) is { } existing)
            {
                root.RemoveChild(existing);  // only this run's values decide
            }

            System.Xml.XmlElement section = document.CreateElement(Name);
            // An unfound tool or home is written as an empty element, not left out.
            section.AppendChild(document.CreateElement("Tool")).InnerText = tool ?? "";
            section.AppendChild(document.CreateElement("Home")).InnerText = home ?? "";
            root.AppendChild(section);
            return document;
        }
    }
}
