namespace ProtocolConversion.Abstractions.Messages;

/// <summary>
/// The protocol-neutral form in which adapters hand requests and replies to each other.
/// </summary>
public sealed class ConversionMessage
{
    /// <summary>
    /// Case-insensitive, as protocol header names are.
    /// </summary>
    private readonly Dictionary<string, string> _headers = new(StringComparer.OrdinalIgnoreCase);

    public Guid MessageId { get; } = Guid.NewGuid();
    /// <summary>
    /// Settable after creation, since an adapter may stamp it only once it decides to wait for a
    /// reply.
    /// </summary>
    public Guid? CorrelationId { get; set; }
    public MessageDirection Direction { get; init; }
    public string SourceProtocol { get; init; } = string.Empty;
    public string SourceEndpoint { get; init; } = string.Empty;
    public string? ContentType { get; init; }
    public byte[] Payload { get; init; } = [];
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;
    public IReadOnlyDictionary<string, string> Headers => _headers;

    public void SetHeader(string name, string value)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(value);
        _headers[name] = value;
    }

    public bool HasHeader(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return _headers.ContainsKey(name);
    }
}
