/*
 * File helpers for the version list: lists every file beneath a folder as a path relative to it,
 * and deletes a file where it is there.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ValbeRo
{
    public static class FileHelper
    {
        /// <summary>
        /// Every file beneath the folder, at any depth, relative to it, such as "plugins\b.dll" on
        /// Windows. A folder that does not exist gives an empty list.
        /// </summary>
        public static List<string> GetOffspringFiles(string directory)
        {
            if (!Directory.Exists(directory))
            {
                return new List<string>();
            }
            string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                .Select(t => t.Substring(root.Length))
                .ToList();
        }

        /// <summary>
        /// A file that is not there is no error.
        /// </summary>
        public static void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
