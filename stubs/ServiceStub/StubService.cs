// Stand-in for the Zenvalia Antivirus service: serves the command and notification pipes the UI talks to.
// It is a plain test peer, not a protection product, and it never activates a licence.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Zenvalia.AV.ServiceStub;

/// <summary>An error answered as {"error": {"code", "message"}}.</summary>
public sealed class RpcError(int code, string message) : Exception(message) { public int Code => code; }

public sealed partial class StubService : IDisposable
{
    public const string PipeName = "FenleDor-E47A45F2-1720-40F1-8442-A4A56192C605";
    public const string NotifyPipeName = PipeName + "-notify";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { IncludeFields = true };

    private readonly string _dataDir;
    private readonly IReadOnlyList<string> _rtpFolders;
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<NamedPipeServerStream, byte> _pipes = new();
    private readonly List<NotifyClient> _clients = [];
    private readonly List<Task> _loops = [];
    private readonly object _gate = new();
    private readonly DateTime _startUtc = DateTime.UtcNow;
    private readonly string _version = typeof(StubService).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    private Timer? _scheduleTimer;

    // SetScanSettings; defaults: no size limit, no exclusions.
    private long? _maxScanBytes;
    private string[] _excludedPaths = [], _excludedExtensions = [];

    // SetSchedule.
    private JsonObject? _schedule;
    private DateTime _scheduleSetAt;
    private readonly Dictionary<string, DateTime> _lastScheduledRun = [];

    private sealed record NotifyClient(NamedPipeServerStream Pipe, SemaphoreSlim Lock);

    public StubService(string dataDir, IReadOnlyList<string> rtpFolders)
    {
        _dataDir = Path.GetFullPath(dataDir);
        _rtpFolders = rtpFolders.ToList();
        _qDir = Path.Combine(_dataDir, "quarantine");
        Directory.CreateDirectory(_qDir);
        LoadQuarantineIndex();
    }

