using DuplicateFinder.Core.Models;
using DuplicateFinder.Core.Scanning;

namespace DuplicateFinder.Core.Duplicates;

public interface IDuplicateDetectionService
{
    /// <summary>
    /// Groups the candidates whose full SHA-256 and SHA-512 are equal. Progress fractions cover
    /// this step alone, from 0 to 1, and carry the count of files that could not be hashed.
    /// </summary>
    Task<IReadOnlyList<DuplicateGroup>> FindDuplicatesAsync(IReadOnlyList<FileEntry> candidates, IProgress<ScanProgress> progress, CancellationToken cancellationToken);
}
