/*
 * Tests HttpInboundAdapter on its own, with handlers on MessageReceived in place of a conversion
 * instance. They cover how a request becomes a message, with its payload, content type, method,
 * path, query and headers under prefixed keys. They also cover how a reply carrying the request's
 * correlation id becomes the response, the answer when no reply arrives, the exact API key check,
 * and the 500 a throwing handler produces.
 */
using System.Net;
using System.Reflection;
using System.Text;
using ProtocolConversion.Abstractions.Messages;
using ProtocolConversion.Protocol.Http;

namespace ProtocolConversion.Tests;

public sealed class HttpInboundAdapterTests
{
    [Fact]
    public async Task FireAndForgetRaisesTheRequestAndAnswers202()
    {
        var url = Loopback.FreeUrl();
        // With RequireReply off, the adapter answers 202 once the handlers return, without waiting
        // for a reply.
        await using var adapter = new HttpInboundAdapter(new HttpInboundAdapterOptions { ListenUrl = url, RequireReply = false });
        ConversionMessage? received = null;
        adapter.MessageReceived += (message, _) =>
        {
            received = message;
            return Task.CompletedTask;
        };
        await adapter.StartAsync();

        using var request = new HttpRequestMessage(HttpMethod.Put, url + "/conversion?a=1")
        {
            Content = new StringContent("hello", Encoding.UTF8, "text/plain")
        };
        request.Headers.Add("X-Custom", "v");
        using var response = await Loopback.Client.SendAsync(request);

        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        Assert.NotNull(received);
        Assert.Equal("hello", Encoding.UTF8.GetString(received.Payload));
        // StringContent with UTF-8 sends "text/plain; charset=utf-8", and the message keeps that
        // whole value.
        Assert.Equal("text/plain; charset=utf-8", received.ContentType);
        Assert.Equal("PUT", received.Headers["http.method"]);
        Assert.Equal("/conversion", received.Headers["http.path"]);
        Assert.Equal("?a=1", received.Headers["http.query"]);
        // The mixed-case key still matches because ConversionMessage headers are case-insensitive;
        // request headers are stored under "http.header." plus their name.
        Assert.Equal("v", received.Headers["HTTP.HEADER.x-custom"]);

        received = null;
        // A request to any other path gets 404 and raises no message.
        using var other = await Loopback.Client.PostAsync(url + "/other", new StringContent("x"));
        Assert.Equal(HttpStatusCode.NotFound, other.StatusCode);
        Assert.Null(received);
    }

    [Fact]
    public async Task ReplyWithTheCorrelationIdBecomesTheResponse()
    {
        var url = Loopback.FreeUrl();
        await using var adapter = new HttpInboundAdapter(new HttpInboundAdapterOptions
        {
            ListenUrl = url,
            ReplyTimeout = TimeSpan.FromMilliseconds(300)
        });
        adapter.MessageReceived += (message, _) =>
        {
            var body = Encoding.UTF8.GetString(message.Payload);
            if (body == "silent")
            {
                return Task.CompletedTask;
            }

            var reply = new ConversionMessage
            {
                CorrelationId = message.CorrelationId,
                ContentType = "text/csv",
                Payload = Encoding.UTF8.GetBytes("re:" + body)
            };
            reply.SetHeader("http.header.X-Trace", "t1");
            // Only "http.header." keys reach the response. Connection is not copied (checked
            // below), and the unprefixed key is dropped.
            reply.SetHeader("http.header.Connection", "close");
            reply.SetHeader("X-Unprefixed", "u");
            if (body == "fail")
            {
                // A conversion.error header on the reply turns the response into a 500.
                reply.SetHeader("conversion.error", "boom");
            }

            return adapter.SendAsync(reply);
        };
        await adapter.StartAsync();

        using var ok = await Loopback.Client.PostAsync(url + "/conversion", new StringContent("hi"));
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        Assert.Equal("text/csv", ok.Content.Headers.ContentType?.MediaType);
        Assert.Equal("re:hi", await ok.Content.ReadAsStringAsync());
        Assert.Equal("t1", ok.Headers.GetValues("X-Trace").Single());
        Assert.False(ok.Headers.Contains("X-Unprefixed"));
        // ConnectionClose is null or false, so the reply's Connection header had no effect.
        Assert.NotEqual(true, ok.Headers.ConnectionClose);

        using var failed = await Loopback.Client.PostAsync(url + "/conversion", new StringContent("fail"));
        Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);

        using var silent = await Loopback.Client.PostAsync(url + "/conversion", new StringContent("silent"));
        Assert.Equal(HttpStatusCode.Accepted, silent.StatusCode);
    }

    [Fact]
    public async Task ApiKeyMustMatchExactly()
    {
        var url = Loopback.FreeUrl();
        await using var adapter = new HttpInboundAdapter(new HttpInboundAdapterOptions
        {
            ListenUrl = url,
            ApiKey = "secret",
            RequireReply = false
        });
        var raised = 0;
        adapter.MessageReceived += (_, _) =>
        {
            raised++;
            return Task.CompletedTask;
        };
        await adapter.StartAsync();

        Assert.Equal(HttpStatusCode.Unauthorized, await PostWithKeyAsync(url, null));
        // The key comparison is case-sensitive. Rejected requests never reach the handlers, so
        // raised stays 0 until the exact key is sent.
        Assert.Equal(HttpStatusCode.Unauthorized, await PostWithKeyAsync(url, "SECRET"));
        Assert.Equal(0, raised);
        Assert.Equal(HttpStatusCode.Accepted, await PostWithKeyAsync(url, "secret"));
        Assert.Equal(1, raised);
    }

    [Fact]
    public async Task FailingHandlerAnswers500WithItsMessage()
    {
        var url = Loopback.FreeUrl();
        await using var adapter = new HttpInboundAdapter(new HttpInboundAdapterOptions { ListenUrl = url });
        // The handler throws as soon as it is invoked; RaiseMessageReceivedAsync lets the
        // exception reach the adapter.
        adapter.MessageReceived += (_, _) => throw new InvalidOperationException("no route");
        await adapter.StartAsync();

        using var response = await Loopback.Client.PostAsync(url + "/conversion", new StringContent("x"));

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        // The body is the adapter's fixed prefix followed by the exception's message.
        Assert.Equal("消息转换失败：no route", await response.Content.ReadAsStringAsync());
        // Reads the private _pendingReplies by reflection; an empty collection shows the failed
        // request left no waiting entry behind.
        var pending = typeof(HttpInboundAdapter).GetField("_pendingReplies", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Assert.Empty((System.Collections.ICollection)pending.GetValue(adapter)!);
    }

    private static async Task<HttpStatusCode> PostWithKeyAsync(string url, string? apiKey)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url + "/conversion");
        if (apiKey is not null)
        {
            request.Headers.Add("X-Api-Key", apiKey);
        }

        using var response = await Loopback.Client.SendAsync(request);
        return response.StatusCode;
    }
}
