// Stand-in for Rhino (RhinoCommon): the Package Manager's settings, a plain setting here.
namespace Rhino.ApplicationSettings;

public static class PackageManagerSettings
{
  /// <summary>Semicolon-separated package sources.</summary>
  public static string Sources { get; set; } = "";
}
