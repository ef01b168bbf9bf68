using DuplicateFinder.Core.Models;

namespace DuplicateFinder.Core.Hashing;

/// <summary>Full hashes kept between scans while a file's length and last-write time are unchanged.</summary>
public interface IHashCache
{
    bool TryGet(FileEntry file, out FileHashes hashes);
    void Set(FileEntry file, FileHashes hashes);
    void Save();
}
