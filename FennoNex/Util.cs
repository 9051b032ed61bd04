using System.Diagnostics;
using System.Net;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Ookii.Dialogs.Wpf;
using Rhino;
using Rhino.UI;
using FennoNex.Dialogs;
using FennoNex.Services.BinaryStore;
using FennoNex.Services.TrebleApp;
using FennoNex.Services.UserContext;
using Syroot.Windows.IO;


namespace FennoNex;

/// <summary>
/// Various utility functions. Logging is configured in Host.cs. Generally, logging code should use the following
/// level priorities:
/// LogCritical -> When crashes happen
/// LogError -> For any detail needed to debug (and report) error conditions with the targeted user
/// LogTrace -> Extremely frequently logged messages for making precise observations of program behavior
///
/// Guideline for including logging to methods:
/// 1) Prefer passing the arguments that the function gets, typically as strongly typed { Parameter-s } for serilog.
/// 2) If delegating the error handling to a higher layer, prefer not returning or logging a message.
/// </summary>
public class Util
{
  /// <summary>
  /// Resolved on each use, so it works only after Host.Start in OnLoad.
  /// </summary>
  static ILogger<Util> Log => Host.GetService<ILogger<Util>>()!;
  /// <summary>
  /// Gets the current plugin version
  /// </summary>
  /// <returns>Plugin version or 0.0.0 fallback</returns>
  public static string GetPluginVersion()
  {
    // ProductVersion comes from the assembly file's version resource; null gives "0.0.0".
    return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion ?? "0.0.0";
  }

  /// <summary>
  /// Writes the user data to the Rhino document.
  /// </summary>
  /// <param name="doc">The Rhino document.</param>
  /// <param name="lastGeometryChange">The last geometry change timestamp.</param>
  internal static void WriteUserData(RhinoDoc doc, DateTime lastGeometryChange, bool isInitialized)
  {
    try
    {
      // Nothing is written until the caller reports the document initialized.
      if (!isInitialized)
        return;
      var data = RhinoUtil.GetTrebleUserData(doc);
      if (data == null)
      {
        data = new TrebleUserData
        {
          LastGeometryChange = lastGeometryChange
        };
        RhinoUtil.AddTrebleUserData(doc, data);
      }
      else
      {
        // Existing user data is changed in place, so no second entry is attached.
        data.LastGeometryChange = lastGeometryChange;
      }
    }
    catch (Exception e)
    {
      // Failures are logged and swallowed, so callers never see an exception from this.
      Log.LogError(e, "{Method} failed", nameof(WriteUserData));
    }
  }

  internal static void OpenModelInWebClient(Guid modelId)
  {
    var config = Host.GetConfiguration();
    // Without an EDITOR_URL setting, the dev editor base URL is used and the model id appended.
    var url = config["EDITOR_URL"] ?? "https://app.dev.portal.example/editor?mid=";
    string modelUrl = url + modelId.ToString();
    var psi = new ProcessStartInfo
    {
      UseShellExecute = true,
      FileName = modelUrl
    };
    Process.Start(psi);
  }

