namespace DuplicateFinder.App.Services;

/// <summary>What Delete parent folder does: Warn asks before a permanent delete.</summary>
public enum FolderDeletionMode
{
    Warn,
    Recycle,
    Permanent,
}
