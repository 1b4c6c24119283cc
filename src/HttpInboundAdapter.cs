/*
 * Hosts an HTTP endpoint that turns each request into an inbound ConversionMessage. When replies
 * are required, it holds the response open until a message with the matching correlation id
 * arrives through SendAsync or the timeout passes. StartAsync builds and starts a web host that
 * routes five methods at the configured path to HandleRequestAsync, and StopAsync cancels
 * outstanding waits and tears the host down. _pendingReplies is the shared state: the request path
 * adds and removes entries, and SendAsync completes them. Reply headers with the http.header.
 * prefix become response headers, and a conversion.error header makes the status 500.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;
using ProtocolConversion.Abstractions.Adapters;
using ProtocolConversion.Abstractions.Messages;

namespace ProtocolConversion.Protocol.Http;

public sealed class HttpInboundAdapter : ProtocolAdapterBase
{
    /// <summary>
    /// Prefix that marks message headers mirroring HTTP headers, so a request header X-Trace is
    /// stored as http.header.X-Trace, and reply headers with this prefix are copied back onto the
    /// response.
    /// </summary>
    public const string HeaderPrefix = "http.header.";
    private readonly HttpInboundAdapterOptions _options;
    private WebApplication? _app;
    /// <summary>
    /// Maps the correlation id of each request still awaiting a reply to the source its handler
    /// awaits; entries are added before handlers run and removed by SendAsync, after the wait, or
    /// when handlers throw.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<ConversionMessage>> _pendingReplies = new();

    public HttpInboundAdapter(HttpInboundAdapterOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public override string Name => _options.Name;
    public override string Protocol => "HTTP";
    public override AdapterRole Role => AdapterRole.Inbound;

    public override async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // A second start while running does nothing; _app is set only after the host has started,
        // so a failed start leaves it null and a later call tries again.
        if (_app is not null)
        {
            return;
        }

        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(_options.ListenUrl);

        var app = builder.Build();
        string[] supportedMethods =
        [
            HttpMethods.Get,
            HttpMethods.Post,
            HttpMethods.Put,
            HttpMethods.Patch,
            HttpMethods.Delete
        ];
        // All five methods share one handler, which records the actual method in the http.method
        // header.
        app.MapMethods(_options.Path, supportedMethods, HandleRequestAsync);
        await app.StartAsync(cancellationToken).ConfigureAwait(false);
        _app = app;
    }

    public override async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (_app is null)
        {
            return;
        }

        // Stopping cancels every waiting request so none outlives the host.
        // It comes first because the host's stop waits for the requests still running.
        foreach (var pending in _pendingReplies.Values)
        {
            pending.TrySetCanceled();
        }

        await _app.StopAsync(cancellationToken).ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
        // Resetting _app lets a later StartAsync build a fresh host.
        _app = null;
        _pendingReplies.Clear();
    }

    public override Task SendAsync(ConversionMessage message, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        // A message with no correlation id, or with an id no request is waiting on (already
        // answered or timed out), is dropped; TryRemove lets only the first reply for an id
        // complete the wait.
        if (message.CorrelationId is { } correlationId
            && _pendingReplies.TryRemove(correlationId, out var pending))
        {
            pending.TrySetResult(message);
        }

        return Task.CompletedTask;
    }

    private async Task HandleRequestAsync(HttpContext context)
    {
        try
        {
            await HandleRequestCoreAsync(context).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Once the response has started, its status can no longer change, so the exception
            // ends here without output; otherwise the client gets a 500 whose plain-text body is a
            // fixed prefix followed by the exception message.
            if (!context.Response.HasStarted)
            {
                context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                context.Response.ContentType = "text/plain";
                await context.Response.WriteAsync(
                    "消息转换失败：" + exception.Message,
                    context.RequestAborted).ConfigureAwait(false);
            }
        }
    }

    private async Task HandleRequestCoreAsync(HttpContext context)
    {
        // Checked only when ApiKey is set, with case-sensitive ordinal comparison; a missing
        // header yields null, which never equals the key, so the request gets 401.
        if (_options.ApiKey is not null
            && !string.Equals(
                context.Request.Headers["X-Api-Key"].FirstOrDefault(),
                _options.ApiKey,
                StringComparison.Ordinal))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        using var buffer = new MemoryStream();
        // Reads the whole body into memory before handlers run.
        await context.Request.Body.CopyToAsync(buffer, context.RequestAborted).ConfigureAwait(false);
        var message = new ConversionMessage
        {
            Direction = MessageDirection.Inbound,
            SourceProtocol = Protocol,
            SourceEndpoint = $"{context.Request.Scheme}://{context.Request.Host}{context.Request.Path}{context.Request.QueryString}",
            ContentType = context.Request.ContentType,
            Payload = buffer.ToArray(),
            Timestamp = DateTimeOffset.UtcNow
        };
        message.SetHeader("http.method", context.Request.Method);
        message.SetHeader("http.path", context.Request.Path.Value ?? "/");
        message.SetHeader("http.query", context.Request.QueryString.Value ?? string.Empty);
        foreach (var header in context.Request.Headers)
        {
            // StringValues.ToString joins repeated values with commas, so a header sent twice
            // becomes one comma-separated header value.
            message.SetHeader(HeaderPrefix + header.Key, header.Value.ToString());
        }

        TaskCompletionSource<ConversionMessage>? replySource = null;
        if (_options.RequireReply)
        {
            var correlationId = Guid.NewGuid();
            message.CorrelationId = correlationId;
            // Continuations run asynchronously so that TrySetResult in SendAsync does not resume
            // this request inline on the thread that delivered the reply.
            replySource = new TaskCompletionSource<ConversionMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The entry is registered before the message is raised so that a reply sent from
            // inside a handler still finds it.
            _pendingReplies[correlationId] = replySource;
        }

        try
        {
            // Handlers get no cancellation token, so an aborted client request does not cancel
            // them.
            await RaiseMessageReceivedAsync(message, CancellationToken.None).ConfigureAwait(false);
        }
        catch when (message.CorrelationId is { } correlationId)
        {
            // A failed handler never reaches the wait below, whose finally would remove the entry.
            _pendingReplies.TryRemove(correlationId, out _);
            throw;
        }

        if (replySource is null)
        {
            // Without RequireReply, the client gets 202 as soon as the handlers return.
            context.Response.StatusCode = StatusCodes.Status202Accepted;
            return;
        }

        ConversionMessage? reply = null;
        try
        {
            // WaitAsync throws TimeoutException after ReplyTimeout. A cancellation from StopAsync
            // instead surfaces as TaskCanceledException, which reaches HandleRequestAsync and
            // becomes a 500 if the response has not started.
            reply = await replySource.Task.WaitAsync(_options.ReplyTimeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Leave reply null to produce HTTP 202. The pending entry is removed below.
        }
        finally
        {
            if (message.CorrelationId is { } correlationId)
            {
                _pendingReplies.TryRemove(correlationId, out _);
            }
        }

        if (reply is null)
        {
            context.Response.StatusCode = StatusCodes.Status202Accepted;
            return;
        }

        // An error marker on the reply only changes the status; its payload and headers are still
        // sent.
        var hasError = reply.HasHeader("conversion.error");
        context.Response.StatusCode = hasError
            ? StatusCodes.Status500InternalServerError
            : StatusCodes.Status200OK;
        context.Response.ContentType = reply.ContentType ?? "application/json";
        foreach (var (name, value) in reply.Headers)
        {
            if (!name.StartsWith(
                    HeaderPrefix,
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Strips the prefix, so http.header.X-Trace becomes the response header X-Trace.
            var headerName = name[HeaderPrefix.Length..];
            if (IsRestrictedHeader(headerName))
            {
                continue;
            }

            // Assignment replaces any value set earlier under the same header name.
            context.Response.Headers[headerName] = value;
        }

        await context.Response.Body.WriteAsync(reply.Payload, context.RequestAborted).ConfigureAwait(false);
    }

    /// <summary>
    /// Connection-level and framing headers are skipped, here and in forwarded requests, because the
    /// server and the client manage them themselves.
    /// </summary>
    internal static bool IsRestrictedHeader(string headerName)
    {
        // Exact names compare case-insensitively, and the Proxy- and Sec- families match by
        // prefix, so Proxy-Authorization and Sec-WebSocket-Key are both skipped.
        return headerName.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
               || headerName.Equals("Host", StringComparison.OrdinalIgnoreCase)
               || headerName.Equals("Connection", StringComparison.OrdinalIgnoreCase)
               || headerName.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)
               || headerName.Equals("Keep-Alive", StringComparison.OrdinalIgnoreCase)
               || headerName.Equals("Upgrade", StringComparison.OrdinalIgnoreCase)
               || headerName.Equals("Trailer", StringComparison.OrdinalIgnoreCase)
               || headerName.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase)
               || headerName.StartsWith("Sec-", StringComparison.OrdinalIgnoreCase);
    }

    public override async ValueTask DisposeAsync()
    {
        // Stopping first cancels waiting requests and shuts the host down before the base disposal
        // runs.
        await StopAsync().ConfigureAwait(false);
        await base.DisposeAsync().ConfigureAwait(false);
    }
}
