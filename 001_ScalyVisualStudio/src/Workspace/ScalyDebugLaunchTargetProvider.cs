using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Workspace;
using Microsoft.VisualStudio.Workspace.Debug;
using Microsoft.VisualStudio.Workspace.Extensions.VS.Debug;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Task = System.Threading.Tasks.Task;

namespace Scaly.VisualStudio.Workspace
{
    /// <summary>
    /// Runs a Scaly program under the debugger. F5 on a .scaly file of an open folder builds it,
    /// then starts the program. The launch settings are applied: the program's arguments, its
    /// working directory and its environment variables.
    /// </summary>
    /// <remarks>
    /// The saved settings are at .vs/scaly/launch.txt.
    /// </remarks>
    [ExportVsDebugLaunchTarget(
        "2D7E4B19-5F3A-4C86-9E0B-7A1C3D5F8E64",
        new[] { ".scaly" },
        ProviderPriority.Highest)]
    internal sealed class ScalyDebugLaunchTargetProvider : IVsDebugLaunchTargetProvider, IVsDebugLaunchTargetProvider4
    {
        // Left empty on purpose: all the work, building included, is done asynchronously in
        // LaunchDebugTargetAsync, which this interface also offers.
        public void SetupDebugTargetInfo(ref VsDebugTargetInfo vsDebugTargetInfo, DebugLaunchActionContext debugLaunchContext)
        {
        }

        public async Task LaunchDebugTargetAsync(IWorkspace workspaceContext, IServiceProvider serviceProvider, VsDebugTargetInfo4 vsDebugTargetInfo, DebugLaunchActionContext debugLaunchContext, CancellationToken cancellationToken)
        {
            IPropertySettings configuration = debugLaunchContext.LaunchConfiguration;

            // The program: the configuration's project, or else its program.
            string source = Text(configuration, "project") ?? Text(configuration, "program");
            // Anything that is not a .scaly file is left alone, so F5 on another kind of file
            // starts nothing here.
            if (source == null || !ScalyBuild.IsScaly(source))
            {
                return;
            }
            if (!Path.IsPathRooted(source))
            {
                // A relative program path is taken from the open folder, not from Visual Studio's
                // own current directory.
                source = Path.Combine(workspaceContext.Location, source);
            }

            // A failed or cancelled build ends the launch, so an old executable is never started
            // in its place.
            if (!await ScalyBuild.BuildAsync(workspaceContext, source, cancellationToken))
            {
                return;
            }

            ScalyLaunchSettings saved = ScalyLaunchSettings.Load(workspaceContext.Location, source);
            // An "args" value in the launch profile, even an empty one, wins over the saved
            // arguments; only a missing or null one falls back to them.
            string arguments = Arguments(configuration) ?? saved.Arguments;
            // An empty "currentDir" counts as missing, so the saved folder is used; with neither
            // set, the program's own folder is used, and a relative one is taken from the open
            // folder.
            string directory = Text(configuration, "currentDir") is { Length: >0 } working ? working : saved.WorkingDirectory;
            directory = string.IsNullOrEmpty(directory)
                ? Path.GetDirectoryName(source)
                : Path.IsPathRooted(directory) ? directory : Path.Combine(workspaceContext.Location, directory);

            // The saved variables, then the launch profile's own, over Visual Studio's own.
            List<KeyValuePair<string, string>> variables = new(saved.Environment);
            // Profile variables come after the saved ones, so in EnvironmentBlock the later
            // assignment wins when a name appears in both.
            variables.AddRange(Environment(configuration));

            // The debugger service and LaunchDebugTargets4 must be used on the main thread, so the
            // switch comes after the file and build work.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            // Without the shell debugger nothing is launched and no error is shown.
            if (!(serviceProvider.GetService(typeof(SVsShellDebugger)) is IVsDebugger4 debugger))
            {
                return;
            }
            VsDebugTargetInfo4 target = new()
            {
                dlo = (uint)DEBUG_LAUNCH_OPERATION.DLO_CreateProcess,
                LaunchFlags = vsDebugTargetInfo.LaunchFlags,
                bstrExe = ScalyBuild.ProgramOf(source),
                bstrCurDir = directory,
                bstrArg = arguments,
                bstrEnv = variables.Count == 0 ? null : EnvironmentBlock(variables),
                guidLaunchDebugEngine = VSConstants.DebugEnginesGuids.NativeOnly_guid,
            };
            // One target, so one slot for the started process's information.
            debugger.LaunchDebugTargets4(1, new[] { target }, new VsDebugTargetProcessInfo[1]);
        }

