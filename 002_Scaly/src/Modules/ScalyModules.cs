using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Scaly.Modules
{
    // Finds the module files that source files declare
    static class ScalyModules
    {
        // Files of the modules a file declares: beside it, or in a folder named after it
        public static IEnumerable<string> Children(string file)
        {
            string text;
            // An unreadable file contributes no modules instead of stopping the walk.
            try { text = File.ReadAllText(file); }
            catch (IOException) { yield break; }
            catch (UnauthorizedAccessException) { yield break; }
            var directory = Path.GetDirectoryName(file);
            var stem = Path.GetFileNameWithoutExtension(file);
            foreach (Match match in ModuleDeclaration.Matches(text))
            {
                var name = match.Groups[1].Value + ".scaly";
                // Both places are checked, and each existing file is returned, so one declaration
                // can yield two files.
                foreach (var candidate in new[] { Path.Combine(directory, name), Path.Combine(directory, stem, name) })
                    if (File.Exists(candidate)) yield return Path.GetFullPath(candidate);
            }
        }

        // The module files the given files declare, without the files themselves
        public static HashSet<string> ModuleFiles(IEnumerable<string> files)
        {
            var modules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                // A file that names itself as a module is left out, compared case-insensitively as
                // Windows paths are.
                var full = Path.GetFullPath(file);
                foreach (var child in Children(file))
                    if (!string.Equals(child, full, StringComparison.OrdinalIgnoreCase)) modules.Add(child);
            }
            return modules;
        }

        // The file and, breadth first, every module file it reaches
        public static List<string> Closure(string file)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var files = new List<string>();
            var queue = new Queue<string>();
            queue.Enqueue(Path.GetFullPath(file));
            while (queue.Count > 0)
            {
                var next = queue.Dequeue();
                // Seen is checked on dequeue because a file can be queued twice before its first
                // visit; this also stops cycles between modules.
                if (!seen.Add(next)) continue;
                files.Add(next);
                // Children already returns full paths, so they compare directly with seen.
                foreach (var child in Children(next).Where(c => !seen.Contains(c)))
                    queue.Enqueue(child);
            }
            return files;
        }

        // "module name;" at the start of a line, optionally private
        static readonly Regex ModuleDeclaration = new Regex(
            @"^(?:private\s+)?module\s+(\w+)\s*(?:;.*)?$", RegexOptions.Multiline);
    }
}
