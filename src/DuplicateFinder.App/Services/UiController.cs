using DuplicateFinder.Core.Pipeline;
using DuplicateFinder.Core.Scanning;
using Microsoft.Extensions.Logging;

namespace DuplicateFinder.App.Services;

/// <summary>Runs one scan at a time off the UI thread and hands its progress and results to the window.</summary>
public sealed class UiController(DuplicateScanPipeline pipeline, ILogger<UiController> logger)
{
    private CancellationTokenSource? _cancellation;

    /// <summary>Called on the UI thread; a second call while a scan runs does nothing.</summary>
    public async Task RunAsync(ScanRequest request, IScanUi ui)
    {
        if (_cancellation is not null) return;
        using var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        ui.ClearResults();
        ui.SetRunning(true);
        // Created on the UI thread, so each report is posted back to it in order.
        var progress = new Progress<ScanProgress>(ui.Report);
        try
        {
            var groups = await Task.Run(() => pipeline.RunAsync(request, progress, cancellation.Token)).ConfigureAwait(true);
            ui.SetResults(groups);
            logger.LogInformation("Scan finished: {Count} duplicate groups.", groups.Count);
        }
        catch (OperationCanceledException)
        {
            // Reached only once the pipeline and its workers have stopped.
            ui.SetCancelled();
            logger.LogInformation("Scan cancelled.");
        }
        finally
        {
            _cancellation = null;
            ui.SetRunning(false);
        }
    }

    public void Cancel() => _cancellation?.Cancel();
}
