using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jellyfin.Plugin.LightsOffTimer.Tests;

/// <summary>The stand-in Jellyfin host on Kestrel, and a Home Assistant webhook on a free port that records what it gets.</summary>
public sealed class JellyfinHostFixture : WebApplicationFactory<Program>
{
    /// <summary>
    /// A separate listener, so the plugin posts its reports over real HTTP just as it would to Home
    /// Assistant.
    /// </summary>
    private readonly HttpListener _webhook = new();
    /// <summary>
    /// Filled by Receive on a pool thread and drained by Report, so both take the lock on this
    /// list.
    /// </summary>
    private readonly List<JsonElement> _events = [];

    public JellyfinHostFixture()
    {
        var port = FreePort();
        WebhookUrl = $"http://127.0.0.1:{port}/api/webhook/test";
        _webhook.Prefixes.Add($"http://127.0.0.1:{port}/");
        _webhook.Start();
        // Receive keeps running until the listener is closed in Dispose.
        _ = Task.Run(Receive);
        // Kestrel gives the host a real socket, which the Chromium page needs in order to reach
        // BaseAddress.
        UseKestrel(FreePort());
        StartServer();
    }

    /// <summary>
    /// Property initializers run before the constructor body, so the folder already exists when
    /// StartServer calls ConfigureWebHost.
    /// </summary>
    public string DataDir { get; } = Directory.CreateTempSubdirectory("lightsoff").FullName;

    public string WebhookUrl { get; }

    public string BaseAddress => Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    public HttpClient Device(string deviceId)
    {
        var client = CreateClient();
        // Token is Guid.Empty, which the host's authentication takes as the user id, so every
        // device belongs to one user. The device id differs per client, so each client gets its
        // own session.
        client.DefaultRequestHeaders.Add("Authorization", $"MediaBrowser Client=\"Tests\", Device=\"{deviceId}\", DeviceId=\"{deviceId}\", Version=\"1\", Token=\"{Guid.Empty}\"");
        return client;
    }

    /// <summary>The next webhook report whose device is <paramref name="device"/>, or null if none comes in time.</summary>
    public async Task<JsonElement?> Report(string? device, int milliseconds = 3000)
    {
        // Polls every 50 ms until the deadline, so the default 3000 ms allows about 60 checks.
        for (var end = DateTime.UtcNow.AddMilliseconds(milliseconds); DateTime.UtcNow < end; await Task.Delay(50))
        {
            lock (_events)
            {
                // A report is matched on its device string and removed once found, so it is
                // consumed only once and reports for other devices stay in the list.
                var i = _events.FindIndex(e => e.GetProperty("device").GetString() == device);
                if (i >= 0)
                {
                    var found = _events[i];
                    _events.RemoveAt(i);
                    return found;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Program reads this as builder.Configuration["DataDir"].
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseSetting("DataDir", DataDir);

    protected override void Dispose(bool disposing)
    {
        // Closing makes the pending GetContextAsync fail, which ends the Receive loop.
        _webhook.Close();
        base.Dispose(disposing);
        // The folder is removed after the host has stopped.
        if (Directory.Exists(DataDir))
        {
            Directory.Delete(DataDir, true);
        }
    }

    private static int FreePort()
    {
        using var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private async Task Receive()
    {
        while (_webhook.IsListening)
        {
            var ctx = await _webhook.GetContextAsync();
            var report = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.InputStream);
            lock (_events)
            {
                _events.Add(report);
            }

            // Sends an empty response, so the plugin's post completes.
            ctx.Response.Close();
        }
    }
}
