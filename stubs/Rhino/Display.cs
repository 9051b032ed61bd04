// Stand-in for Rhino (RhinoCommon): views, viewports and display conduits. Nothing is rendered: a
// redraw runs the enabled conduits through a pipeline that keeps the lines they draw.
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display;

public class RhinoViewport
{
  readonly RhinoDoc _doc;

  internal RhinoViewport(RhinoDoc doc) => _doc = doc;

  public Point3d CameraLocation { get; private set; } = new(0, -100, 0);
  public Vector3d CameraDirection { get; private set; } = new(0, 1, 0);
  public Size Size { get; set; } = new(800, 600);

  public bool ZoomExtents()
  {
    var box = BoundingBox.Unset;
    foreach (var obj in _doc.Objects) box.Union(obj.Geometry.GetBoundingBox(true));
    return box.IsValid && ZoomBoundingBox(box);
  }

  /// <summary>Moves the camera back along its direction until the box fits.</summary>
  public bool ZoomBoundingBox(BoundingBox box)
  {
    if (!box.IsValid) return false;
    var direction = CameraDirection * (1 / CameraDirection.Length);
    // Unlike Rhino, which fits the box to the view's frustum and size, this stub puts the camera
    // one box diagonal back from the centre; a 3×4×12 box puts it 13 units away.
    CameraLocation = box.Center - direction * Math.Max(box.Diagonal.Length, 1e-6);
    return true;
  }

  /// <summary>
  /// updateTargetLocation is ignored, since this stub keeps no camera target, unlike Rhino.
  /// </summary>
  public void SetCameraLocation(Point3d cameraLocation, bool updateTargetLocation) => CameraLocation = cameraLocation;

  public void SetCameraDirection(Vector3d cameraDirection, bool updateTargetLocation) => CameraDirection = cameraDirection;

  public bool SetViewProjection(ViewportInfo projection, bool updateTargetLocation)
  {
    CameraLocation = projection.CameraLocation;
    CameraDirection = projection.CameraDirection;
    Size = projection.Size;
    return true;
  }
}

public class RhinoView
{
  internal RhinoView(RhinoDoc doc)
  {
    Document = doc;
    MainViewport = new RhinoViewport(doc);
  }

  public RhinoDoc Document { get; }
  public RhinoViewport MainViewport { get; }
  public RhinoViewport ActiveViewport => MainViewport;

  /// <summary>What the last redraw drew.</summary>
  public DisplayPipeline DisplayPipeline { get; private set; } = new();

  public void Redraw()
  {
    var pipeline = new DisplayPipeline();
    foreach (var conduit in DisplayConduit.EnabledConduits)
    {
      var boxArgs = new CalculateBoundingBoxEventArgs();
      // The box the conduit reports is dropped; in Rhino it widens the view's clipping planes so
      // the drawing is not clipped.
      conduit.RunCalculateBoundingBox(boxArgs);
      conduit.RunDrawOverlay(new DrawEventArgs(pipeline, MainViewport));
    }
    DisplayPipeline = pipeline;
  }

  /// <summary>Makes a bitmap of the view; System.Drawing's bitmaps exist only on Windows.</summary>
  public Bitmap CaptureToBitmap(Size size, bool grid, bool worldAxes, bool cplaneAxes) => new(size.Width, size.Height);
}

public class DisplayPipeline
{
  /// <summary>The lines drawn, with their colour and thickness.</summary>
  public List<(Line Line, Color Color, int Thickness)> Lines { get; } = new();

  public void DrawLine(Line line, Color color, int thickness) => Lines.Add((line, color, thickness));
}

public class DrawEventArgs : EventArgs
{
  internal DrawEventArgs(DisplayPipeline display, RhinoViewport viewport)
  {
    Display = display;
    Viewport = viewport;
  }
  public DisplayPipeline Display { get; }
  public RhinoViewport Viewport { get; }
}

public class CalculateBoundingBoxEventArgs : EventArgs
{
  BoundingBox _box = BoundingBox.Unset;

  public BoundingBox BoundingBox => _box;

  public void IncludeBoundingBox(BoundingBox box) => _box.Union(box);
}

public abstract class DisplayConduit
{
  static readonly List<DisplayConduit> Enabled_ = new();
  bool _enabled;

  internal static IReadOnlyList<DisplayConduit> EnabledConduits
  {
    get
    {
      lock (Enabled_) return Enabled_.ToList();
    }
  }

  public bool Enabled
  {
    get => _enabled;
    set
    {
      _enabled = value;
      lock (Enabled_)
      {
        Enabled_.Remove(this);
        if (value) Enabled_.Add(this);
      }
    }
  }

  protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
  protected virtual void DrawOverlay(DrawEventArgs e) { }

  internal void RunCalculateBoundingBox(CalculateBoundingBoxEventArgs e) => CalculateBoundingBox(e);
  internal void RunDrawOverlay(DrawEventArgs e) => DrawOverlay(e);
}
