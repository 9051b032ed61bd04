/*
 * Removes leftover plug-in version folders beside the running assembly by passing
 * PluginPackageCleanup that folder plus callbacks for listing, recursive deletion and logging; any
 * exception escaping the call is logged as an error instead of thrown.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;

namespace FennoNex
{
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal static class PluginUpdateCleanup
    {
        /// <summary>
        /// Deletes every stale-version plug-in folder next to this assembly.
        /// Wrapped in a try/catch so it never crashes the host.
        /// </summary>
        public static void RemoveStaleVersions(ILogger log)
        {
            try
            {
                var assemblyFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                // Listing yields nothing when the folder is missing; the last two callbacks log a
                // removed folder at information level and a failed one as a warning with its
                // exception.
                PluginPackageCleanup.RemoveStaleVersionDirectories(
                    assemblyFolder,
                    root => Directory.Exists(root) ? Directory.GetDirectories(root) : Enumerable.Empty<string>(),
                    dir => Directory.Delete(dir, true),
                    dir => log.LogInformation("Removed stale plug-in version folder {Dir}", dir),
                    (dir, ex) => log.LogWarning(ex, "Failed to remove stale plug-in version folder {Dir}", dir));
            }
            catch (Exception ex)
            {
                log.LogError(ex, "{Method} failed", nameof(RemoveStaleVersions));
            }
        }
    }
}
