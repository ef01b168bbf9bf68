namespace DuplicateFinder.Core.Scanning;

/// <summary>
/// Asked when access to a file or folder is denied during a scan. The app answers with a prompt
/// and may repair the access, after which the item is tried once more.
/// </summary>
public interface IAccessIssueRecovery
{
    /// <summary>Forgets an "apply to all" choice, since that choice lasts one scan.</summary>
    void BeginScan();

    /// <summary>True when access to the path was repaired and it should be tried again.</summary>
    bool TryRecover(string path);
}
