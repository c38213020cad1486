// Stand-in for Path.IsPathFullyQualified, which net48 lacks. .NET's rule: on a '/' system a rooted
// path is fully qualified; on Windows a drive letter with a separator ("C:\") or a path that starts
// with two separators or "\?" (UNC and device paths).
namespace System.IO;

internal static class PathIsPathFullyQualifiedExtensions
{
    extension(Path)
    {
        public static bool IsPathFullyQualified(string? path)
        {
            if (path is null) throw new ArgumentNullException(nameof(path));
            if (Path.DirectorySeparatorChar == '/') return path.StartsWith("/", StringComparison.Ordinal);
            if (path.Length < 2) return false;
            if (IsSeparator(path[0])) return path[1] == '?' || IsSeparator(path[1]);
            return path.Length >= 3 && path[1] == ':' && IsSeparator(path[2]) && char.IsLetter(path[0]) && path[0] < 128;
        }
    }

    private static bool IsSeparator(char c) => c == '\\' || c == '/';
}
