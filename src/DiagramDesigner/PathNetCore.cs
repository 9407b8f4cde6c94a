using System;
using System.IO;

namespace DiagramDesigner
{
    /// <summary>
    /// Path helpers that .NET Framework lacks: relative paths, folder moves and rebasing a path
    /// when one of its parent folders is renamed.
    /// </summary>
    public static class PathNetCore
    {
        /// <summary>
        /// The path of 'path' relative to the folder 'relativeTo', e.g. "C:\W" and "C:\W\Lib\a.prj"
        /// give "Lib\a.prj", and "C:\W\s" and "C:\W\Lib" give "..\Lib". Paths on other drives come
        /// back whole.
        /// </summary>
        public static string GetRelativePath(string relativeTo, string path)
        {
            var fromPath = Path.GetFullPath(relativeTo);
            var toPath = Path.GetFullPath(path);

            if (!string.Equals(Path.GetPathRoot(fromPath), Path.GetPathRoot(toPath), StringComparison.OrdinalIgnoreCase))
                return toPath;

            var fromUri = new Uri(AppendSeparator(fromPath));
            var toUri = new Uri(toPath);
            var relative = Uri.UnescapeDataString(fromUri.MakeRelativeUri(toUri).ToString());
            relative = relative.Replace('/', Path.DirectorySeparatorChar);
            return relative.Length == 0 ? "." : relative.TrimEnd(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Moves a folder with its content, also to another drive, where Directory.Move can't.
        /// </summary>
        public static void MoveDirectory(string sourceDirName, string destDirName)
        {
            if (string.Equals(Path.GetPathRoot(Path.GetFullPath(sourceDirName)), Path.GetPathRoot(Path.GetFullPath(destDirName)), StringComparison.OrdinalIgnoreCase))
            {
                Directory.Move(sourceDirName, destDirName);
                return;
            }

            Directory.CreateDirectory(destDirName);
            foreach (var file in Directory.GetFiles(sourceDirName))
                File.Move(file, Path.Combine(destDirName, Path.GetFileName(file)));
            foreach (var dir in Directory.GetDirectories(sourceDirName))
                MoveDirectory(dir, Path.Combine(destDirName, Path.GetFileName(dir)));
            Directory.Delete(sourceDirName, false);
        }

        /// <summary>
        /// Rebases a path that lies in a renamed folder: "C:\P\Old\a.xyz" with "C:\P\Old" renamed
        /// to "C:\P\New" gives "C:\P\New\a.xyz". Other paths come back unchanged.
        /// </summary>
        public static string RenamePath(this string path, string lastFullName, string newFullName)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(lastFullName))
                return path;

            var last = lastFullName.TrimEnd(Path.DirectorySeparatorChar);
            if (string.Equals(path.TrimEnd(Path.DirectorySeparatorChar), last, StringComparison.OrdinalIgnoreCase))
                return newFullName;

            if (path.StartsWith(last + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return newFullName.TrimEnd(Path.DirectorySeparatorChar) + path.Substring(last.Length);

            return path;
        }

        static string AppendSeparator(string path) =>
            path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path : path + Path.DirectorySeparatorChar;
    }
}
