/*
 * Tests for the file scanner, each working in its own temporary folder from TestTree, which xUnit
 * builds fresh for every test and removes again through Dispose. The List helper runs a scan and
 * turns each result into a path relative to the files folder, with forward slashes and ordinal
 * order, so assertions read the same on every platform.
 */
using DuplicateFinder.Core.Scanning;

namespace DuplicateFinder.Tests;

public sealed class FileScannerServiceTests : IDisposable
{
    private readonly TestTree _tree = new();

    public void Dispose() => _tree.Dispose();

    /// <summary>
    /// Ordinal order puts uppercase before lowercase, which is why "PhotosOld/f.jpg" is expected
    /// before "a.jpg".
    /// </summary>
    private List<string> List(ScanRequest request) =>
        _tree.Scanner().EnumerateFiles(request, CancellationToken.None)
            .Select(file => Path.GetRelativePath(_tree.Files, file.FullPath).Replace('\\', '/'))
            .Order(StringComparer.Ordinal).ToList();

    [Fact]
    public void Filters_apply_extensions_excluded_prefixes_and_the_size_window()
    {
        _tree.Write("a.jpg", new byte[10]);
        _tree.Write("b.PNG", new byte[10]);
        _tree.Write("c.gif", new byte[10]);
        _tree.Write("d.txt", new byte[10]);
        _tree.Write("small.jpg", new byte[2]);
        _tree.Write("big.jpg", new byte[50]);
        _tree.Write("Photos/e.jpg", new byte[10]);
        _tree.Write("PhotosOld/f.jpg", new byte[10]);
        _tree.Write("desktop.ini", new byte[10]);

        // Include patterns in the forms "jpg", ".png" and "*.gif" all match, and case is ignored.
        // The exclude list wins over the include list, so c.gif is dropped. small.jpg (2 bytes)
        // and big.jpg (50 bytes) fall outside the 5 to 20 byte range. The prefix ends in a
        // separator, so PhotosOld survives while Photos/e.jpg does not.
        var listed = List(new ScanRequest
        {
            Roots = [_tree.Files],
            IncludeExtensions = ["jpg", ".png", "*.gif"],
            ExcludeExtensions = ["GIF"],
            ExcludePathPrefixes = [Path.Combine(_tree.Files, "Photos") + Path.DirectorySeparatorChar],
            MinSizeBytes = 5,
            MaxSizeBytes = 20,
        });

        Assert.Equal(["PhotosOld/f.jpg", "a.jpg", "b.PNG"], listed);
    }

    [Fact]
    public void A_root_inside_another_root_is_listed_once()
    {
        _tree.Write("inner/x.bin", new byte[3]);
        _tree.Write("y.bin", new byte[3]);

        // The inner root comes first, so the outer root's walk must skip the folder it already
        // covered.
        var listed = List(new ScanRequest { Roots = [Path.Combine(_tree.Files, "inner"), _tree.Files] });

        Assert.Equal(["inner/x.bin", "y.bin"], listed);
    }

    [Fact]
    public void A_link_that_loops_back_is_not_walked_again_and_is_skipped_when_links_are_off()
    {
        _tree.Write("a/x.bin", new byte[3]);
        Directory.CreateSymbolicLink(Path.Combine(_tree.Files, "a", "loop"), _tree.Files);
        _tree.Write("b/y.bin", new byte[3]);
        Directory.CreateSymbolicLink(Path.Combine(_tree.Files, "linked"), Path.Combine(_tree.Files, "b"));

        // With links followed, "a/loop" leads back to the whole tree and "linked" leads to b a
        // second time.
        var withLinks = List(new ScanRequest { Roots = [_tree.Files], IncludeReparsePoints = true });
        var withoutLinks = List(new ScanRequest { Roots = [_tree.Files] });

        // The folder b is reached twice, as itself and through "linked"; it is listed once.
        Assert.Equal(["a/x.bin"], withLinks.Where(path => path.EndsWith("x.bin", StringComparison.Ordinal)));
        Assert.Single(withLinks, path => path.EndsWith("y.bin", StringComparison.Ordinal));
        // With links off, neither link is entered, so only the two real files appear.
        Assert.Equal(["a/x.bin", "b/y.bin"], withoutLinks);
    }

    [Fact]
    public void Parent_folders_stop_before_the_root_and_prefixes_match_on_a_separator()
    {
        var file = Path.Combine(_tree.Files, "A", "f.txt");

        var parents = ScanFilter.GetParentDirectories(file);

        Assert.Equal(Path.Combine(_tree.Files, "A"), parents[0]);
        Assert.DoesNotContain(Path.GetPathRoot(file), parents);
        // The comparison ignores case, so A/B counts as under "a".
        Assert.True(ScanFilter.IsSameOrUnder(Path.Combine(_tree.Files, "A", "B"), Path.Combine(_tree.Files, "a")));
        // "AB" only starts with the same letters as "A". It is not under it, because a match needs
        // a separator right after the prefix.
        Assert.False(ScanFilter.IsSameOrUnder(Path.Combine(_tree.Files, "AB"), Path.Combine(_tree.Files, "A")));
    }
}