    /// <summary>Starts serving both pipes in background tasks and returns at once.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_loops.Count > 0) return;
            _loops.Add(Task.Run(() => AcceptLoop(PipeName, PipeDirection.InOut, ServeCommandsAsync)));
            _loops.Add(Task.Run(() => AcceptLoop(NotifyPipeName, PipeDirection.Out, AddNotifyClientAsync)));
            _scheduleTimer = new Timer(_ => CheckSchedule(), null, 30_000, 30_000);
        }
    }

    /// <summary>Stops serving; closes the pipes and the watchers.</summary>
    public void Dispose()
    {
        if (_cts.IsCancellationRequested) return;
        _cts.Cancel();
        _scheduleTimer?.Dispose();
        _scan?.Cts.Cancel();
        SetWatchers(false);
        foreach (var pipe in _pipes.Keys) ClosePipe(pipe);
        lock (_clients) _clients.Clear();
        try { Task.WaitAll([.. _loops, _scan?.Task ?? Task.CompletedTask], TimeSpan.FromSeconds(3)); } catch { }
    }

    // ---------- pipes: frames are a little-endian int32 length (1..16 MiB), then UTF-8 JSON ----------

    private async Task AcceptLoop(string name, PipeDirection direction, Func<NamedPipeServerStream, Task> serve)
    {
        while (!_cts.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = new NamedPipeServerStream(name, direction, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                _pipes[pipe] = 0;
                await pipe.WaitForConnectionAsync(_cts.Token);
                var connected = pipe;
                _ = Task.Run(() => serve(connected));
            }
            catch
            {
                if (pipe is not null) ClosePipe(pipe);
                if (!_cts.IsCancellationRequested) await Task.Delay(200);
            }
        }
    }

    private void ClosePipe(NamedPipeServerStream pipe) { _pipes.TryRemove(pipe, out _); try { pipe.Dispose(); } catch { } }

    private async Task ServeCommandsAsync(NamedPipeServerStream pipe)
    {
        try
        {
            while (await ReadFrameAsync(pipe, _cts.Token) is { } frame)
            {
                JsonNode? id = null;
                JsonObject answer;
                try
                {
                    var request = JsonNode.Parse(frame) as JsonObject ?? throw new RpcError(-32600, "Invalid request");
                    id = request["id"]?.DeepClone();
                    var method = (string?)request["method"] ?? throw new RpcError(-32600, "Missing method");
                    var result = await DispatchAsync(method, request["params"] as JsonObject);
                    answer = new JsonObject { ["id"] = id, ["result"] = result };
                }
                catch (Exception e)
                {
                    var code = e switch { RpcError r => r.Code, JsonException => -32700, _ => -32603 };
                    answer = new JsonObject { ["id"] = id?.DeepClone(), ["error"] = new JsonObject { ["code"] = code, ["message"] = e.Message } };
                }
                await WriteFrameAsync(pipe, JsonSerializer.SerializeToUtf8Bytes(answer), _cts.Token);
            }
        }
        catch { /* client gone or bad frame: drop the connection */ }
        finally { ClosePipe(pipe); }
    }

    private async Task AddNotifyClientAsync(NamedPipeServerStream pipe)
    {
        var client = new NotifyClient(pipe, new SemaphoreSlim(1, 1));
        lock (_clients) _clients.Add(client);
        await SendAsync(client, Frame("service.ready", new JsonObject { ["engineLoaded"] = true, ["rtpEnabled"] = _rtpEnabled }));
    }

    private static byte[] Frame(string method, JsonObject parameters) =>
        JsonSerializer.SerializeToUtf8Bytes(new JsonObject { ["method"] = method, ["params"] = parameters });

    /// <summary>Writes a notification to every connected client, dropping those that fail.</summary>
    private Task BroadcastAsync(string method, JsonObject parameters)
    {
        var frame = Frame(method, parameters);
        lock (_clients) return Task.WhenAll(_clients.ToList().Select(c => SendAsync(c, frame)));
    }

    private async Task SendAsync(NotifyClient client, byte[] frame)
    {
        await client.Lock.WaitAsync();
        try { await WriteFrameAsync(client.Pipe, frame, _cts.Token); }
        catch
        {
            lock (_clients) _clients.Remove(client);
            ClosePipe(client.Pipe);
        }
        finally { client.Lock.Release(); }
    }

    /// <summary>Reads one frame; null on a clean end of stream before a frame starts.</summary>
    private static async Task<byte[]?> ReadFrameAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        int n = await stream.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false, ct);
        if (n == 0) return null;
        int length = n == 4 ? BinaryPrimitives.ReadInt32LittleEndian(header) : 0;
        if (length < 1 || length > 16 * 1024 * 1024) throw new InvalidDataException("bad frame length");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, ct);
        return payload;
    }

    private static async Task WriteFrameAsync(Stream stream, byte[] payload, CancellationToken ct)
    {
        var frame = new byte[4 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
        payload.CopyTo(frame, 4);
        await stream.WriteAsync(frame, ct);
        await stream.FlushAsync(ct);
    }

    // ---------- methods ----------

    private static JsonObject Ok() => new() { ["ok"] = true };

    private async Task<JsonNode?> DispatchAsync(string method, JsonObject? p)
    {
        int limit = (int?)p?["limit"] is > 0 and var l ? l : int.MaxValue;
        switch (method)
        {
            case "GetStatus": return GetStatus();
            // Licence server stand-in: every request is refused.
            case "Activate": return new JsonObject { ["success"] = false, ["error"] = "Invalid license key" };
            case "UpdateSignatures": throw new RpcError(403, "License required to update signatures.");
            case "DownloadAppUpdate": throw new RpcError(403, "License required to download updates.");
            case "CheckAppUpdate": return new JsonObject { ["available"] = false, ["latestVersion"] = _version, ["releaseNotes"] = "" };
            case "StartScan": return StartScan(p);
            case "PauseScan" or "ResumeScan":
                if (_scan is { Done: false } run) run.Paused = method == "PauseScan";
                return Ok();
            case "CancelScan": await CancelScanAsync(); return Ok();
            case "ListQuarantine": return ListQuarantine();
            case "RestoreQuarantine": return RemoveQuarantine((string?)p?["id"] ?? "", restore: true);
            case "DeleteQuarantine": return RemoveQuarantine((string?)p?["id"] ?? "", restore: false);
            case "GetDetectionStats": return GetDetectionStats();
            case "GetDetectionHistory": return Newest(_detections, limit);
            case "GetScanHistory": return Newest(_scans, limit);
            case "SetRtp": return SetRtp((bool?)p?["enabled"] ?? false);
            case "SetSchedule": SetSchedule(p ?? []); return Ok();
            case "SetScanSettings": SetScanSettings(p); return Ok();
            case "GetSupportInfo":
                var file = Path.Combine(AppContext.BaseDirectory, "support.json");
                return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) : throw new RpcError(500, "support.json not found");
            default: throw new RpcError(-32601, $"Method not found: {method}");
        }
    }

    private JsonObject GetStatus()
    {
        var run = _scan;
        bool scanning = run is { Done: false };
        return new JsonObject
        {
            ["engineLoaded"] = true, ["rtpEnabled"] = _rtpEnabled,
            ["licenseState"] = "unlicensed", ["trialSecondsRemaining"] = -1, ["licenseValid"] = false,
            ["signatureVersion"] = string.Create(CultureInfo.InvariantCulture, $"stub-1 ({_startUtc:dd MMM yyyy HH-mm} +0000)"),
            ["appVersion"] = _version, ["updateReadyPath"] = "", ["updateReadyVersion"] = "", ["updateDownloading"] = false,
            ["scanning"] = scanning, ["counting"] = scanning && run!.Counting,
            ["filesScanned"] = run?.Record.FilesScanned ?? 0, ["totalFiles"] = run?.TotalFiles ?? 0,
            ["threatsFound"] = run?.Record.ThreatsFound ?? 0, ["currentPath"] = scanning ? run!.CurrentPath : "",
            ["rtpBlockedTotal"] = _rtpBlockedTotal, ["rtpBlockedToday"] = _rtpBlockedDay == DateTime.Now.Date ? _rtpBlockedToday : 0,
            ["rtpLastThreatTime"] = _rtpLastThreatTime,
        };
    }

    private void SetScanSettings(JsonObject? p)
    {
        var size = Regex.Match(p?["scanMaxSize"]?.ToString() ?? "", @"^\s*(\d+)"); // "100 MB" -> 100 MiB; no number: no limit
        string[] List(string key) => (p?[key] as JsonArray ?? []).Select(n => n?.ToString().Trim() ?? "").Where(s => s.Length > 0).ToArray();
        lock (_gate)
        {
            _maxScanBytes = size.Success && long.TryParse(size.Groups[1].Value, out var mb) ? mb * 1024 * 1024 : null;
            _excludedPaths = List("excludedPaths");
            _excludedExtensions = List("excludedExtensions").Select(e => e.StartsWith('.') ? e : "." + e).ToArray();
        }
    }

    // ---------- schedule ----------

    private void SetSchedule(JsonObject p)
    {
        lock (_gate)
        {
            (_schedule, _scheduleSetAt) = ((JsonObject)p.DeepClone(), DateTime.Now);
            _lastScheduledRun.Clear();
            File.WriteAllText(Path.Combine(_dataDir, "schedule.json"), p.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>Every 30 s: starts each enabled entry whose time of day has passed and that has not run within its period.</summary>
    private void CheckSchedule()
    {
        foreach (var (key, type) in new[] { ("QuickScan", "quick"), ("FullScan", "full") })
        {
            lock (_gate)
            {
                if (_schedule?[key] is not JsonObject entry || (bool?)entry["Enabled"] != true
                    || !TimeSpan.TryParse((string?)entry["Time"] ?? "", CultureInfo.InvariantCulture, out var time)) continue;
                DateTime due;
                if (_lastScheduledRun.TryGetValue(key, out var last)) // one period after the last run's day
                    due = ((string?)entry["Frequency"] switch { "Weekly" => last.Date.AddDays(7), "Monthly" => last.Date.AddMonths(1), _ => last.Date.AddDays(1) }) + time;
                else // the first time of day after the schedule was set
                    due = _scheduleSetAt.Date + time is var d && d <= _scheduleSetAt ? d.AddDays(1) : d;
                if (DateTime.Now < due || _scan is { Done: false }) continue;
                try
                {
                    var paths = type == "quick" ? _rtpFolders.ToList()
                        : DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.RootDirectory.FullName).ToList();
                    StartScanCore(type, paths, null, scheduled: true);
                    _lastScheduledRun[key] = DateTime.Now;
                }
                catch { /* try again on the next tick */ }
            }
        }
    }
}
