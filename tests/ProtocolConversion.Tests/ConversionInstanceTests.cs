/*
 * End-to-end tests that run an HTTP inbound and an HTTP outbound adapter in one ConversionInstance
 * against a loopback server. The first sends a body through the bridge and checks that the
 * server's reply, content type and header come back to the caller. The second makes the server
 * fail while responses are not emitted as messages, and checks that the failure reaches the caller
 * as a 500.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using ProtocolConversion.Core.Instances;
using ProtocolConversion.Protocol.Http;

namespace ProtocolConversion.Tests;

public sealed class ConversionInstanceTests
{
    [Fact]
    public async Task BridgesARequestToTheServerAndBack()
    {
        var inboundUrl = Loopback.FreeUrl();
        var serverUrl = Loopback.FreeUrl();
        string? seenBody = null;
        string? seenCorrelationId = null;
        string? seenHost = null;
        await using var server = await Loopback.StartServerAsync(serverUrl, async context =>
        {
            seenBody = await new StreamReader(context.Request.Body).ReadToEndAsync();
            seenCorrelationId = context.Request.Headers["X-Correlation-Id"];
            seenHost = context.Request.Host.Value;
            context.Response.ContentType = "text/plain";
            context.Response.Headers["X-Server"] = "s";
            await context.Response.WriteAsync("pong");
        });
        await using var instance = new ConversionInstanceBuilder()
            .AddHttpInbound("in", options => options.ListenUrl = inboundUrl)
            .AddHttpOutbound("out", options => options.BaseUrl = serverUrl)
            .Build();
        await instance.StartAsync();

        // The inbound adapter answers only on its path, which is "/conversion" here; other paths
        // get 404, as the inbound tests show.
        using var response = await Loopback.Client.PostAsync(inboundUrl + "/conversion", new StringContent("ping"));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("pong", await response.Content.ReadAsStringAsync());
        Assert.Equal("text/plain", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal("s", response.Headers.GetValues("X-Server").Single());
        Assert.Equal("ping", seenBody);
        // The outbound adapter stamps X-Correlation-Id on the forwarded request, so the server
        // sees a Guid there.
        Assert.True(Guid.TryParse(seenCorrelationId, out _));
        // The forwarded request carries the server's own host, not the one the caller used for the
        // inbound URL.
        Assert.Equal(new Uri(serverUrl).Authority, seenHost);
    }

    [Fact]
    public async Task FailedSendReachesTheCaller()
    {
        var inboundUrl = Loopback.FreeUrl();
        var serverUrl = Loopback.FreeUrl();
        await using var server = await Loopback.StartServerAsync(serverUrl, context =>
        {
            context.Response.StatusCode = StatusCodes.Status500InternalServerError;
            return Task.CompletedTask;
        });
        await using var instance = new ConversionInstanceBuilder()
            .AddHttpInbound("in", options => options.ListenUrl = inboundUrl)
            .AddHttpOutbound("out", options =>
            {
                options.BaseUrl = serverUrl;
                // With EmitResponses off, a 500 from the server throws in SendAsync. RouteAsync
                // does not catch it, so the inbound adapter's handler fails and the caller gets
                // 500.
                options.EmitResponses = false;
            })
            .Build();
        await instance.StartAsync();

        using var response = await Loopback.Client.PostAsync(inboundUrl + "/conversion", new StringContent("ping"));

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
    }
}
