/*
 * Checks ServiceClient in two setups. With the stub service running, a JSON-RPC error answer
 * arrives as IpcException with its code. With no service running, the pipe's own exception
 * surfaces within ten seconds, and the services built on the client keep their state or return
 * empty data instead of throwing.
 */
using System.Diagnostics;
using Zenvalia.AV.UI.Services;

namespace Zenvalia.AV.UI.Tests;

[Collection("stub")]
public sealed class ServiceClientTests
{
    [Fact]
    public async Task A_call_returns_the_result_and_an_error_answer_arrives_as_IpcException()
    {
        var client = new ServiceClient();

        var status = await client.CallAsync("GetStatus");
        Assert.True((bool?)status?["engineLoaded"]);

        var error = await Assert.ThrowsAsync<ServiceClient.IpcException>(() => client.CallAsync("NoSuchMethod"));
        // -32601 is the JSON-RPC 2.0 "method not found" code.
        Assert.Equal(-32601, error.Code);
        Assert.Contains("NoSuchMethod", error.Message);
    }
}

/// <summary>Runs while no service is up (the stub collection's fixture lives only during its own tests).</summary>
public sealed class NoServiceTests
{
    [Fact]
    public async Task With_no_service_a_call_fails_with_the_pipes_own_exception_within_its_timeout()
    {
        var watch = Stopwatch.StartNew();
        var error = await Assert.ThrowsAnyAsync<Exception>(() => new ServiceClient().CallAsync("GetStatus"));
        // The failure comes from connecting, not from an error answer, so it is not an
        // IpcException.
        Assert.IsNotType<ServiceClient.IpcException>(error);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task A_failed_rtp_change_keeps_the_state_and_still_raises_Enabled()
    {
        // Enabled starts as true so the test can show that the failed disable leaves it unchanged.
        var rtp = new RtpStateService(new ServiceClient()) { Enabled = true };
        var raised = new List<string?>();
        rtp.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        await rtp.DisableAsync();

        Assert.True(rtp.Enabled);
        // PropertyChanged for Enabled is raised even though the value stayed the same.
        Assert.Contains(nameof(RtpStateService.Enabled), raised);
    }

    [Fact]
    public async Task Support_info_without_a_service_is_empty_and_does_not_throw()
    {
        var info = await new SupportInfoService(new ServiceClient()).GetAsync();

        // With no service, the info holds empty strings and an empty phone list rather than nulls.
        Assert.Equal("", info.Message);
        Assert.Equal("", info.Email);
        Assert.Empty(info.Phones);
    }
}
