// Stand-in for RhinoWindows (Rhino's Windows UI library): the panel host that holds a WPF element.
namespace RhinoWindows.Controls;

public class WpfElementHost
{
  public WpfElementHost(System.Windows.FrameworkElement element, Guid? helpId = null) => Element = element;

  public System.Windows.FrameworkElement Element { get; }
}
