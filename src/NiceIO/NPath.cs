/*
 * Stores a path with forward slashes. Every derived path passes through the constructor, so it is
 * normalized again. File calls use the stored form, and ToString picks the slash style on output.
 */
using System.IO;

namespace NiceIO
{
    // A path kept with forward slashes, written out with the slashes a caller asks for.
    internal class NPath
    {
        readonly string _path;

        public NPath(string path)
        {
            // Backslashes become forward slashes, so paths built on different platforms compare
            // and combine alike.
            _path = path.Replace('\\', '/');
        }

        public static implicit operator NPath(string path) => new NPath(path);

        /// <summary>
        /// Path.GetDirectoryName can return native separators; the constructor turns them back into
        /// forward slashes.
        /// </summary>
        public NPath Parent => new NPath(Path.GetDirectoryName(_path));

        /// <summary>
        /// Trailing slashes are trimmed first, so "a/" and "a" both combine with "b" to give "a/b".
        /// </summary>
        public NPath Combine(string append) => new NPath(_path.TrimEnd('/') + "/" + append);

        // Path.ChangeExtension adds the dot when the extension has none.
        public NPath ChangeExtension(string extension) => new NPath(Path.ChangeExtension(_path, extension));

        /// <summary>
        /// A relative base is first resolved against the current directory; an absolute _path
        /// ignores the base.
        /// </summary>
        public NPath MakeAbsolute(NPath basePath) => new NPath(Path.GetFullPath(_path, Path.GetFullPath(basePath.ToString())));

        public bool FileExists() => File.Exists(_path);

        public string ReadAllText() => File.ReadAllText(_path);

        public NPath DeleteIfExists()
        {
            if (File.Exists(_path))
                File.Delete(_path);
            return this;
        }

        public void EnsureParentDirectoryExists()
        {
            var parent = Path.GetDirectoryName(Path.GetFullPath(_path));
            Directory.CreateDirectory(parent);
        }

        public override string ToString() => ToString(SlashMode.Native);

        public string ToString(SlashMode slashMode)
        {
            // Native uses the platform separator; any other mode keeps forward slashes.
            if (slashMode == SlashMode.Backward)
                return _path.Replace('/', '\\');
            return slashMode == SlashMode.Native ? _path.Replace('/', Path.DirectorySeparatorChar) : _path;
        }

        public string InQuotes(SlashMode slashMode) => ToString(slashMode).InQuotes();
    }
}
