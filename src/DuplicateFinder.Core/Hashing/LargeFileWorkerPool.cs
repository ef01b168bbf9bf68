using System.Diagnostics;

namespace DuplicateFinder.Core.Hashing;

/// <summary>
/// Runs DuplicateFinder.HashWorker from the app's own folder for each large file, a few at a time.
/// Cancelling kills the worker of that file.
/// </summary>
public sealed class LargeFileWorkerPool
{
    /// <summary>The worker's exit code for a denied file (ERROR_ACCESS_DENIED).</summary>
    public const int AccessDeniedExitCode = 5;
    private const int MaxWorkers = 2;

    private readonly SemaphoreSlim _slots = new(MaxWorkers);

    public async Task<FileHashes> HashAsync(string path, CancellationToken cancellationToken)
    {
        await _slots.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory,
                OperatingSystem.IsWindows() ? "DuplicateFinder.HashWorker.exe" : "DuplicateFinder.HashWorker"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.ArgumentList.Add(path);
            using var process = Process.Start(info) ?? throw new IOException("The hash worker did not start.");
            var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
            var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
            try
            {
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                process.Kill(entireProcessTree: true);
                throw;
            }

            if (process.ExitCode == AccessDeniedExitCode) throw new UnauthorizedAccessException((await error.ConfigureAwait(false)).Trim());
            if (process.ExitCode != 0) throw new IOException((await error.ConfigureAwait(false)).Trim());
            var digests = (await output.ConfigureAwait(false)).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (digests.Length != 2) throw new IOException("The hash worker printed no digests for " + path);
            return new FileHashes(digests[0], digests[1]);
        }
        finally
        {
            _slots.Release();
        }
    }
}