        // A missing key and a null value are both treated as absent.
        private static string? Text(IPropertySettings settings, string key) =>
            settings.TryGetValue(key, out object? value) && value != null ? value.ToString() : null;

        /// <summary>
        /// The arguments: a string as it is, or a list whose items are quoted and joined into
        /// one command line.
        /// </summary>
        private static string? Arguments(IPropertySettings settings)
        {
            if (!settings.TryGetValue("args", out object? value) || value == null)
            {
                return null;
            }
            if (value is string line)
            {
                return line;
            }
            // Any list, such as a JSON array, becomes one command line; a value of another kind is
            // used as its text.
            if (value is IEnumerable list)
            {
                // Each, quoted, so that an argument with a space in it is one argument.
                return string.Join(" ", list.Cast<object?>().Select(argument => Quote(argument?.ToString() ?? "")));
            }
            return value.ToString();
        }

        /// <summary>
        /// Returns one argument so that, read back by the C run-time's rules, it is one argument.
        /// </summary>
        private static string Quote(string word)
        {
            // A word with no space, tab or quote needs no quoting; an empty word is still quoted,
            // as "", so it remains an argument.
            if (word.Length > 0 && word.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return word;
            }
            StringBuilder result = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char character in word)
            {
                if (character == '\\')
                {
                    backslashes++;
                }
                else
                {
                    // Backslashes only matter before a quote: before a quote each one is doubled
                    // and one more escapes the quote, e.g. a\" becomes a\\\"; elsewhere they are
                    // kept as they are.
                    result.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes);
                    backslashes = 0;
                    result.Append(character);
                }
            }
            // Trailing backslashes are doubled so that the closing quote is not escaped: c:\dir\
            // becomes "c:\dir\\".
            result.Append('\\', backslashes * 2).Append('"');
            return result.ToString();
        }

        private static IEnumerable<KeyValuePair<string, string>> Environment(IPropertySettings settings)
        {
            // Only a table of name/value pairs is read; an "env" of any other shape is ignored. A
            // null value becomes an empty string.
            if (settings.TryGetValue("env", out object? value) &&
                value is IEnumerable<KeyValuePair<string, object?>> table)
            {
                foreach (KeyValuePair<string, object?> entry in table)
                {
                    yield return new KeyValuePair<string, string>(entry.Key, entry.Value?.ToString() ?? "");
                }
            }
        }

        /// <summary>
        /// The block Visual Studio gives the program: Visual Studio's own variables with the given
        /// ones over them, sorted as Windows expects.
        /// </summary>
        private static string EnvironmentBlock(IEnumerable<KeyValuePair<string, string>> variables)
        {
            // Names compare without case, as Windows does, so Path and PATH are one variable and
            // the given value replaces Visual Studio's.
            SortedDictionary<string, string> all = new(System.StringComparer.OrdinalIgnoreCase);
            foreach (DictionaryEntry entry in System.Environment.GetEnvironmentVariables())
            {
                all[(string)entry.Key] = (string?)entry.Value ?? "";
            }
            foreach (KeyValuePair<string, string> variable in variables)
            {
                all[variable.Key] = variable.Value;
            }
            StringBuilder block = new();
            foreach (KeyValuePair<string, string> pair in all)
            {
                // Each entry is NAME=value ending in a null character; the extra null at the end
                // closes the block.
                block.Append(pair.Key).Append('=').Append(pair.Value).Append('\0');
            }
            return block.Append('\0').ToString();
        }
    }
}
