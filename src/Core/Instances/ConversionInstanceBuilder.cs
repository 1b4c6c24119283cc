using ProtocolConversion.Abstractions.Adapters;

namespace ProtocolConversion.Core.Instances;

/// <summary>
/// Collects adapters, chained by the registration helpers, for one conversion instance.
/// </summary>
public sealed class ConversionInstanceBuilder
{
    private readonly List<ProtocolAdapterBase> _adapters = [];

    public ConversionInstanceBuilder AddAdapter(ProtocolAdapterBase adapter)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        _adapters.Add(adapter);
        return this;
    }

    public ConversionInstance Build()
    {
        return new ConversionInstance(_adapters);
    }
}
