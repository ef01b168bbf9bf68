using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using Microsoft.Extensions.Logging;

namespace DuplicateFinder.App.Services;

/// <summary>
/// The app's only logging provider: the latest 1,000 lines for the window, and every line appended
/// to %AppData%\DuplicateFinder\logs\log-YYYYMMDD.txt, a new file each day.
/// </summary>
public sealed class AppLog : ILoggerProvider
{
    private const int MaxLines = 1000;
    private static readonly string LogFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DuplicateFinder", "logs");
    private readonly object _fileGate = new();

    /// <summary>Changed on the UI thread only, since the window binds to it.</summary>
    public ObservableCollection<string> Lines { get; } = [];

    public string LogFilePath => Path.Combine(LogFolder, $"log-{DateTime.Now:yyyyMMdd}.txt");

    public ILogger CreateLogger(string categoryName) => new Logger(this);

    public void Dispose()
    {
    }

    private void Write(string line)
    {
        lock (_fileGate)
        {
            try
            {
                Directory.CreateDirectory(LogFolder);
                File.AppendAllText(LogFilePath, line + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The window still shows the line when the file cannot be written.
            }
        }

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) AddLine(line);
        else dispatcher.BeginInvoke(() => AddLine(line));
    }

    private void AddLine(string line)
    {
        Lines.Add(line);
        while (Lines.Count > MaxLines) Lines.RemoveAt(0);
    }

    private sealed class Logger(AppLog log) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var message = formatter(state, exception);
            if (exception is not null) message += " " + exception.Message;
            log.Write($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {logLevel}: {message}");
        }
    }
}
