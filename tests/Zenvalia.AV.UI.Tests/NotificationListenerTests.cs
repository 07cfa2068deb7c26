/*
 * Exercises NotificationListener against the shared stub service and against a pipe server the
 * test writes to itself. Each event is bridged into a TaskCompletionSource and awaited with a
 * timeout, so a missing notification fails the test instead of hanging it. The first test drives a
 * custom scan and an RTP switch through ServiceClient. The second drops the test file into the
 * watched folder and follows it through quarantine and restore. The third sends hand-built
 * length-prefixed frames to see how update errors, bad JSON and loosely typed numbers are read.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using Zenvalia.AV.UI.Services;

namespace Zenvalia.AV.UI.Tests;

/// <summary>
/// The collection shares one StubFixture, whose Root holds the scan folders and the watched folder
/// used here.
/// </summary>
[Collection("stub")]
public sealed class NotificationListenerTests(StubFixture stub)
{
    [Fact]
    public async Task A_scan_delivers_progress_threat_and_completion_and_SetRtp_delivers_the_new_state()
    {
        var folder = Directory.CreateDirectory(Path.Combine(stub.Root, "scan-" + Guid.NewGuid())).FullName;
        var eicarPath = Path.Combine(folder, "eicar.com");
        File.WriteAllText(eicarPath, StubFixture.Eicar);
        File.WriteAllText(Path.Combine(folder, "clean.txt"), "nothing to see");

        using var listener = new NotificationListener();
        // TrySetResult keeps only the first value, so later progress frames or repeated events
        // leave the awaited result unchanged.
        var ready = new TaskCompletionSource<ServiceReadyData>();
        var progress = new TaskCompletionSource<ScanProgressData>();
        var threat = new TaskCompletionSource<ThreatFoundData>();
        var completed = new TaskCompletionSource<ScanCompletedData>();
        var rtpState = new TaskCompletionSource<bool>();
        listener.ServiceReady += d => ready.TrySetResult(d);
        var progressPaths = new List<string>(); // the scan log's rows, as the frames name them
        var threatRowLogged = false;
        listener.ScanProgress += d => { progressPaths.Add(d.CurrentPath); progress.TrySetResult(d); };
        // Records whether the threat's path had already come through as a progress path before the
        // threat event arrived.
        listener.ThreatFound += d => { threatRowLogged = progressPaths.Contains(d.Path); threat.TrySetResult(d); };
        listener.ScanCompleted += d => completed.TrySetResult(d);
        listener.RtpStateChanged += e => rtpState.TrySetResult(e);
        listener.Start();
        // The scan is started only after ServiceReady has been received, with the engine reported
        // as loaded.
        Assert.True((await StubFixture.WithinAsync(ready)).EngineLoaded);

        var client = new ServiceClient();
        await client.CallAsync("StartScan", new JsonObject
        {
            ["type"] = "custom",
            ["paths"] = new JsonArray(folder),
            ["scanId"] = "scan-under-test",
        });

        Assert.Equal("scan-under-test", (await StubFixture.WithinAsync(progress)).ScanId);
        var found = await StubFixture.WithinAsync(threat);
        Assert.Equal(("scan-under-test", eicarPath, "EICAR-Test-File"), (found.ScanId, found.Path, found.ThreatName));
        Assert.True(threatRowLogged);
        var done = await StubFixture.WithinAsync(completed);
        // Two files were written and one of them is the test string, so the scan reports 2 files
        // scanned and 1 threat.
        Assert.Equal(("scan-under-test", 2L, 1), (done.ScanId, done.FilesScanned, done.ThreatsFound));

        await client.CallAsync("SetRtp", new JsonObject { ["enabled"] = true });
        Assert.True(await StubFixture.WithinAsync(rtpState));
        // RTP is switched back off so later tests in the collection start with it disabled.
        await client.CallAsync("SetRtp", new JsonObject { ["enabled"] = false });
    }

    [Fact]
    public async Task A_file_blocked_by_real_time_protection_is_quarantined_and_a_restore_sticks()
    {
        using var listener = new NotificationListener();
        var ready = new TaskCompletionSource<ServiceReadyData>();
        var blocked = new TaskCompletionSource<RtpDetectionData>();
        listener.ServiceReady += d => ready.TrySetResult(d);
        listener.RtpDetection += d => blocked.TrySetResult(d);
        listener.Start();
        await StubFixture.WithinAsync(ready);
        var client = new ServiceClient();
        await client.CallAsync("SetRtp", new JsonObject { ["enabled"] = true });
        try
        {
            var path = Path.Combine(stub.Root, "watched", "download-" + Guid.NewGuid() + ".com");
            File.WriteAllText(path, StubFixture.Eicar);

            Assert.Equal(path, (await StubFixture.WithinAsync(blocked)).Path);
            async Task<List<JsonNode?>> QuarantinedAsync() =>
                (await client.CallAsync("ListQuarantine"))!.AsArray().Where(q => (string?)q!["originalPath"] == path).ToList();
            var item = Assert.Single(await QuarantinedAsync());
            Assert.False(File.Exists(path));

            await client.CallAsync("RestoreQuarantine", new JsonObject { ["id"] = (string?)item!["id"] });
            // RTP is still on during the wait, so the restored file staying in place and out of
            // quarantine shows the restore is not undone.
            await Task.Delay(TimeSpan.FromSeconds(3));
            Assert.True(File.Exists(path));
            Assert.Empty(await QuarantinedAsync());
            File.Delete(path);
        }
        finally { await client.CallAsync("SetRtp", new JsonObject { ["enabled"] = false }); }
    }
}

/// <summary>Frames the stand-in never sends, written by the test's own notification pipe server.</summary>
public sealed class NotificationFrameTests
{
    [Fact]
    public async Task Failed_updates_malformed_frames_and_loose_numbers_are_read_as_the_service_means_them()
    {
        // The listener connects to this fixed pipe name as a client; the server end only writes,
        // in byte mode, with a single instance.
        await using var server = new NamedPipeServerStream("FenleDor-E47A45F2-1720-40F1-8442-A4A56192C605-notify",
            PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var listener = new NotificationListener();
        var events = new List<string>();
        var progress = new TaskCompletionSource<ScanProgressData>();
        listener.UpdateFailed += error => events.Add("failed:" + error);
        listener.UpdateCompleted += version => events.Add("completed:" + (version ?? "null"));
        listener.ScanProgress += d => progress.TrySetResult(d);
        listener.Start();
        // The connection appears only once Start has run; the timeout bounds the wait.
        await server.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(20));

        // An update.completed frame that carries an error is expected to raise UpdateFailed with
        // that error and then UpdateCompleted with a null version, in that order.
        await WriteFrameAsync(server, """{"method":"update.completed","params":{"error":"disk full"}}""");
        // An unparseable frame must not stop the listener; the next frame still has to arrive.
        await WriteFrameAsync(server, "{ this is not json");
        // filesScanned sent as the string "42" and threatsFound sent as 3.0 are still read as 42L
        // and 3.
        await WriteFrameAsync(server, """{"method":"scan.progress","params":{"scanId":"s","filesScanned":"42","threatsFound":3.0}}""");

        var scan = await StubFixture.WithinAsync(progress);
        // This check relies on frames being handled in the order they were written, so both update
        // events exist once progress has arrived.
        Assert.Equal(["failed:disk full", "completed:null"], events);
        Assert.Equal((42L, 3), (scan.FilesScanned, scan.ThreatsFound));
    }

    private static async Task WriteFrameAsync(Stream stream, string json)
    {
        var payload = Encoding.UTF8.GetBytes(json);
        // A frame is a 4-byte length from BitConverter (machine byte order) followed by the UTF-8
        // JSON. For "{}" on a little-endian machine that is 2,0,0,0 and then the two bytes.
        await stream.WriteAsync(BitConverter.GetBytes(payload.Length));
        await stream.WriteAsync(payload);
        await stream.FlushAsync();
    }
}
