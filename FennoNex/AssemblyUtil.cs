/*
 * Works out a lowercase environment name for the running assembly. An "Environment" assembly
 * metadata value takes priority. Otherwise it uses the text after a "Treble" prefix in the
 * assembly name, returning "prod" when nothing follows the prefix, and "dev" in every other case.
 */
using System;
using System.Linq;
using System.Reflection;

namespace FennoNex
{
    internal static class AssemblyUtil
    {
        public static string GetEnvironmentName()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var environment = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                ?.FirstOrDefault(attr => attr.Key == "Environment")?.Value;
            if (!string.IsNullOrWhiteSpace(environment))
            {
                return environment.ToLowerInvariant();
            }

            var name = assembly.GetName().Name;
            if (!string.IsNullOrWhiteSpace(name)
                && name.StartsWith("Treble", StringComparison.OrdinalIgnoreCase))
            {
                // For example, "TrebleStaging" gives the suffix "Staging", which becomes
                // "staging".
                var suffix = name.Substring("Treble".Length);
                if (string.IsNullOrWhiteSpace(suffix))
                {
                    return "prod";
                }

                return suffix.ToLowerInvariant();
            }

            return "dev";
        }
    }
}
