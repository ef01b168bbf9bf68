namespace DuplicateFinder.App.Services;

/// <summary>The fields saved in settings.json, as the main window captures them.</summary>
public sealed class UserSettings
{
    public bool DarkMode { get; set; }
    public List<string> Roots { get; set; } = [];
    public string IncludeExtensions { get; set; } = "";
    public string ExcludeExtensions { get; set; } = "";
    public string ExcludePaths { get; set; } = "";
    public string MinSizeMb { get; set; } = "";
    public string MaxSizeMb { get; set; } = "";
    public bool IncludeReparsePoints { get; set; }
    public bool SameNameOnly { get; set; }
    public FolderDeletionMode FolderDeletionMode { get; set; } = FolderDeletionMode.Warn;
}
