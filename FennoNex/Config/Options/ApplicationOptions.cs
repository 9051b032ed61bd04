using Microsoft.Extensions.DependencyInjection;

namespace FennoNex.Config.Options;

public static class ApplicationOptions
{
    /// <summary>
    /// Registers the options infrastructure; the services read their settings from IConfiguration.
    /// </summary>
    public static IServiceCollection AddApplicationOptions(this IServiceCollection services)
    {
        return services.AddOptions();
    }
}
