using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace DuplicateFinder.App.Services;

/// <summary>The file operations of the results grid, through the Windows shell where Windows offers one.</summary>
public static class FileActions
{
    private const uint FoDelete = 0x0003;
    private const ushort FofSilent = 0x0004;
    private const ushort FofNoConfirmation = 0x0010;
    private const ushort FofAllowUndo = 0x0040;
    private const ushort FofNoErrorUi = 0x0400;
    // Asks before an item that does not fit the Recycle Bin would be erased; declining aborts.
    private const ushort FofWantNukeWarning = 0x4000;
    private const uint OaifAllowRegistration = 0x01;
    private const uint OaifRegisterExt = 0x02;
    private const uint OaifExec = 0x04;
    private const int ErrorCancelledHResult = unchecked((int)0x800704C7);

    /// <summary>Sends the file to the Recycle Bin; a refusal throws, so the file stays listed.</summary>
    public static void SendToRecycleBin(string path) => Recycle(path);

    public static void SendDirectoryToRecycleBin(string path) => Recycle(path);

    public static void DeleteDirectoryPermanently(string path) => Directory.Delete(path, recursive: true);

    /// <summary>
    /// Moves the file into the folder, inserting " (1)", " (2)" ... before the extension while the
    /// name is taken. Returns the new path.
    /// </summary>
    public static string MoveWithSuffix(string source, string destinationFolder)
    {
        var name = Path.GetFileNameWithoutExtension(source);
        var extension = Path.GetExtension(source);
        var target = Path.Combine(destinationFolder, Path.GetFileName(source));
        for (var number = 1; File.Exists(target) || Directory.Exists(target); number++)
            target = Path.Combine(destinationFolder, $"{name} ({number}){extension}");
        File.Move(source, target);
        return target;
    }

    public static void OpenWithDefaultApplication(string path) =>
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();

    /// <summary>Shows the Windows Open with dialog; false when it was closed without a choice.</summary>
    public static bool OpenWithDialog(string path, nint owner)
    {
        var info = new OpenAsInfo { File = path, Flags = OaifAllowRegistration | OaifRegisterExt | OaifExec };
        var result = SHOpenWithDialog(owner, ref info);
        if (result == ErrorCancelledHResult) return false;
        Marshal.ThrowExceptionForHR(result);
        return true;
    }

    public static void OpenInExplorer(string path) =>
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true })?.Dispose();

    private static void Recycle(string path)
    {
        var operation = new ShFileOpStruct
        {
            Func = FoDelete,
            // The shell reads a list of paths ended by an empty one.
            From = Path.GetFullPath(path) + "\0\0",
            Flags = (ushort)(FofAllowUndo | FofNoConfirmation | FofSilent | FofNoErrorUi | FofWantNukeWarning),
        };
        var result = SHFileOperation(ref operation);
        if (result != 0) throw new IOException($"The Recycle Bin refused {path} (error {result}).", new Win32Exception(result));
        if (operation.AnyOperationsAborted) throw new IOException($"Sending {path} to the Recycle Bin was cancelled.");
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOpStruct
    {
        public nint Window;
        public uint Func;
        [MarshalAs(UnmanagedType.LPWStr)] public string From;
        [MarshalAs(UnmanagedType.LPWStr)] public string? To;
        public ushort Flags;
        [MarshalAs(UnmanagedType.Bool)] public bool AnyOperationsAborted;
        public nint NameMappings;
        [MarshalAs(UnmanagedType.LPWStr)] public string? ProgressTitle;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenAsInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string File;
        [MarshalAs(UnmanagedType.LPWStr)] public string? Class;
        public uint Flags;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref ShFileOpStruct operation);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHOpenWithDialog(nint parent, ref OpenAsInfo info);
}
