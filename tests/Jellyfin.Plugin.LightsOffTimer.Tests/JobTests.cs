using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MediaBrowser.Controller.Session;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Jellyfin.Plugin.LightsOffTimer.Configuration;
using PuppeteerSharp;

namespace Jellyfin.Plugin.LightsOffTimer.Tests;

/// <summary>One test a job of shared/JOBS.md, then the rules they rest on, run in the stand-in Jellyfin host.</summary>
public class JobTests : IClassFixture<JellyfinHostFixture>
{
    private const string Tag = "<script defer src=\"../LightsOffTimer/client.js\"></script>";
    private readonly JellyfinHostFixture host;

    public JobTests(JellyfinHostFixture host)
    {
        this.host = host;
        // A new PluginConfiguration restores every other setting to its default, such as an
        // emptied WebhookUrl or a changed CountdownOnEveryStop.
        Plugin.Instance!.UpdateConfiguration(new PluginConfiguration { WebhookUrl = host.WebhookUrl });
    }

    [Fact]
    public async Task PluginLoad_StartsTheTimerAndOffersTheSettingsPage()
    {
        // Passes only if the singleton TimerManager is the same object that is registered as a
        // hosted service.
        Assert.Contains(host.Services.GetRequiredService<TimerManager>(), host.Services.GetServices<IHostedService>());
        Assert.Contains("LightsOffTimerConfigPage", await host.CreateClient().GetStringAsync("/web/configurationpage?name=LightsOffTimer"));
    }

    [Fact]
    public async Task SettingsPage_SavesTheSettingsAndTheyTakeEffect()
    {
        // A session has to exist before State can answer, so the test plays an item first.
        var (client, _) = await Playing("Settings");
        await using var browser = await Browser();
        var page = await browser.NewPageAsync();
        await page.GoToAsync(host.BaseAddress + "/web/");
        await page.ClickAsync("#settings");
        // Waits until the page shows the stored settings, so that loading them cannot overwrite
        // the edits that follow.
        await page.WaitForFunctionAsync("() => document.querySelector('#WebhookUrl')?.value");
        // The click toggles the checkbox, and the file is later expected to hold true.
        await page.EvaluateExpressionAsync("document.querySelector('#CooldownMinutes').value = '25'; document.querySelector('#MinutePresets').value = '20,40'; document.querySelector('#CountdownOnEveryStop').click()");
        await page.ClickAsync("button[type=submit]");
        // A fixed pause that lets the save request finish before the results are checked.
        await Task.Delay(500);
        var state = await State(client);
        Assert.Equal(25, state.GetProperty("cooldownMinutes").GetInt32());
        // The text "20,40" comes back through State as the JSON array [20,40].
        Assert.Equal("[20,40]", state.GetProperty("presets").GetRawText());
        // The path follows the configurations folder that Program gives the plugin under
        // DataDir/plugins.
        var saved = await File.ReadAllTextAsync(Path.Combine(host.DataDir, "plugins", "configurations", "Jellyfin.Plugin.LightsOffTimer.xml"));
        Assert.Contains("<CountdownOnEveryStop>true</CountdownOnEveryStop>", saved);
        Assert.Contains($"<WebhookUrl>{host.WebhookUrl}</WebhookUrl>", saved);
    }

    [Fact]
    public async Task ScriptInjection_AddsTheTagToTheWebClientsIndex()
    {
        var html = await host.CreateClient().GetStringAsync("/web/");
        // Splitting on the tag and dropping the first piece leaves one piece for each time the tag
        // occurs. For example, "a" + Tag + "b" gives ["a","b"], then ["b"], so Single asserts that
        // the tag occurs exactly once.
        Assert.Single(html.Split(Tag)[1..]);
        Assert.Contains(Tag + "</body>", html);
    }

