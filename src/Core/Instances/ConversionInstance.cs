using ProtocolConversion.Abstractions.Adapters;
using ProtocolConversion.Abstractions.Messages;

namespace ProtocolConversion.Core.Instances;

/// <summary>
/// Runs a set of adapters and hands what one side raises to the other: requests from inbound
/// adapters go to every outbound adapter, and replies from outbound adapters go back to every
/// inbound adapter, which match them by correlation id.
/// </summary>
public sealed class ConversionInstance : IAsyncDisposable
{
    internal ConversionInstance(IEnumerable<ProtocolAdapterBase> adapters)
    {
        ArgumentNullException.ThrowIfNull(adapters);
        Adapters = adapters.ToArray();
        foreach (var adapter in Adapters)
        {
            var target = adapter.Role == AdapterRole.Inbound ? AdapterRole.Outbound : AdapterRole.Inbound;
            adapter.MessageReceived += (message, cancellationToken) => RouteAsync(target, message, cancellationToken);
        }
    }

    public IReadOnlyList<ProtocolAdapterBase> Adapters { get; }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        foreach (var adapter in Adapters)
        {
            await adapter.StartAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        foreach (var adapter in Adapters)
        {
            await adapter.StopAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Exceptions are not caught, so a failed send reaches the adapter that raised the message.
    /// </summary>
    private async Task RouteAsync(AdapterRole target, ConversionMessage message, CancellationToken cancellationToken)
    {
        foreach (var adapter in Adapters.Where(adapter => adapter.Role == target))
        {
            await adapter.SendAsync(message, cancellationToken).ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var adapter in Adapters)
        {
            await adapter.DisposeAsync().ConfigureAwait(false);
        }
    }
}
