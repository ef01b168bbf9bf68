namespace DuplicateFinder.Core.Scanning;

/// <summary>
/// Fraction runs from 0 to 1 and only rises during a scan; it stays 0 while pass 1 counts files.
/// </summary>
public sealed record ScanProgress(string Phase, double Fraction, int HashFailures);
