using System.Data.OleDb;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace DuplicateFinder.Core.Scanning;

/// <summary>Asks the Windows Search catalog (Search.CollatorDSO) for the files under a folder.</summary>
public sealed class IndexedSearchService(ILogger<IndexedSearchService> logger) : IIndexedSearchService
{
    private const string ConnectionString = "Provider=Search.CollatorDSO;Extended Properties='Application=Windows';";

    public IReadOnlyList<string>? TryListFiles(string folder, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            logger.LogInformation("Windows Search is not available here; walking {Path}.", folder);
            return null;
        }

        try
        {
            using var connection = new OleDbConnection(ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            // The scope is a parameter, so a folder name is never read as query text.
            command.CommandText = "SELECT System.ItemPathDisplay FROM SystemIndex WHERE SCOPE = ?";
            command.Parameters.Add(new OleDbParameter("scope", "file:" + folder));
            var paths = new List<string>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!reader.IsDBNull(0)) paths.Add(reader.GetString(0));
            }
            return paths;
        }
        // OleDbException and COM failures of a missing provider are both ExternalExceptions.
        catch (Exception ex) when (ex is ExternalException or InvalidOperationException or InvalidCastException)
        {
            logger.LogInformation("Windows Search is not available for {Path}: {Message}", folder, ex.Message);
            return null;
        }
    }
}
