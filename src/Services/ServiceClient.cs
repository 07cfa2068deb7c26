using System;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Zenvalia.AV.UI.Services;

/// <summary>
/// Client of the protection service's command pipe. Each call opens its own connection, writes one
/// request frame (4-byte little-endian length + UTF-8 JSON) and reads the answer frame.
/// </summary>
public sealed class ServiceClient
{
    private const string PipeName = "FenleDor-E47A45F2-1720-40F1-8442-A4A56192C605";
    private const int ConnectTimeoutMs = 2000;

    /// <summary>
    /// Incremented atomically so concurrent calls get distinct ids; the first id is 1.
    /// </summary>
    private int _nextId;

    /// <summary>An error answer from the service.</summary>
    public sealed class IpcException(int code, string message) : Exception(message)
    {
        public int Code { get; } = code;
    }

    /// <summary>
    /// Calls <paramref name="method"/> and returns the answer's <c>result</c>. An <c>error</c> answer is
    /// thrown as <see cref="IpcException"/>; an unreachable service fails with the pipe's own exception.
    /// </summary>
    public async Task<JsonNode?> CallAsync(string method, JsonObject? parameters = null)
    {
        // A new connection per call, so concurrent calls never share a stream.
        await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Throws TimeoutException after 2 s when the service is not listening.
        await pipe.ConnectAsync(ConnectTimeoutMs);

        var request = new JsonObject { ["id"] = Interlocked.Increment(ref _nextId), ["method"] = method };
        // Cloned because a JsonNode can have only one parent, and attaching the caller's object
        // would fail if it already had one.
        if (parameters is not null) request["params"] = parameters.DeepClone();

        var payload = Encoding.UTF8.GetBytes(request.ToJsonString());
        // The length prefix uses machine byte order, which is what ReadFrameAsync expects.
        await pipe.WriteAsync(BitConverter.GetBytes(payload.Length));
        await pipe.WriteAsync(payload);
        await pipe.FlushAsync();

        // An answer with neither "error" nor "result" returns null.
        var answer = JsonNode.Parse(await NotificationListener.ReadFrameAsync(pipe, CancellationToken.None));
        if (answer?["error"] is JsonNode error)
            throw new IpcException((int?)error["code"] ?? 0, (string?)error["message"] ?? "");
        return answer?["result"];
    }
}
