// Stand-in for the Zenvalia Antivirus service: runs StubService on the service's named pipes until Ctrl+C.
using Zenvalia.AV.ServiceStub;

var dataDir = args.Length > 0
    ? args[0]
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zenvalia Antivirus");

// The quick-scan folders, picked the way the UI picks them.
var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
var rtpFolders = new[]
    {
        Path.Combine(home, "Downloads"),
        Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
    }
    .Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f))
    .Distinct(StringComparer.OrdinalIgnoreCase)
    .ToList();

using var stub = new StubService(dataDir, rtpFolders);
stub.Start();
Console.WriteLine($"Zenvalia Antivirus service stub listening on pipe {StubService.PipeName} (data: {dataDir}); Ctrl+C to stop.");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stub.Dispose();
await stop.Task;
