using DuplicateFinder.Core.Models;

namespace DuplicateFinder.Core.Scanning;

public interface IFileScannerService
{
    /// <summary>Lists the files under the request's roots that pass its filters.</summary>
    IEnumerable<FileEntry> EnumerateFiles(ScanRequest request, CancellationToken cancellationToken);
}
