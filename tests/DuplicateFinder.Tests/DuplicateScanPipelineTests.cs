/*
 * Runs the whole duplicate scan pipeline over a temporary test tree and checks its groups,
 * digests, cache use, progress reports and cancellation. Each test writes files, scans the tree's
 * Files folder through Scan, and inspects the returned groups or the reports recorded in order by
 * SyncProgress.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using DuplicateFinder.Core.Models;
using DuplicateFinder.Core.Scanning;

namespace DuplicateFinder.Tests;

public sealed class DuplicateScanPipelineTests : IDisposable
{
    private readonly TestTree _tree = new();
    private readonly List<ScanProgress> _reports = [];

    public void Dispose() => _tree.Dispose();

    /// <summary>
    /// Without a request the scan covers only the tree's Files folder; every report is appended to
    /// _reports in the order it was made.
    /// </summary>
    private Task<IReadOnlyList<DuplicateGroup>> Scan(ScanRequest? request = null, CancellationToken cancellationToken = default) =>
        _tree.Pipeline().RunAsync(request ?? new ScanRequest { Roots = [_tree.Files] }, new SyncProgress(_reports.Add), cancellationToken);

    private static string[] Names(DuplicateGroup group) => group.Files.Select(file => Path.GetFileName(file.FullPath)).ToArray();

    [Fact]
    public async Task A_scan_groups_identical_files_with_ids_from_their_sha256()
    {
        var photo = TestTree.Bytes(200_000, 1);
        var note = TestTree.Bytes(1_000, 2);
        // Flipping the last bit keeps the 200,000-byte size, so the near copy reaches hashing but
        // must not join the photo's group.
        var nearCopy = (byte[])photo.Clone();
        nearCopy[^1] ^= 1;
        _tree.Write("photo.jpg", photo);
        _tree.Write("backup/photo-copy.jpg", photo);
        _tree.Write("backup/photo-near.jpg", nearCopy);
        _tree.Write("note.txt", note);
        _tree.Write("old/note.txt", note);
        _tree.Write("old/note2.txt", note);
        // unique.txt shares the notes' 1,000-byte size, so it passes the size pass and only the
        // digests keep it out.
        _tree.Write("unique.txt", TestTree.Bytes(1_000, 3));

        var groups = await Scan();

        Assert.Equal(2, groups.Count);
        Assert.Equal(["photo-copy.jpg", "photo.jpg"], Names(groups[0]));
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(photo)), groups[0].Sha256);
        Assert.Equal(Convert.ToHexStringLower(SHA512.HashData(photo)), groups[0].Sha512);
        // The group id is the first 12 hex characters of the SHA-256.
        Assert.Equal(groups[0].Sha256[..12], groups[0].GroupId);
        Assert.Equal(["note.txt", "note.txt", "note2.txt"], Names(groups[1]));
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(note))[..12], groups[1].GroupId);
        // The bar stays empty while counting, only rises, and ends full.
        Assert.All(_reports.Where(report => report.Phase.StartsWith("Counting", StringComparison.Ordinal)), report => Assert.Equal(0, report.Fraction));
        // Comparing the reports with their sorted order proves the fraction never falls.
        Assert.Equal(_reports.Select(report => report.Fraction).Order(), _reports.Select(report => report.Fraction));
        Assert.Equal(1, _reports[^1].Fraction);
    }

    [Fact]
    public async Task Files_sharing_only_their_first_64_KB_differ_and_empty_files_group_unless_a_minimum_drops_them()
    {
        var first = TestTree.Bytes(100_000, 4);
        var second = (byte[])first.Clone();
        // The changed byte lies at 90,000, past the first 65,536 bytes, so a match on the opening
        // 64 KB alone must not group the files.
        second[90_000] ^= 1;
        _tree.Write("first.bin", first);
        _tree.Write("second.bin", second);
        _tree.Write("empty1", []);
        _tree.Write("empty2", []);

        var groups = await Scan();
        // MinSizeBytes = 1 filters the zero-length files out, leaving no pair at all.
        var withMinimum = await Scan(new ScanRequest { Roots = [_tree.Files], MinSizeBytes = 1 });

        var group = Assert.Single(groups);
        Assert.Equal(["empty1", "empty2"], Names(group));
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Array.Empty<byte>())), group.Sha256);
        Assert.Empty(withMinimum);
    }

    [Fact]
    public async Task Same_name_only_matches_the_same_bytes_only_under_the_same_name()
    {
        var content = TestTree.Bytes(5_000, 5);
        _tree.Write("a/report.doc", content);
        _tree.Write("b/report.doc", content);
        // other.doc has the same bytes and size but a different name, so the size-plus-name key
        // keeps it out of the candidates.
        _tree.Write("c/other.doc", content);

        var groups = await Scan(new ScanRequest { Roots = [_tree.Files], SameNameOnly = true });

        Assert.Equal(["report.doc", "report.doc"], Names(Assert.Single(groups)));
    }

    [Fact]
    public async Task A_file_of_256_MB_is_hashed_by_the_worker_and_grouped_with_its_copy()
    {
        foreach (var name in new[] { "huge1.bin", "huge2.bin" })
        {
            // File.Create truncates the three written bytes and SetLength extends to 256 MB, so
            // both files are all zeros and identical.
            using var stream = File.Create(_tree.Write(name, [1, 2, 3]));
            stream.SetLength(256L * 1024 * 1024);
        }
        string expected;
        using (var stream = File.OpenRead(Path.Combine(_tree.Files, "huge1.bin")))
        {
            expected = Convert.ToHexStringLower(SHA256.HashData(stream));
        }

        var group = Assert.Single(await Scan());

        Assert.Equal(["huge1.bin", "huge2.bin"], Names(group));
        Assert.Equal(expected, group.Sha256);
    }

    [Fact]
    public async Task A_second_scan_takes_full_digests_from_the_cache_until_the_file_changes()
    {
        var content = TestTree.Bytes(100_000, 6);
        var paths = new[] { _tree.Write("one.bin", content), _tree.Write("two.bin", content) };
        var real = Assert.Single(await Scan()).Sha256;

        // Digests no file has: only the cache can supply them.
        var cache = JsonNode.Parse(File.ReadAllText(_tree.CachePath))!.AsObject();
        foreach (var path in paths)
        {
            // The cache file is JSON keyed by full path; these digests are 64 and 128 characters
            // like real hex digests.
            cache[path]!["Sha256"] = new string('a', 64);
            cache[path]!["Sha512"] = new string('b', 128);
        }
        File.WriteAllText(_tree.CachePath, cache.ToJsonString());
        var cached = Assert.Single(await Scan());
        // A changed write time must make the cache entries stale, so the third scan hashes the
        // bytes again.
        foreach (var path in paths) File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-1));
        var stale = Assert.Single(await Scan());

        // The cached SHA-256 of 64 'a' characters gives a group id of its first twelve.
        Assert.Equal("aaaaaaaaaaaa", cached.GroupId);
        Assert.Equal(real, stale.Sha256);
    }

    [Fact]
    public async Task An_unreadable_cache_file_starts_empty()
    {
        _tree.Write("a.bin", TestTree.Bytes(100_000, 8));
        _tree.Write("b.bin", TestTree.Bytes(100_000, 8));
        // Invalid JSON in the cache file must not fail the scan; the pair is still hashed and
        // grouped.
        File.WriteAllText(_tree.CachePath, "{ not json");

        Assert.Single(await Scan());
    }

    [Fact]
    public async Task Cancelling_ends_the_run_with_no_groups()
    {
        _tree.Write("a.bin", TestTree.Bytes(100, 7));
        _tree.Write("b.bin", TestTree.Bytes(100, 7));
        using var cancellation = new CancellationTokenSource();
        var pipeline = _tree.Pipeline();

        // The first report arrives after pass 1 and cancels the token, so the check at the top of
        // pass 2 throws.
        var run = pipeline.RunAsync(new ScanRequest { Roots = [_tree.Files] }, new SyncProgress(_ => cancellation.Cancel()), cancellation.Token);

        // ThrowsAnyAsync also accepts TaskCanceledException or any other subtype.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
    }

    /// <summary>Records reports in order on the reporting thread, as Progress&lt;T&gt; would not.</summary>
    private sealed class SyncProgress(Action<ScanProgress> report) : IProgress<ScanProgress>
    {
        public void Report(ScanProgress value) => report(value);
    }
}
