// Stand-in for Rhino (RhinoCommon): in-memory documents with their tables, events and files, and
// the application-level members the plug-in calls. Not the real program: no rendering, no NURBS.
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;

namespace Rhino;

public enum UnitSystem
{
  None = 0, Angstroms = 12, Nanometers = 13, Microns = 1, Millimeters = 2, Centimeters = 3, Decimeters = 14,
  Meters = 4, Dekameters = 15, Hectometers = 16, Kilometers = 5, Megameters = 17, Gigameters = 18,
  Microinches = 6, Mils = 7, Inches = 8, Feet = 9, Yards = 19, Miles = 10, PrinterPoints = 20, PrinterPicas = 21,
  NauticalMiles = 22, AstronomicalUnits = 23, LightYears = 24, Parsecs = 25, CustomUnits = 11, Unset = 255
}

public class DocumentEventArgs : EventArgs
{
  internal DocumentEventArgs(RhinoDoc doc) => Document = doc;
  public RhinoDoc Document { get; }
}

public class DocumentOpenEventArgs : DocumentEventArgs
{
  internal DocumentOpenEventArgs(RhinoDoc doc, string fileName, bool merge, bool reference) : base(doc)
  {
    FileName = fileName;
    Merge = merge;
    Reference = reference;
  }
  public string FileName { get; }
  public bool Merge { get; }
  public bool Reference { get; }
}

public sealed class RhinoDoc : IDisposable
{
  uint _undoSerial;

  RhinoDoc(bool headless)
  {
    IsHeadless = headless;
    Layers = new LayerTable(this);
    Objects = new ObjectTable(this);
    Views = new ViewTable(this);
  }

  public static RhinoDoc? ActiveDoc { get; set; }

  public static event EventHandler<DocumentEventArgs>? NewDocument;
  public static event EventHandler<DocumentOpenEventArgs>? EndOpenDocument;
  public static event EventHandler<RhinoObjectEventArgs>? AddRhinoObject;
  public static event EventHandler<RhinoObjectEventArgs>? DeleteRhinoObject;
  public static event EventHandler<RhinoObjectEventArgs>? UndeleteRhinoObject;
  public static event EventHandler<RhinoReplaceObjectEventArgs>? ReplaceRhinoObject;
  public static event EventHandler<RhinoModifyObjectAttributesEventArgs>? ModifyObjectAttributes;
  public static event EventHandler<LayerTableEventArgs>? LayerTableEvent;

  public bool IsHeadless { get; }
  public string Path { get; private set; } = "";
  public string Name => string.IsNullOrEmpty(Path) ? "" : System.IO.Path.GetFileName(Path);
  public LayerTable Layers { get; }
  public ObjectTable Objects { get; }
  public ViewTable Views { get; }
  public StringTable Strings { get; } = new();
  public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Meters;
  public double ModelAbsoluteTolerance { get; set; } = 0.001;
  public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180;

  /// <summary>Makes a new document the active one and raises NewDocument, as File New does.</summary>
  public static RhinoDoc Create(string? modelTemplateFileName)
  {
    var doc = new RhinoDoc(false);
    doc.Layers.Add(new Layer { Name = "Default" });
    ActiveDoc = doc;
    NewDocument?.Invoke(null, new DocumentEventArgs(doc));
    return doc;
  }

  /// <summary>Reads a file into the active document and raises EndOpenDocument, as File Open does.</summary>
  public static RhinoDoc? Open(string filePath, out bool wasAlreadyOpen)
  {
    wasAlreadyOpen = ActiveDoc != null && ActiveDoc.Path == System.IO.Path.GetFullPath(filePath);
    if (wasAlreadyOpen) return ActiveDoc;
    var doc = new RhinoDoc(false);
    if (!ModelFile.Read(doc, filePath)) return null;
    doc.Path = System.IO.Path.GetFullPath(filePath);
    ActiveDoc = doc;
    EndOpenDocument?.Invoke(null, new DocumentOpenEventArgs(doc, doc.Path, false, false));
    return doc;
  }

  /// <summary>
  /// Makes an empty document with no layers, not even Default, and it does not become ActiveDoc;
  /// the template file name is ignored.
  /// </summary>
  public static RhinoDoc CreateHeadless(string? modelTemplateFileName) => new(true);

  public static RhinoDoc? OpenHeadless(string filePath)
  {
    var doc = new RhinoDoc(true);
    if (!ModelFile.Read(doc, filePath)) return null;
    doc.Path = System.IO.Path.GetFullPath(filePath);
    return doc;
  }

  /// <summary>Writes the document to a file that then becomes its own, as File Save As does.</summary>
  public bool SaveAs(string filePath)
  {
    if (!ModelFile.Write(this, filePath, true)) return false;
    Path = System.IO.Path.GetFullPath(filePath);
    return true;
  }

  public bool Save() => !string.IsNullOrEmpty(Path) && ModelFile.Write(this, Path, true);

  public bool Write3dmFile(string path, FileWriteOptions options) => ModelFile.Write(this, path, options.WriteUserData);