  internal static async Task DownloadLatestPlugin(string destFolder)
  {
    var trebleAppApi = Host.GetService<ITrebleAppApi>();
    var res = await trebleAppApi.GetLatestUrlAsync();
    // The first local, existing, writable Package Manager source wins; entries starting with
    // "http" are skipped as remote feeds.
    var packageManagerSource = Rhino.ApplicationSettings.PackageManagerSettings.Sources.Split(';')
    .Select(x => x.Trim())
    .Where(x => !x.ToLower().StartsWith("http"))
    .FirstOrDefault(x => Directory.Exists(x) && IOUtil.HasWriteAccessToFolder(x));
    if (packageManagerSource == null)
    {
      var directoryDialog = new VistaFolderBrowserDialog
      {
        Description = @"Select output folder",
        ShowNewFolderButton = false
      };

      var result = directoryDialog.ShowDialog();

      // ShowDialog returns null or false when cancelled, which leaves no target and skips the
      // download.
      if (result != null && result.Value)
      {
        packageManagerSource = directoryDialog.SelectedPath;
      }
    }
    if (packageManagerSource != null)
    {
      var fileName = UrlUtil.GetFileNameFromUrl(res.Value);
      var filePath = Path.Combine(packageManagerSource, fileName);
      // Declining the overwrite prompt ends the method before anything is downloaded.
      if (File.Exists(filePath) &&
        Rhino.UI.Dialogs.ShowMessage("File already exists with the same name.\nDo you want to overwrite?",
          "Overwrite?",
          ShowMessageButton.YesNo,
          ShowMessageIcon.Information) != ShowMessageResult.Yes)
      {
        return;
      }
      using (WebClient wc = new WebClient())
      {
        // The file goes to destFolder first, then is copied, so an access failure at the package
        // folder still leaves a copy to fall back on.
        string tempFilePath = Path.Combine(destFolder, fileName);
        await wc.DownloadFileTaskAsync(res.Value, tempFilePath);
        try
        {
          File.Copy(tempFilePath, filePath, true);
          Rhino.UI.Dialogs.ShowMessage("Latest plugin package downloaded successfully.\nThe package must be installed using Rhino's Package Manager",
          "Download successful",
          ShowMessageButton.OK,
          ShowMessageIcon.Information);
        }
        catch (UnauthorizedAccessException)
        {
          // When the package folder refuses the write, the file goes to Downloads and Explorer
          // opens with it selected.
          var downloadFolderPath = Path.Combine(KnownFolders.Downloads.Path, fileName);
          File.Copy(tempFilePath, downloadFolderPath, true);

          Rhino.UI.Dialogs.ShowMessage($"Application is unauthorized to write to package folder: {packageManagerSource}.\nYak file must be manually copied from Downloads folder and then installed using the Rhino PackageManager.",
          "Unauthorized: Package must be manually copied and installed",
          ShowMessageButton.OK,
          ShowMessageIcon.Warning);

          var args = "/select, \"" + downloadFolderPath + "\"";
          Process.Start("explorer.exe", args);
        }
      }
      // Opens Package Manager on the plugin after either copy path.
      RhinoApp.RunScript("_-PackageManager _Search \"Treble\"", false);
    }
  }

  /// <summary>
  /// Sends an issue report to the Treble API with context information.
  /// If uploadModelFile is true, uploads the current Rhino document as a model file.
  /// </summary>
  public static async Task SendIssueReport(RhinoDoc doc, Exception e, IssueReportDialogVM dialogInfo)
  {
    var trebleAppApi = Host.GetService<ITrebleAppApi>();

    var binaryStoreApi = Host.GetService<IBinaryStoreApi>();

    // An upload failure is only logged; the report is still sent, with a null file id.
    if (dialogInfo.UploadModelFile)
    {
      long? fileUploadDtoId = null;
      string userFolder = "";
      try
      {
        userFolder = IOUtil.GetTempFolder();
        // An unsaved document has no name, so a random Guid file name keeps temp files apart.
        var fileName = string.IsNullOrWhiteSpace(doc.Name) ? $"{Guid.NewGuid()}.3dm" : doc.Name;
        var filePath = Path.Combine(userFolder, fileName);
        RhinoUtil.TryWrite3dmFile(doc, filePath);

        var zipFileName = "model.zip";
        var zipFilePath = Path.Combine(userFolder, zipFileName);
        IOUtil.CreateZipFile(new FileInfo(filePath), zipFilePath);

        // With no signed-in user this throws, and the catch sends the report without a model.
        var user = Host.GetService<IUserContext>().CurrentUser?.Id.ToString()
          ?? throw new InvalidOperationException("No user logged in");
        var uploadResponse = await UploadFile(binaryStoreApi, user, zipFileName, zipFilePath);
        fileUploadDtoId = long.Parse(uploadResponse.id);
      }
      catch (Exception ex)
      {
        Log.LogError(ex, "Error uploading model for issue report");
      }
      finally
      {
        // Runs even after failure so the saved model and zip never stay in the temp folder.
        IOUtil.DeleteFolder(userFolder);
      }

      await trebleAppApi.CreateIssueReportAsync(dialogInfo.Description, e.Message, "RhinoPlugin", fileUploadDtoId);
    }
    else
    {
      await trebleAppApi.CreateIssueReportAsync(dialogInfo.Description, e.Message, "RhinoPlugin", null);
    }
  }

  public static async Task<FileUploadDto> UploadFile(IBinaryStoreApi binaryStoreApi, string userId, string filename, string filePath, IProgress<(long, long)>? progress = null)
  {
    // A null response from the store is turned into an exception so callers get a non-null result.
    return await binaryStoreApi.UploadFileForUserAsync(userId, filename, filePath, progress)
      ?? throw new InvalidOperationException("Upload succeeded but returned no data");
  }
}
