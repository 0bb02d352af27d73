using Microsoft.VisualStudio.Extensibility;
using Microsoft.VisualStudio.Extensibility.Shell;
using Microsoft.VisualStudio.Workspace;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Scaly.VisualStudio
{
    /// <summary>
    /// Builds a .scaly file into its program with <c>scaly build</c>, before F5 starts it.
    /// </summary>
    internal static class ScalyBuild
    {
        /// <summary>Whether the path is a Scaly source file, in any letter case.</summary>
        public static bool IsScaly(string path) => path.EndsWith(".scaly", StringComparison.OrdinalIgnoreCase);

        /// <summary>The program that a build of the source writes.</summary>
        public static string ProgramOf(string source) => Path.ChangeExtension(source, ".exe");

        /// <summary>
        /// Runs <c>scaly build</c> in the source's folder. True when it succeeded; false when the
        /// tool is missing, the build failed or it was cancelled, and the user is told why.
        /// </summary>
        public static async Task<bool> BuildAsync(IWorkspace workspace, string source, CancellationToken cancellationToken)
        {
            string? tool = await ScalyPrograms.FindAsync(ScalySettings.ToolPath, "scaly", cancellationToken);
            if (tool is null)
            {
                await TellAsync("Scaly: the toolchain scaly was not found, so " + Path.GetFileName(source) + " was not built. Install Scaly, or set its path under Tools > Options > Scaly.", cancellationToken);
                return false;
            }

            ProcessStartInfo info = new(tool, "build \"" + source + "\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(source),
            };
            string? home = await ScalyPrograms.HomeAsync(workspace.Location, cancellationToken);
            if (home is not null)
            {
                info.EnvironmentVariables["SCALY_HOME"] = home;
            }

            using Process process = Process.Start(info);
            string output;
            string errors;
            // A cancelled build ends the process, which closes its streams and ends the reads.
            using (cancellationToken.Register(() => Stop(process)))
            {
                Task<string> errorText = process.StandardError.ReadToEndAsync();
                output = await process.StandardOutput.ReadToEndAsync();
                errors = await errorText;
                process.WaitForExit();
            }
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            if (process.ExitCode != 0)
            {
                string lines = string.Join("\n", (errors.Trim().Length > 0 ? errors : output).Split('\n').Select(line => line.TrimEnd('\r')).Where(line => line.Length > 0));
                await TellAsync("Scaly: " + Path.GetFileName(source) + " did not build.\n" + lines, cancellationToken);
                return false;
            }
            return true;
        }

        /// <summary>Ends the build, if it is still running.</summary>
        private static void Stop(Process process)
        {
            try
            {
                process.Kill();
            }
            catch (InvalidOperationException)
            {
                // It has already exited.
            }
        }

        /// <summary>Tells the user, when Visual Studio is known.</summary>
        private static async Task TellAsync(string message, CancellationToken cancellationToken)
        {
            if (ScalyPrograms.Extensibility is { } extensibility)
            {
                await extensibility.Shell().ShowPromptAsync(message, PromptOptions.OK, cancellationToken);
            }
        }
    }
}
