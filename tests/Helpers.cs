using FennoNex.ViewModel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace FennoNex.Tests;

static class Helpers
{
  /// <summary>A view model as the panel makes it, loaded and signed in.</summary>
  public static async Task<MainViewModel> SignedInViewModel()
  {
    var vm = new MainViewModel();
    await vm.Init();
    if (!vm.IsAuthenticated) await vm.LoginCommand.ExecuteAsync(null);
    Assert.True(vm.IsAuthenticated);
    return vm;
  }

  /// <summary>A new active document, set up by the plug-in, with a box (or one open face) on Treble::Geometry.</summary>
  public static RhinoDoc DocumentWithGeometry(bool closed = true, UnitSystem units = UnitSystem.Meters)
  {
    var doc = RhinoDoc.Create(null);
    doc.ModelUnitSystem = units;
    RhinoUtil.CreateTrebleMetadata(doc, false);
    var layer = doc.Layers.FindByFullPath(TreblePaths.Geometry, -1);
    GeometryBase geometry = closed
      ? Brep.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(4, 3, 2.5)))
      : Brep.CreateFromCornerPoints(new Point3d(0, 0, 0), new Point3d(4, 0, 0), new Point3d(4, 3, 0), new Point3d(0, 3, 0), 0.001);
    doc.Objects.Add(geometry, new ObjectAttributes { LayerIndex = layer });
    return doc;
  }

  public static async Task Until(Func<bool> condition, int seconds = 20)
  {
    for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(20))
      Assert.True(DateTime.UtcNow < end, "timed out waiting");
  }
}

static class Dialogs
{
  /// <summary>A signed-in panel on a new document whose box has been checked and uploaded as a new model.</summary>
  public static async Task<(MainViewModel, RhinoDoc)> UploadedModel(PluginFixture fixture, string name)
  {
    var vm = await Helpers.SignedInViewModel();
    var doc = Helpers.DocumentWithGeometry();
    vm.OnDocumentChanged();
    await vm.CheckGeometryCommand.ExecuteAsync(null);
    await vm.UploadAsNewModel(fixture, name);
    return (vm, doc);
  }

  /// <summary>Goes through the upload dialog as a user would: a new project, a new space, a name.</summary>
  public static async Task UploadAsNewModel(this MainViewModel vm, PluginFixture fixture, string name)
  {
    vm.OpenModelDialogCommand.Execute(null);
    await Helpers.Until(() => !vm.IsUploadDialogInitializing && vm.UploadDialogProjects is not null);
    vm.OpenCreateProjectFromUploadCommand.Execute(null);
    vm.NewProjectName = "Project of " + name;
    await vm.SubmitCreateProjectCommand.ExecuteAsync(null);
    // The new project's (empty) space list loads in the background; it must land before a space is added.
    await Helpers.Until(() => fixture.ServerLines.Any(l => l.Contains("GetSpacesByProjectId?projectId=" + vm.UploadDialogSelectedProject!.Id)));
    await Task.Delay(200);
    vm.OpenCreateSpaceFromUploadCommand.Execute(null);
    vm.NewSpaceName = "Hall";
    await vm.SubmitCreateSpaceCommand.ExecuteAsync(null);
    vm.UploadModelName = name;
    await vm.SubmitUploadDialogCommand.ExecuteAsync(null);
    Assert.True(vm.IsModelUploaded, vm.UploadDialogError);
  }
}
