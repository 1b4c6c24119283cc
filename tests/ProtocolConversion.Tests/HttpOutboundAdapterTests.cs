/*
 * Tests HttpOutboundAdapter against a loopback server. The first test checks how a message becomes
 * an HTTP request: method, path, content type, body, and default, prefixed and id headers. It also
 * checks how the server's response comes back as a raised message. The second test checks how
 * failures surface when EmitResponses is false.
 */
using System.Text;
using Microsoft.AspNetCore.Http;
using ProtocolConversion.Abstractions.Messages;
using ProtocolConversion.Protocol.Http;

namespace ProtocolConversion.Tests;

public sealed class HttpOutboundAdapterTests
{
    [Fact]
    public async Task SendsTheMessageAndRaisesTheResponse()
    {
        var url = Loopback.FreeUrl();
        // The headers are copied into a new HeaderDictionary so the list still holds them after
        // the request ends.
        var seen = new List<(string Method, string? Path, string? ContentType, string Body, IHeaderDictionary Headers)>();
        await using var server = await Loopback.StartServerAsync(url, async context =>
        {
            var request = context.Request;
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            seen.Add((request.Method, request.Path.Value, request.ContentType, body, new HeaderDictionary(request.Headers.ToDictionary())));
            context.Response.StatusCode = StatusCodes.Status201Created;
            context.Response.Headers["X-Reply"] = "r";
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync("{\"ok\":true}");
        });
        await using var adapter = new HttpOutboundAdapter(new HttpOutboundAdapterOptions
        {
            BaseUrl = url + "/",
            Path = "/items",
            Method = "PUT",
            DefaultHeaders = { ["X-Default"] = "d" }
        });
        var replies = new List<ConversionMessage>();
        adapter.MessageReceived += (reply, _) =>
        {
            replies.Add(reply);
            return Task.CompletedTask;
        };
        var message = new ConversionMessage
        {
            CorrelationId = Guid.NewGuid(),
            ContentType = "text/plain",
            Payload = Encoding.UTF8.GetBytes("hello")
        };
        message.SetHeader("http.header.X-Custom", "c");
        message.SetHeader("X-Unprefixed", "u");

        await adapter.SendAsync(message);

        var request = Assert.Single(seen);
        Assert.Equal("PUT", request.Method);
        Assert.Equal("/items", request.Path);
        Assert.Equal("text/plain", request.ContentType);
        Assert.Equal("hello", request.Body);
        Assert.Equal("d", request.Headers["X-Default"]);
        Assert.Equal("c", request.Headers["X-Custom"]);
        Assert.False(request.Headers.ContainsKey("X-Unprefixed"));
        // Each request carries the message's MessageId and, when set, its CorrelationId as
        // headers.
        Assert.Equal(message.MessageId.ToString(), request.Headers["X-Message-Id"]);
        Assert.Equal(message.CorrelationId.ToString(), request.Headers["X-Correlation-Id"]);
        var raised = Assert.Single(replies);
        Assert.Equal(message.CorrelationId, raised.CorrelationId);
        // The response status is carried as text under "http.status", and response headers go
        // under "http.header." keys.
        Assert.Equal("201", raised.Headers["http.status"]);
        Assert.Equal("r", raised.Headers["http.header.X-Reply"]);
        Assert.Equal("application/json", raised.ContentType);
        Assert.Equal("{\"ok\":true}", Encoding.UTF8.GetString(raised.Payload));

        var uncorrelated = new ConversionMessage();
        await adapter.SendAsync(uncorrelated);
        // A message without a CorrelationId sends no X-Correlation-Id header, yet its reply is
        // still correlated, using the sent message's MessageId.
        Assert.False(seen[1].Headers.ContainsKey("X-Correlation-Id"));
        Assert.Equal(uncorrelated.MessageId, replies[1].CorrelationId);
    }

    [Fact]
    public async Task FailuresSurfaceWhenResponsesAreNotEmitted()
    {
        var url = Loopback.FreeUrl();
        var hits = 0;
        await using var server = await Loopback.StartServerAsync(url, context =>
        {
            hits++;
            context.Response.StatusCode = StatusCodes.Status500InternalServerError;
            return Task.CompletedTask;
        });
        await using var adapter = new HttpOutboundAdapter(new HttpOutboundAdapterOptions
        {
            BaseUrl = url,
            EmitResponses = false
        });

        // An unparsable content type throws FormatException before any request is sent, so hits
        // stays 0.
        await Assert.ThrowsAsync<FormatException>(
            () => adapter.SendAsync(new ConversionMessage { ContentType = "not a type" }));
        Assert.Equal(0, hits);
        // The server's 500 is reached once and surfaces as HttpRequestException, since no response
        // message is emitted.
        await Assert.ThrowsAsync<HttpRequestException>(() => adapter.SendAsync(new ConversionMessage()));
        Assert.Equal(1, hits);
    }
}
