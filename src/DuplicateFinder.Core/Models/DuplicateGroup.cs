namespace DuplicateFinder.Core.Models;

/// <summary>Two or more files whose full SHA-256 and SHA-512 are both equal.</summary>
public sealed record DuplicateGroup(string GroupId, string Sha256, string Sha512, IReadOnlyList<FileEntry> Files);
