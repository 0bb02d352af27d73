using Microsoft.VisualStudio.Extensibility;
using Microsoft.VisualStudio.Extensibility.Settings;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Scaly.VisualStudio
{
    /// <summary>
    /// Finds the Scaly programs and the Scaly home, for the language server, the builds and the
    /// test runs.
    /// </summary>
    internal static class ScalyPrograms
    {
        /// <summary>
        /// Visual Studio, for reading the settings and telling the user; null until a part that
        /// has it sets it.
        /// </summary>
        public static VisualStudioExtensibility? Extensibility { get; set; }

        /// <summary>
        /// The program's path: the setting's, when it names a file; else found by name on PATH,
        /// then under the user's .scaly folder. Null when there is none.
        /// </summary>
        public static async Task<string?> FindAsync(Setting.String setting, string name, CancellationToken cancellationToken = default)
        {
            string? configured = null;
            if (Extensibility is { } extensibility)
            {
                configured = (await extensibility.Settings().ReadEffectiveValueAsync(setting, cancellationToken)).ValueOrDefault("");
            }
            return Find(configured, name);
        }

        /// <summary>The search of <see cref="FindAsync"/>, given the setting's value.</summary>
        internal static string? Find(string? configured, string name)
        {
            if (!string.IsNullOrEmpty(configured) && File.Exists(configured))
            {
                return configured;
            }
            foreach (string directory in (System.Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                if (directory.Length == 0)
                {
                    continue;
                }
                try
                {
                    string candidate = Path.Combine(directory.Trim('"'), name + ".exe");
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
                catch (ArgumentException)
                {
                    // A malformed PATH entry is passed over.
                }
            }
            string root = UserHome();
            foreach (string candidate in new[] { Path.Combine(root, "toolchain", "libexec", name + ".exe"), Path.Combine(root, "bin", name + ".exe") })
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// The Scaly home: the nearest .scaly folder at or above the open folder, else the user's
        /// own. Null when there is none.
        /// </summary>
        public static Task<string?> HomeAsync(string? folder, CancellationToken cancellationToken = default)
        {
            for (DirectoryInfo? directory = folder is null ? null : new DirectoryInfo(folder); directory is not null; directory = directory.Parent)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string home = Path.Combine(directory.FullName, ".scaly");
                if (Directory.Exists(home))
                {
                    return Task.FromResult<string?>(home);
                }
            }
            string user = UserHome();
            return Task.FromResult(Directory.Exists(user) ? user : null);
        }

        /// <summary>The user profile's .scaly folder.</summary>
        private static string UserHome() =>
            Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".scaly");
    }
}
