namespace DuplicateFinder.Core.Scanning;

public interface IIndexedSearchService
{
    /// <summary>
    /// The paths Windows Search knows under the folder, or null when it cannot answer, so the
    /// scanner walks the folder instead.
    /// </summary>
    IReadOnlyList<string>? TryListFiles(string folder, CancellationToken cancellationToken);
}
