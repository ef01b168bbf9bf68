using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows;
using DuplicateFinder.App.ViewModels;
using DuplicateFinder.Core.Scanning;
using Microsoft.Extensions.Logging;

namespace DuplicateFinder.App.Services;

/// <summary>
/// Asks the user what to do about a denied file or folder. Take ownership starts this program
/// elevated in its --repair-access-service mode for that one path.
/// </summary>
public sealed class AccessIssueRecoveryService(ILogger<AccessIssueRecoveryService> logger) : IAccessIssueRecovery
{
    private readonly object _gate = new();
    private AccessIssueDecision? _applyToAll;

    public void BeginScan()
    {
        lock (_gate) _applyToAll = null;
    }

    /// <summary>Called from scan threads; one prompt is shown at a time.</summary>
    public bool TryRecover(string path)
    {
        AccessIssueDecision decision;
        lock (_gate)
        {
            decision = _applyToAll ?? Application.Current.Dispatcher.Invoke(() => AccessIssuePrompt.Ask(Application.Current.MainWindow, path));
            if (decision.ApplyToAll) _applyToAll = decision;
        }

        if (!decision.TakeOwnership)
        {
            logger.LogWarning("Skipped {Path}: access denied.", path);
            return false;
        }

        try
        {
            var sid = WindowsIdentity.GetCurrent().User?.Value ?? throw new InvalidOperationException("The current account has no SID.");
            var info = new ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("The program path is unknown."))
            {
                UseShellExecute = true,
                Verb = "runas",
            };
            info.ArgumentList.Add("--repair-access-service");
            info.ArgumentList.Add(path);
            info.ArgumentList.Add(sid);
            using var helper = Process.Start(info) ?? throw new InvalidOperationException("The access helper did not start.");
            helper.WaitForExit();
            if (helper.ExitCode == 0)
            {
                logger.LogInformation("Took ownership of {Path}.", path);
                return true;
            }
            logger.LogWarning("Skipped {Path}: the access helper could not repair it.", path);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // A refused administrator approval ends up here as well.
            logger.LogWarning("Skipped {Path}: {Message}", path, ex.Message);
        }
        return false;
    }
}
