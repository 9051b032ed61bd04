using Microsoft.Extensions.Logging;
using Serilog;

namespace FennoNex.Config.Logging;

/// <summary>
/// Sets up Serilog for the host: a file a day in LogDirectory, also as the static Log.Logger that
/// the Rhino helpers log through, and Sentry when a DSN is set.
/// </summary>
public static class SerilogConfigurator
{
    public static string EnvironmentName { get; private set; } = "dev";

    public static string LogDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FennoNex", "Logs");

    public static ILoggingBuilder AddSerilogConfiguration(this ILoggingBuilder builder, string? sentryDsn, string? trebleEnvironment)
    {
        if (!string.IsNullOrWhiteSpace(trebleEnvironment))
            EnvironmentName = trebleEnvironment;

        // The rolling interval adds the date, e.g. fennonex-20250101.log, which the feedback
        // dialog looks for when it attaches today's log.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .Enrich.WithProperty("Environment", EnvironmentName)
            .WriteTo.File(Path.Combine(LogDirectory, "fennonex-.log"), rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14, shared: true)
            .CreateLogger();
        builder.AddSerilog(Log.Logger, dispose: true);

        if (!string.IsNullOrWhiteSpace(sentryDsn))
        {
            builder.AddSentry(options =>
            {
                options.Dsn = sentryDsn;
                options.Environment = EnvironmentName;
            });
        }
        return builder;
    }
}
