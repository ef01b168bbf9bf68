/*
 * Keeps the main window's scan settings, duplicate results and row selection, and runs every user
 * command on them. The constructor loads saved settings into backing fields and then hooks the
 * change handlers, so each later edit to a filter field or the folder list is written back through
 * SaveSettings. A scan builds a validated ScanRequest and hands it to the controller with this
 * object as the IScanUi target, which feeds progress and results back through SetRunning, Report,
 * ClearResults, SetResults and SetCancelled. Delete, exclude and move actions change Results in
 * place, then drop groups left with one row, re-stripe the bands and refresh which commands can
 * run.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DuplicateFinder.App.Services;
using DuplicateFinder.Core.Models;
using DuplicateFinder.Core.Scanning;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace DuplicateFinder.App.ViewModels;

public partial class MainViewModel : ObservableObject, IScanUi
{
    private readonly UiController _controller;
    private readonly UserSettingsStore _settingsStore;
    private readonly ThemeService _theme;
    private readonly AppLog _log;
    private readonly ILogger<MainViewModel> _logger;
    /// <summary>
    /// Rows the grid has selected, replaced wholesale by ReplaceSelection and pruned whenever rows
    /// leave Results.
    /// </summary>
    private readonly List<DuplicateRowViewModel> _selected = [];
    /// <summary>
    /// A plain field rather than an observable property, so it changes only through ShowSettings
    /// and is persisted through CaptureSettings.
    /// </summary>
    private FolderDeletionMode _folderDeletionMode;

    public MainViewModel(
        UiController controller,
        UserSettingsStore settingsStore,
        ThemeService theme,
        AppLog log,
        ILogger<MainViewModel> logger)
    {
        _controller = controller;
        _settingsStore = settingsStore;
        _theme = theme;
        _log = log;
        _logger = logger;
        LogLines = log.Lines;

        // Settings go straight into the backing fields, and the folder list is filled before its
        // CollectionChanged handler is attached, so loading raises no change events and triggers
        // no saves.
        var settings = settingsStore.Load();
        foreach (var root in settings.Roots) Roots.Add(root);
        _includeExtensions = settings.IncludeExtensions;
        _excludeExtensions = settings.ExcludeExtensions;
        // Saved exclusions may be split by semicolons or line breaks; they are rejoined one per
        // line, so "C:\a;C:\b" comes back as two lines.
        var excludedLines = settings.ExcludePaths.Split([';', '\r', '\n'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var retainedExcludedPaths = ScanFilter.RemoveDeletedPathPrefixes(excludedLines);
        _excludePaths = string.Join(Environment.NewLine, retainedExcludedPaths);
        _minSizeMb = settings.MinSizeMb;
        _maxSizeMb = settings.MaxSizeMb;
        _includeReparsePoints = settings.IncludeReparsePoints;
        _sameNameOnly = settings.SameNameOnly;
        _folderDeletionMode = settings.FolderDeletionMode;
        _darkMode = settings.DarkMode;
        _themeButtonText = settings.DarkMode ? "Light mode" : "Dark mode";
        _phaseText = "Ready";
        // Every add or remove in the folder list re-checks whether Scan can run, since CanScan
        // needs at least one folder, and persists the list.
        Roots.CollectionChanged += (_, _) =>
        {
            ScanCommand.NotifyCanExecuteChanged();
            SaveSettings();
        };
        PropertyChanged += SettingsPropertyChanged;

        // A shorter list means entries were dropped when filtering the saved paths, so the cleaned
        // list is saved at once rather than waiting for the next edit.
        if (retainedExcludedPaths.Count != excludedLines.Length)
        {
            _logger.LogInformation(
                "Removed {Count} deleted folder(s) from excluded paths.",
                excludedLines.Length - retainedExcludedPaths.Count);
            SaveSettings();
        }
    }

    public ObservableCollection<string> Roots { get; } = [];
    public ObservableCollection<DuplicateRowViewModel> Results { get; } = [];
    public ObservableCollection<string> LogLines { get; }

    [ObservableProperty] private string? _selectedRoot;
    [ObservableProperty] private string _includeExtensions;
    [ObservableProperty] private string _excludeExtensions;
    [ObservableProperty] private string _excludePaths;
    [ObservableProperty] private string _minSizeMb;
    [ObservableProperty] private string _maxSizeMb;
    [ObservableProperty] private bool _includeReparsePoints;
    [ObservableProperty] private bool _sameNameOnly;
    [ObservableProperty] private bool _darkMode;
    [ObservableProperty] private string _themeButtonText;
    /// <summary>
    /// Every command's CanExecute depends on whether a scan is running, so each change of IsRunning
    /// re-queries all eight.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ScanCommand)), NotifyCanExecuteChangedFor(nameof(CancelCommand)), NotifyCanExecuteChangedFor(nameof(DeleteSelectedCommand)), NotifyCanExecuteChangedFor(nameof(MoveSelectedCommand)), NotifyCanExecuteChangedFor(nameof(OpenSelectedCommand)), NotifyCanExecuteChangedFor(nameof(OpenLocationCommand)), NotifyCanExecuteChangedFor(nameof(ExportCsvCommand)), NotifyCanExecuteChangedFor(nameof(ExportJsonCommand))]
    private bool _isRunning;
    [ObservableProperty] private string _phaseText;
    [ObservableProperty] private double _progressFraction;
    [ObservableProperty] private string _failureText = "";
    [ObservableProperty] private string _statusText = "Add one or more folders, then scan.";

    /// <summary>
    /// The error texts are computed on read; an empty string means the field is valid, which
    /// TryBuildRequest checks through Length.
    /// </summary>
    public string IncludeExtensionsError => ValidateExtensionList(IncludeExtensions);
    public string ExcludeExtensionsError => ValidateExtensionList(ExcludeExtensions);
    public string MinSizeMbError => ValidateSize(MinSizeMb);
    public string MaxSizeMbError => ValidateSize(MaxSizeMb);

    /// <summary>
    /// The generated property setters call these hooks, so the matching error property is re-read
    /// by bindings after each edit.
    /// </summary>
    partial void OnIncludeExtensionsChanged(string value) => OnPropertyChanged(nameof(IncludeExtensionsError));

    partial void OnExcludeExtensionsChanged(string value) => OnPropertyChanged(nameof(ExcludeExtensionsError));

    partial void OnMinSizeMbChanged(string value) => OnPropertyChanged(nameof(MinSizeMbError));

    partial void OnMaxSizeMbChanged(string value) => OnPropertyChanged(nameof(MaxSizeMbError));

    /// <summary>
    /// Only the four commands that act on selected rows are refreshed; export depends on Results,
    /// not on the selection.
    /// </summary>
    public void ReplaceSelection(IEnumerable<DuplicateRowViewModel> rows)
    {
        _selected.Clear();
        _selected.AddRange(rows);
        DeleteSelectedCommand.NotifyCanExecuteChanged();
        MoveSelectedCommand.NotifyCanExecuteChanged();
        OpenSelectedCommand.NotifyCanExecuteChanged();
        OpenLocationCommand.NotifyCanExecuteChanged();
    }

    public void SaveSettings() => _settingsStore.Save(CaptureSettings());

    /// <summary>
    /// Only the listed filter fields save on change; DarkMode is saved by ToggleTheme itself, and
    /// progress and status fields are never persisted.
    /// </summary>
    private void SettingsPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(IncludeExtensions) or nameof(ExcludeExtensions) or nameof(ExcludePaths) or
            nameof(SameNameOnly) or nameof(MinSizeMb) or nameof(MaxSizeMb) or nameof(IncludeReparsePoints))
            SaveSettings();
    }

    /// <summary>
    /// Both the new folder and the stored entries are made absolute so the containment checks
    /// compare like with like.
    /// </summary>
    public void ExcludeDirectory(string directory)
    {
        var excludedPath = Path.GetFullPath(directory);
        var excludedEntries = ExcludePaths.Split([';', '\r', '\n'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Path.GetFullPath).ToList();
        // A folder already inside an existing entry adds nothing; otherwise any entries inside the
        // new folder become redundant and are removed, so with "C:\a\b" stored, excluding "C:\a"
        // leaves just "C:\a".
        var folderAlreadyExcluded = excludedEntries.Any(existing => ScanFilter.IsSameOrUnder(excludedPath, existing));
        if (!folderAlreadyExcluded)
        {
            excludedEntries.RemoveAll(existing => ScanFilter.IsSameOrUnder(existing, excludedPath));
            excludedEntries.Add(excludedPath);
            ExcludePaths = string.Join(Environment.NewLine, excludedEntries);
            SaveSettings();
        }

        // Matching rows are removed even when the folder was already excluded, which clears
        // results from a scan made before the exclusion.
        var countBefore = Results.Count;
        foreach (var row in Results.Where(row => ScanFilter.IsSameOrUnder(row.Path, excludedPath)).ToList())
            Results.Remove(row);
        DropSingletonGroups();
        // Rows removed above, or dropped with singleton groups, must leave the selection so the
        // selection commands act only on rows still shown.
        _selected.RemoveAll(row => !Results.Contains(row));
        NotifyResultCommands();
        var removed = countBefore - Results.Count;
        StatusText = folderAlreadyExcluded
            ? $"Folder already excluded. Removed {removed:N0} file(s) from current results."
            : $"Excluded {excludedPath}. Removed {removed:N0} file(s) from current results.";
        _logger.LogInformation("{Action} folder {Path}; removed {Count} file(s) from current results.",
            folderAlreadyExcluded ? "Reapplied exclusion to" : "Excluded", excludedPath, removed);
    }

    public void DeleteDirectory(string directory)
    {
        // Trailing separators are trimmed on both sides so the comparison with the drive root does
        // not depend on how the path was written.
        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        var root = Path.TrimEndingDirectorySeparator(Path.GetPathRoot(path) ?? "");
        if (string.IsNullOrEmpty(path) || path.Equals(root, StringComparison.OrdinalIgnoreCase))
        {
            StatusText = "The drive root cannot be deleted from this menu.";
            return;
        }
        if (!Directory.Exists(path))
        {
            StatusText = "Folder no longer exists: " + path;
            return;
        }
        // Warn asks for confirmation before the permanent delete below. Recycle and Delete proceed
        // without a prompt.
        if (_folderDeletionMode == FolderDeletionMode.Warn)
        {
            var answer = MessageBox.Show(
                Application.Current.MainWindow,
                "Permanently delete this folder and all of its contents?\n\n" + path,
                "Delete parent folder",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            // Anything other than an explicit Yes, including closing the box, leaves the folder
            // untouched.
            if (answer != MessageBoxResult.Yes) return;
        }

        try
        {
            // Recycle sends the folder to the Recycle Bin; both Warn and Delete fall through to
            // the permanent delete.
            if (_folderDeletionMode == FolderDeletionMode.Recycle)
            {
                FileActions.SendDirectoryToRecycleBin(path);
                _logger.LogInformation("Sent folder {Path} to the Recycle Bin.", path);
                StatusText = "Sent folder to the Recycle Bin: " + path;
            }
            else
            {
                FileActions.DeleteDirectoryPermanently(path);
                _logger.LogWarning("Permanently deleted folder {Path}.", path);
                StatusText = "Permanently deleted folder: " + path;
            }

            // Result rows for files inside the deleted folder are removed, since those files no
            // longer exist.
            var removed = Results.Where(row => ScanFilter.IsSameOrUnder(row.Path, path)).ToList();
            foreach (var row in removed) Results.Remove(row);
            DropSingletonGroups();
            // Pruned after the singleton groups are dropped, so their rows leave the selection too.
            _selected.RemoveAll(row => !Results.Contains(row));
            NotifyResultCommands();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or InvalidOperationException)
        {
            _logger.LogError(ex, "Could not delete folder {Path}.", path);
            StatusText = "Could not delete folder: " + path;
            MessageBox.Show(Application.Current.MainWindow, "Could not delete the folder:\n" + ex.Message,
                "Duplicate Finder", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public void SetRunning(bool running) => IsRunning = running;

    public void Report(ScanProgress progress)
    {
        PhaseText = progress.Phase;
        ProgressFraction = progress.Fraction;
        // The failure text stays blank until at least one hash fails, for example 1234 failures
        // shows "1,234 hash failures".
        FailureText = progress.HashFailures > 0 ? $"{progress.HashFailures:N0} hash failures" : "";
    }

    public void SetCancelled()
    {
        PhaseText = "Cancelled";
        StatusText = "Scan cancelled.";
    }

    /// <summary>
    /// Resets results, selection and progress before a scan starts, so rows from an earlier scan
    /// are never mixed with new ones.
    /// </summary>
    public void ClearResults()
    {
        Results.Clear();
        _selected.Clear();
        StatusText = "Scanning…";
        PhaseText = "Counting sizes (0 files)";
        ProgressFraction = 0;
        FailureText = "";
        NotifyResultCommands();
    }

    /// <summary>
    /// Rows are added group by group, and the odd flag flips after each group so neighbouring
    /// groups get alternating bands; rows of one group are kept adjacent, which RestripeMatchGroups
    /// relies on later.
    /// </summary>
    public void SetResults(IReadOnlyList<DuplicateGroup> groups)
    {
        Results.Clear();
        var odd = false;
        foreach (var group in groups)
        {
            foreach (var file in group.Files)
            {
                Results.Add(new DuplicateRowViewModel(group, file, odd));
            }
            odd = !odd;
        }

        StatusText = $"{groups.Count:N0} duplicate groups, {Results.Count:N0} files.";
        NotifyResultCommands();
    }

    [RelayCommand]
    private void AddFolder()
    {
        var dialog = new OpenFolderDialog { Title = "Add folders to scan", Multiselect = true };
        if (dialog.ShowDialog() != true) return;
        // Folders already listed are skipped with a case-insensitive match; each added folder
        // raises CollectionChanged and so saves the list.
        foreach (var path in dialog.FolderNames)
        {
            if (!Roots.Contains(path, StringComparer.OrdinalIgnoreCase)) Roots.Add(path);
        }
    }

    [RelayCommand]
    private void RemoveFolder()
    {
        if (SelectedRoot is not null) Roots.Remove(SelectedRoot);
    }

    [RelayCommand(CanExecute = nameof(CanScan))]
    private async Task ScanAsync()
    {
        // Validation failures set StatusText and stop here, so no scan starts with bad input.
        if (!TryBuildRequest(out var request)) return;
        SaveSettings();
        // ConfigureAwait(true) resumes on the UI thread, where the bound collections may be
        // touched.
        await _controller.RunAsync(request, this).ConfigureAwait(true);
    }

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel()
    {
        StatusText = "Cancelling scan…";
        _controller.Cancel();
    }

    [RelayCommand]
    private void ShowHelp() => new HelpWindow { Owner = Application.Current?.MainWindow }.ShowDialog();

    [RelayCommand]
    private void ShowAbout() => new AboutWindow { Owner = Application.Current?.MainWindow }.ShowDialog();

    [RelayCommand]
    private void ShowSettings()
    {
        var dialog = new SettingsWindow(_folderDeletionMode) { Owner = Application.Current?.MainWindow };
        // The mode changes only when the dialog returns true; cancelling keeps the previous mode.
        if (dialog.ShowDialog() != true) return;
        _folderDeletionMode = dialog.SelectedMode;
        SaveSettings();
    }

    [RelayCommand]
    private void ViewErrorLogs()
    {
        try
        {
            // UseShellExecute lets the shell open the log file with whatever application is
            // associated with its type.
            Process.Start(new ProcessStartInfo(_log.LogFilePath) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            _logger.LogError(ex, "Could not open the error log at {Path}.", _log.LogFilePath);
            MessageBox.Show("Could not open the error log:\n" + ex.Message,
                "Duplicate Finder", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        // DarkMode is not in the list watched by SettingsPropertyChanged, so this command saves
        // explicitly after applying the theme.
        DarkMode = !DarkMode;
        ThemeButtonText = DarkMode ? "Light mode" : "Dark mode";
        _theme.Apply(DarkMode);
        SaveSettings();
    }

    [RelayCommand(CanExecute = nameof(CanModifySelection))]
    private void DeleteSelected()
    {
        // A copy is taken because the loop below removes rows from Results while the selection
        // list may change.
        var selected = _selected.ToList();
        if (selected.Count == 0) return;

        var byGroup = Results.GroupBy(row => row.GroupId).ToDictionary(group => group.Key, group => group.ToList());
        // A complete group is one where every row still in Results is selected; the prompt is told
        // about this case so it can offer to keep one file.
        var hasCompleteGroup = selected.GroupBy(row => row.GroupId)
            .Any(group => byGroup.TryGetValue(group.Key, out var matches) && group.Count() >= matches.Count);
        var choice = DeletePrompt.Ask(Application.Current.MainWindow, selected.Count, hasCompleteGroup);
        if (choice == DeleteChoice.Cancel) return;

        var toRecycle = new List<DuplicateRowViewModel>();
        foreach (var selectedGroup in selected.GroupBy(row => row.GroupId))
        {
            var selectedRows = selectedGroup.ToList();
            // With KeepOne and a fully selected group, the selected row whose path sorts first
            // ignoring case survives; a group of three selected files then loses two.
            if (choice == DeleteChoice.KeepOne && byGroup.TryGetValue(selectedGroup.Key, out var group)
                && selectedRows.Count >= group.Count)
            {
                var survivor = selectedRows.OrderBy(row => row.Path, StringComparer.OrdinalIgnoreCase).First();
                selectedRows.Remove(survivor);
                _logger.LogInformation("Kept {Path} so group {Group} is not emptied.", survivor.Path, selectedGroup.Key);
            }
            // Without KeepOne, or for partly selected groups, every selected row in the group is
            // recycled.
            toRecycle.AddRange(selectedRows);
        }

        var recycled = 0;
        foreach (var row in toRecycle)
        {
            // A file that cannot be recycled is logged and its row stays in Results, so the count
            // reports only files actually recycled.
            try
            {
                FileActions.SendToRecycleBin(row.Path);
                Results.Remove(row);
                recycled++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Could not recycle {Path}: {Message}", row.Path, ex.Message);
            }
        }

        // Groups reduced to one file by the recycling are no longer duplicates and leave the
        // results.
        DropSingletonGroups();
        StatusText = $"Recycled {recycled:N0} file(s).";
        _logger.LogInformation("Recycled {Count:N0} file(s).", recycled);
        NotifyResultCommands();
    }

    [RelayCommand(CanExecute = nameof(CanModifySelection))]
    private void MoveSelected()
    {
        var dialog = new OpenFolderDialog { Title = "Move selected files to" };
        if (dialog.ShowDialog() != true) return;
        var moved = 0;
        foreach (var row in _selected.ToList())
        {
            try
            {
                // The row takes over the destination path that the move returns, so it stays in
                // Results and keeps its group.
                var destination = FileActions.MoveWithSuffix(row.Path, dialog.FolderName);
                row.Relocate(destination);
                moved++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Could not move {Path}: {Message}", row.Path, ex.Message);
            }
        }
        StatusText = $"Moved {moved:N0} file(s).";
        _logger.LogInformation("Moved {Count:N0} file(s) to {Folder}.", moved, dialog.FolderName);
    }

    [RelayCommand(CanExecute = nameof(CanModifySelection))]
    private void OpenSelected()
    {
        // At most the first ten selected rows are opened in one go.
        foreach (var row in _selected.Take(10)) OpenWithDefault(row);
    }

    public void OpenWithDefault(DuplicateRowViewModel row)
    {
        try
        {
            FileActions.OpenWithDefaultApplication(row.Path);
            _logger.LogInformation("Opened {Path}.", row.Path);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Could not open {Path}: {Message}", row.Path, ex.Message);
            StatusText = $"Could not open {row.Path}.";
        }
    }

    /// <summary>
    /// The owner handle is passed on to the open-with dialog; success is logged only when that call
    /// returns true.
    /// </summary>
    public void OpenWithChooser(DuplicateRowViewModel row, nint owner)
    {
        try
        {
            if (FileActions.OpenWithDialog(row.Path, owner))
                _logger.LogInformation("Opened {Path} with a chosen application.", row.Path);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Could not open {Path} with a chosen application: {Message}", row.Path, ex.Message);
            StatusText = $"Could not open {row.Path}.";
        }
    }

    [RelayCommand(CanExecute = nameof(CanModifySelection))]
    private void OpenLocation()
    {
        // Like OpenSelected, this handles at most the first ten selected rows, and each failure is
        // logged without stopping the rest.
        foreach (var row in _selected.Take(10))
        {
            try
            {
                FileActions.OpenInExplorer(row.Path);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Could not open {Path}: {Message}", row.Path, ex.Message);
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanExport))]
    private void ExportCsv() => Export(csv: true);

    [RelayCommand(CanExecute = nameof(CanExport))]
    private void ExportJson() => Export(csv: false);

    /// <summary>
    /// The same method serves both formats; the flag picks the dialog title, filter, default file
    /// name and writer.
    /// </summary>
    private void Export(bool csv)
    {
        var dialog = new SaveFileDialog
        {
            Title = csv ? "Export CSV" : "Export JSON",
            Filter = csv ? "CSV files|*.csv" : "JSON files|*.json",
            FileName = csv ? "duplicates.csv" : "duplicates.json",
        };
        if (dialog.ShowDialog() != true) return;

        if (csv) WriteCsv(dialog.FileName); else WriteJson(dialog.FileName);
        StatusText = "Exported " + dialog.FileName;
        _logger.LogInformation("Exported results to {Path}.", dialog.FileName);
    }

    private bool CanScan() => !IsRunning && Roots.Count > 0;
    private bool CanCancel() => IsRunning;
    /// <summary>
    /// Selection commands need a non-empty selection and no scan running, since a scan rebuilds
    /// Results.
    /// </summary>
    private bool CanModifySelection() => !IsRunning && _selected.Count > 0;
    private bool CanExport() => !IsRunning && Results.Count > 0;

    /// <summary>
    /// Checks run in a fixed order, minimum size, maximum size, include, exclude, and only the
    /// first failure reaches StatusText.
    /// </summary>
    private bool TryBuildRequest([NotNullWhen(true)] out ScanRequest? request)
    {
        request = null;
        if (MinSizeMbError.Length > 0)
        {
            StatusText = "Minimum size: " + MinSizeMbError;
            return false;
        }
        if (MaxSizeMbError.Length > 0)
        {
            StatusText = "Maximum size: " + MaxSizeMbError;
            return false;
        }
        if (IncludeExtensionsError.Length > 0)
        {
            StatusText = "Include extensions: " + IncludeExtensionsError;
            return false;
        }
        if (ExcludeExtensionsError.Length > 0)
        {
            StatusText = "Exclude extensions: " + ExcludeExtensionsError;
            return false;
        }
        if (!TryParseMegabytes(MinSizeMb, out var minBytes) || !TryParseMegabytes(MaxSizeMb, out var maxBytes))
        {
            StatusText = "Size must be a non-negative number of megabytes, or empty.";
            return false;
        }

        // Extension tokens are split on commas, semicolons and whitespace and passed as typed,
        // with any leading "." or "*." kept; empty fields become empty lists.
        request = new ScanRequest
        {
            Roots = Roots.ToList(),
            IncludeExtensions = string.IsNullOrWhiteSpace(IncludeExtensions) ? [] : [.. IncludeExtensions.Split([',', ';', ' ', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries)],
            ExcludeExtensions = string.IsNullOrWhiteSpace(ExcludeExtensions) ? [] : [.. ExcludeExtensions.Split([',', ';', ' ', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries)],
            ExcludePathPrefixes = ExcludePaths.Split([';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            MinSizeBytes = minBytes ?? 0,
            MaxSizeBytes = maxBytes,
            IncludeReparsePoints = IncludeReparsePoints,
            SameNameOnly = SameNameOnly,
        };
        return true;
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, so signs, spaces, decimals and group separators all
    /// fail; empty text succeeds with a null result, and "5" gives 5 × 1,048,576 = 5,242,880 bytes.
    /// </summary>
    private static bool TryParseMegabytes(string text, out long? bytes)
    {
        bytes = null;
        if (text.Length == 0) return true;

        if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var megabytes))
            return false;
        // Checking against MaxMegabytes before multiplying keeps the byte conversion from
        // overflowing a long.
        if (megabytes > MaxMegabytes) return false;
        bytes = megabytes * 1024L * 1024L;
        return true;
    }

    // Largest whole-megabyte value whose byte conversion fits (2^43 − 1).
    private const long MaxMegabytes = long.MaxValue / (1024L * 1024L);

    /// <summary>
    /// Shares the parser with TryParseMegabytes, so the error text appears exactly when a scan
    /// would reject the value.
    /// </summary>
    private static string ValidateSize(string value) =>
        TryParseMegabytes(value, out _) ? ""
        : "Enter a whole number of megabytes using digits only, or leave empty.";

    private static string ValidateExtensionList(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        static bool Valid(string item)
        {
            // One leading "*." or "." is stripped before checking, so "*.pdf", ".png" and "jpg"
            // pass, while "tar.gz", "*." and names with invalid file-name characters fail.
            var trimmed = item.StartsWith("*.", StringComparison.Ordinal) ? item[2..]
                : item.StartsWith(".", StringComparison.Ordinal) ? item[1..] : item;
            return trimmed.Length > 0 && !trimmed.Contains('.') && trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }
        // Uses the same separators as TryBuildRequest, so every token it checks is one that would
        // be sent with the scan.
        return value.Split([',', ';', ' ', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries).All(Valid)
            ? ""
            : "Use file extensions like jpg, .png, or *.pdf, separated by commas or spaces.";
    }

    /// <summary>
    /// A full snapshot is taken on every save, so each save writes the current state of every
    /// persisted field.
    /// </summary>
    private UserSettings CaptureSettings() =>
        new()
        {
            DarkMode = DarkMode,
            Roots = Roots.ToList(),
            IncludeExtensions = IncludeExtensions,
            ExcludeExtensions = ExcludeExtensions,
            ExcludePaths = ExcludePaths,
            MinSizeMb = MinSizeMb,
            MaxSizeMb = MaxSizeMb,
            IncludeReparsePoints = IncludeReparsePoints,
            SameNameOnly = SameNameOnly,
            FolderDeletionMode = _folderDeletionMode,
        };

    private void DropSingletonGroups()
    {
        // Groups with fewer than two rows are collected first; the removal then runs from the end
        // so RemoveAt does not shift indexes still to be visited.
        var emptied = Results.GroupBy(row => row.GroupId).Where(group => group.Count() < 2).Select(group => group.Key).ToHashSet(StringComparer.Ordinal);
        for (var index = Results.Count - 1; index >= 0; index--)
            if (emptied.Contains(Results[index].GroupId)) Results.RemoveAt(index);
        RestripeMatchGroups();
    }

    private void RestripeMatchGroups()
    {
        var odd = false;
        string? previous = null;
        foreach (var row in Results)
        {
            // The band flips each time the group id changes, assuming rows of one group sit
            // together, so gaps left by removals do not leave two neighbouring groups in the same
            // band.
            if (previous is not null && !string.Equals(row.GroupId, previous, StringComparison.Ordinal)) odd = !odd;
            previous = row.GroupId;
            row.IsOddMatchGroup = odd;
        }
    }

    /// <summary>
    /// Called after any change to Results or the selection, covering the four selection commands
    /// and both export commands.
    /// </summary>
    private void NotifyResultCommands()
    {
        DeleteSelectedCommand.NotifyCanExecuteChanged();
        MoveSelectedCommand.NotifyCanExecuteChanged();
        OpenSelectedCommand.NotifyCanExecuteChanged();
        OpenLocationCommand.NotifyCanExecuteChanged();
        ExportCsvCommand.NotifyCanExecuteChanged();
        ExportJsonCommand.NotifyCanExecuteChanged();
    }

    private void WriteCsv(string path)
    {
        // The file is overwritten and written as UTF-8 with a byte order mark.
        using var writer = new StreamWriter(path, false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        writer.WriteLine("GroupId,Path,SizeBytes,Sha256,Sha512,CreatedUtc,ModifiedUtc");
        foreach (var row in Results)
        {
            writer.Write(Csv(row.GroupId)); writer.Write(',');
            writer.Write(Csv(row.Path)); writer.Write(',');
            // Sizes use invariant culture and dates the round-trip "o" format, so the file reads
            // the same under any locale.
            writer.Write(row.SizeBytes.ToString(CultureInfo.InvariantCulture)); writer.Write(',');
            writer.Write(Csv(row.Sha256)); writer.Write(',');
            writer.Write(Csv(row.Sha512)); writer.Write(',');
            writer.Write(Csv(row.CreatedUtc.ToString("o", CultureInfo.InvariantCulture))); writer.Write(',');
            writer.WriteLine(Csv(row.ModifiedUtc.ToString("o", CultureInfo.InvariantCulture)));
        }
    }

    private void WriteJson(string path)
    {
        using var stream = File.Create(path);
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
        writer.WriteStartArray();
        // Results are grouped by id, and the hashes and size come from the first row, relying on
        // every file in a group sharing them.
        foreach (var group in Results.GroupBy(row => row.GroupId))
        {
            var first = group.First();
            writer.WriteStartObject();
            writer.WriteString("groupId", group.Key);
            writer.WriteString("sha256", first.Sha256);
            writer.WriteString("sha512", first.Sha512);
            writer.WriteNumber("sizeBytes", first.SizeBytes);
            writer.WritePropertyName("files");
            writer.WriteStartArray();
            foreach (var row in group)
            {
                writer.WriteStartObject();
                writer.WriteString("path", row.Path);
                writer.WriteString("createdUtc", row.CreatedUtc.ToString("o", CultureInfo.InvariantCulture));
                writer.WriteString("modifiedUtc", row.ModifiedUtc.ToString("o", CultureInfo.InvariantCulture));
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Fields containing a quote, comma or line break are quoted with inner quotes doubled, so
    /// a,"b" is written as "a,""b""".
    /// </summary>
    private static string Csv(string value) =>
        value.Contains('"') || value.Contains(',') || value.Contains('\n') || value.Contains('\r')
            ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
            : value;
}
