using DuplicateFinder.Core.Models;
using DuplicateFinder.Core.Scanning;

namespace DuplicateFinder.App.Services;

/// <summary>What UiController calls on the window's view model during a scan, always on the UI thread.</summary>
public interface IScanUi
{
    void ClearResults();
    void SetRunning(bool running);
    void Report(ScanProgress progress);
    void SetResults(IReadOnlyList<DuplicateGroup> groups);
    void SetCancelled();
}
