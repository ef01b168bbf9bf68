using DuplicateFinder.Core.Duplicates;
using DuplicateFinder.Core.Hashing;
using DuplicateFinder.Core.Models;
using DuplicateFinder.Core.Scanning;

namespace DuplicateFinder.Core.Pipeline;

/// <summary>
/// One scan: pass 1 counts sizes, pass 2 keeps the files whose size occurs at least twice, then
/// duplicate detection. With SameNameOnly the counted key is size plus file name.
/// </summary>
public sealed class DuplicateScanPipeline(
    IFileScannerService scanner,
    IDuplicateDetectionService detection,
    IHashCache hashCache,
    IAccessIssueRecovery accessRecovery)
{
    // Pass 2 fills the first tenth of the bar; hashing fills the rest.
    private const double RevisitShare = 0.1;
    private const int ReportEvery = 256;

    public async Task<IReadOnlyList<DuplicateGroup>> RunAsync(ScanRequest request, IProgress<ScanProgress> progress, CancellationToken cancellationToken)
    {
        accessRecovery.BeginScan();
        try
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var files = new List<FileEntry>();
            foreach (var file in scanner.EnumerateFiles(request, cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                files.Add(file);
                var key = Key(file, request.SameNameOnly);
                counts[key] = counts.GetValueOrDefault(key) + 1;
                if (files.Count % ReportEvery == 0) progress.Report(new ScanProgress($"Counting sizes ({files.Count:N0} files)", 0, 0));
            }
            progress.Report(new ScanProgress($"Counting sizes ({files.Count:N0} files)", 0, 0));

            var candidates = new List<FileEntry>();
            for (var index = 0; index < files.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (counts[Key(files[index], request.SameNameOnly)] >= 2) candidates.Add(files[index]);
                if ((index + 1) % ReportEvery == 0 || index + 1 == files.Count)
                    progress.Report(new ScanProgress($"Comparing sizes ({index + 1:N0} of {files.Count:N0} files)", RevisitShare * (index + 1) / files.Count, 0));
            }

            var hashFailures = 0;
            var groups = await detection.FindDuplicatesAsync(candidates, new RelayProgress(step =>
            {
                hashFailures = step.HashFailures;
                progress.Report(step with { Fraction = RevisitShare + (1 - RevisitShare) * step.Fraction });
            }), cancellationToken).ConfigureAwait(false);
            progress.Report(new ScanProgress("Done", 1, hashFailures));
            return groups;
        }
        finally
        {
            // Digests computed before a cancel or failure still count next time.
            hashCache.Save();
        }
    }

    private static string Key(FileEntry file, bool sameNameOnly) =>
        sameNameOnly ? $"{file.Length}|{Path.GetFileName(file.FullPath)}" : file.Length.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Passes each report straight on, on the reporting thread, so their order is kept.</summary>
    private sealed class RelayProgress(Action<ScanProgress> report) : IProgress<ScanProgress>
    {
        public void Report(ScanProgress value) => report(value);
    }
}
