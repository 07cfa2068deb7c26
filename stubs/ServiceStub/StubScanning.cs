// Stand-in for the Zenvalia Antivirus service: scans, real-time protection, quarantine and history.
// Its only "signature" is the EICAR test string.
using System.Diagnostics;
using System.IO.Enumeration;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Zenvalia.AV.ServiceStub;

public sealed partial class StubService
{
    private const string ThreatName = "EICAR-Test-File";
    // Joined at run time, so neither this source nor the assembly holds the whole test string.
    private static readonly string EicarHead = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$";
    private static readonly byte[] Eicar = Encoding.ASCII.GetBytes(EicarHead + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");

    private readonly string _qDir;
    private readonly object _rtpLock = new();
    private List<QuarantineItem> _quarantine = [];
    private readonly List<Detection> _detections = [];
    private readonly List<ScanRecord> _scans = [];
    private readonly List<FileSystemWatcher> _watchers = [];
    private readonly HashSet<string> _restored = new(StringComparer.OrdinalIgnoreCase); // real-time protection leaves these alone
    private volatile ScanRun? _scan; // the running scan, or the last one
    private volatile bool _rtpEnabled;
    private long _rtpBlockedTotal, _rtpBlockedToday, _rtpLastThreatTime;
    private DateTime _rtpBlockedDay;

    private sealed record QuarantineItem(string Id, string OriginalPath, string ThreatName, string Sha256, string QuarantinedAt, long Size);

    private sealed record Detection(string Timestamp, string Source, string FilePath, string ThreatName, string Action, string Sha256)
    {
        [JsonIgnore] public DateTime Utc { get; } = DateTime.UtcNow;
    }

    private sealed class ScanRecord // serialised as a GetScanHistory entry
    {
        public string ScanId = "", ScanType = "", StartTime = DateTime.UtcNow.ToString("o"), EndTime = "", Status = "running";
        public long FilesScanned;
        public int ThreatsFound;
    }

    private sealed class ScanRun(ScanRecord record, List<string> paths, bool scheduled)
    {
        public readonly ScanRecord Record = record;
        public readonly List<string> Paths = paths;
        public readonly bool Scheduled = scheduled;
        public readonly CancellationTokenSource Cts = new();
        public Task? Task;
        public volatile bool Done, Counting = true, Paused;
        public long TotalFiles, BytesScanned;
        public string CurrentPath = "";
    }

    // ---------- scans ----------

    private JsonObject StartScan(JsonObject? p)
    {
        var type = (string?)p?["type"] ?? "";
        if (type is not ("quick" or "full" or "custom")) throw new RpcError(-32602, $"Invalid scan type: {type}");
        var paths = (p?["paths"] as JsonArray ?? []).Select(n => (string?)n ?? "").Where(s => s.Length > 0).ToList();
        var id = (string?)p?["scanId"];
        return new JsonObject { ["scanId"] = StartScanCore(type, paths, string.IsNullOrEmpty(id) ? null : id, false) };
    }

    private string StartScanCore(string type, List<string> paths, string? id, bool scheduled)
    {
        var run = new ScanRun(new ScanRecord { ScanId = id ?? Guid.NewGuid().ToString(), ScanType = type }, paths, scheduled);
        lock (_gate)
        {
            if (_scan is { Done: false }) throw new RpcError(409, "A scan is already running");
            _scan = run;
            lock (_scans) _scans.Add(run.Record);
            run.Task = Task.Run(() => RunScanAsync(run));
        }
        return run.Record.ScanId;
    }

    private async Task CancelScanAsync()
    {
        if (_scan is not { Done: false } run) return;
        run.Cts.Cancel();
        try { await run.Task!.WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
    }

    private async Task RunScanAsync(ScanRun run)
    {
        var (ct, rec, clock, last) = (run.Cts.Token, run.Record, Stopwatch.StartNew(), -1000L);
        Task Progress(bool force)
        {
            if (!force && clock.ElapsedMilliseconds - last < 250) return Task.CompletedTask;
            last = clock.ElapsedMilliseconds;
            return BroadcastAsync("scan.progress", new JsonObject
            {
                ["scanId"] = rec.ScanId, ["filesScanned"] = rec.FilesScanned, ["totalFiles"] = run.TotalFiles,
                ["counting"] = run.Counting, ["bytesScanned"] = run.BytesScanned, ["threatsFound"] = rec.ThreatsFound,
                ["currentPath"] = run.CurrentPath, ["paused"] = run.Paused, ["scheduled"] = run.Scheduled,
            });
        }
        long? maxBytes;
        string[] exPaths, exExts;
        lock (_gate) (maxBytes, exPaths, exExts) = (_maxScanBytes, _excludedPaths, _excludedExtensions);
        try
        {
            foreach (var _ in EnumerateFiles(run.Paths))
            {
                ct.ThrowIfCancellationRequested();
                run.TotalFiles++;
                await Progress(false);
            }
            run.Counting = false;
            await Progress(true);
            foreach (var file in EnumerateFiles(run.Paths))
            {
                while (run.Paused) { await Progress(false); await Task.Delay(100, ct); }
                ct.ThrowIfCancellationRequested();
                run.CurrentPath = file;
                await Progress(false);
                if (exPaths.Any(x => file.StartsWith(x, StringComparison.OrdinalIgnoreCase))
                    || exExts.Any(x => file.EndsWith(x, StringComparison.OrdinalIgnoreCase))) continue;
                bool infected;
                try
                {
                    if (maxBytes is { } max && new FileInfo(file).Length > max) continue;
                    infected = FindEicar(file, ref run.BytesScanned, ct);
                }
                catch (Exception e) when (e is not OperationCanceledException) { continue; } // unreadable: not counted
                rec.FilesScanned++;
                if (!infected) continue;
                rec.ThreatsFound++;
                await Progress(true); // names the infected file before its threatFound
                var action = HandleThreat(file, rec.ScanType);
                await BroadcastAsync("scan.threatFound", new JsonObject { ["scanId"] = rec.ScanId, ["path"] = file, ["threatName"] = ThreatName, ["action"] = action });
            }
            rec.Status = "completed";
        }
        catch (OperationCanceledException) { rec.Status = "cancelled"; }
        catch { rec.Status = "failed"; }
        rec.EndTime = DateTime.UtcNow.ToString("o");
        (run.Counting, run.CurrentPath, run.Done) = (false, "", true);
        if (rec.Status == "completed")
            await BroadcastAsync("scan.completed", new JsonObject
            {
                ["scanId"] = rec.ScanId, ["filesScanned"] = rec.FilesScanned, ["totalFiles"] = run.TotalFiles,
                ["threatsFound"] = rec.ThreatsFound, ["scheduled"] = run.Scheduled,
            });
    }

    private IEnumerable<string> EnumerateFiles(IEnumerable<string> paths)
    {
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };
        foreach (var full in paths.Select(Path.GetFullPath))
        {
            IEnumerable<string> files = File.Exists(full) ? [full] : !Directory.Exists(full) ? [] :
                new FileSystemEnumerable<string>(full, (ref FileSystemEntry e) => e.ToFullPath(), options)
                {
                    ShouldIncludePredicate = (ref FileSystemEntry e) => !e.IsDirectory,
                    // do not follow directory links (they can loop)
                    ShouldRecursePredicate = (ref FileSystemEntry e) => (e.Attributes & FileAttributes.ReparsePoint) == 0,
                };
            foreach (var file in files)
                if (!IsUnder(file, _qDir)) yield return file;
        }
    }

    private static bool IsUnder(string path, string dir) =>
        path.StartsWith(Path.TrimEndingDirectorySeparator(dir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>True when the file's bytes contain the EICAR test string (read in chunks).</summary>
    private static bool FindEicar(string path, ref long bytes, CancellationToken ct)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var buffer = new byte[(int)Math.Min(fs.Length, 1 << 20) + Eicar.Length];
        int keep = 0, n;
        while ((n = fs.Read(buffer, keep, buffer.Length - keep)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            bytes += n;
            int length = keep + n;
            if (buffer.AsSpan(0, length).IndexOf(Eicar) >= 0) return true;
            keep = Math.Min(length, Eicar.Length - 1);
            Buffer.BlockCopy(buffer, length - keep, buffer, 0, keep);
        }
        return false;
    }

    /// <summary>Quarantines the file and records the detection; returns the action taken.</summary>
    private string HandleThreat(string path, string source)
    {
        QuarantineItem? item = null;
        lock (_quarantine)
        {
            var id = Guid.NewGuid().ToString("N");
            var stored = Path.Combine(_qDir, id);
            try
            {
                File.Move(path, stored);
                using var fs = File.OpenRead(stored);
                var sha = Convert.ToHexStringLower(SHA256.HashData(fs));
                item = new QuarantineItem(id, Path.GetFullPath(path), ThreatName, sha, DateTime.UtcNow.ToString("o"), fs.Length);
                _quarantine.Add(item);
                SaveQuarantineIndex();
            }
            catch { }
        }
        var action = item is null ? "failed" : "quarantined";
        lock (_detections) _detections.Add(new Detection(DateTime.UtcNow.ToString("o"), source, path, ThreatName, action, item?.Sha256 ?? ""));
        return action;
    }

    // ---------- real-time protection ----------

    private JsonObject SetRtp(bool enabled)
    {
        _rtpEnabled = enabled;
        SetWatchers(enabled);
        _ = BroadcastAsync("rtp.stateChanged", new JsonObject { ["enabled"] = enabled });
        return new JsonObject { ["enabled"] = enabled };
    }

    private void SetWatchers(bool on)
    {
        lock (_watchers)
        {
            _watchers.ForEach(w => w.Dispose());
            _watchers.Clear();
            foreach (var dir in on ? _rtpFolders.Where(Directory.Exists) : [])
            {
                var w = new FileSystemWatcher(dir) { IncludeSubdirectories = true };
                w.Created += OnRtpEvent;
                w.Changed += OnRtpEvent;
                w.EnableRaisingEvents = true;
                _watchers.Add(w);
            }
        }
    }

    private void OnRtpEvent(object sender, FileSystemEventArgs e) => Task.Run(() => CheckRtpFile(e.FullPath));

    private void CheckRtpFile(string path)
    {
        lock (_rtpLock) // one check at a time, so a file is never quarantined twice
        {
            if (!_rtpEnabled || IsUnder(path, _qDir) || !File.Exists(path)) return;
            lock (_restored) if (_restored.Contains(path)) return;
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    long bytes = 0;
                    if (!FindEicar(path, ref bytes, default)) return;
                    break;
                }
                catch (IOException e) when (e is not (FileNotFoundException or DirectoryNotFoundException) && attempt < 20)
                {
                    Thread.Sleep(100); // still being written
                }
                catch { return; }
            }
            var action = HandleThreat(path, "rtp");
            if (_rtpBlockedDay != DateTime.Now.Date) (_rtpBlockedDay, _rtpBlockedToday) = (DateTime.Now.Date, 0);
            _rtpBlockedToday++;
            _rtpBlockedTotal++;
            _rtpLastThreatTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            _ = BroadcastAsync("rtp.detection", new JsonObject { ["path"] = path, ["threatName"] = ThreatName, ["action"] = action });
        }
    }

    // ---------- quarantine ----------

    private string IndexPath => Path.Combine(_qDir, "index.json");

    private void LoadQuarantineIndex()
    {
        try { _quarantine = JsonSerializer.Deserialize<List<QuarantineItem>>(File.ReadAllText(IndexPath), Json) ?? []; }
        catch { _quarantine = []; }
    }

    private void SaveQuarantineIndex() => File.WriteAllText(IndexPath, JsonSerializer.Serialize(_quarantine, Json));

    private JsonNode? ListQuarantine() { lock (_quarantine) return JsonSerializer.SerializeToNode(_quarantine, Json); }

    /// <summary>RestoreQuarantine (restore: true) and DeleteQuarantine.</summary>
    private JsonObject RemoveQuarantine(string id, bool restore)
    {
        lock (_quarantine)
        {
            var item = _quarantine.FirstOrDefault(q => q.Id == id) ?? throw new RpcError(404, $"Quarantine item not found: {id}");
            var stored = Path.Combine(_qDir, item.Id);
            if (restore)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(item.OriginalPath)!);
                lock (_restored) _restored.Add(item.OriginalPath);
                File.Move(stored, item.OriginalPath);
            }
            else File.Delete(stored);
            _quarantine.Remove(item);
            SaveQuarantineIndex();
        }
        return Ok();
    }

    // ---------- history ----------

    private JsonObject GetDetectionStats()
    {
        var since = DateTime.UtcNow.AddHours(-24);
        long total, last24h, scans;
        lock (_detections) (total, last24h) = (_detections.Count, _detections.Count(d => d.Utc >= since));
        lock (_scans) scans = _scans.Count;
        return new JsonObject { ["totalDetections"] = total, ["last24h"] = last24h, ["totalScans"] = scans };
    }

    private static JsonNode? Newest<T>(List<T> list, int limit)
    {
        lock (list) return JsonSerializer.SerializeToNode(list.AsEnumerable().Reverse().Take(limit).ToList(), Json);
    }
}
