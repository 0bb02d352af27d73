/*
 * Keeps each program's launch settings (arguments, working directory, environment variables) in
 * one line-oriented text file under the folder, one bracketed section per program. Load and Save
 * both go through ReadAll, so Save rewrites the whole file and keeps other programs' sections as
 * they were. Section keys are the program's path relative to the folder, slash-separated, and are
 * matched ignoring case. Variable parses NAME=value both from the file and from the dialog's text,
 * so both drop a line in the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Scaly.VisualStudio.Workspace
{
    /// <summary>
    /// The settings an operator gives a program before it is run: the arguments after its name,
    /// the folder it is run from, and environment variables.
    /// </summary>
    /// <remarks>
    /// They are kept in the folder, in .vs/scaly/launch.txt, one section per program, keyed by
    /// the program's path relative to the folder.
    /// </remarks>
    internal sealed class ScalyLaunchSettings
    {
        public string Arguments { get; set; } = "";
        public string WorkingDirectory { get; set; } = "";
        public List<KeyValuePair<string, string>> Environment { get; } = new();

        /// <summary>
        /// Save uses this to remove a program's section rather than write one with nothing in it.
        /// </summary>
        public bool IsEmpty => Arguments.Length == 0 && WorkingDirectory.Length == 0 && Environment.Count == 0;

        /// <summary>
        /// A program with no section gets new empty settings; what is returned is a fresh object
        /// from ReadAll, so changing it changes nothing on disk until Save.
        /// </summary>
        public static ScalyLaunchSettings Load(string folder, string source) =>
            ReadAll(folder).TryGetValue(Key(folder, source), out ScalyLaunchSettings? settings) ? settings : new ScalyLaunchSettings();

        public static void Save(string folder, string source, ScalyLaunchSettings settings)
        {
            // The file is read again here so that every other program's section survives the
            // rewrite.
            Dictionary<string, ScalyLaunchSettings> all = ReadAll(folder);
            string key = Key(folder, source);
            if (settings.IsEmpty)
            {
                all.Remove(key);
            }
            else
            {
                all[key] = settings;
            }

            StringBuilder text = new();
            text.Append("# Scaly launch settings, one section per file. Written by Visual Studio's Scaly extension.\n");
            // Sections are written sorted by key, ignoring case, so saving the same settings twice
            // gives the same file.
            foreach (KeyValuePair<string, ScalyLaunchSettings> section in all.OrderBy(entry => entry.Key, System.StringComparer.OrdinalIgnoreCase))
            {
                text.Append('\n').Append('[').Append(section.Key).Append("]\n");
                text.Append("args=").Append(OneLine(section.Value.Arguments)).Append('\n');
                text.Append("cwd=").Append(OneLine(section.Value.WorkingDirectory)).Append('\n');
                foreach (KeyValuePair<string, string> variable in section.Value.Environment)
                {
                    // An environment line reads env=NAME=value; on reading, everything after the
                    // first '=' goes to Variable, so env=PATH=C:\bin gives PATH and C:\bin.
                    text.Append("env=").Append(OneLine(variable.Key)).Append('=').Append(OneLine(variable.Value)).Append('\n');
                }
            }

            string file = StorePath(folder);
            // CreateDirectory makes .vs and .vs/scaly when they are missing and does nothing when
            // they exist.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // UTF8Encoding(false) writes the text without a byte order mark.
            File.WriteAllText(file, text.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// The environment, one <c>NAME=value</c> a line, for the dialog to edit.
        /// </summary>
        public string EnvironmentText =>
            string.Join("\r\n", Environment.Select(variable => variable.Key + "=" + variable.Value));

        /// <summary>
        /// The list is replaced, not added to; lines split on CRLF or LF are trimmed, and
        /// "A=1\r\n\r\n=x" gives only A=1.
        /// </summary>
        public void SetEnvironment(string text)
        {
            Environment.Clear();
            foreach (string line in text.Split(new[] { "\r\n", "\n" }, System.StringSplitOptions.None))
            {
                if (Variable(line.Trim()) is { } variable)
                {
                    Environment.Add(variable);
                }
            }
        }

        private static KeyValuePair<string, string>? Variable(string line)
        {
            // -1 (no '=') and 0 (nothing before '=') both give null; the name is trimmed but the
            // value is kept as it is, so "FOO = bar" gives FOO and " bar".
            int equals = line.IndexOf('=');
            return equals <= 0
                ? null
                : new KeyValuePair<string, string>(line[..equals].Trim(), line[(equals + 1)..]);
        }

        private static string StorePath(string folder) => Path.Combine(folder, ".vs", "scaly", "launch.txt");

        /// <summary>
        /// The program's path, relative to the folder when it is inside it, and slash-separated.
        /// </summary>
        private static string Key(string folder, string source)
        {
            string file = Path.GetFullPath(source);
            // The root ends in exactly one separator, so C:\work2\a.scaly is not taken as inside
            // C:\work; C:\work\app\main.scaly gives app/main.scaly.
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // A file outside the folder keeps its full path as the key.
            string relative = file.StartsWith(root, System.StringComparison.OrdinalIgnoreCase) ? file[root.Length..] : file;
            return relative.Replace('\\', '/');
        }

        /// <summary>
        /// The file is line-oriented, so a newline in a value would end it; it becomes a space.
        /// </summary>
        private static string OneLine(string text) => text.Replace("\r", " ").Replace("\n", " ");

        private static Dictionary<string, ScalyLaunchSettings> ReadAll(string folder)
        {
            Dictionary<string, ScalyLaunchSettings> all = new(System.StringComparer.OrdinalIgnoreCase);
            string[] lines;
            try
            {
                // A missing file or folder throws an IOException, so an unsaved folder reads as
                // having no settings.
                lines = File.ReadAllLines(StorePath(folder));
            }
            catch (IOException)
            {
                return all;
            }
            catch (System.UnauthorizedAccessException)
            {
                return all;
            }
            ScalyLaunchSettings? section = null;
            foreach (string raw in lines)
            {
                string line = raw.TrimEnd();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                // A repeated header starts a new section under the same key, and the last one
                // wins.
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = new ScalyLaunchSettings();
                    all[line[1..^1]] = section;
                }
                else if (section != null && line.IndexOf('=') is { } equals and >= 0)
                {
                    string value = line[(equals + 1)..];
                    switch (line[..equals])
                    {
                        case "args":
                            // A later args or cwd line overwrites an earlier one, while env lines
                            // accumulate.
                            section.Arguments = value;
                            break;
                        case "cwd":
                            section.WorkingDirectory = value;
                            break;
                        case "env":
                            if (Variable(value) is { } variable)
                            {
                                section.Environment.Add(variable);
                            }
                            break;
                    }
                }
            }
            return all;
        }
    }
}
