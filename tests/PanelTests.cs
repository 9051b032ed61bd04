/*
 * Drives the panel's view model end to end against the plug-in loaded by the shared fixture and
 * the local server it started, one scenario per test. Most tests start from SignedInViewModel and
 * a document from DocumentWithGeometry, then call OnDocumentChanged so the view model reads the
 * new active document before any command runs. Effects on the server are checked by waiting
 * through ServerPrinted for a line the server wrote to standard output, because that output
 * reaches the fixture asynchronously. All tests share one fixture, with its plug-in, data folder
 * and server, and the collection turns off parallel runs, so what one test leaves behind, such as
 * the cached sign-in or the captured server lines, is seen by later tests.
 */
using System.Net;
using FennoNex.Dialogs;
using FennoNex.Services.GeometryCheck;
using FennoNex.Services.TrebleApp;
using FennoNex.ViewModel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using static FennoNex.Tests.Helpers;

namespace FennoNex.Tests;

/// <summary>The panel's jobs, through the view model's commands as the panel's buttons call them.</summary>
[Collection("Plugin")]
public class PanelTests(PluginFixture fixture)
{
  /// <summary>
  /// Polls through Until every 20 ms for up to 20 seconds until any captured server line contains
  /// the text; lines from earlier tests are never cleared, so the text must be specific enough to
  /// match only this test's request.
  /// </summary>
  Task ServerPrinted(string text) => Until(() => fixture.ServerLines.Any(l => l.Contains(text)));

  [Fact]
  public async Task InitReadsTheDocumentsMetadataAndGeometry()
  {
    // The first view model only makes sure a session exists; the assertions are on a second view
    // model, whose Init must find the metadata and geometry on the document just made active.
    await SignedInViewModel();
    DocumentWithGeometry();
    var vm = new MainViewModel();
    await vm.Init();
    Assert.True(vm.IsInitialized && vm.HasTrebleMetadata && vm.HasTrebleGeometry);
    // With metadata and geometry present but no check run yet, the primary button offers the
    // check.
    Assert.Equal("Check geometry", vm.PrimaryButtonText);
  }

  [Fact]
  public async Task ResendVerificationReachesTheServer()
  {
    var vm = await SignedInViewModel();
    await vm.ResendEmailVerificationCommand.ExecuteAsync(null);
    await ServerPrinted("Verification e-mail sent again");
  }

  [Fact]
  public async Task LogoutSignsOutAndClearsTheTokenCache()
  {
    var vm = await SignedInViewModel();
    // The token cache sits under the XDG_DATA_HOME folder that the fixture created for this run,
    // so the path can be built here; it must exist after sign-in and be gone after logout.
    var cache = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "FennoNexdev", "token.dat");
    Assert.True(File.Exists(cache));
    await vm.LogoutCommand.ExecuteAsync(null);
    Assert.False(vm.IsAuthenticated);
    Assert.False(File.Exists(cache));
    await ServerPrinted("/v2/logout");

