/*
 * Turns one file of a duplicate group into a table row, copying the group's hashes and the file's
 * size and times into fixed display values once; only the path and odd-match flag can change and
 * notify the view.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DuplicateFinder.Core.Models;

namespace DuplicateFinder.App.ViewModels;

/// <summary>One file shown in the results table.</summary>
public partial class DuplicateRowViewModel : ObservableObject
{
    public DuplicateRowViewModel(DuplicateGroup group, FileEntry file, bool isOddMatchGroup = false)
    {
        GroupId = group.GroupId;
        Sha256 = group.Sha256;
        Sha512 = group.Sha512;
        _path = file.FullPath;
        IsOddMatchGroup = isOddMatchGroup;
        SizeBytes = file.Length;
        SizeDisplay = FormatBytes(file.Length);
        CreatedUtc = file.CreationTimeUtc;
        ModifiedUtc = file.LastWriteTimeUtc;
        CreatedDisplay = FormatTime(file.CreationTimeUtc);
        ModifiedDisplay = FormatTime(file.LastWriteTimeUtc);
    }

    public string GroupId { get; }
    public string Sha256 { get; }
    public string Sha512 { get; }
    public long SizeBytes { get; }
    public string SizeDisplay { get; }
    public DateTime CreatedUtc { get; }
    public DateTime ModifiedUtc { get; }
    public string CreatedDisplay { get; }
    public string ModifiedDisplay { get; }

    [ObservableProperty]
    private bool _isOddMatchGroup;

    [ObservableProperty]
    private string _path;

    /// <summary>
    /// Sets the generated Path property rather than the field, so bound views see the new location.
    /// </summary>
    public void Relocate(string path) => Path = path;

    public static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double size = bytes;
        int unit = 0;
        // Divides by 1024 until below 1024 or at TB, so 1536 bytes gives 1.5 KB.
        while (size >= 1024 && unit < units.Length - 1)
        {
            size /= 1024;
            unit++;
        }

        // Under 1024 the exact count shows without decimals.
        return unit == 0 ? $"{bytes} B" : $"{size:0.##} {units[unit]}";
    }

    /// <summary>
    /// MinValue shows as blank; other times show in local time using the short "g" pattern.
    /// </summary>
    private static string FormatTime(DateTime utc)
        => utc == DateTime.MinValue ? string.Empty : utc.ToLocalTime().ToString("g");
}
