/*
 * Represents one Scaly test source for the Visual Studio test window as an immutable triple of
 * discoverer, source path and timestamp. Platform properties report no debug engines, no target
 * framework, AnyCPU and no app container. Snapshot copies the triple, so a snapshot compares equal
 * to its origin. CompareTo can tell two containers for the same source apart by their timestamps.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestWindow.Extensibility;
using Microsoft.VisualStudio.TestWindow.Extensibility.Model;

namespace Scaly.VisualStudio.Testing
{
    // A container is a test source as of a given stamp. CompareTo orders by source and then by that stamp, so a
    // newer container reads as changed.
    internal sealed class ScalyTestContainer : ITestContainer
    {
        private readonly DateTime stamp;

        public ScalyTestContainer(ITestContainerDiscoverer discoverer, string source, DateTime stamp)
        {
            Discoverer = discoverer;
            Source = source;
            this.stamp = stamp;
        }

        public ITestContainerDiscoverer Discoverer { get; }

        public string Source { get; }

        public IEnumerable<Guid> DebugEngines
        {
            get { return Array.Empty<Guid>(); }
        }

        public FrameworkVersion TargetFramework
        {
            get { return FrameworkVersion.None; }
        }

        public Architecture TargetPlatform
        {
            get { return Architecture.AnyCPU; }
        }

        public bool IsAppContainerTestContainer
        {
            get { return false; }
        }

        public IDeploymentData DeployAppContainer()
        {
            return null;
        }

        public int CompareTo(ITestContainer other)
        {
            // Any container of another type makes this one compare as less.
            var container = other as ScalyTestContainer;
            if (container == null)
            {
                return -1;
            }

            // Case is ignored, so "A.scaly" and "a.scaly" count as the same source and the stamps
            // decide; an earlier stamp gives a negative result.
            var sources = string.Compare(Source, container.Source, StringComparison.OrdinalIgnoreCase);
            return sources == 0 ? stamp.CompareTo(container.stamp) : sources;
        }

        public ITestContainer Snapshot()
        {
            return new ScalyTestContainer(Discoverer, Source, stamp);
        }
    }
}
