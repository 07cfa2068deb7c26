using Zenvalia.AV.ServiceStub;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenvalia.AV.UI.Tests;

/// <summary>
/// One service stand-in for the whole "stub" collection (both pipes have fixed names), with a temporary
/// data folder and a temporary folder watched by real-time protection.
/// </summary>
public sealed class StubFixture : IDisposable
{
    /// <summary>
    /// The tests expect a file with this text to be reported as "EICAR-Test-File".
    /// </summary>
    public const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

    private readonly StubService _stub;

    public string Root { get; } = Directory.CreateTempSubdirectory("zenvalia-tests-").FullName;

    public StubFixture()
    {
        var rtpFolder = Directory.CreateDirectory(Path.Combine(Root, "watched")).FullName;
        // The watched folder is the stub's only RTP folder, and it is also the folder a scheduled
        // quick scan would cover.
        _stub = new StubService(Path.Combine(Root, "data"), [rtpFolder]);
        _stub.Start();
    }

    public void Dispose()
    {
        // The stub is disposed first so its pipes and watchers let go before the folder is
        // deleted.
        _stub.Dispose();
        Directory.Delete(Root, recursive: true);
    }

    /// <summary>Waits for a value that an event handler hands to <paramref name="source"/>.</summary>
    public static async Task<T> WithinAsync<T>(TaskCompletionSource<T> source, int seconds = 20)
        => await source.Task.WaitAsync(TimeSpan.FromSeconds(seconds));
}

[CollectionDefinition("stub")]
public sealed class StubCollection : ICollectionFixture<StubFixture>;
