/*
 * Settings for the outbound adapter: target URL and path, HTTP method, headers added to every
 * request (names ignore case), client timeout, and whether responses become reply messages.
 */
using System.Collections.Generic;

namespace ProtocolConversion.Protocol.Http;

public sealed class HttpOutboundAdapterOptions
{
    public string Name { get; set; } = "http-out";
    public string BaseUrl { get; set; } = "http://localhost:9000";
    public string Path { get; set; } = "/";
    public string Method { get; set; } = "POST";
    public IDictionary<string, string> DefaultHeaders { get; set; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);
    public bool EmitResponses { get; set; } = true;
}
