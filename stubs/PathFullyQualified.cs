// Stand-in: Path.IsPathFullyQualified, which .NET Framework 4.8 lacks and no package supplies.
// It applies the real rule: a rooted path that depends on no current drive or folder.
namespace System.IO;

internal static class PathFullyQualified
{
    extension(Path)
    {
        public static bool IsPathFullyQualified(string path)
        {
            if (Path.DirectorySeparatorChar == '/') return path.StartsWith("/", StringComparison.Ordinal);
            static bool Separator(char c) => c is '\\' or '/';
            // \\server\share and \\?\ device paths, or a drive letter followed by a separator.
            return path.Length >= 2 && Separator(path[0]) && (Separator(path[1]) || path[1] == '?')
                || path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && Separator(path[2]);
        }
    }
}
