// Stand-in for Rhino (RhinoCommon): plug-in loading, message boxes and panels. Message boxes print
// and answer what the host set beforehand.
namespace Rhino.PlugIns
{
  public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }

  public enum PlugInLoadTime { Disabled = 0, AtStartup = 1, WhenNeeded = 2, WhenNeededIgnoreDockingBars = 6, WhenNeededOrOptionsDialog = 10 }

  public abstract class PlugIn
  {
    static readonly List<PlugIn> Loaded = new();

    public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

    protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

    protected virtual void OnShutdown() { }

    /// <summary>What the host does at start-up: makes the plug-in and calls its OnLoad.</summary>
    public static PlugIn? LoadPlugIn(Type plugInType)
    {
      var plugIn = (PlugIn)Activator.CreateInstance(plugInType)!;
      string errorMessage = "";
      if (plugIn.OnLoad(ref errorMessage) != LoadReturnCode.Success)
      {
        RhinoApp.WriteLine($"Unable to load {plugInType.Name}: {errorMessage}");
        return null;
      }
      Loaded.Add(plugIn);
      return plugIn;
    }

    /// <summary>What the host does when it closes: calls OnShutdown of each loaded plug-in.</summary>
    public static void ShutdownPlugIns()
    {
      foreach (var plugIn in Loaded.ToList())
      {
        plugIn.OnShutdown();
        Loaded.Remove(plugIn);
      }
    }
  }
}

namespace Rhino.UI
{
  using Rhino.PlugIns;

  public enum ShowMessageButton { OK = 0, OKCancel = 1, AbortRetryIgnore = 2, YesNoCancel = 3, YesNo = 4, RetryCancel = 5 }

  public enum ShowMessageIcon { None = 0, Error = 0x10, Question = 0x20, Warning = 0x30, Information = 0x40 }

  public enum ShowMessageResult { None = 0, OK = 1, Cancel = 2, Abort = 3, Retry = 4, Ignore = 5, Yes = 6, No = 7 }

  public static class Dialogs
  {
    /// <summary>The answers the next message boxes give, in order; set by the host.</summary>
    public static Queue<ShowMessageResult> Answers { get; } = new();

    public static ShowMessageResult ShowMessage(string message, string title, ShowMessageButton buttons, ShowMessageIcon icon)
    {
      var answer = Answers.Count > 0 ? Answers.Dequeue()
        : buttons is ShowMessageButton.YesNo or ShowMessageButton.YesNoCancel ? ShowMessageResult.Yes : ShowMessageResult.OK;
      Console.WriteLine($"[Rhino message] {title}: {message} -> {answer}");
      return answer;
    }
  }

  public static class Panels
  {
    static readonly Dictionary<Type, string> Registered = new();

    /// <summary>The panel types registered so far, with their captions.</summary>
    public static IReadOnlyDictionary<Type, string> RegisteredPanels => Registered;

    public static void RegisterPanel(PlugIn plugIn, Type type, string caption) => Registered[type] = caption;
  }
}
