/*
 * Connects as a client to a named pipe, reads length-prefixed JSON notifications from it and turns
 * each one into events. Start launches ListenLoop on a background task, and Stop cancels it
 * through a shared token source. ListenLoop connects, reads frames through ReadFrameAsync until
 * the pipe drops, then waits two seconds and reconnects. Each frame goes to ProcessFrame, which
 * raises NotificationReceived with the method name and params, then the typed event for known
 * methods. The typed events carry the record structs below, with numbers read through GetLong and
 * GetInt.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Zenvalia.AV.UI.Services;

/// <summary>
/// Lightweight named-pipe listener that receives service notifications.
/// Runs on a background task, fires C# events on each notification.
/// </summary>
public sealed class NotificationListener : IDisposable
{
    /// <summary>
    /// Must match the name of the pipe the service creates; the "." server name in ListenLoop
    /// limits the connection to the local machine.
    /// </summary>
    private const string PipeName = "FenleDor-E47A45F2-1720-40F1-8442-A4A56192C605-notify";

    /// <summary>
    /// Shared by Start, Stop and Dispose; its token ends ListenLoop and any pending connect, read
    /// or delay.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Non-null while a loop is running; Start uses it to ignore a second call, and Stop clears it
    /// so Start can run again.
    /// </summary>
    private Task? _listenTask;

    /// <summary>Raised on each notification. Params: method name + raw params JsonNode.</summary>
    public event Action<string, JsonNode?>? NotificationReceived;

    // Typed convenience events (fire on the listener's background thread — dispatch to UI as needed)
    public event Action<ScanProgressData>? ScanProgress;
    public event Action<ScanCompletedData>? ScanCompleted;
    public event Action<ThreatFoundData>? ThreatFound;
    public event Action<RtpDetectionData>? RtpDetection;
    public event Action<bool>? RtpStateChanged;
    public event Action<string>? LicenseChanged;
    public event Action<string, int>? UpdateProgress;           // phase, percent
    public event Action<string?>? UpdateCompleted;              // new signature version, null = failure
    public event Action<string>? UpdateFailed;                  // error message
    public event Action<ServiceReadyData>? ServiceReady;
    public event Action<AppUpdateData>? AppUpdateAvailable;     // new app version detected
    public event Action<string, int>? AppUpdateDownloadProgress;// version, percent
    public event Action<string, string>? AppUpdateReady;        // version, path
    public event Action<string>? AppUpdateDownloadFailed;       // error message

    public void Start()
    {
        if (_listenTask is not null) return;
        _cts = new CancellationTokenSource();
        // The token is captured here, so a later Stop cancels exactly this loop.
        _listenTask = Task.Run(() => ListenLoop(_cts.Token));
    }

    public void Stop()
    {
        _cts?.Cancel();
        // Waits at most three seconds for the loop to see the cancellation. Exceptions from Wait
        // are swallowed, including the cancellation that ends the task when it is cancelled during
        // the reconnect delay.
        try { _listenTask?.Wait(TimeSpan.FromSeconds(3)); } catch { }
        _listenTask = null;
    }

    public void Dispose()
    {
        // Stop runs first so the loop is cancelled before the token source is disposed.
        Stop();
        _cts?.Dispose();
    }

    private async Task ListenLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A fresh client stream is made on each pass, and await using closes it before the
                // retry delay.
                await using var pipe = new NamedPipeClientStream(
                    ".", PipeName, PipeDirection.In, PipeOptions.Asynchronous);

                // Gives up after 5000 ms with a TimeoutException when no server is listening,
                // which the loop treats as a retry.
                await pipe.ConnectAsync(5000, ct);

                while (!ct.IsCancellationRequested && pipe.IsConnected)
                {
                    // Waits until a whole frame arrives. A closed pipe surfaces as
                    // EndOfStreamException and a bad length as InvalidDataException; both end this
                    // connection and lead to a reconnect.
                    var frame = await ReadFrameAsync(pipe, ct);
                    // ProcessFrame catches its own errors, so one bad message does not drop the
                    // connection.
                    ProcessFrame(frame);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (TimeoutException) { /* service not running, retry */ }
            catch (IOException) { /* pipe broken, reconnect */ }
            catch (Exception) { /* unexpected, retry */ }

            // brief delay before reconnect
            if (!ct.IsCancellationRequested)
                await Task.Delay(2000, ct).ConfigureAwait(false);
        }
    }

    private void ProcessFrame(byte[] data)
    {
        try
        {
            // Parses the raw UTF-8 bytes directly; invalid JSON throws and is swallowed below, so
            // that frame is skipped.
            var node = JsonNode.Parse(data);
            if (node is null) return;

            var method = (string?)node["method"];
            var paramsNode = node["params"];

            // Frames without a string method are ignored, so neither the generic nor the typed
            // events fire.
            if (method is null) return;

            // Raised for every method, known or not, before the typed event. Because the whole
            // body is inside the try, an exception from any handler is swallowed and stops the
            // typed event for that frame.
            NotificationReceived?.Invoke(method, paramsNode);

            switch (method)
            {
                case "scan.progress":
                    // Missing string fields become empty strings and missing booleans false;
                    // absent or unreadable counts become 0 through GetLong and GetInt.
                    ScanProgress?.Invoke(new ScanProgressData
                    {
                        ScanId = (string?)paramsNode?["scanId"] ?? "",
                        FilesScanned = GetLong(paramsNode?["filesScanned"]),
                        TotalFiles = GetLong(paramsNode?["totalFiles"]),
                        Counting = (bool?)paramsNode?["counting"] ?? false,
                        BytesScanned = GetLong(paramsNode?["bytesScanned"]),
                        ThreatsFound = GetInt(paramsNode?["threatsFound"]),
                        CurrentPath = (string?)paramsNode?["currentPath"] ?? "",
                        IsPaused = (bool?)paramsNode?["paused"] ?? false,
                        IsScheduled = (bool?)paramsNode?["scheduled"] ?? false
                    });
                    break;

                case "scan.completed":
                    ScanCompleted?.Invoke(new ScanCompletedData
                    {
                        ScanId = (string?)paramsNode?["scanId"] ?? "",
                        FilesScanned = GetLong(paramsNode?["filesScanned"]),
                        TotalFiles = GetLong(paramsNode?["totalFiles"]),
                        ThreatsFound = GetInt(paramsNode?["threatsFound"]),
                        IsScheduled = (bool?)paramsNode?["scheduled"] ?? false
                    });
                    break;

                case "scan.threatFound":
                    ThreatFound?.Invoke(new ThreatFoundData
                    {
                        ScanId = (string?)paramsNode?["scanId"] ?? "",
                        Path = (string?)paramsNode?["path"] ?? "",
                        ThreatName = (string?)paramsNode?["threatName"] ?? "",
                        Action = (string?)paramsNode?["action"] ?? ""
                    });
                    break;

                case "rtp.detection":
                    RtpDetection?.Invoke(new RtpDetectionData
                    {
                        Path = (string?)paramsNode?["path"] ?? "",
                        ThreatName = (string?)paramsNode?["threatName"] ?? "",
                        Action = (string?)paramsNode?["action"] ?? ""
                    });
                    break;

                case "rtp.stateChanged":
                    RtpStateChanged?.Invoke((bool?)paramsNode?["enabled"] ?? false);
                    break;

                case "license.changed":
                    // A missing newState is reported as "unlicensed" rather than null.
                    LicenseChanged?.Invoke((string?)paramsNode?["newState"] ?? "unlicensed");
                    break;

                case "update.progress":
                    UpdateProgress?.Invoke(
                        (string?)paramsNode?["phase"]!,
                        GetInt(paramsNode?["percent"]));
                    break;

                case "update.completed":
                    // Any error field that reads as a string, even an empty one, marks the update
                    // as failed.
                    var errVal = (string?)paramsNode?["error"];
                    if (errVal is not null)
                    {
                        // UpdateFailed is raised before UpdateCompleted(null), so failure handlers
                        // get the message before completion handlers run.
                        UpdateFailed?.Invoke(errVal);
                        UpdateCompleted?.Invoke(null);  // null = failure marker
                    }
                    else
                    {
                        // On success the version can still be null if the service omitted it,
                        // which subscribers see the same way as the failure marker.
                        UpdateCompleted?.Invoke((string?)paramsNode?["newSignatureVersion"]);
                    }
                    break;

                case "service.ready":
                    ServiceReady?.Invoke(new ServiceReadyData
                    {
                        EngineLoaded = (bool?)paramsNode?["engineLoaded"] ?? false,
                        RtpEnabled = (bool?)paramsNode?["rtpEnabled"] ?? false
                    });
                    break;

                case "app.updateAvailable":
                    AppUpdateAvailable?.Invoke(new AppUpdateData
                    {
                        LatestVersion = (string?)paramsNode?["latestVersion"] ?? "",
                        ReleaseNotes  = (string?)paramsNode?["releaseNotes"]  ?? "",
                        DownloadUrl   = (string?)paramsNode?["downloadUrl"]   ?? ""
                    });
                    break;

                case "appupdate.progress":
                    AppUpdateDownloadProgress?.Invoke(
                        (string?)paramsNode?["version"]!,
                        GetInt(paramsNode?["percent"]));
                    break;

                case "appupdate.ready":
                    AppUpdateReady?.Invoke(
                        (string?)paramsNode?["version"]!,
                        (string?)paramsNode?["path"]!);
                    break;

                case "appupdate.failed":
                    AppUpdateDownloadFailed?.Invoke(
                        (string?)paramsNode?["error"] ?? "Update download failed");
                    break;
            }
        }
        catch (Exception)
        {
            // malformed notification, skip
        }
    }

    /// <summary>
    /// A frame is a four-byte length, read by BitConverter in the machine's byte order, followed by
    /// that many payload bytes. For example, a prefix that decodes to 20 reads a 20-byte JSON
    /// payload. Lengths of zero, negative or over 16 MiB (16,777,216 bytes) are rejected before any
    /// allocation.
    /// </summary>
    internal static async Task<byte[]> ReadFrameAsync(Stream stream, CancellationToken ct)
    {
        var lenBuf = new byte[4];
        await ReadExactAsync(stream, lenBuf, ct);
        int len = BitConverter.ToInt32(lenBuf, 0);
        if (len <= 0 || len > 16 * 1024 * 1024)
            throw new InvalidDataException("bad frame length");

        var payload = new byte[len];
        await ReadExactAsync(stream, payload, ct);
        return payload;
    }

    private static async Task ReadExactAsync(Stream stream, byte[] buf, CancellationToken ct)
    {
        int read = 0;
        while (read < buf.Length)
        {
            // ReadAsync may return fewer bytes than requested, so reading continues into the
            // remaining slice until the buffer is full; a return of 0 means the writer closed the
            // pipe mid-frame.
            int n = await stream.ReadAsync(buf.AsMemory(read), ct);
            if (n == 0) throw new EndOfStreamException();
            read += n;
        }
    }

    /// <summary>
    /// Clamps instead of overflowing: 3000000000 becomes int.MaxValue and -3000000000 becomes
    /// int.MinValue.
    /// </summary>
    private static int GetInt(JsonNode? node)
    {
        var v = GetLong(node);
        if (v > int.MaxValue) return int.MaxValue;
        if (v < int.MinValue) return int.MinValue;
        return (int)v;
    }

    /// <summary>
    /// Tries each reader in turn and the first that succeeds wins. An integer JSON number is read
    /// as long. 12.7 fails the integer readers and is truncated to 12 by the double reader. The
    /// string "42" parses to 42, and a non-numeric string or a JSON null gives 0.
    /// </summary>
    private static long GetLong(JsonNode? node)
    {
        if (node is null) return 0;

        // Try each numeric type the JSON might carry, then fall back to string parse.
        try { return node.GetValue<long>(); } catch { }
        try { return node.GetValue<int>(); } catch { }
        try { return checked((long)node.GetValue<ulong>()); } catch { }
        try { return (long)node.GetValue<double>(); } catch { }
        try { return long.TryParse(node.GetValue<string>(), out var parsed) ? parsed : 0; } catch { }
        return 0;
    }
}

