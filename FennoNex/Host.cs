/*
 * Builds, starts and holds one process-wide generic host that the rest of the plugin resolves
 * services and configuration from. Start runs under a lock: it loads optional JSON settings from
 * the assembly's folder, replaces the logging providers with Serilog, checks the two required API
 * base URLs, registers the services and starts the host. The host is published to the static field
 * only after startup fully succeeds. GetService and GetConfiguration throw until Start has
 * completed, and Stop disposes and clears the host so Start may run again.
 */
using System;
using System.IO;
using System.Reflection;
using Duende.IdentityModel.OidcClient.Browser;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using FennoNex.Config.Logging;
using FennoNex.Config.Options;
using FennoNex.Services;
using FennoNex.Services.Authentication;
using FennoNex.Services.BinaryStore;
using FennoNex.Services.GeometryCheck;
using FennoNex.Services.RhinoAbstractions;
using FennoNex.Services.TrebleApp;
using FennoNex.Services.UserContext;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace FennoNex;

public static class Host
{
    /// <summary>
    /// The running host; null before Start, after a failed Start and after Stop.
    /// </summary>
    private static IHost? _host;
    /// <summary>
    /// Serializes Start and Stop so two callers cannot build or dispose hosts at the same time.
    /// </summary>
    private static readonly object _hostLock = new();

    public static void Start()
    {
        lock (_hostLock)
        {
            // A second Start without a Stop throws instead of replacing and leaking the running
            // host.
            if (_host is not null)
                throw new InvalidOperationException(
                    "Host has already been started. Call Stop() before starting again.");

            // DisableDefaults turns off the default configuration sources and logging, so only
            // what is added below applies. The content root is the executing assembly's folder, so
            // the relative appsettings paths resolve next to the DLL.
            HostApplicationBuilder builder = new(new HostApplicationBuilderSettings
            {
                ContentRootPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!,
                DisableDefaults = true
            });

            string environmentName = GetEnvironmentName();
            // Both files are optional and reload on change; the environment file is added second,
            // so its keys override the base file's.
            builder.Configuration.AddJsonFile("appsettings.json", true, true);
            builder.Configuration.AddJsonFile($"appsettings.{environmentName}.json", true, true);

            string? sentryDsn =
                builder.Configuration.GetValue<string>("SENTRY_DSN"); // public from sentry.io/settings/projects/{proj}/keys/
            string? trebleEnvironment = builder.Configuration.GetValue<string>("TREBLE_ENVIRONMENT");

            // Drops any providers first so Serilog is the only logging sink configured here.
            builder.Logging.ClearProviders();
            builder.Logging.AddSerilogConfiguration(sentryDsn, trebleEnvironment);

            builder.Services.AddApplicationOptions();

            builder.Services.AddTransient<IBrowser, SystemBrowser>();

            builder.Services.AddSingleton<IAuthenticationService, Auth0AuthenticationService>();

            // The required URLs are checked before Build, so missing config fails Start with a
            // clear message before any host exists.
            string? trebleAppBaseUrl = builder.Configuration["TREBLE_APP_API_BASE_URL"];
            if (string.IsNullOrWhiteSpace(trebleAppBaseUrl))
                throw new InvalidOperationException("Missing required config: TREBLE_APP_API_BASE_URL");

            string? binaryStoreBaseUrl = builder.Configuration["BINARY_STORE_BASE_URL"];
            if (string.IsNullOrWhiteSpace(binaryStoreBaseUrl))
                throw new InvalidOperationException("Missing required config: BINARY_STORE_BASE_URL");

            string pluginVersion = Util.GetPluginVersion();

            // A factory lambda is used because the constructor needs the URL and plugin version,
            // which the container cannot supply. The logger comes from GetService, so it may be
            // null.
            builder.Services.AddSingleton<ITrebleAppApi>(sp =>
                new TrebleAppApi(trebleAppBaseUrl, sp.GetRequiredService<IAuthenticationService>(), pluginVersion,
                    sp.GetService<ILogger<TrebleHttpRequestHandler>>()));

            builder.Services.AddSingleton<IBinaryStoreApi>(sp =>
                new BinaryStoreApi(binaryStoreBaseUrl, sp.GetRequiredService<IAuthenticationService>(), pluginVersion,
                    sp.GetService<ILogger<TrebleHttpRequestHandler>>()));

            builder.Services.AddTransient<IGeometryCheckService, GeometryCheckService>();

            builder.Services.AddSingleton<IUserContext, UserContext>();
            builder.Services.AddSingleton<IRhinoDocumentService, RhinoDocumentService>();
            builder.Services.AddSingleton<IDialogService, RhinoDialogService>();

            IHost host = builder.Build();
            try
            {
                host.Start();

                // Resolving the singleton here constructs it during Start, so a construction
                // failure lands in the catch below and the host is disposed.
                host.Services.GetRequiredService<IAuthenticationService>();

                _host = host;
                host.Services.GetRequiredService<ILogger<IHost>>().LogInformation(
                    "Host started — Environment={Environment}, PluginVersion={PluginVersion}, TrebleAppApi={TrebleAppApiUrl}, BinaryStore={BinaryStoreUrl}",
                    environmentName, pluginVersion,
                    trebleAppBaseUrl, binaryStoreBaseUrl);
            }
            catch
            {
                // Ensure that the host is disposed if an exception occurs during startup
                // to prevent resource leaks.
                host.Dispose();
                // The original exception is rethrown and _host stays null, so a later Start is
                // allowed.
                throw;
            }
        }
    }

    /// <summary>
    /// A blank name falls back to "dev". Matching ignores case, so "Production" gives "prod" and
    /// "LOCAL" gives "dev". Any other value throws, which aborts Start before the host is built.
    /// </summary>
    private static string GetEnvironmentName()
    {
        string? name = AssemblyUtil.GetEnvironmentName();
        if (string.IsNullOrWhiteSpace(name)) return "dev";

        // Normalize only common synonyms here; anything else is a build-config mistake.
        return name.ToLowerInvariant() switch
        {
            "local" => "dev",
            "dev" or "development" => "dev",
            "staging" => "staging",
            "prod" or "production" => "prod",
            _ => throw new InvalidOperationException(
                $"Invalid environment name: {name}. Valid values are local, dev, staging, prod.")
        };
    }

    public static void Stop()
    {
        lock (_hostLock)
        {
            try
            {
                // A logging failure is swallowed so it cannot keep the host from being stopped and
                // disposed.
                _host?.Services.GetService<ILogger<IHost>>()?.LogInformation("Host stopping");
            }
            catch
            {
            }

            // Blocks until the host has stopped. The null checks make Stop a no-op when nothing
            // was started.
            _host?.StopAsync().GetAwaiter().GetResult();
            _host?.Dispose();
            _host = null;
        }
    }

    public static T GetService<T>() where T : class
    {
        // The field is copied to a local so the null check and the resolve use the same instance.
        IHost? host = _host;
        if (host is null)
            throw new InvalidOperationException(
                "Host is not started. Call Host.Start() before resolving services.");

        // Throws if T was never registered.
        return host.Services.GetRequiredService<T>();
    }

    public static IConfiguration GetConfiguration()
    {
        IHost? host = _host;
        if (host is null)
            throw new InvalidOperationException(
                "Host is not started. Call Host.Start() before requesting configuration.");

        return host.Services.GetRequiredService<IConfiguration>();
    }
}
