using System.IO.MemoryMappedFiles;
using System.Security.Cryptography;

namespace DuplicateFinder.Core.Hashing;

/// <summary>Computes the SHA-256 and SHA-512 of a file's first 64 KB, or of the whole file.</summary>
public sealed class HashingService
{
    public const int PrefixLength = 64 * 1024;
    private const long MappedThreshold = 1024 * 1024;
    private const long ViewLength = 64L * 1024 * 1024;

    /// <summary>A file of 64 KB or less is read whole here, so this is also its full hash.</summary>
    public FileHashes ComputePrefixHash(string path)
    {
        var buffer = new byte[PrefixLength];
        int read;
        using (var stream = Open(path))
        {
            read = stream.ReadAtLeast(buffer, PrefixLength, throwOnEndOfStream: false);
        }
        var prefix = buffer.AsSpan(0, read);
        return new FileHashes(Convert.ToHexStringLower(SHA256.HashData(prefix)), Convert.ToHexStringLower(SHA512.HashData(prefix)));
    }

    /// <summary>Files of 1 MB and more are read in 64 MB memory-mapped views.</summary>
    public unsafe FileHashes ComputeFullHash(string path, CancellationToken cancellationToken)
    {
        using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var sha512 = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
        using var stream = Open(path);
        var length = stream.Length;
        if (length < MappedThreshold)
        {
            var buffer = new byte[length];
            stream.ReadExactly(buffer);
            sha256.AppendData(buffer);
            sha512.AppendData(buffer);
        }
        else
        {
            using var map = MemoryMappedFile.CreateFromFile(stream, null, 0, MemoryMappedFileAccess.Read, HandleInheritability.None, leaveOpen: true);
            for (long offset = 0; offset < length; offset += ViewLength)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var viewLength = Math.Min(ViewLength, length - offset);
                using var view = map.CreateViewAccessor(offset, viewLength, MemoryMappedFileAccess.Read);
                byte* pointer = null;
                view.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
                try
                {
                    var span = new ReadOnlySpan<byte>(pointer + view.PointerOffset, (int)viewLength);
                    sha256.AppendData(span);
                    sha512.AppendData(span);
                }
                finally
                {
                    view.SafeMemoryMappedViewHandle.ReleasePointer();
                }
            }
        }
        return new FileHashes(Convert.ToHexStringLower(sha256.GetHashAndReset()), Convert.ToHexStringLower(sha512.GetHashAndReset()));
    }

    // Other programs may keep the file open for writing or deleting while it is hashed.
    private static FileStream Open(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
}
