namespace DuplicateFinder.Core.Hashing;

/// <summary>A SHA-256 and SHA-512 pair in lower-case hexadecimal.</summary>
public readonly record struct FileHashes(string Sha256, string Sha512);
