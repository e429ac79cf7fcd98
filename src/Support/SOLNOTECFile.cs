/*
 * Plain folder and file operations on real paths: create a folder, list the file names that match
 * a wildcard, test for a file, write a file atomically through a temporary file, delete a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECFile
    {
        /// <summary>creates the folder and its parents when missing.</summary>
        public static void EnsureDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        /// <summary>the names (not paths) of the files in folder matching pattern; empty without the folder.</summary>
        public static IEnumerable<string> List(string folder, string pattern)
        {
            List<string> result = new List<string>();
            if (!Directory.Exists(folder)) { return result; }
            foreach (string path in Directory.GetFiles(folder, string.IsNullOrEmpty(pattern) ? "*" : pattern))
            {
                result.Add(Path.GetFileName(path));
            }
            result.Sort(StringComparer.Ordinal);
            return result;
        }

        public static bool Exists(string folder, string name)
        {
            return File.Exists(Path.Combine(folder, name));
        }

        /// <summary>writes a temporary file next to the target and moves it over the target.</summary>
        public static void WriteAtomic(string folder, string name, string content)
        {
            EnsureDirectory(folder);
            string target = Path.Combine(folder, name);
            string temporary = Path.Combine(folder, "." + name + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(temporary, content ?? string.Empty, new UTF8Encoding(false));
                File.Move(temporary, target, true);
            }
            finally
            {
                if (File.Exists(temporary)) { File.Delete(temporary); }
            }
        }

        /// <summary>deletes the file when it is there.</summary>
        public static void Delete(string folder, string name)
        {
            string path = Path.Combine(folder, name);
            if (File.Exists(path)) { File.Delete(path); }
        }
    }
}