  /// <summary>
  /// The modelUnits flag is ignored and the model unit is always named, where Rhino gives the page
  /// unit for false; for Meters, singular and not capitalized, "Meters" loses its "s" and is
  /// lowered to "meter".
  /// </summary>
  public string GetUnitSystemName(bool modelUnits, bool capitalize, bool singular, bool abbreviate)
  {
    string name = abbreviate ? RhinoMath.Abbreviation(ModelUnitSystem) : ModelUnitSystem.ToString();
    if (!abbreviate && singular && name.EndsWith('s')) name = name[..^1];
    return capitalize || abbreviate ? name : name.ToLowerInvariant();
  }

  /// <summary>Sets the unit; with scale the geometry keeps its real size, so its numbers change.</summary>
  public void AdjustModelUnitSystem(UnitSystem newUnitSystem, bool scale)
  {
    if (scale && newUnitSystem != ModelUnitSystem)
    {
      double factor = RhinoMath.UnitScale(ModelUnitSystem, newUnitSystem);
      foreach (var obj in Objects) obj.Geometry.Scale(factor);
    }
    ModelUnitSystem = newUnitSystem;
  }

  /// <summary>
  /// Only counts serial numbers: no undo state is kept, and EndUndoRecord accepts any serial up to
  /// the last one handed out.
  /// </summary>
  public uint BeginUndoRecord(string description) => ++_undoSerial;

  public bool EndUndoRecord(uint undoRecordSerialNumber) => undoRecordSerialNumber <= _undoSerial;

  public void Dispose()
  {
    if (ActiveDoc == this) ActiveDoc = null;
  }

  internal void OnAdd(RhinoObject obj) => AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(obj));
  internal void OnDelete(RhinoObject obj) => DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(obj));
  internal void OnUndelete(RhinoObject obj) => UndeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(obj));
  internal void OnReplace(RhinoObject oldObj, RhinoObject newObj) => ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(oldObj, newObj));
  internal void OnModifyAttributes(RhinoObject obj) => ModifyObjectAttributes?.Invoke(this, new RhinoModifyObjectAttributesEventArgs(obj));
  internal void OnLayerEvent(LayerTableEventType type, int index, Layer? oldState, Layer? newState) =>
    LayerTableEvent?.Invoke(this, new LayerTableEventArgs(this, type, index, oldState, newState));
}

public static class RhinoApp
{
  public static int ExeVersion => 8;
  public static int ExeServiceRelease => 20;
  public static Version Version => new(8, 20, 0, 0);

  public static void WriteLine(string message) => Console.WriteLine(message);

  /// <summary>
  /// Only prints the script and reports success; no command is run, unlike Rhino, which runs the
  /// script as typed commands.
  /// </summary>
  public static bool RunScript(string script, bool echo)
  {
    Console.WriteLine("[Rhino] RunScript " + script);
    return true;
  }

  /// <summary>
  /// Always IntPtr.Zero here, while Rhino gives the handle of its main window.
  /// </summary>
  public static IntPtr MainWindowHandle() => IntPtr.Zero;
}

public static class RhinoMath
{
  static double MetersPer(UnitSystem unit) => unit switch
  {
    UnitSystem.Angstroms => 1e-10, UnitSystem.Nanometers => 1e-9, UnitSystem.Microns => 1e-6,
    UnitSystem.Millimeters => 1e-3, UnitSystem.Centimeters => 1e-2, UnitSystem.Decimeters => 1e-1,
    UnitSystem.Meters => 1, UnitSystem.Dekameters => 10, UnitSystem.Hectometers => 100, UnitSystem.Kilometers => 1e3,
    UnitSystem.Megameters => 1e6, UnitSystem.Gigameters => 1e9, UnitSystem.Microinches => 2.54e-8,
    UnitSystem.Mils => 2.54e-5, UnitSystem.Inches => 0.0254, UnitSystem.Feet => 0.3048, UnitSystem.Yards => 0.9144,
    UnitSystem.Miles => 1609.344, UnitSystem.PrinterPoints => 0.0254 / 72, UnitSystem.PrinterPicas => 0.0254 / 6,
    UnitSystem.NauticalMiles => 1852, UnitSystem.AstronomicalUnits => 1.495978707e11,
    UnitSystem.LightYears => 9.4607304725808e15, UnitSystem.Parsecs => 3.08567758149137e16,
    _ => 1
  };

  /// <summary>The factor that turns a length in <paramref name="from"/> into one in <paramref name="to"/>.</summary>
  public static double UnitScale(UnitSystem from, UnitSystem to) => MetersPer(from) / MetersPer(to);

  internal static string Abbreviation(UnitSystem unit) => unit switch
  {
    UnitSystem.Angstroms => "A", UnitSystem.Nanometers => "nm", UnitSystem.Microns => "um", UnitSystem.Millimeters => "mm",
    UnitSystem.Centimeters => "cm", UnitSystem.Decimeters => "dm", UnitSystem.Meters => "m", UnitSystem.Dekameters => "dam",
    UnitSystem.Hectometers => "hm", UnitSystem.Kilometers => "km", UnitSystem.Inches => "in", UnitSystem.Feet => "ft",
    UnitSystem.Yards => "yd", UnitSystem.Miles => "mi", _ => unit.ToString()
  };
}
