/*
 * The two values a message's Direction property can take.
 */
namespace ProtocolConversion.Abstractions.Messages;

public enum MessageDirection
{
    Inbound,
    Outbound
}
