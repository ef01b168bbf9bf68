/*
 * Holds the help text for the main window as a fixed list of title and body pairs. The list is
 * built once and exposed read-only. HelpWindow uses it as its list source and selects index 0 on
 * opening, so the order of entries here is the order shown and the first entry is the default. All
 * the text is literal. The sizes, limits, file names and paths it quotes are not read from any
 * constant, so they stay as written here if the behavior they describe changes.
 */
using System.Collections.Generic;

namespace DuplicateFinder.App;

/// <summary>
/// A pair of immutable strings. Because both properties are required and init-only, every object
/// initializer must set both, and neither can change after construction.
/// </summary>
public sealed class HelpTopic
{
    /// <summary>
    /// Copied into the window's heading text when its topic is selected.
    /// </summary>
    public required string Title { get; init; }
    /// <summary>
    /// Each body is built by joining literals with +. The whole expression is a constant, so it is
    /// one string. Every piece except the last ends with a space. Without that space, two sentences
    /// would run together with no gap in the displayed text.
    /// </summary>
    public required string Body { get; init; }
}

/// <summary>Field-level help for each control in the main window.</summary>
public static class HelpTopics
{
    /// <summary>
    /// The initializer runs once, when the type is first used, and every read returns the same list
    /// instance. Through IReadOnlyList callers cannot add or remove topics. Each new() is
    /// target-typed to HelpTopic. Backslashes and inner quotes are escaped, so "C:\\Windows"
    /// displays as C:\Windows, "\\\\.\\D:" displays as \\.\D:, and " (1)" keeps its quotes.
    /// %AppData% is shown literally; nothing here expands it.
    /// </summary>
    public static IReadOnlyList<HelpTopic> All { get; } =
    [
        new()
        {
            // This first entry is the one shown when the help window opens. Titles are not checked
            // for uniqueness, so two equal titles would both appear as separate items.
            Title = "Add folder / Remove",
            Body = "Add folder chooses the folders Duplicate Finder should scan. You can pick more than one. "
                + "The same folder is not added twice. Remove drops the folder that is selected in the list. "
                + "A folder that sits inside another selected folder is skipped, so those files are scanned only once.",
        },
        new()
        {
            Title = "Include extensions",
            Body = "List the file types you want, separated by commas or spaces. jpg, png, pdf or *.jpg, *.png, *.pdf are typical entries. "
                + "A leading dot and the * wildcard prefix are optional, and semicolons work too. "
                + "Leave the box empty to include every file type. If a type is listed here and also under Exclude extensions, it is skipped.",
        },
        new()
        {
            Title = "Exclude extensions",
            Body = "List types that should be skipped, in the same comma or space style as Include extensions. "
                + "Those files are not compared, even when Include extensions is empty or also names them.",
        },
        new()
        {
            Title = "Exclude paths",
            Body = "Put one path prefix on each line, or separate prefixes with semicolons. "
                + "A prefix covers that folder and everything under it. C:\\Windows matches C:\\Windows\\System32 and does not match C:\\WindowsOld. "
                + "The Windows folder is excluded by default; remove it from this field to scan it. "
                + "Matching files are left out of the scan. Duplicate Finder also skips standard Windows protected folders including WindowsApps and common system metadata files by default; the rest of Program Files remains included.",
        },
        new()
        {
            Title = "Minimum / maximum size",
            Body = "Sizes are in megabytes. An empty minimum means 0, so nothing is dropped for being small. "
                + "An empty maximum means there is no upper limit. "
                + "A file smaller than the minimum or larger than the maximum is not compared. Enter a number, or leave the box empty.",
        },
        new()
        {
            Title = "Include symbolic links",
            Body = "This is off by default so junctions and other links are not followed and cannot loop. "
                + "While it is off, reparse points are skipped. Turn it on to include them. "
                + "Directories that have already been seen are not entered again, which stops a link from walking the same tree forever.",
        },
        new()
        {
            Title = "Only compare files with the same name",
            Body = "This is off by default. Duplicate Finder then groups identical content even when the file names differ. "
                + "Turn it on to compare a file only when another file has the same name and the same size. "
                + "A name that appears only once at that size is ignored, so same bytes with a different name are not matched on their own. "
                + "Groups are still formed from the full SHA-256 and SHA-512. "
                + "If two different names are each duplicated and all of those copies share the same bytes, they show up in one group.",
        },
        new()
        {
            Title = "Scan",
            Body = "Scan needs at least one folder, and only one scan runs at a time. "
                + "It makes two passes. Pass 1 counts sizes and drops sizes that appear only once. Pass 2 keeps sizes that occur at least twice. "
                + "With “only compare files with the same name” on, that count is size plus file name instead of size alone. "
                + "Each remaining file gets a SHA-256 and SHA-512 of its first 64 KB. "
                + "A full SHA-256 and SHA-512 are computed only for files that still share a size and those prefix digests. "
                + "Files of 64 KB or smaller are fully hashed in the prefix pass. "
                + "A group appears only when two or more files share both full digests. "
                + "The group id is the first 12 hexadecimal characters of the SHA-256. "
                + "If another group already uses those 12 characters, a suffix such as -2 is added.",
        },
        new()
        {
            Title = "Cancel",
            Body = "Cancel stops the scan that is running and stops its hash-worker processes. "
                + "The status shows when cancellation has finished. A new scan cannot start until this one has stopped, "
                + "and a cancelled scan does not fill the results list.",
        },
        new()
        {
            Title = "Progress",
            Body = "One bar shows work that has a known total. It stays empty while the app is idle, and it does not move on its own. "
                + "The first pass is only counting files, so the bar stays empty then too. The line above it shows how many files have been counted. "
                + "After that count, the bar fills as the second pass revisits those files and as the prefix and full hashes finish. "
                + "It reaches the end when the scan is done. If some files cannot be hashed, a failure count appears under the bar. Those failures do not stop the scan.",
        },
        new()
        {
            Title = "Results grid",
            Body = "Each row is one file in a duplicate group. The columns are Group, Path, Size, SHA-256, SHA-512, Created, and Modified. "
                + "Rows that share a group id have the same content and the same background color; the next group uses the other color. "
                + "Hover a hash cell to see the full digest. You can select more than one row. Delete, Move, Open, and Open location use that selection. "
                + "Double-click a row to open that file with its default application. Right-click a row for Open, Delete selected, Open with, Open location, Exclude parent folder, and Delete parent folder. "
                + "Delete selected removes the selected file rows using the same Recycle Bin and keep-one safeguards as the toolbar button. "
                + "The parent-folder submenus list the file's containing folder and its ancestors, but never the drive root. "
                + "Excluding a folder saves it in Exclude paths for future scans. Deleting a folder follows the Warn, Recycle, or Delete behavior selected in Settings.",
        },
        new()
        {
            Title = "Settings",
            Body = "Settings is beside Help in the menu bar. Parent-folder deletion defaults to Warn, which asks for confirmation before permanently deleting the selected folder and its contents. "
                + "Recycle sends the folder to the Recycle Bin without another prompt. Delete permanently removes it without another prompt. "
                + "The selected behavior is saved in %AppData%\\DuplicateFinder\\settings.json.",
        },
        new()
        {
            Title = "Delete selected",
            Body = "Delete selected sends the selected files to the Recycle Bin through the Windows shell. It does not permanently erase them. "
                + "If the selection would remove every copy in a group, the dialog offers Keep one copy or Delete every copy. "
                + "Keep one copy leaves the copy whose path comes first alphabetically in each fully selected group, and recycles the rest of the selection. "
                + "Delete every copy recycles the whole selection. Other groups, where you left at least one copy unselected, are recycled as selected. "
                + "If the Recycle Bin refuses a file, that file stays where it is and stays in the list. After a delete, a group with only one file left is removed from the results.",
        },
        new()
        {
            Title = "Move selected",
            Body = "Move selected asks for a destination folder and moves the selected files there. The row then shows the new path. "
                + "If the destination already has that file name, Duplicate Finder inserts \" (1)\" before the extension, then \" (2)\", and so on. "
                + "A file that cannot be moved stays in place.",
        },
        new()
        {
            Title = "Open / Open with",
            Body = "Double-click a row, or use Open, to start that file with the application Windows uses for its type. Open on the toolbar does this for up to 10 selected files. Further selected files are not opened. "
                + "Right-click a row and choose Open with to pick an application for that one file. The Windows Open with dialog can also set that choice as the default for the file type. "
                + "Closing the dialog leaves the file unopened.",
        },
        new()
        {
            Title = "Open location",
            Body = "Open location starts File Explorer with the file selected. It does this for up to 10 selected files. Further selected files are not opened. "
                + "The same command is on the right-click menu.",
        },
        new()
        {
            Title = "Export CSV / Export JSON",
            Body = "Both commands save every row currently in the results, not only the rows you selected. "
                + "CSV writes one line per file, with the group id, path, size in bytes, SHA-256, SHA-512, and created and modified times in UTC. "
                + "JSON writes one object per group, with the shared hashes and size and the files in that group. Choose a file name in the save dialog. Export is unavailable while a scan is running or when there are no results.",
        },
        new()
        {
            Title = "Light / Dark mode",
            Body = "The button under Scan switches between light and dark. Its label is the mode you will switch to. "
                + "The choice is saved in %AppData%\\DuplicateFinder\\settings.json and restored the next time you open the app. The first launch follows the Windows app theme.",
        },
        new()
        {
            Title = "Log",
            Body = "The log at the bottom of the window shows the latest 1,000 lines. The same messages are appended to "
                + "%AppData%\\DuplicateFinder\\logs\\log-YYYYMMDD.txt, with a new file each day. "
                + "Skipped folders, hash problems, and completed deletes, moves, and exports are written there.",
        },
        new()
        {
            Title = "Where files come from",
            Body = "Duplicate Finder tries the fastest listing that fits the folder. "
                + "When the folder is indexed, it asks Windows Search (the Search.CollatorDSO catalog, scoped to that folder). If the catalog returns nothing for a folder that is not empty, it falls back. "
                + "A drive root such as D:\\ can be listed with the NTFS change journal (FSCTL_ENUM_USN_DATA) when this process can open \\\\.\\D:, which usually means running as administrator. "
                + "Otherwise it walks the directory tree. Network and removable drives use that walk.",
        },
        new()
        {
            Title = "Large files",
            Body = "Files of 256 MB and larger get their full SHA-256 and SHA-512 in DuplicateFinder.HashWorker.exe, which sits beside the app, so a problem in a huge file stays out of the window. Smaller files are hashed in this app. "
                + "Full hashes of files of 1 MB and larger are read in 64 MB memory-mapped views instead of loading the whole file. "
                + "The first 64 KB of a large file is still hashed in this app; only the full hash of a 256 MB or larger file uses the worker.",
        },
        new()
        {
            Title = "Locked or inaccessible files",
            Body = "When access to a file or folder is denied, Duplicate Finder asks whether to take ownership and grant your Windows account full control. "
                + "Windows asks for administrator approval. For a folder, the change applies recursively to its contents. "
                + "Check the box in the prompt to apply your choice to every other access issue during this scan. "
                + "If you skip an item or cancel administrator approval, it is logged and skipped; a file that cannot be hashed is included in the failure count.",
        },
        new()
        {
            Title = "Empty files",
            Body = "Empty files all share the SHA-256 and SHA-512 of an empty file, so they show up as one duplicate group unless a minimum size greater than zero excludes them.",
        },
    ];
}
