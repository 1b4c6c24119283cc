/*
 * Settings for the inbound adapter: listen address, route path, optional API key, and whether
 * requests wait for a reply, and for how long.
 */
namespace ProtocolConversion.Protocol.Http;

public sealed class HttpInboundAdapterOptions
{
    public string Name { get; set; } = "http-in";
    public string ListenUrl { get; set; } = "http://localhost:8080";
    public string Path { get; set; } = "/conversion";
    public string? ApiKey { get; set; }
    public bool RequireReply { get; set; } = true;
    public TimeSpan ReplyTimeout { get; set; } = TimeSpan.FromSeconds(30);
}
