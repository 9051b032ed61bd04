using FennoNex.ViewModel;

namespace FennoNex;

/// <summary>
/// The panel Rhino shows: hosts MainPanel with a view model that takes its services from Host.
/// </summary>
public class MainPanelHost : RhinoWindows.Controls.WpfElementHost
{
  public MainPanelHost() : base(new MainPanel { DataContext = new MainViewModel() })
  {
  }
}
