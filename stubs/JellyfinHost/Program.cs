// Stand-in for Jellyfin server: loads the plugin as Jellyfin does, authenticates as it does in
// outline, reports playback on its session routes, serves a stand-in web client at /web/ and the
// plugin's settings page, and stands in for Home Assistant's webhook at /api/webhook/{id}.
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Jellyfin.Plugin.LightsOffTimer;
using Jellyfin.Plugin.LightsOffTimer.Configuration;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Serialization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;

var builder = WebApplication.CreateBuilder(args);
var data = Path.GetFullPath(builder.Configuration["DataDir"] ?? "data");
var plugins = Path.Combine(data, "plugins");
var plugin = new Plugin(
    StandIn<IApplicationPaths>.For(new AppPaths(plugins, Path.Combine(plugins, "configurations"))),
    StandIn<IXmlSerializer>.For(new XmlFiles()));

builder.Services.AddSingleton<SessionManagerStandIn>();
builder.Services.AddSingleton(sp => sp.GetRequiredService<SessionManagerStandIn>().Proxy);
// The plugin's registrator gets null as its application host here, where Jellyfin passes its
// server host.
new ServiceRegistrator().RegisterServices(builder.Services, null!);
builder.Services.AddControllers().AddApplicationPart(typeof(Plugin).Assembly);
builder.Services.AddAuthentication("Jellyfin").AddScheme<AuthenticationSchemeOptions, JellyfinAuthentication>("Jellyfin", null);
builder.Services.AddAuthorization();
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = null;
    o.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
});

var app = builder.Build();
var web = new PhysicalFileProvider(Path.Combine(AppContext.BaseDirectory, "web"));
app.UseDefaultFiles(new DefaultFilesOptions { RequestPath = "/web", FileProvider = web });
app.UseStaticFiles(new StaticFileOptions { RequestPath = "/web", FileProvider = web });
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.MapGet("/web/configurationpage", (string name) =>
    plugin.GetPages().FirstOrDefault(p => p.Name == name) is { } page
        ? Results.Stream(plugin.GetType().Assembly.GetManifestResourceStream(page.EmbeddedResourcePath)!, "text/html")
        : Results.NotFound());

var api = app.MapGroup("").RequireAuthorization();
// Any authenticated caller may read and change plugin settings here. Jellyfin allows only
// administrators on these routes.
api.MapGet("/Plugins/{id:guid}/Configuration", (Guid id) => id == plugin.Id ? Results.Json(plugin.Configuration) : Results.NotFound());
api.MapPost("/Plugins/{id:guid}/Configuration", (Guid id, PluginConfiguration config) =>
{
    if (id != plugin.Id)
    {
        return Results.NotFound();
    }

    plugin.UpdateConfiguration(config);
    return Results.NoContent();
});
api.MapPost("/Sessions/Playing", (PlayingItem item, ClaimsPrincipal user, SessionManagerStandIn sessions) => sessions.Start(sessions.Of(user), item));
api.MapPost("/Sessions/Playing/Stopped", (StoppedInfo? info, ClaimsPrincipal user, SessionManagerStandIn sessions) => sessions.Stop(sessions.Of(user), info?.PositionTicks));
api.MapPost("/Sessions/Logout", (ClaimsPrincipal user, SessionManagerStandIn sessions) => sessions.End(sessions.Of(user)));

app.MapPost("/api/webhook/{id}", async (string id, HttpRequest request, ILogger<Program> log) =>
    log.LogInformation("Home Assistant webhook {Id}: {Body}", id, await new StreamReader(request.Body).ReadToEndAsync()));

app.Run();

// Reads `Authorization: MediaBrowser ..., DeviceId="...", Token="..."`; the token is the user's id.
public class JellyfinAuthentication(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = Request.Headers.Authorization.ToString();
        if (!header.StartsWith("MediaBrowser ", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        var values = Regex.Matches(header, "(\\w+)=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        // Any GUID is accepted and becomes the user id. Jellyfin instead looks the token up among
        // the access tokens it has issued and rejects unknown ones.
        if (!Guid.TryParse(values.GetValueOrDefault("Token"), out var userId))
        {
            return Task.FromResult(AuthenticateResult.Fail("Invalid token."));
        }

        var identity = new ClaimsIdentity(
            [
                new Claim("Jellyfin-UserId", userId.ToString()),
                new Claim("Jellyfin-DeviceId", values.GetValueOrDefault("DeviceId", string.Empty)),
                new Claim("Jellyfin-Device", values.GetValueOrDefault("Device", string.Empty)),
                new Claim("Jellyfin-Client", values.GetValueOrDefault("Client", string.Empty))
            ],
            Scheme.Name);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
    }
}
