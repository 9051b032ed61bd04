namespace FennoNex;

/// <summary>
/// Contains the top paths used by <see cref="FennoNexPlugin"/>.
/// </summary>
public static class TreblePaths
{
  /// <summary>
  /// The root layer that belongs to the Treble plugin.
  /// </summary>
  public static readonly string TrebleRoot = "Treble";

  /// <summary>
  /// The layer which contains source geometry used in the Treble simulations.
  /// </summary>
  public static readonly string Geometry = "Treble::Geometry";

  /// <summary>
  /// The layer which contains gizmo geometry used internally by the plugin to show errors.
  /// </summary>
  public static readonly string Errors = "Treble::Errors";

  /// <summary>
  /// The layer which contains surface files.
  /// </summary>
  public static readonly string SurfaceMesh = "Treble::Surface mesh";

  /// <summary>
  /// A debug layer
  /// </summary>
  public static readonly string Debug = "Treble::Debug";
}
