using DuplicateFinder.Core.Models;

namespace DuplicateFinder.Core.Hashing;

public interface IFileHasher
{
    /// <summary>The SHA-256 and SHA-512 of the whole file.</summary>
    Task<FileHashes> ComputeFullHashAsync(FileEntry file, CancellationToken cancellationToken);
}
