/*
 * Geometry group kinds, numbered explicitly starting at one.
 */
namespace FennoNex;

internal class TrebleEnums
{
  public enum TrebleGeometryGroupType
  {
    Enclosing = 1,
    InternalClosed = 2,
    InternalOpen = 3
  }
}
