using DuplicateFinder.Core.Hashing;

// Hashes one large file outside the app: prints "<sha256> <sha512>" in hex on one line.
if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: DuplicateFinder.HashWorker <file>");
    return 2;
}

try
{
    var hashes = new HashingService().ComputeFullHash(args[0], CancellationToken.None);
    Console.WriteLine($"{hashes.Sha256} {hashes.Sha512}");
    return 0;
}
catch (UnauthorizedAccessException ex)
{
    Console.Error.WriteLine(ex.Message);
    return LargeFileWorkerPool.AccessDeniedExitCode;
}
catch (IOException ex)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}
