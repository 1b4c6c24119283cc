/*
 * Checks that the name passed to AddHttpInbound or AddHttpOutbound becomes the adapter's Name,
 * even when the configure callback sets another one.
 */
using ProtocolConversion.Core.Instances;
using ProtocolConversion.Protocol.Http;

namespace ProtocolConversion.Tests;

public sealed class HttpAdapterExtensionsTests
{
    [Fact]
    public async Task NameGivenToTheHelperWinsOverTheCallback()
    {
        await using var instance = new ConversionInstanceBuilder()
            .AddHttpInbound("in", options => options.Name = "other")
            .AddHttpOutbound("out", options => options.Name = "other")
            .Build();

        Assert.Equal(["in", "out"], instance.Adapters.Select(adapter => adapter.Name));
    }
}
