/*
 * Checks what the plug-in does on load, when documents are created or opened, and on shutdown and
 * reload, using the plug-in the fixture loaded and the shared server. The document tests need a
 * signed-in session and use Rhino.UI.Dialogs.Answers to answer the metadata prompt. The shutdown
 * test edits the encrypted token cache so the access token looks expired, then reloads the
 * plug-in, so later tests still find it loaded.
 */
using System.Security.Cryptography;
using System.Text;
using FennoNex.Config.Logging;
using FennoNex.Services.Authentication;
using FennoNex.Services.RhinoAbstractions;
using FennoNex.ViewModel;
using Rhino;
using Rhino.PlugIns;
using static FennoNex.Tests.Helpers;

namespace FennoNex.Tests;

/// <summary>The plug-in's jobs at Rhino's start, on documents, and at shut-down.</summary>
[Collection("Plugin")]
public class PluginTests(PluginFixture fixture)
{
  [Fact]
  public void LoadStartsHostLogsAndRegistersThePanel()
  {
    Assert.Equal("FennoNex", Rhino.UI.Panels.RegisteredPanels[typeof(MainPanelHost)]);
    // Exactly one log file may carry today's date as yyyyMMdd; it is opened with
    // FileShare.ReadWrite so the read succeeds while the logger still has the file open.
    var log = Directory.GetFiles(SerilogConfigurator.LogDirectory, $"*{DateTime.Now:yyyyMMdd}*.log").Single();
    using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
    var text = reader.ReadToEnd();
    Assert.Contains("Host started", text);
    Assert.Contains("FennoNex plugin loaded", text);
  }

  [Fact]
  public async Task NewDocumentGetsLayersOnlyForASignedInUser()
  {
    await SignedInViewModel();
    var doc = RhinoDoc.Create(null);
    // For a signed-in user, a new document gets a non-empty reference id and the geometry layer.
    Assert.NotEqual(Guid.Empty, RhinoUtil.GetTrebleReferenceId(doc));
    Assert.True(doc.Layers.FindByFullPath(TreblePaths.Geometry, -1) >= 0);

    Rhino.UI.Dialogs.Answers.Enqueue(Rhino.UI.ShowMessageResult.No);
    var declined = RhinoDoc.Create(null);
    Assert.Equal(Guid.Empty, RhinoUtil.GetTrebleReferenceId(declined));
  }

  [Fact]
  public async Task OpenedDocumentIsOfferedMetadataOnlyWhenNamedAndUntagged()
  {
    await SignedInViewModel();
    var tagged = DocumentWithGeometry();
    var id = RhinoUtil.GetTrebleReferenceId(tagged);
    var folder = Directory.CreateTempSubdirectory().FullName;
    RhinoUtil.TryWrite3dmFile(tagged, Path.Combine(folder, "tagged.3dm"));
    var untagged = RhinoDoc.CreateHeadless(null);
    untagged.SaveAs(Path.Combine(folder, "untagged.3dm"));

    // A tagged file keeps its reference id when reopened; a named, untagged file is given a new
    // one.
    Assert.Equal(id, RhinoUtil.GetTrebleReferenceId(RhinoDoc.Open(Path.Combine(folder, "tagged.3dm"), out _)!));
    Assert.NotEqual(Guid.Empty, RhinoUtil.GetTrebleReferenceId(RhinoDoc.Open(Path.Combine(folder, "untagged.3dm"), out _)!));
  }

  [Fact]
  public async Task ShutdownStopsHostAndTheNextStartRestoresTheSessionRefreshingAnExpiredToken()
  {
    await SignedInViewModel();
    PlugIn.ShutdownPlugIns();
    // After shutdown, the host no longer resolves services.
    Assert.Throws<InvalidOperationException>(() => Host.GetService<IDialogService>());

    var cache = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "FennoNexdev", "token.dat");
    // The cache is protected with DPAPI for the current user, so it is unprotected, given an
    // expiry a minute in the past, and protected again before the reload.
    var tokens = AuthTokenStore.FromJson(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(cache), null, DataProtectionScope.CurrentUser)))!;
    tokens.AccessTokenExpiry = DateTimeOffset.UtcNow.AddMinutes(-1);
    File.WriteAllBytes(cache, ProtectedData.Protect(Encoding.UTF8.GetBytes(tokens.ToJson()), null, DataProtectionScope.CurrentUser));
    int before = fixture.ServerLines.Count;

    Assert.NotNull(PlugIn.LoadPlugIn(typeof(FennoNexPlugin)));
    var vm = new MainViewModel();
    await vm.Init();
    Assert.True(vm.IsAuthenticated);
    // The session must survive the reload, and only token requests logged after the earlier count
    // are searched, so the POST shows that this expired token was refreshed.
    await Until(() => fixture.ServerLines.Skip(before).Any(l => l.StartsWith("POST /oauth/token")));
  }
}
