using ProtocolConversion.Core.Instances;
using ProtocolConversion.Protocol.Http;

// Bridges HTTP requests received on the first argument's URL to the HTTP server at the second's;
// an argument left out keeps the option's own default.
var inbound = new HttpInboundAdapterOptions();
var outbound = new HttpOutboundAdapterOptions();
var listenUrl = args.Length > 0 ? args[0] : inbound.ListenUrl;
var baseUrl = args.Length > 1 ? args[1] : outbound.BaseUrl;

await using var instance = new ConversionInstanceBuilder()
    .AddHttpInbound(inbound.Name, options => options.ListenUrl = listenUrl)
    .AddHttpOutbound(outbound.Name, options => options.BaseUrl = baseUrl)
    .Build();

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, eventArgs) =>
{
    eventArgs.Cancel = true;
    stopped.TrySetResult();
};

await instance.StartAsync().ConfigureAwait(false);
Console.WriteLine($"Listening on {listenUrl.TrimEnd('/')}{inbound.Path}, forwarding to {baseUrl}");
Console.WriteLine("Press Ctrl+C to stop.");
await stopped.Task.ConfigureAwait(false);
await instance.StopAsync().ConfigureAwait(false);
