namespace ProtocolConversion.Abstractions.Adapters;

/// <summary>
/// Inbound adapters take requests from callers; outbound adapters carry messages to remote systems.
/// </summary>
public enum AdapterRole
{
    Inbound,
    Outbound
}
