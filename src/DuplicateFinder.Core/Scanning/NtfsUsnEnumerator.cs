/*
 * Lists the files of an NTFS drive root by enumerating its master file table records through
 * DeviceIoControl, then rebuilding each path by following parent references up to the root record.
 * TryListFiles returns null when the root is not a bare drive root, the drive is not NTFS, the
 * volume cannot be opened or the enumeration fails, so the scanner walks the drive instead.
 * ListFiles first gathers every record into a dictionary keyed by file reference, then resolves
 * folder paths with a memoised recursion and keeps only non-folder entries whose chain reaches the
 * root.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Microsoft.Extensions.Logging;

namespace DuplicateFinder.Core.Scanning;

/// <summary>
/// Lists an NTFS drive root with FSCTL_ENUM_USN_DATA over \\.\X:, rebuilding each path from the
/// file reference numbers of its parents. Opening the volume usually needs an administrator.
/// </summary>
public sealed class NtfsUsnEnumerator(ILogger<NtfsUsnEnumerator> logger) : INtfsEnumerator
{
    private const uint FsctlEnumUsnData = 0x000900B3;
    private const uint GenericRead = 0x80000000;
    private const uint FileShareReadWrite = 0x00000003;
    private const uint OpenExisting = 3;
    private const int ErrorHandleEof = 38;
    // The low 48 bits of a reference are the MFT record number; record 5 is the root folder.
    private const ulong RecordNumberMask = 0x0000FFFFFFFFFFFF;
    private const ulong RootRecordNumber = 5;

    public IReadOnlyList<string>? TryListFiles(string root, CancellationToken cancellationToken)
    {
        // Only a three-character root such as C:\ qualifies; C:, C:\Data or a UNC path return null
        // at once.
        if (!OperatingSystem.IsWindows() || root.Length != 3 || !char.IsAsciiLetter(root[0]) || root[1] != ':' || root[2] != '\\')
            return null;

        try
        {
            if (new DriveInfo(root).DriveFormat != "NTFS") return null;
            // Read and write sharing leaves the volume usable by other processes; the using
            // declaration closes the handle also when ListFiles throws.
            using var volume = CreateFileW($@"\\.\{root[0]}:", GenericRead, FileShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            if (volume.IsInvalid)
            {
                // The error is read straight after CreateFileW, which SetLastError = true records
                // for this call.
                logger.LogInformation("Could not open the volume {Root} (error {Error}); walking it instead.", root, Marshal.GetLastWin32Error());
                return null;
            }
            return ListFiles(volume, root, cancellationToken);
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException)
        {
            // A Win32Exception thrown mid-enumeration also lands here, so records already read are
            // discarded rather than returned as a partial listing.
            logger.LogInformation("Could not read the change journal of {Root}: {Message}; walking it instead.", root, ex.Message);
            return null;
        }
    }

    private static List<string> ListFiles(SafeFileHandle volume, string root, CancellationToken cancellationToken)
    {
        // Keys and parents are full 64-bit references, sequence number included; a repeated key
        // keeps the last record read.
        var records = new Dictionary<ulong, (ulong Parent, string Name, bool IsFolder)>();
        // LowUsn 0 and HighUsn long.MaxValue admit records of every USN, and
        // StartFileReferenceNumber 0 starts at the first record.
        var input = new MftEnumData { HighUsn = long.MaxValue };
        var buffer = new byte[1 << 20];
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!DeviceIoControl(volume, FsctlEnumUsnData, ref input, Marshal.SizeOf<MftEnumData>(), buffer, buffer.Length, out var returned, IntPtr.Zero))
            {
                var error = Marshal.GetLastWin32Error();
                // ERROR_HANDLE_EOF ends the enumeration normally; any other error becomes a
                // Win32Exception that TryListFiles turns into null.
                if (error == ErrorHandleEof) break;
                throw new Win32Exception(error);
            }
            // A reply of only the 8-byte continuation reference carries no records.
            if (returned <= sizeof(ulong)) break;

            // The output starts with the reference to continue from, then USN_RECORD_V2 entries.
            input.StartFileReferenceNumber = BitConverter.ToUInt64(buffer, 0);
            for (var offset = sizeof(ulong); offset < returned;)
            {
                var length = BitConverter.ToInt32(buffer, offset);
                // A zero or negative RecordLength would leave the offset unchanged and loop
                // forever, so parsing of this buffer stops.
                if (length <= 0) break;
                // Offset 4 is MajorVersion; only version 2 records are read with the USN_RECORD_V2
                // layout, others are stepped over by their length.
                if (BitConverter.ToUInt16(buffer, offset + 4) == 2)
                {
                    var attributes = (FileAttributes)BitConverter.ToUInt32(buffer, offset + 52);
                    // FileNameLength at offset 56 counts bytes, so 16 bytes give an 8-character
                    // UTF-16 name read from FileNameOffset at 58.
                    var name = Encoding.Unicode.GetString(buffer, offset + BitConverter.ToUInt16(buffer, offset + 58), BitConverter.ToUInt16(buffer, offset + 56));
                    records[BitConverter.ToUInt64(buffer, offset + 8)] = (BitConverter.ToUInt64(buffer, offset + 16), name, attributes.HasFlag(FileAttributes.Directory));
                }
                offset += length;
            }
        }

        // Null is memoised too, so a chain that fails is not climbed again for the next file in
        // that folder.
        var folderPaths = new Dictionary<ulong, string?>();
        string? FolderPath(ulong reference, int depth)
        {
            // Masking drops the 16-bit sequence number, so any reference to record 5, whatever its
            // sequence, resolves to the root.
            if ((reference & RecordNumberMask) == RootRecordNumber) return root;
            if (folderPaths.TryGetValue(reference, out var known)) return known;
            // A parent missing from the journal, or a chain too deep to be real, leaves no path.
            if (depth > 1024 || !records.TryGetValue(reference, out var record)) return null;
            var parent = FolderPath(record.Parent, depth + 1);
            // The assignment stores the path and returns it in one step.
            return folderPaths[reference] = parent is null ? null : Path.Combine(parent, record.Name);
        }

        var files = new List<string>();
        foreach (var record in records.Values.Where(record => !record.IsFolder))
        {
            // Each file starts resolving at its parent with depth 0; a file whose chain misses the
            // root is left out.
            if (FolderPath(record.Parent, 0) is { } folder) files.Add(Path.Combine(folder, record.Name));
        }
        return files;
    }

    /// <summary>
    /// The three 8-byte fields make the 24-byte block passed as inputSize, matching the
    /// MFT_ENUM_DATA_V0 layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MftEnumData
    {
        public ulong StartFileReferenceNumber;
        public long LowUsn;
        public long HighUsn;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
        uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

    /// <summary>
    /// The input block goes by reference and a null overlapped pointer makes the call synchronous.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint controlCode, ref MftEnumData input, int inputSize,
        byte[] output, int outputSize, out int bytesReturned, IntPtr overlapped);
}
