namespace DuplicateFinder.Core.Scanning;

/// <summary>
/// The rules that decide which folders and files a scan looks at, and the path helpers the window
/// shares with them.
/// </summary>
public sealed class ScanFilter
{
    // Standard Windows protected folders, skipped wherever they appear; the rest of Program Files
    // stays included.
    private static readonly HashSet<string> ProtectedFolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "WindowsApps", "System Volume Information", "$Recycle.Bin", "$WinREAgent", "Config.Msi",
    };

    private static readonly HashSet<string> SystemMetadataFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "desktop.ini", "Thumbs.db", "pagefile.sys", "hiberfil.sys", "swapfile.sys", "DumpStack.log", "DumpStack.log.tmp",
    };

    private readonly HashSet<string> _includeExtensions;
    private readonly HashSet<string> _excludeExtensions;
    private readonly List<string> _excludedPrefixes;
    private readonly ScanRequest _request;

    public ScanFilter(ScanRequest request)
    {
        _request = request;
        _includeExtensions = new(request.IncludeExtensions.Select(NormalizeExtension), StringComparer.OrdinalIgnoreCase);
        _excludeExtensions = new(request.ExcludeExtensions.Select(NormalizeExtension), StringComparer.OrdinalIgnoreCase);
        _excludedPrefixes = request.ExcludePathPrefixes.Where(prefix => prefix.Length > 0).Select(Path.GetFullPath).ToList();
    }

    /// <summary>True when the path lies under an excluded prefix or a protected folder.</summary>
    public bool IsExcludedPath(string path)
    {
        var root = Path.GetPathRoot(path) ?? "";
        return IsUnderExcludedPrefix(path)
            || path[root.Length..].Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Any(ProtectedFolderNames.Contains);
    }

    /// <summary>
    /// Whether the walk enters a folder: links only when asked, and never an excluded one. The walk
    /// has checked the folder's ancestors already, so only its own name is matched against the
    /// protected folders.
    /// </summary>
    public bool IncludesFolder(DirectoryInfo folder) =>
        (_request.IncludeReparsePoints || !folder.Attributes.HasFlag(FileAttributes.ReparsePoint))
        && !ProtectedFolderNames.Contains(folder.Name) && !IsUnderExcludedPrefix(folder.FullName);

    /// <summary>
    /// The file-level rules: links, system metadata files, extensions (exclude wins, an empty
    /// include list takes every type) and the size window.
    /// </summary>
    public bool Includes(FileInfo file)
    {
        if (!_request.IncludeReparsePoints && file.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
        if (SystemMetadataFileNames.Contains(file.Name)) return false;
        var extension = NormalizeExtension(Path.GetExtension(file.Name));
        if (_excludeExtensions.Contains(extension)) return false;
        if (_includeExtensions.Count > 0 && !_includeExtensions.Contains(extension)) return false;
        return file.Length >= _request.MinSizeBytes && (_request.MaxSizeBytes is null || file.Length <= _request.MaxSizeBytes);
    }

    /// <summary>
    /// The file's containing folder and its ancestors, nearest first, never the drive root.
    /// Example: C:\A\B\f.txt gives C:\A\B and C:\A.
    /// </summary>
    public static IReadOnlyList<string> GetParentDirectories(string filePath)
    {
        var folders = new List<string>();
        for (var folder = Path.GetDirectoryName(Path.GetFullPath(filePath));
             !string.IsNullOrEmpty(folder) && folder != Path.GetPathRoot(folder);
             folder = Path.GetDirectoryName(folder))
        {
            folders.Add(folder);
        }
        return folders;
    }

    /// <summary>
    /// Case-insensitive prefix match on a separator boundary: C:\Windows covers C:\Windows and
    /// C:\Windows\System32, not C:\WindowsOld.
    /// </summary>
    public static bool IsSameOrUnder(string path, string prefix)
    {
        var trimmed = Path.TrimEndingDirectorySeparator(prefix);
        if (trimmed.Length == 0 || !path.StartsWith(trimmed, StringComparison.OrdinalIgnoreCase)) return false;
        // A root such as C:\ keeps its separator, so anything that starts with it is under it.
        return path.Length == trimmed.Length || IsSeparator(trimmed[^1]) || IsSeparator(path[trimmed.Length]);
    }

    /// <summary>Keeps the prefixes whose folder still exists.</summary>
    public static IReadOnlyList<string> RemoveDeletedPathPrefixes(IEnumerable<string> prefixes) =>
        prefixes.Where(Directory.Exists).ToList();

    private bool IsUnderExcludedPrefix(string path) => _excludedPrefixes.Any(prefix => IsSameOrUnder(path, prefix));

    private static bool IsSeparator(char c) => c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar;

    // jpg, .jpg and *.jpg all mean the same type.
    private static string NormalizeExtension(string item) =>
        item.StartsWith("*.", StringComparison.Ordinal) ? item[2..]
        : item.StartsWith('.') ? item[1..] : item;
}
