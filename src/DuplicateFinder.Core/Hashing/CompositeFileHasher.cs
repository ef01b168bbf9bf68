using DuplicateFinder.Core.Models;

namespace DuplicateFinder.Core.Hashing;

/// <summary>
/// Takes full hashes from the cache when it has them; otherwise files of 256 MB and more go to the
/// worker processes, so a problem in a huge file stays out of the app, and smaller ones are hashed here.
/// </summary>
public sealed class CompositeFileHasher(HashingService hashing, LargeFileWorkerPool workers, IHashCache cache) : IFileHasher
{
    public const long LargeFileThreshold = 256L * 1024 * 1024;

    public async Task<FileHashes> ComputeFullHashAsync(FileEntry file, CancellationToken cancellationToken)
    {
        if (cache.TryGet(file, out var cached)) return cached;
        var hashes = file.Length >= LargeFileThreshold
            ? await workers.HashAsync(file.FullPath, cancellationToken).ConfigureAwait(false)
            : hashing.ComputeFullHash(file.FullPath, cancellationToken);
        cache.Set(file, hashes);
        return hashes;
    }
}
