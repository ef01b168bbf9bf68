using System.Security;
using DuplicateFinder.Core.Models;
using Microsoft.Extensions.Logging;

namespace DuplicateFinder.Core.Scanning;

/// <summary>
/// Lists each root with the fastest source that fits it: Windows Search for an indexed folder,
/// the NTFS change journal for a drive root, otherwise a walk of the directory tree.
/// </summary>
public sealed class FileScannerService(
    IIndexedSearchService indexedSearch,
    INtfsEnumerator ntfsEnumerator,
    IAccessIssueRecovery accessRecovery,
    ILogger<FileScannerService> logger) : IFileScannerService
{
    public IEnumerable<FileEntry> EnumerateFiles(ScanRequest request, CancellationToken cancellationToken)
    {
        var filter = new ScanFilter(request);
        var roots = request.Roots.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var root in roots)
        {
            // A root inside another selected root is covered by that one, so its files are listed once.
            var outer = roots.FirstOrDefault(other => !string.Equals(other, root, StringComparison.OrdinalIgnoreCase)
                && ScanFilter.IsSameOrUnder(root, other));
            if (outer is not null)
            {
                logger.LogInformation("Skipped folder {Path}: it is inside {Outer}, which is scanned already.", root, outer);
                continue;
            }
            if (filter.IsExcludedPath(root))
            {
                logger.LogInformation("Skipped folder {Path}: it is excluded.", root);
                continue;
            }

            foreach (var file in ListRoot(root, filter, cancellationToken))
                yield return file;
        }
    }

    private IEnumerable<FileEntry> ListRoot(string root, ScanFilter filter, CancellationToken cancellationToken)
    {
        if (!IsNetworkOrRemovable(root))
        {
            // An empty answer from the catalog falls through to the walk, which also covers a
            // folder that is not indexed.
            var listed = indexedSearch.TryListFiles(root, cancellationToken);
            if (listed is not { Count: > 0 }) listed = ntfsEnumerator.TryListFiles(root, cancellationToken);
            if (listed is { Count: > 0 }) return FromList(listed, filter, cancellationToken);
        }
        return Walk(root, filter, cancellationToken);
    }

    private static IEnumerable<FileEntry> FromList(IReadOnlyList<string> paths, ScanFilter filter, CancellationToken cancellationToken)
    {
        foreach (var path in paths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The listings name folders too, and may name files deleted since.
            var file = new FileInfo(path);
            if (file.Exists && !filter.IsExcludedPath(file.DirectoryName ?? path) && filter.Includes(file))
                yield return ToEntry(file);
        }
    }

    private IEnumerable<FileEntry> Walk(string root, ScanFilter filter, CancellationToken cancellationToken)
    {
        // Folders are known by their real path, so a link back into the tree is not entered again.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pending = new Stack<(DirectoryInfo Folder, string RealPath)>();
        var rootFolder = new DirectoryInfo(root);
        if (RealPath(rootFolder) is { } rootRealPath) pending.Push((rootFolder, rootRealPath));
        while (pending.TryPop(out var current))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!seen.Add(current.RealPath))
            {
                logger.LogInformation("Skipped folder {Path}: it was scanned already.", current.Folder.FullName);
                continue;
            }

            foreach (var entry in ReadFolder(current.Folder))
            {
                if (entry is DirectoryInfo folder)
                {
                    if (!filter.IncludesFolder(folder))
                        logger.LogInformation("Skipped folder {Path}: it is excluded, protected or a link.", folder.FullName);
                    else if ((folder.LinkTarget is null ? Path.Combine(current.RealPath, folder.Name) : RealPath(folder)) is { } realPath)
                        pending.Push((folder, realPath));
                }
                else if (entry is FileInfo file && filter.Includes(file))
                {
                    yield return ToEntry(file);
                }
            }
        }
    }

    /// <summary>
    /// A denied folder goes to the access recovery once; when that does not repair it, or it fails
    /// otherwise, it is logged and skipped.
    /// </summary>
    private FileSystemInfo[] ReadFolder(DirectoryInfo folder)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return folder.GetFileSystemInfos();
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or SecurityException)
            {
                if (ex is UnauthorizedAccessException && attempt == 0 && accessRecovery.TryRecover(folder.FullName)) continue;
                logger.LogWarning("Skipped folder {Path}: {Message}", folder.FullName, ex.Message);
                return [];
            }
        }
    }

    private string? RealPath(DirectoryInfo folder)
    {
        try
        {
            return folder.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? folder.FullName;
        }
        catch (IOException ex)
        {
            logger.LogWarning("Skipped folder {Path}: {Message}", folder.FullName, ex.Message);
            return null;
        }
    }

    // Network and removable drives are always walked; a UNC share is not a drive DriveInfo accepts.
    private static bool IsNetworkOrRemovable(string root)
    {
        try
        {
            return new DriveInfo(Path.GetPathRoot(root) ?? root).DriveType is DriveType.Network or DriveType.Removable;
        }
        catch (ArgumentException)
        {
            return true;
        }
    }

    private static FileEntry ToEntry(FileInfo file) =>
        new(file.FullName, file.Length, file.CreationTimeUtc, file.LastWriteTimeUtc);
}