    /// <summary>
    /// The cases are: the tag goes before the last &lt;/body&gt; only; an index without
    /// &lt;/body&gt; gets the tag appended; an existing tag is not added twice; a 404, a JSON
    /// response and another path are left unchanged.
    /// </summary>
    [Theory]
    [InlineData("/web/", 200, "text/html", "<body>a</body></body>", "<body>a</body>" + Tag + "</body>")]
    [InlineData("/web/index.html", 200, "text/html", "<p>a", "<p>a" + Tag)]
    [InlineData("/web/", 200, "text/html", "<body>" + Tag + "</body>", "<body>" + Tag + "</body>")]
    [InlineData("/web/", 404, "text/html", "<body></body>", "<body></body>")]
    [InlineData("/web/", 200, "application/json", "</body>", "</body>")]
    [InlineData("/web/main.html", 200, "text/html", "<body></body>", "<body></body>")]
    public async Task ScriptInjection_RewritesOnlyTheIndexOnce(string path, int status, string contentType, string body, string expected)
    {
        // Builds the filter's pipeline around a terminal that writes the given response, with no
        // host involved.
        var app = new ApplicationBuilder(new ServiceCollection().BuildServiceProvider());
        new ScriptInjectionStartupFilter().Configure(a => a.Run(async ctx =>
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            await ctx.Response.WriteAsync(body);
        }))(app);
        var context = new DefaultHttpContext();
        context.Request.Method = "GET";
        context.Request.Path = path;
        // A MemoryStream, so the rewritten body can be read back afterwards.
        context.Response.Body = new MemoryStream();
        await app.Build()(context);
        Assert.Equal(expected, System.Text.Encoding.UTF8.GetString(((MemoryStream)context.Response.Body).ToArray()));
    }

    [Fact]
    public async Task ClientScript_IsAnonymousAndTheDataFolderCopyTakesPrecedence()
    {
        var embedded = await new StreamReader(typeof(Plugin).Assembly.GetManifestResourceStream("Jellyfin.Plugin.LightsOffTimer.Web.client.js")!).ReadToEndAsync();
        // CreateClient sends no Authorization header, so this proves the script is served
        // anonymously.
        Assert.Equal(embedded, await host.CreateClient().GetStringAsync("/LightsOffTimer/client.js"));
        var physical = Path.Combine(Plugin.Instance!.DataFolderPath, "client.js");
        Directory.CreateDirectory(Plugin.Instance.DataFolderPath);
        await File.WriteAllTextAsync(physical, "// replaced");
        Assert.Equal("// replaced", await host.CreateClient().GetStringAsync("/LightsOffTimer/client.js"));
        // Removing the copy brings back the embedded script for later tests.
        File.Delete(physical);
    }

    [Fact]
    public async Task PlayerTimerUi_ShowsAndChangesTheTimerWhileSomethingPlays()
    {
        await using var browser = await Browser();
        var page = await browser.NewPageAsync();
        await page.GoToAsync(host.BaseAddress + "/web/");
        await page.ClickAsync("#episode");
        await ButtonSays(page, "Sleep timer: off");
        await Choose(page, "30 min");
        // Either prefix is accepted, because the countdown may already read 29:59 down to 29:50
        // when the check runs.
        await ButtonSays(page, "Sleep timer: 29:5", "Sleep timer: 30:00");
        await Choose(page, "End of this episode");
        await ButtonSays(page, "Sleep timer: end of this episode");
        await Choose(page, "Off");
        await ButtonSays(page, "Sleep timer: off");
        await page.ClickAsync("#stop");
        // After playback stops, the button must be hidden.
        await page.WaitForSelectorAsync(".lightsOffTimerButton", new WaitForSelectorOptions { Hidden = true });
    }

    [Fact]
    public async Task State_DescribesTheCallersOwnSession()
    {
        var (client, _) = await Playing("Own");
        // The same user on a second device, which gets a session of its own.
        var (other, _) = await Playing("Other");
        await Set(client, "minutes", 30);
        var state = await State(client);
        Assert.Equal("minutes", state.GetProperty("mode").GetString());
        Assert.Equal(30, state.GetProperty("minutes").GetInt32());
        // 30 minutes is 1800 s, and the range leaves ten seconds for time spent in the calls.
        Assert.InRange(state.GetProperty("remainingSeconds").GetInt32(), 1790, 1800);
        Assert.Equal("Episode", state.GetProperty("itemType").GetString());
        Assert.Equal(Plugin.Instance!.Configuration.CooldownMinutes, state.GetProperty("cooldownMinutes").GetInt32());
        // Setting the first session's timer leaves the other session off.
        Assert.Equal("off", (await State(other)).GetProperty("mode").GetString());
    }

    [Theory]
    [InlineData(true, HttpStatusCode.NotFound)]
    [InlineData(false, HttpStatusCode.Unauthorized)]
    public async Task StateAndSet_AnswerOnlyForTheCallersSession(bool authenticated, HttpStatusCode expected)
    {
        var client = authenticated ? host.Device(Guid.NewGuid().ToString("N")) : host.CreateClient();
        Assert.Equal(expected, (await client.GetAsync("/LightsOffTimer/State")).StatusCode);
        Assert.Equal(expected, (await Set(client, "end")).StatusCode);
    }

    [Theory]
    [InlineData("15, x,30,,-5", "[15,30]")]
    [InlineData("", "[]")]
    public async Task Presets_KeepOnlyPositiveNumbers(string setting, string expected)
    {
        var (client, _) = await Playing("Presets");
        // The change is made only in memory, and State picks it up without a save.
        Plugin.Instance!.Configuration.MinutePresets = setting;
        Assert.Equal(expected, (await State(client)).GetProperty("presets").GetRawText());
    }

    [Theory]
    [InlineData("end", 30, "end", "null")]
    [InlineData("OFF", 30, "off", "null")]
    [InlineData("minutes", 600, "minutes", "600")]
    [InlineData("minutes", 0, null, null)]
    [InlineData("minutes", 601, null, null)]
    [InlineData(null, 30, null, null)]
    [InlineData("later", 30, null, null)]
    public async Task Set_TakesEndOffOrMinutesFrom1To600(string? mode, int? minutes, string? expectedMode, string? expectedMinutes)
    {
        var (client, _) = await Playing("Set");
        var response = await Set(client, mode, minutes);
        if (expectedMode is null)
        {
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            return;
        }

        var state = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(expectedMode, state.GetProperty("mode").GetString());
        // GetRawText of a JSON null is the text "null", which is why the expected values are
        // strings.
        Assert.Equal(expectedMinutes, state.GetProperty("minutes").GetRawText());
    }

    // A 4-min item: 90% (Jellyfin's PlayedToCompletion) is 3:36, and the 30 s margin makes 3:30 its end.
    [Theory]
    [InlineData(null, true)]
    [InlineData(210, true)]
    [InlineData(209, false)]
    public async Task EndOfItem_DisarmsReportsAndStopsTheAutoplayedItem(int? positionSeconds, bool finished)
    {
        var (client, device) = await Playing("First", runtimeMinutes: 4);
        Assert.Equal("started", Event(await host.Report(device)));
        await Set(client, "end");
        // For null, the lifted multiplication yields a null position. 210 s is exactly 3:30, and
        // 209 s is one second short of it.
        await client.PostAsJsonAsync("/Sessions/Playing/Stopped", new { PositionTicks = positionSeconds * TimeSpan.TicksPerSecond });
        Assert.Equal("stopped", Event(await host.Report(device)));
        // The timer is off again after it fires.
        Assert.Equal("off", (await State(client)).GetProperty("mode").GetString());
        await Play(client, "Next", 4);
        var next = await host.Report(device);
        // If the first item counts as finished, the plugin stops the autoplayed next item and
        // reports stopped. Otherwise it reports the new start.
        Assert.Equal(finished ? "stopped" : "started", Event(next));
        Assert.Equal("Next", next!.Value.GetProperty("item").GetString());
        // itemType is null only when the next item was stopped.
        Assert.Equal(finished, (await State(client)).GetProperty("itemType").ValueKind == JsonValueKind.Null);
    }

    [Theory]
    [InlineData(false, null)]
    [InlineData(true, "stopped")]
    public async Task StopWithTheTimerOff_ReportsOnlyWithCountdownOnEveryStop(bool countdownOnEveryStop, string? expected)
    {
        var (client, device) = await Playing("Plain");
        // Drains the started report, so the next Report sees only what the stop produces.
        await host.Report(device);
        Plugin.Instance!.Configuration.CountdownOnEveryStop = countdownOnEveryStop;
        // 60 s into a 20-minute item, with the timer off.
        await client.PostAsJsonAsync("/Sessions/Playing/Stopped", new { PositionTicks = 60 * TimeSpan.TicksPerSecond });
        // When no report is expected, Report returns null once the shorter 1000 ms wait runs out.
        Assert.Equal(expected, Event(await host.Report(device, 1000)));
    }

    [Fact]
    public async Task MinutesTimer_StopsPlaybackAtTheDeadline()
    {
        var (client, device) = await Playing("Long");
        await host.Report(device);
        await Set(client, "minutes", 30);
        var session = host.Services.GetRequiredService<ISessionManager>().Sessions.Single(s => s.DeviceId == device);
        // Moves the deadline to now instead of waiting 30 minutes. The 8000 ms wait gives the
        // timer manager time to act on it.
        host.Services.GetRequiredService<TimerManager>().Get(session.Id).Deadline = DateTime.UtcNow;
        Assert.Equal("stopped", Event(await host.Report(device, 8000)));
        Assert.Equal("off", (await State(client)).GetProperty("mode").GetString());
    }

    [Fact]
    public async Task Webhook_ReportsStartsAndTheEndOfASessionWithTheTimerOn()
    {
        var (client, device) = await Playing("Reported");
        var started = (await host.Report(device))!.Value;
        Assert.Equal("started", Event(started));
        Assert.Equal(Plugin.Instance!.Configuration.CooldownMinutes, started.GetProperty("cooldown_minutes").GetInt32());
        Assert.Equal(Guid.Empty.ToString(), started.GetProperty("user").GetString());
        Assert.Equal("Reported", started.GetProperty("item").GetString());
        await Set(client, "minutes", 30);
        // Logout ends the session. The stopped report is then looked up with device null, which is
        // what this test expects after the session ends.
        await client.PostAsync("/Sessions/Logout", null);
        Assert.Equal("stopped", Event(await host.Report(null)));
    }

    [Fact]
    public async Task Webhook_SendsNothingWithoutAUrl()
    {
        // The constructor puts the URL back before the next test.
        Plugin.Instance!.Configuration.WebhookUrl = string.Empty;
        var (_, device) = await Playing("Silent");
        Assert.Null(await host.Report(device, 1000));
    }

    private static string? Event(JsonElement? report) => report?.GetProperty("event").GetString();

    private static Task<HttpResponseMessage> Play(HttpClient client, string name, int runtimeMinutes) =>
        client.PostAsJsonAsync("/Sessions/Playing", new { Name = name, Type = "Episode", RunTimeTicks = runtimeMinutes * TimeSpan.TicksPerMinute });

    private static Task<HttpResponseMessage> Set(HttpClient client, string? mode, int? minutes = null) =>
        client.PostAsJsonAsync("/LightsOffTimer/Set", new { mode, minutes });

    private static Task<JsonElement> State(HttpClient client) => client.GetFromJsonAsync<JsonElement>("/LightsOffTimer/State");

    /// <summary>
    /// Uses Chromium at a fixed path, with flags for running headless without a sandbox, GPU or
    /// background traffic.
    /// </summary>
    private static Task<IBrowser> Browser() => Puppeteer.LaunchAsync(new LaunchOptions
    {
        ExecutablePath = "/usr/bin/chromium",
        Args = ["--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update", "--disable-sync"]
    });

    private static Task ButtonSays(IPage page, params string[] texts) => page.WaitForFunctionAsync(
        "texts => { const b = document.querySelector('.lightsOffTimerButton'); return b && b.style.display !== 'none' && texts.some(t => b.textContent.startsWith(t)); }",
        (object)texts);

    private static async Task Choose(IPage page, string entry)
    {
        await page.ClickAsync(".lightsOffTimerButton");
        // Clicks the menu entry whose text equals the given entry exactly.
        await page.EvaluateFunctionAsync("e => [...document.querySelectorAll('.lightsOffTimerMenu button')].find(b => b.textContent === e).click()", entry);
    }

    /// <summary>A new device of the test user, playing an item.</summary>
    private async Task<(HttpClient Client, string Device)> Playing(string name, int runtimeMinutes = 20)
    {
        var device = Guid.NewGuid().ToString("N");
        var client = host.Device(device);
        (await Play(client, name, runtimeMinutes)).EnsureSuccessStatusCode();
        return (client, device);
    }
}
