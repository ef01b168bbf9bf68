/*
 * Gives each test a temporary folder and builds the core services with null loggers. Test files go
 * under Files, while the hash cache file sits beside that folder in Root, so scans rooted at Files
 * do not list it. Pipeline hands one cache instance to both the hasher and the pipeline, and one
 * recovery instance to both detection and the pipeline. Dispose deletes the whole folder.
 */
using DuplicateFinder.Core.Duplicates;
using DuplicateFinder.Core.Hashing;
using DuplicateFinder.Core.Pipeline;
using DuplicateFinder.Core.Scanning;
using Microsoft.Extensions.Logging.Abstractions;

namespace DuplicateFinder.Tests;

/// <summary>A temporary folder for one test, and the core services joined as App.xaml.cs joins them.</summary>
public sealed class TestTree : IDisposable
{
    /// <summary>
    /// The folder is created as soon as the tree is constructed, with a random name starting
    /// "dupfinder-".
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("dupfinder-").FullName;
    public string CachePath => Path.Combine(Root, "hash-cache.json");
    public string Files => Path.Combine(Root, "files");

    public string Write(string relativePath, byte[] content)
    {
        var path = Path.Combine(Files, relativePath);
        // The path always lies under Files, so it has a directory part, and missing parent folders
        // are created first.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>
    /// A fixed seed gives the same bytes each time, so equal seeds and lengths make duplicate files
    /// and different seeds make distinct ones.
    /// </summary>
    public static byte[] Bytes(int length, int seed)
    {
        var bytes = new byte[length];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    public FileScannerService Scanner() => new(
        new IndexedSearchService(NullLogger<IndexedSearchService>.Instance),
        new NtfsUsnEnumerator(NullLogger<NtfsUsnEnumerator>.Instance),
        new DecliningRecovery(),
        NullLogger<FileScannerService>.Instance);

    public DuplicateScanPipeline Pipeline()
    {
        var recovery = new DecliningRecovery();
        var cache = new PersistentHashCache(CachePath, NullLogger<PersistentHashCache>.Instance);
        var hashing = new HashingService();
        var hasher = new CompositeFileHasher(hashing, new LargeFileWorkerPool(), cache);
        var detection = new DuplicateDetectionService(hashing, hasher, recovery, NullLogger<DuplicateDetectionService>.Instance);
        return new DuplicateScanPipeline(Scanner(), detection, cache, recovery);
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);

    /// <summary>Answers every access issue with Skip, as a user would who declines.</summary>
    private sealed class DecliningRecovery : IAccessIssueRecovery
    {
        public void BeginScan() { }
        /// <summary>
        /// Returning false means no path is ever recovered.
        /// </summary>
        public bool TryRecover(string path) => false;
    }
}