    // After logout, a direct API call fails with 401, while the minimum-version call still
    // answers, so that endpoint needs no session.
    var api = Host.GetService<ITrebleAppApi>();
    Assert.Equal(HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<TrebleApiException>(() => api.GetProjectsAsync())).StatusCode);
    Assert.Equal("1.0.0", (await api.GetMinSupportedVersionAsync()).Value);
  }

  [Fact]
  public async Task SetUpLayersAddsMetadataAndMakesTheDefaultLayerCurrent()
  {
    var vm = await SignedInViewModel();
    // The queued No answers the prompt raised when a document is created for a signed-in user, so
    // this document starts without metadata and the button offers to set up layers.
    Rhino.UI.Dialogs.Answers.Enqueue(Rhino.UI.ShowMessageResult.No);
    var doc = RhinoDoc.Create(null);
    vm.OnDocumentChanged();
    Assert.Equal("Set up layers", vm.PrimaryButtonText);
    vm.PrimaryButtonCommand!.Execute(null);
    Assert.True(vm.HasTrebleMetadata);
    Assert.Equal("Treble::Geometry::Default", doc.Layers.CurrentLayer.FullPath);
    Assert.Equal("Add geometry", vm.PrimaryButtonText);
    // With layers but no geometry, the button reads Add geometry and is disabled.
    Assert.False(vm.IsPrimaryButtonEnabled);
  }

  [Fact]
  public async Task CheckGeometryUploadsAndShowsTheServicesVerdict()
  {
    var vm = await SignedInViewModel();
    var doc = DocumentWithGeometry();
    vm.OnDocumentChanged();
    var statuses = new List<string>();
    // Statuses are collected under a lock because the handler and the final read can run on
    // different threads; only this list shows the intermediate statuses, since the last one
    // replaces them on the property.
    vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.GeometryCheckStatus)) lock (statuses) statuses.Add(vm.GeometryCheckStatus); };
    await vm.CheckGeometryCommand.ExecuteAsync(null);
    Assert.True(vm.HasGeometryCheckResults);
    Assert.Equal("Geometry check passed with no issues.", vm.GeometryCheckSummary);
    Assert.Empty(vm.FeedbackItems);
    Assert.Equal("Upload geometry", vm.PrimaryButtonText);
    // The document's path stays empty, so the check read the geometry without saving the document.
    Assert.Empty(doc.Path);
    await Until(() => { lock (statuses) return statuses.Contains("Reading geometry..."); });
  }

  [Fact]
  public async Task FeedbackPreviewDrawsAndZoomsToTheNakedEdges()
  {
    var vm = await SignedInViewModel();
    // An open face gives a single GW item with four offenses, one for each naked edge of the
    // four-cornered face, and that item is selected automatically.
    var doc = DocumentWithGeometry(closed: false);
    vm.OnDocumentChanged();
    await vm.CheckGeometryCommand.ExecuteAsync(null);
    var item = Assert.Single(vm.FeedbackItems);
    Assert.Equal("GW", item.Code);
    Assert.Same(item, vm.SelectedFeedbackItem);
    Assert.Equal(4, vm.OffenseCount);

    vm.IsFeedbackPreviewOn = true;
    var view = doc.Views.ActiveView;
    // Turning the preview on draws one line per offense in the active view's display pipeline.
    Assert.Equal(4, view.DisplayPipeline.Lines.Count);
    // The camera is recorded so that the second ToggleZoom can be shown to restore it exactly.
    var camera = view.ActiveViewport.CameraLocation;

    vm.ToggleZoomCommand.Execute(null);
    Assert.Equal("1/4", vm.OffenseLabel);
    Assert.NotEqual(camera, view.ActiveViewport.CameraLocation);
    // Stepping moves the label to 2/4 and draws the current offense at thickness 5, while the
    // other lines stay thinner.
    vm.NextOffenseCommand.Execute(null);
    Assert.Equal("2/4", vm.OffenseLabel);
    Assert.Single(view.DisplayPipeline.Lines, l => l.Thickness == 5);

    vm.ToggleZoomCommand.Execute(null);
    Assert.Equal(camera, view.ActiveViewport.CameraLocation);
    // Turning the preview off removes every drawn line.
    vm.IsFeedbackPreviewOn = false;
    Assert.Empty(view.DisplayPipeline.Lines);
  }

  [Fact]
  public async Task CancelStopsTheCheckHereAndOnTheServer()
  {
    var vm = await SignedInViewModel();
    DocumentWithGeometry();
    vm.OnDocumentChanged();
    // Cancels as soon as the running status appears, so the cancel arrives while the check is
    // polling the server rather than before it starts.
    vm.PropertyChanged += (_, e) =>
    {
      if (e.PropertyName == nameof(vm.GeometryCheckStatus) && vm.GeometryCheckStatus == "Geometry check running...")
        vm.CancelGeometryCheckCommand.Execute(null);
    };
    await vm.CheckGeometryCommand.ExecuteAsync(null);
    // The command still completes without throwing, leaving a cancelled status and no results, and
    // the server logs the cancel request.
    Assert.Equal("Geometry check cancelled.", vm.GeometryCheckStatus);
    Assert.False(vm.HasGeometryCheckResults);
    await ServerPrinted("CancelGeometryCheckTask");
  }

  [Fact]
  public async Task UploadMakesANewModelAndOpensItInTheWebEditor()
  {
    var vm = await SignedInViewModel();
    DocumentWithGeometry();
    vm.OnDocumentChanged();
    await vm.CheckGeometryCommand.ExecuteAsync(null);
    await vm.UploadAsNewModel(fixture, "Concert hall");
    // The new model is expected to be named "Revision of" followed by the name chosen in the
    // dialog.
    Assert.Equal("Revision of Concert hall", vm.SelectedModel.Name);
    Assert.Equal("Open in Treble", vm.PrimaryButtonText);

    // The command takes its argument from PrimaryButtonCommandParameter; the server line confirms
    // the editor URL carried the new model's id and got a 200 answer.
    vm.PrimaryButtonCommand!.Execute(vm.PrimaryButtonCommandParameter);
    await ServerPrinted($"/editor?mid={vm.SelectedModel.Id} -> 200");
  }

  [Fact]
  public async Task UpdateAddsARevisionOnlyWhenTheGeometryChanged()
  {
    var (vm, doc) = await Dialogs.UploadedModel(fixture, "Studio");
    var first = vm.SelectedModel.Id;
    var api = Host.GetService<ITrebleAppApi>();

    // Updating with unchanged geometry must not add a second revision to the base.
    await vm.UpdateModelCommand.ExecuteAsync(null);
    Assert.Single((await api.GetModelsByBaseIdAsync(vm.SelectedModelBase.Id))!);

    // A second box on the geometry layer changes the geometry, so the next update adds a revision
    // and the selection moves to it.
    doc.Objects.Add(Brep.CreateFromBox(new BoundingBox(new Point3d(5, 0, 0), new Point3d(6, 1, 1))),
      new ObjectAttributes { LayerIndex = doc.Layers.FindByFullPath(TreblePaths.Geometry, -1) });
    await vm.UpdateModelCommand.ExecuteAsync(null);
    Assert.Equal(2, (await api.GetModelsByBaseIdAsync(vm.SelectedModelBase.Id))!.Count);
    Assert.NotEqual(first, vm.SelectedModel.Id);
  }

  [Fact]
  public async Task FetchCopiesTheModelsGeometryScaledToTheDocumentsUnits()
  {
    var (vm, source) = await Dialogs.UploadedModel(fixture, "Foyer");
    var sourceId = source.Objects.Single().Id;
    var model = vm.SelectedModel;

    // The target document is in millimetres, so the source box's 4 m edge should come back as
    // 4000.
    var doc = DocumentWithGeometry(units: UnitSystem.Millimeters);
    vm.OnDocumentChanged();
    vm.OpenFetchModelDialogCommand.Execute(null);
    // The dialog loads model bases in the background, so the wait needs both the single row and
    // the loading flag cleared.
    await Until(() => vm.FetchDialogModelBases.Count == 1 && !vm.IsFetchDialogLoadingModels);
    var row = vm.FetchDialogModelBases.Single();
    Assert.Equal("Foyer", row.Name);
    Assert.Equal("Rhino", row.Source);

    // Fetching links the document to the model id and leaves only the model's single object on the
    // geometry layer; the box DocumentWithGeometry put there is gone, and the object keeps the
    // source object's id.
    await vm.SelectFetchModelCommand.ExecuteAsync(row.LatestModelId);
    Assert.Equal(model.Id, RhinoUtil.GetDocumentModelId(doc));
    Assert.Equal(model.Id, vm.SelectedModel.Id);
    var fetched = Assert.Single(doc.Objects.FindByLayer(doc.Layers[doc.Layers.FindByFullPath(TreblePaths.Geometry, -1)]));
    Assert.Equal(sourceId, fetched.Id);
    // 4 m in the metre source becomes 4 × 1000 = 4000 mm, compared to six decimal places.
    Assert.Equal(4000, fetched.Geometry.GetBoundingBox(true).Max.X, 6);
  }

  [Fact]
  public async Task RefreshLoadsTheDocumentsLinkedModel()
  {
    var (vm, doc) = await Dialogs.UploadedModel(fixture, "Atrium");
    // Links the document to the uploaded model; a fresh view model's refresh must then recover
    // model, space and project from that id alone.
    RhinoUtil.SetDocumentModelId(doc, vm.SelectedModel.Id);

    var panel = new MainViewModel();
    await panel.RefreshDataCommand.ExecuteAsync(null);
    Assert.Equal(vm.SelectedModel.Id, panel.SelectedModel.Id);
    Assert.Equal("Hall", panel.SelectedSpace.Name);
    Assert.Equal("Project of Atrium", panel.SelectedProject.Name);
  }

  [Fact]
  public async Task DocumentChangesClearStaleResults()
  {
    var vm = await SignedInViewModel();
    var doc = DocumentWithGeometry();
    vm.OnDocumentChanged();
    await vm.CheckGeometryCommand.ExecuteAsync(null);
    // A geometry-changed event when nothing changed keeps the existing results.
    vm.OnDocumentGeometryChanged();
    Assert.True(vm.HasGeometryCheckResults);

    // Adding a box makes the results stale, so they are cleared and the button goes back to Check
    // geometry.
    doc.Objects.Add(Brep.CreateFromBox(new BoundingBox(new Point3d(5, 0, 0), new Point3d(6, 1, 1))),
      new ObjectAttributes { LayerIndex = doc.Layers.FindByFullPath(TreblePaths.Geometry, -1) });
    vm.OnDocumentGeometryChanged();
    Assert.False(vm.HasGeometryCheckResults);
    Assert.Equal("Check geometry", vm.PrimaryButtonText);

    // Renaming the geometry layer breaks the expected layer path, so after a refresh the document
    // no longer counts as having metadata.
    doc.Layers[doc.Layers.FindByFullPath(TreblePaths.Geometry, -1)].Name = "Renamed";
    vm.RefreshMetadataAndGeometry();
    Assert.False(vm.HasTrebleMetadata);
  }

  [Fact]
  public async Task FeedbackReportNeedsADescriptionAndAttachesTodaysLog()
  {
    var vm = await SignedInViewModel();
    vm.OpenFeedbackDialogCommand.Execute(null);
    // An empty description is rejected with an error; once one is set, the dialog closes and the
    // server line quotes it.
    await vm.SubmitFeedbackCommand.ExecuteAsync(null);
    Assert.Equal("Description is required.", vm.FeedbackError);

    vm.FeedbackDescription = "The panel froze";
    await vm.SubmitFeedbackCommand.ExecuteAsync(null);
    Assert.False(vm.IsFeedbackDialogOpen);
    await ServerPrinted("\"The panel froze\"");
    // The last Issue report line must carry a numeric fileUploadId, showing that a file was
    // uploaded with the report.
    Assert.Matches("fileUploadId=\\d+", fixture.ServerLines.Last(l => l.StartsWith("Issue report")));
  }

  [Fact]
  public async Task DebugModeTogglesForAllowedUsers()
  {
    var vm = await SignedInViewModel();
    Assert.True(vm.IsDebugModeAllowed);
    vm.ToggleDebugModeCommand.Execute(null);
    Assert.True(vm.IsDebugMode);
    // After IsDebugModeAllowed is set to false, the next toggle leaves debug mode off.
    vm.IsDebugModeAllowed = false;
    vm.ToggleDebugModeCommand.Execute(null);
    Assert.False(vm.IsDebugMode);
  }

  [Fact]
  public async Task SendIssueReportUploadsTheModelWithTheReport()
  {
    await SignedInViewModel();
    var doc = DocumentWithGeometry();
    // Called directly rather than through a command; with UploadModelFile set, the report line
    // must carry both the description and the exception's message.
    await Util.SendIssueReport(doc, new InvalidOperationException("Export failed"),
      new IssueReportDialogVM { Description = "While exporting", UploadModelFile = true });
    await ServerPrinted("\"While exporting\" error=\"Export failed\"");
    Assert.Matches("fileUploadId=\\d+", fixture.ServerLines.Last(l => l.StartsWith("Issue report")));
    // The model file goes with the report without the document being saved, since its path stays
    // empty.
    Assert.Empty(doc.Path);
  }
}
