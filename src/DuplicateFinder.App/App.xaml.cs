/*
 * Starts the WPF application in one of two modes. If the first argument is the helper flag, it
 * runs the elevated access repair with the next two arguments and shuts down with code 0 or 1,
 * without building the host or showing a window. Otherwise it builds a generic host, routes
 * logging into one shared provider and registers the services as singletons. It then starts the
 * host, applies the saved theme and shows the main window taken from the container. On exit it
 * saves the view model's settings before stopping and disposing the host, and UI-thread exceptions
 * are shown in a message box instead of ending the process.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Threading;
using DuplicateFinder.App.Services;
using DuplicateFinder.App.ViewModels;
using DuplicateFinder.Core.Duplicates;
using DuplicateFinder.Core.Hashing;
using DuplicateFinder.Core.Pipeline;
using DuplicateFinder.Core.Scanning;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DuplicateFinder.App;

public partial class App : Application
{
    /// <summary>
    /// Set only on normal startup. It stays null in helper mode, which is why OnExit checks it
    /// before stopping the host.
    /// </summary>
    private IHost? _host;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The flag must match exactly, case included, and only the first argument is checked. For
        // example, "--repair-access-service a b" passes "a" and "b" to RunAsync. Any other
        // argument count is rejected below.
        if (e.Args.Length > 0 && e.Args[0] == "--repair-access-service")
        {
            try
            {
                if (e.Args.Length != 3)
                {
                    // Thrown inside the try so the filter below catches it and reports it in the
                    // same message box with exit code 1.
                    throw new ArgumentException("The elevated access helper received invalid arguments.");
                }

                await ElevatedAccessRepairHost.RunAsync(e.Args[1], e.Args[2]);
                // Reached only when RunAsync completes without throwing.
                Shutdown(0);
            }
            catch (Exception ex) when (ex is ArgumentException
                or InvalidOperationException
                or IOException
                or UnauthorizedAccessException
                or SecurityException
                or TimeoutException
                or Win32Exception)
            {
                MessageBox.Show(ex.Message, "Duplicate Finder access helper", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }

            // Returning here keeps the helper process from attaching the dispatcher handler,
            // building the host or opening a window.
            return;
        }

        // Attached before the host is built, so an exception on the UI thread from this point is
        // shown rather than ending the process.
        DispatcherUnhandledException += OnDispatcherUnhandledException;

        // Created outside the container so one instance serves both as the logging provider and as
        // the injectable singleton registered below.
        var appLog = new AppLog();
        var builder = Host.CreateApplicationBuilder();
        // With the default providers cleared, log output goes only to appLog, and Debug and Trace
        // messages are dropped.
        builder.Logging.ClearProviders();
        builder.Logging.SetMinimumLevel(LogLevel.Information);
        builder.Logging.AddProvider(appLog);

        builder.Services.AddSingleton(appLog);
        // Each interface is registered through a factory that resolves the concrete singleton.
        // This way the interface and the concrete type share one instance instead of two.
        builder.Services.AddSingleton<AccessIssueRecoveryService>();
        builder.Services.AddSingleton<IAccessIssueRecovery>(provider => provider.GetRequiredService<AccessIssueRecoveryService>());
        builder.Services.AddSingleton<UserSettingsStore>();
        builder.Services.AddSingleton<ThemeService>();
        builder.Services.AddSingleton<IndexedSearchService>();
        builder.Services.AddSingleton<IIndexedSearchService>(provider => provider.GetRequiredService<IndexedSearchService>());
        builder.Services.AddSingleton<NtfsUsnEnumerator>();
        builder.Services.AddSingleton<INtfsEnumerator>(provider => provider.GetRequiredService<NtfsUsnEnumerator>());
        builder.Services.AddSingleton<FileScannerService>();
        builder.Services.AddSingleton<IFileScannerService>(provider => provider.GetRequiredService<FileScannerService>());
        builder.Services.AddSingleton<DuplicateDetectionService>();
        builder.Services.AddSingleton<IDuplicateDetectionService>(provider => provider.GetRequiredService<DuplicateDetectionService>());
        // A factory is needed because the constructor takes a file path that the container cannot
        // supply. The cache file is in the roaming AppData folder under DuplicateFinder.
        builder.Services.AddSingleton<IHashCache>(provider => new PersistentHashCache(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DuplicateFinder", "hash-cache.json"),
            provider.GetRequiredService<ILogger<PersistentHashCache>>()));
        builder.Services.AddSingleton<HashingService>();
        builder.Services.AddSingleton<LargeFileWorkerPool>();
        builder.Services.AddSingleton<IFileHasher, CompositeFileHasher>();
        builder.Services.AddSingleton<DuplicateScanPipeline>();
        builder.Services.AddSingleton<UiController>();
        builder.Services.AddSingleton<MainViewModel>();
        builder.Services.AddSingleton<MainWindow>();

        _host = builder.Build();
        _host.Start();

        // Settings are loaded and the theme is applied before the window is resolved and shown, so
        // the first frame already uses the saved theme.
        var settings = _host.Services.GetRequiredService<UserSettingsStore>().Load();
        _host.Services.GetRequiredService<ThemeService>().Apply(settings.DarkMode);

        var window = _host.Services.GetRequiredService<MainWindow>();
        // Assigned so that OnExit can reach the view model through the window's DataContext.
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The pattern fails when there is no window or when the DataContext is some other type,
        // and in that case nothing is saved.
        if (MainWindow?.DataContext is MainViewModel viewModel)
        {
            viewModel.SaveSettings();
        }

        if (_host != null)
        {
            // OnExit is synchronous, so the stop is waited on directly. It is capped at three
            // seconds, and the host is disposed only after the stop returns.
            _host.StopAsync(TimeSpan.FromSeconds(3)).GetAwaiter().GetResult();
            _host.Dispose();
        }

        base.OnExit(e);
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(e.Exception.Message, "Duplicate Finder");
        // Marking the exception handled keeps the application running after the message is closed.
        e.Handled = true;
    }
}
