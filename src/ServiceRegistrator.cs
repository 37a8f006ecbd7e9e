/*
 * Registers TimerManager as one singleton and as a hosted service resolved from that same
 * instance, so the controller and the event handlers share one timer table; it also adds the
 * script-injection startup filter.
 */
using MediaBrowser.Controller;
using MediaBrowser.Controller.Plugins;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Jellyfin.Plugin.LightsOffTimer;

public class ServiceRegistrator : IPluginServiceRegistrator
{
    public void RegisterServices(IServiceCollection serviceCollection, IServerApplicationHost applicationHost)
    {
        serviceCollection.AddSingleton<TimerManager>();
        serviceCollection.AddHostedService(sp => sp.GetRequiredService<TimerManager>());
        serviceCollection.AddTransient<IStartupFilter, ScriptInjectionStartupFilter>();
    }
}
