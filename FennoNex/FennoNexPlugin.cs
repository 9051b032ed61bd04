using Microsoft.Extensions.DependencyInjection;
using Rhino;
using Rhino.PlugIns;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace FennoNex;

/// <summary>
/// The primary .NET plugin class for Treble.
/// </summary>
public class FennoNexPlugin : PlugIn
{
  public FennoNexPlugin()
  {
    Instance = this;
  }

  /// <summary>
  /// Gets the only instance of the Treble plug-in.
  /// </summary>
  public static FennoNexPlugin Instance { get; private set; }

  /// <summary>
  /// Runs once at Rhino startup because LoadTime is AtStartup.
  /// </summary>
  protected override LoadReturnCode OnLoad(ref string errorMessage)
  {
    LoadReturnCode baseReturnCode = base.OnLoad(ref errorMessage);
    if (baseReturnCode != LoadReturnCode.Success)
    {
      RhinoApp.WriteLine($"FennoNex OnLoad failed: {baseReturnCode} {errorMessage}");
      return baseReturnCode;
    }
    // The host must be started before any service, including the logger, is resolved from it.
    Host.Start();
    var logger = Host.GetService<ILogger<FennoNexPlugin>>();
    logger!
      .LogInformation("FennoNex plugin loaded — Version={PluginVersion}, RhinoVersion={RhinoVersion}, Environment={TrebleEnvironment}, LogDirectory={LogDirectory}, MachineName={MachineName}, OSVersion={OSVersion}",
        Util.GetPluginVersion(),
        RhinoApp.ExeVersion,
        FennoNex.Config.Logging.SerilogConfigurator.EnvironmentName,
        FennoNex.Config.Logging.SerilogConfigurator.LogDirectory,
        System.Environment.MachineName,
        System.Environment.OSVersion);
    // Runs after the host starts so cleanup can log through it.
    PluginUpdateCleanup.RemoveStaleVersions(logger);
    RhinoDoc.NewDocument += OnNewDocument;
    RhinoDoc.EndOpenDocument += OnEndOpenDocument;
    Rhino.UI.Panels.RegisterPanel(this, typeof(MainPanelHost), "FennoNex");
    return baseReturnCode;
  }

  /// <summary>
  /// Shutdown logging is wrapped so a failure there cannot stop event unhooking and host shutdown.
  /// </summary>
  protected override void OnShutdown()
  {
    try
    {
      var logger = Host.GetService<ILogger<FennoNexPlugin>>();
      logger!.LogInformation("FennoNex plugin shutting down");
    }
    catch (Exception ex)
    {
      RhinoApp.WriteLine("FennoNex shutdown logging failed: " + ex.Message);
    }
    RhinoDoc.NewDocument -= OnNewDocument;
    RhinoDoc.EndOpenDocument -= OnEndOpenDocument;
    Host.Stop();
    base.OnShutdown();
  }

  /// <summary>
  /// Ensures the plugin loads on startup.
  /// </summary>
  public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

  void OnEndOpenDocument(object? sender, DocumentOpenEventArgs e)
  {
    // Merged imports and reference files are not the user's working document, so no metadata is
    // made for them.
    if (!e.Merge && !e.Reference)
    {
      var trebleReferenceId = RhinoUtil.GetTrebleReferenceId(e.Document);
      // Metadata is made only for a named document with no reference id yet, so reopening a tagged
      // file keeps its id.
      if (trebleReferenceId == Guid.Empty && !string.IsNullOrWhiteSpace(e.Document.Name))
        // Create the metadata for the document, update the Treble groups and group Groups.
        RhinoUtil.CreateTrebleMetadata(e.Document, true);
    }
  }

  void OnNewDocument(object? sender, DocumentEventArgs e)
  {
    // Create the metadata for the document, update the Treble groups and group Groups.
    RhinoUtil.CreateTrebleMetadata(e.Document, true);
  }
}
