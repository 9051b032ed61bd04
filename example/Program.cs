// Does Rhino's part for the plug-in and no more: loads it, opens a document, creates the panel's
// view model as the registered panel does (WPF can't show the panel here) and loads it as the
// panel's Loaded handler does, then prints what the panel would show and shuts the plug-in down.
using FennoNex;
using FennoNex.ViewModel;
using Rhino;
using Rhino.PlugIns;

FennoNex.Stubs.WpfMetadata.Register();
if (PlugIn.LoadPlugIn(typeof(FennoNexPlugin)) is null)
  return 1;
var doc = args.Length > 0 ? RhinoDoc.Open(args[0], out _) : RhinoDoc.Create(null);
if (doc is null)
{
  Console.WriteLine($"Could not open {args[0]}");
  PlugIn.ShutdownPlugIns();
  return 1;
}
Console.WriteLine($"Document: {(doc.Name == "" ? "(new)" : doc.Name)}");
Console.WriteLine($"Panels: {string.Join(", ", Rhino.UI.Panels.RegisteredPanels.Select(p => $"{p.Value} ({p.Key.Name})"))}");

var viewModel = new MainViewModel();
await viewModel.Init();
Console.WriteLine($"IsAuthenticated: {viewModel.IsAuthenticated}");
Console.WriteLine($"HasTrebleMetadata: {viewModel.HasTrebleMetadata}");
Console.WriteLine($"HasTrebleGeometry: {viewModel.HasTrebleGeometry}");
Console.WriteLine($"PrimaryButtonText: {viewModel.PrimaryButtonText}");

PlugIn.ShutdownPlugIns();
return 0;
