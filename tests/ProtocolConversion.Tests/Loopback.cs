/*
 * Helpers shared by the tests: one HttpClient, free loopback URLs, and a minimal ASP.NET Core
 * server that runs one handler for every request.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ProtocolConversion.Tests;

/// <summary>
/// Free loopback addresses and a small HTTP server standing in for the remote system.
/// </summary>
internal static class Loopback
{
    public static readonly HttpClient Client = new();

    public static string FreeUrl()
    {
        // Port 0 lets the OS choose a free port. The listener is disposed on return so the caller
        // can bind that port.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
    }

    public static async Task<WebApplication> StartServerAsync(string url, RequestDelegate handler)
    {
        var builder = WebApplication.CreateBuilder();
        // Removing logging providers keeps the server's logs out of test output.
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        app.Run(handler);
        await app.StartAsync().ConfigureAwait(false);
        return app;
    }
}
