using System;
using System.Collections.Generic;
using System.Linq;
using Semver;

namespace FennoNex
{
  // PluginPackageCleanup keeps the plug-in package folder from accumulating every version ever installed.
  // After the package root is known, sibling version directories other than the highest version and the
  // current one are deleted. Folder names are parsed as semantic versions.
  // The directory decisions live here as pure logic; only the file deletion is supplied by the caller.
  public static class PluginPackageCleanup
  {
    // A package root is packages/<Rhino major.minor>/<package folder>/<SemVer version>.
    public static bool IsRhinoPackageVersionDirectory(string versionDirectory)
    {
      if (string.IsNullOrWhiteSpace(versionDirectory))
        return false;

      string[] segments = versionDirectory.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
      // Fewer than four segments cannot hold packages/<major.minor>/<folder>/<version>.
      if (segments.Length < 4)
        return false;

      string version = segments[segments.Length - 1];
      string rhinoVersionFolder = segments[segments.Length - 3];
      string packagesFolder = segments[segments.Length - 4];

      return packagesFolder.Equals("packages", StringComparison.OrdinalIgnoreCase)
        && IsRhinoMajorMinor(rhinoVersionFolder)
        && SemVersion.TryParse(version, SemVersionStyles.Any, out _);
    }

    /// <summary>
    /// True only for exactly two non-empty all-digit parts, e.g. "8.0"; "8", "8.0.1" and "8.x"
    /// fail.
    /// </summary>
    private static bool IsRhinoMajorMinor(string segment)
    {
      string[] parts = segment.Split('.');
      return parts.Length == 2 && parts.All(p => p.Length > 0 && p.All(char.IsDigit));
    }

    // The immediate child directories that are stale, ordered as enumerated, never containing the current directory.
    // Ordering between versions uses the full SemVer sort order; folder names that are not versions are left alone.
    public static IReadOnlyList<string> SelectStaleVersionDirectories(IEnumerable<string> versionDirectoryNames, string currentVersionDirectoryName)
    {
      var parsed = new List<(string Name, SemVersion Version)>();
      // Blank names are dropped and case-insensitive duplicates collapse to the first one seen.
      foreach (var name in versionDirectoryNames.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase))
      {
        if (SemVersion.TryParse(name, SemVersionStyles.Any, out var version))
          parsed.Add((name, version));
      }

      // With zero or one version there is nothing older to remove.
      if (parsed.Count <= 1)
        return Array.Empty<string>();

      // With versions 1.0.0, 1.2.0 and 2.0.0-beta with 1.0.0 current, the highest is 2.0.0-beta,
      // so only 1.2.0 is returned.
      var highest = parsed.OrderByDescending(x => x.Version, SemVersion.SortOrderComparer).First();

      return parsed
        .Where(x => !StringComparer.OrdinalIgnoreCase.Equals(x.Name, highest.Name)
                    && !StringComparer.OrdinalIgnoreCase.Equals(x.Name, currentVersionDirectoryName))
        .Select(x => x.Name)
        .ToList();
    }

    /// <summary>
    /// Removes stale sibling version folders through the caller's delegates and returns the full
    /// paths actually deleted. A path that is not a package version directory deletes nothing.
    /// </summary>
    public static IReadOnlyList<string> RemoveStaleVersionDirectories(
        string currentVersionDirectory,
        Func<string, IEnumerable<string>> getSiblingDirectories,
        Action<string> deleteDirectory,
        Action<string> onRemoved = null,
        Action<string, Exception> onError = null)
    {
      var removed = new List<string>();
      if (!IsRhinoPackageVersionDirectory(currentVersionDirectory))
        return removed;

      // Rebuilds the parent path with the caller's own separator so getSiblingDirectories gets a
      // path of the same form.
      char separator = currentVersionDirectory.Contains('\\') ? '\\' : '/';
      string normalized = currentVersionDirectory.Replace('\\', '/').TrimEnd('/');
      int split = normalized.LastIndexOf('/');
      string parentFull = normalized.Substring(0, split).Replace('/', separator);
      string currentName = normalized.Substring(split + 1);

      // Map the leaf folder name back to the caller's full path so deletion targets real paths even if casing differs.
      var siblingsByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      foreach (string sibling in getSiblingDirectories(parentFull))
      {
        if (!string.IsNullOrWhiteSpace(sibling))
          siblingsByName[LeafName(sibling)] = sibling;
      }

      foreach (string name in SelectStaleVersionDirectories(siblingsByName.Keys, currentName))
      {
        string full = siblingsByName[name];
        // One failed deletion is reported through onError and does not stop the rest; failed paths
        // are left out of the result.
        try
        {
          deleteDirectory(full);
          removed.Add(full);
          onRemoved?.Invoke(full);
        }
        catch (Exception ex)
        {
          onError?.Invoke(full, ex);
        }
      }

      return removed;
    }

    private static string LeafName(string path)
    {
      string normalized = path.Replace('\\', '/').TrimEnd('/');
      int split = normalized.LastIndexOf('/');
      return split < 0 ? normalized : normalized.Substring(split + 1);
    }
  }
}
