namespace DuplicateFinder.Core.Scanning;

/// <summary>The folders and filters of one scan, as the main window's fields give them.</summary>
public sealed class ScanRequest
{
    public IReadOnlyList<string> Roots { get; init; } = [];
    /// <summary>Written as jpg, .jpg or *.jpg; empty means every type.</summary>
    public IReadOnlyList<string> IncludeExtensions { get; init; } = [];
    public IReadOnlyList<string> ExcludeExtensions { get; init; } = [];
    public IReadOnlyList<string> ExcludePathPrefixes { get; init; } = [];
    public long MinSizeBytes { get; init; }
    /// <summary>Null means there is no upper limit.</summary>
    public long? MaxSizeBytes { get; init; }
    public bool IncludeReparsePoints { get; init; }
    public bool SameNameOnly { get; init; }
}
