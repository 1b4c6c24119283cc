/*
 * Forwards each conversion message as an HTTP request to one fixed URL and can turn the response
 * into an inbound reply message raised to handlers. SendAsync copies the payload, content type,
 * default headers and prefixed message headers onto the request and adds message and correlation
 * id headers. It then either checks the status or builds a reply whose correlation id links back
 * to the sent message. Start and stop do nothing, and the HttpClient lives until disposal.
 */
using System.Net.Http.Headers;
using ProtocolConversion.Abstractions.Adapters;
using ProtocolConversion.Abstractions.Messages;

namespace ProtocolConversion.Protocol.Http;

public sealed class HttpOutboundAdapter : ProtocolAdapterBase
{
    public const string HeaderPrefix = "http.header.";
    private readonly HttpOutboundAdapterOptions _options;
    private readonly HttpClient _client;

    public HttpOutboundAdapter(
        HttpOutboundAdapterOptions options,
        HttpMessageHandler? handler = null)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // A caller-supplied handler replaces the default transport; the timeout is copied once
        // here, so later changes to options.Timeout do not reach the client.
        _client = handler is null ? new HttpClient() : new HttpClient(handler);
        _client.Timeout = options.Timeout;
    }

    public override string Name => _options.Name;
    public override string Protocol => "HTTP";
    public override AdapterRole Role => AdapterRole.Outbound;

    public override Task StartAsync(CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    public override Task StopAsync(CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    public override async Task SendAsync(
        ConversionMessage message,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        using var request = new HttpRequestMessage(
            new HttpMethod(_options.Method),
            CombineUrl(_options.BaseUrl, _options.Path))
        {
            Content = new ByteArrayContent(message.Payload)
        };

        if (!string.IsNullOrWhiteSpace(message.ContentType))
        {
            // Parse throws FormatException on a malformed content type, so the send fails before
            // any request goes out.
            request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(message.ContentType);
        }

        foreach (var (name, value) in _options.DefaultHeaders)
        {
            // Default headers go in first, and TryAddWithoutValidation appends, so a message
            // header with the same name adds a second value. Content headers such as Content-Type
            // are rejected on request headers and silently skipped.
            request.Headers.TryAddWithoutValidation(name, value);
        }

        foreach (var (name, value) in message.Headers)
        {
            if (name.StartsWith(HeaderPrefix, StringComparison.OrdinalIgnoreCase)
                && !HttpInboundAdapter.IsRestrictedHeader(name[HeaderPrefix.Length..]))
            {
                request.Headers.TryAddWithoutValidation(name[HeaderPrefix.Length..], value);
            }
        }

        request.Headers.TryAddWithoutValidation("X-Message-Id", message.MessageId.ToString());
        if (message.CorrelationId is { } correlationId)
        {
            request.Headers.TryAddWithoutValidation(
                "X-Correlation-Id",
                correlationId.ToString());
        }

        using var response = await _client.SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        // With responses disabled, a non-success status throws HttpRequestException. With them
        // enabled, no status check is made and the code goes into the http.status header instead.
        if (!_options.EmitResponses)
        {
            response.EnsureSuccessStatusCode();
            return;
        }

        var payload = await response.Content.ReadAsByteArrayAsync(cancellationToken)
            .ConfigureAwait(false);
        var reply = new ConversionMessage
        {
            CorrelationId = message.CorrelationId ?? message.MessageId,
            Direction = MessageDirection.Inbound,
            SourceProtocol = Protocol,
            SourceEndpoint = CombineUrl(_options.BaseUrl, _options.Path),
            ContentType = response.Content.Headers.ContentType?.ToString(),
            Payload = payload,
            Timestamp = DateTimeOffset.UtcNow
        };
        reply.SetHeader("http.status", ((int)response.StatusCode).ToString());
        foreach (var header in response.Headers)
        {
            // Only response headers are copied, with repeated values comma-joined; content headers
            // such as Content-Type live on Content.Headers and reach the reply through ContentType
            // alone.
            reply.SetHeader(HeaderPrefix + header.Key, string.Join(",", header.Value));
        }

        await RaiseMessageReceivedAsync(reply, cancellationToken).ConfigureAwait(false);
    }

    private static string CombineUrl(string baseUrl, string path)
    {
        return baseUrl.TrimEnd('/') + "/" + path.TrimStart('/');
    }

    public override ValueTask DisposeAsync()
    {
        _client.Dispose();
        return base.DisposeAsync();
    }
}
