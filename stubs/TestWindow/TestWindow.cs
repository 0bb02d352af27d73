// Stand-in for Visual Studio's test window interfaces (Microsoft.VisualStudio.TestWindow.Interfaces),
// which no registry serves: the declarations and members that the extension implements or calls.
// Visual Studio's Test Explorer supplies the real ones at run time.
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestWindow.Extensibility.Model;

namespace Microsoft.VisualStudio.TestWindow.Extensibility
{
    // Finds the test containers of the open solution or folder for one test executor.
    public interface ITestContainerDiscoverer
    {
        Uri ExecutorUri { get; }
        IEnumerable<ITestContainer> TestContainers { get; }
        event EventHandler TestContainersUpdated;
    }

    // One source of tests, as of a stamp; a container that compares unequal to its earlier one has changed.
    public interface ITestContainer : IComparable<ITestContainer>
    {
        ITestContainerDiscoverer Discoverer { get; }
        string Source { get; }
        IEnumerable<Guid> DebugEngines { get; }
        FrameworkVersion TargetFramework { get; }
        Architecture TargetPlatform { get; }
        bool IsAppContainerTestContainer { get; }
        IDeploymentData DeployAppContainer();
        ITestContainer Snapshot();
    }

    // Adds a section of its own to the run settings of every test run.
    public interface IRunSettingsService
    {
        string Name { get; }
        IXPathNavigable AddRunSettings(IXPathNavigable inputRunSettingDocument, IRunSettingsConfigurationInfo configurationInfo, ILogger log);
    }

    // What the run is for; the extension reads none of it.
    public interface IRunSettingsConfigurationInfo { }

    // Test Explorer's log; the extension writes nothing to it.
    public interface ILogger { }
}

namespace Microsoft.VisualStudio.TestWindow.Extensibility.Model
{
    // An app container's deployment; Scaly's containers have none.
    public interface IDeploymentData { }
}