/// <summary>
/// Filled only from "scan.progress" frames. ScanId and CurrentPath would default to null, but
/// ProcessFrame always sets them to at least an empty string.
/// </summary>
public record struct ScanProgressData
{
    public string ScanId;
    public long FilesScanned;
    public long TotalFiles;
    public bool Counting;
    public long BytesScanned;
    public int ThreatsFound;
    public string CurrentPath;
    public bool IsPaused;
    public bool IsScheduled;
}

/// <summary>
/// Built from "scan.completed"; unlike the progress data it has no byte count, current path or
/// paused flag.
/// </summary>
public record struct ScanCompletedData
{
    public string ScanId;
    public long FilesScanned;
    public long TotalFiles;
    public int ThreatsFound;
    public bool IsScheduled;
}

/// <summary>
/// Built from "scan.threatFound"; Action carries the service's action text unchanged.
/// </summary>
public record struct ThreatFoundData
{
    public string ScanId;
    public string Path;
    public string ThreatName;
    public string Action;
}

/// <summary>
/// Built from "rtp.detection", so it has no ScanId.
/// </summary>
public record struct RtpDetectionData
{
    public string Path;
    public string ThreatName;
    public string Action;
}

/// <summary>
/// Built from "service.ready"; flags absent from the frame read as false.
/// </summary>
public record struct ServiceReadyData
{
    public bool EngineLoaded;
    public bool RtpEnabled;
}

/// <summary>
/// Built from "app.updateAvailable"; absent fields become empty strings, so an empty DownloadUrl
/// means none was sent.
/// </summary>
public record struct AppUpdateData
{
    public string LatestVersion;
    public string ReleaseNotes;
    public string DownloadUrl;
}
