/*
 * Registers HTTP adapters on a conversion instance builder. Each method builds an options object,
 * lets the caller adjust it, wraps it in a new adapter, passes that to AddAdapter and returns the
 * builder for chaining.
 */
using ProtocolConversion.Core.Instances;

namespace ProtocolConversion.Protocol.Http;

public static class HttpAdapterExtensions
{
    public static ConversionInstanceBuilder AddHttpInbound(
        this ConversionInstanceBuilder builder,
        string name,
        Action<HttpInboundAdapterOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(builder);

        var options = new HttpInboundAdapterOptions
        {
            Name = name
        };

        configure?.Invoke(options);
        // This runs after the callback so the name argument always wins; a callback that sets Name
        // = "x" still yields an adapter with the passed name.
        options.Name = name;

        return builder.AddAdapter(new HttpInboundAdapter(options));
    }

    public static ConversionInstanceBuilder AddHttpOutbound(
        this ConversionInstanceBuilder builder,
        string name,
        Action<HttpOutboundAdapterOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(builder);

        var options = new HttpOutboundAdapterOptions
        {
            Name = name
        };

        configure?.Invoke(options);
        options.Name = name;

        return builder.AddAdapter(new HttpOutboundAdapter(options));
    }
}
