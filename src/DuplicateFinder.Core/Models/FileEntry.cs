namespace DuplicateFinder.Core.Models;

/// <summary>One file found by a scan, with the size and times read when it was listed.</summary>
public sealed record FileEntry(string FullPath, long Length, DateTime CreationTimeUtc, DateTime LastWriteTimeUtc);
