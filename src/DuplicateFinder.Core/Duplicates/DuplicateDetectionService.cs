using DuplicateFinder.Core.Hashing;
using DuplicateFinder.Core.Models;
using DuplicateFinder.Core.Scanning;
using Microsoft.Extensions.Logging;

namespace DuplicateFinder.Core.Duplicates;

/// <summary>
/// Prefix digests first, then full digests only where the size and both prefix digests still
/// match, so most files are never read whole.
/// </summary>
public sealed class DuplicateDetectionService(
    HashingService hashing,
    IFileHasher hasher,
    IAccessIssueRecovery accessRecovery,
    ILogger<DuplicateDetectionService> logger) : IDuplicateDetectionService
{
    private const int GroupIdLength = 12;
    private const int ReportEvery = 64;

    public async Task<IReadOnlyList<DuplicateGroup>> FindDuplicatesAsync(IReadOnlyList<FileEntry> candidates, IProgress<ScanProgress> progress, CancellationToken cancellationToken)
    {
        var failures = 0;
        var gate = new object();

        // Hashes the files in parallel; a file that cannot be hashed is counted and left out.
        async Task<List<(FileEntry File, FileHashes Hashes)>> HashAll(IReadOnlyList<FileEntry> files, string phase, double start,
            Func<FileEntry, CancellationToken, Task<FileHashes>> hash)
        {
            var hashed = new List<(FileEntry, FileHashes)>();
            var done = 0;
            var options = new ParallelOptions { CancellationToken = cancellationToken, MaxDegreeOfParallelism = Environment.ProcessorCount };
            await Parallel.ForEachAsync(files, options, async (file, token) =>
            {
                var hashes = await TryHashAsync(file, hash, token).ConfigureAwait(false);
                // Counting and reporting under one lock keeps the reported fraction rising.
                lock (gate)
                {
                    if (hashes is { } value) hashed.Add((file, value)); else failures++;
                    // Every file would flood the window's queue; every 64th and the last are enough.
                    if (++done % ReportEvery == 0 || done == files.Count)
                        progress.Report(new ScanProgress($"{phase} ({done:N0} of {files.Count:N0})", start + 0.5 * done / files.Count, failures));
                }
            }).ConfigureAwait(false);
            return hashed;
        }

        var sameSize = candidates.GroupBy(file => file.Length).Where(group => group.Skip(1).Any()).SelectMany(group => group).ToList();
        var prefixed = await HashAll(sameSize, "Hashing first 64 KB", 0,
            (file, _) => Task.FromResult(hashing.ComputePrefixHash(file.FullPath))).ConfigureAwait(false);
        var prefixMatches = prefixed.GroupBy(item => (item.File.Length, item.Hashes)).Where(group => group.Skip(1).Any()).ToList();

        // A file of 64 KB or less was read whole in the prefix pass, so its prefix digests are its full digests.
        var complete = prefixMatches.Where(group => group.Key.Length <= HashingService.PrefixLength).SelectMany(group => group);
        var needFull = prefixMatches.Where(group => group.Key.Length > HashingService.PrefixLength).SelectMany(group => group.Select(item => item.File)).ToList();
        var fullHashed = await HashAll(needFull, "Hashing full files", 0.5, hasher.ComputeFullHashAsync).ConfigureAwait(false);

        var idCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        return complete.Concat(fullHashed)
            .GroupBy(item => item.Hashes)
            .Where(group => group.Skip(1).Any())
            .OrderByDescending(group => group.First().File.Length)
            .ThenBy(group => group.Key.Sha256, StringComparer.Ordinal)
            .Select(group =>
            {
                // A later group whose first 12 characters are taken gets -2, -3 and so on.
                var id = group.Key.Sha256[..GroupIdLength];
                var count = idCounts[id] = idCounts.GetValueOrDefault(id) + 1;
                var files = group.Select(item => item.File).OrderBy(file => file.FullPath, StringComparer.OrdinalIgnoreCase).ToList();
                return new DuplicateGroup(count == 1 ? id : $"{id}-{count}", group.Key.Sha256, group.Key.Sha512, files);
            })
            .ToList();
    }

    /// <summary>
    /// A denied file goes to the access recovery once; when that does not repair it, or reading
    /// fails otherwise, it is logged and null is returned.
    /// </summary>
    private async Task<FileHashes?> TryHashAsync(FileEntry file, Func<FileEntry, CancellationToken, Task<FileHashes>> hash, CancellationToken cancellationToken)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return await hash(file, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (ex is UnauthorizedAccessException && attempt == 0 && accessRecovery.TryRecover(file.FullPath)) continue;
                logger.LogWarning("Could not hash {Path}: {Message}", file.FullPath, ex.Message);
                return null;
            }
        }
    }
}
