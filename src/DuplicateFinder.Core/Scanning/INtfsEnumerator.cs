namespace DuplicateFinder.Core.Scanning;

public interface INtfsEnumerator
{
    /// <summary>
    /// The files of an NTFS drive root read from its change journal, or null when the root is not
    /// one or its volume cannot be opened, so the scanner walks it instead.
    /// </summary>
    IReadOnlyList<string>? TryListFiles(string root, CancellationToken cancellationToken);
}
