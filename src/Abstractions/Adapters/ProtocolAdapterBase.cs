using ProtocolConversion.Abstractions.Messages;

namespace ProtocolConversion.Abstractions.Adapters;

/// <summary>
/// The common shape of every protocol adapter, so that an instance can start, stop and route
/// between them without knowing their protocols.
/// </summary>
public abstract class ProtocolAdapterBase : IAsyncDisposable
{
    public event Func<ConversionMessage, CancellationToken, Task>? MessageReceived;

    public abstract string Name { get; }
    public abstract string Protocol { get; }
    public abstract AdapterRole Role { get; }

    public abstract Task StartAsync(CancellationToken cancellationToken = default);

    public abstract Task StopAsync(CancellationToken cancellationToken = default);

    public abstract Task SendAsync(ConversionMessage message, CancellationToken cancellationToken = default);

    /// <summary>
    /// Awaits each handler in turn, so that a handler's exception reaches the adapter that raised
    /// the message.
    /// </summary>
    protected async Task RaiseMessageReceivedAsync(ConversionMessage message, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (MessageReceived is not { } handlers)
        {
            return;
        }

        foreach (var handler in handlers.GetInvocationList().Cast<Func<ConversionMessage, CancellationToken, Task>>())
        {
            await handler(message, cancellationToken).ConfigureAwait(false);
        }
    }

    public virtual ValueTask DisposeAsync()
    {
        GC.SuppressFinalize(this);
        return ValueTask.CompletedTask;
    }
}
