// Stand-in for Rhino (RhinoCommon): layers, objects, their attributes and events, and user data.
using System.Drawing;
using Rhino.DocObjects.Custom;
using Rhino.DocObjects.Tables;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
  [Flags]
  public enum ObjectType : uint
  {
    None = 0, Point = 1, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20, Extrusion = 0x40000000, SubD = 0x40000,
    AnyObject = 0xFFFFFFFF
  }

  public class Layer
  {
    string _name = "";
    readonly Dictionary<string, string> _userStrings = new();

    internal LayerTable? Table { get; set; }

    public Guid Id { get; internal set; }
    public int Index { get; internal set; } = -1;
    public Guid ParentLayerId { get; set; }
    public Color Color { get; set; } = Color.Black;
    public bool IsDeleted { get; internal set; }
    public UserDataList UserData { get; } = new();

    /// <summary>A rename of a layer in a document raises the layer table's Modified event.</summary>
    public string Name
    {
      get => _name;
      set
      {
        var oldState = Table != null ? Copy() : null;
        _name = value;
        if (oldState != null) Table!.OnModified(oldState, this);
      }
    }

    /// <summary>The names from the root layer down, joined by "::".</summary>
    public string FullPath
    {
      get
      {
        var parent = ParentLayerId == Guid.Empty ? null : Table?.FindId(ParentLayerId);
        return parent == null ? Name : parent.FullPath + "::" + Name;
      }
    }

    /// <summary>The direct sub-layers, or null when there are none, as in Rhino.</summary>
    public Layer[]? GetChildren()
    {
      var children = Table?.Where(l => !l.IsDeleted && l.ParentLayerId == Id && Id != Guid.Empty).ToArray();
      return children is { Length: > 0 } ? children : null;
    }

    public string? GetUserString(string key) => _userStrings.TryGetValue(key, out var value) ? value : null;

    public bool SetUserString(string key, string value)
    {
      _userStrings[key] = value;
      return true;
    }

    internal IReadOnlyDictionary<string, string> UserStrings => _userStrings;

    Layer Copy() => new() { _name = _name, Id = Id, Index = Index, ParentLayerId = ParentLayerId, Color = Color };
  }

  public class ObjectAttributes
  {
    public int LayerIndex { get; set; }
    public Guid ObjectId { get; set; }
    public string? Name { get; set; }

    public ObjectAttributes Duplicate() => (ObjectAttributes)MemberwiseClone();
  }

  public class RhinoObject
  {
    readonly RhinoDoc _doc;

    internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
    {
      _doc = doc;
      Geometry = geometry;
      Attributes = attributes;
    }

    public Guid Id => Attributes.ObjectId;
    public GeometryBase Geometry { get; }
    public ObjectAttributes Attributes { get; internal set; }
    public bool IsSelected { get; private set; }

    public ObjectType ObjectType => Geometry switch
    {
      Mesh => ObjectType.Mesh,
      Brep => ObjectType.Brep,
      Extrusion => ObjectType.Extrusion,
      Surface => ObjectType.Surface,
      SubD => ObjectType.SubD,
      _ => ObjectType.None
    };

    public GeometryBase DuplicateGeometry() => Geometry.Duplicate();

    /// <summary>
    /// Always sets IsSelected and returns 1, even when deselecting; in Rhino the result gives the
    /// object's selection state, so it is 0 for an object that is not selected or cannot be.
    /// </summary>
    public int Select(bool on)
    {
      IsSelected = on;
      return 1;
    }
  }

  public class RhinoObjectEventArgs : EventArgs
  {
    internal RhinoObjectEventArgs(RhinoObject obj) => TheObject = obj;
    public RhinoObject TheObject { get; }
  }

  public class RhinoReplaceObjectEventArgs : EventArgs
  {
    internal RhinoReplaceObjectEventArgs(RhinoObject oldObject, RhinoObject newObject)
    {
      OldRhinoObject = oldObject;
      NewRhinoObject = newObject;
    }
    public RhinoObject OldRhinoObject { get; }
    public RhinoObject NewRhinoObject { get; }
  }

  public class RhinoModifyObjectAttributesEventArgs : EventArgs
  {
    internal RhinoModifyObjectAttributesEventArgs(RhinoObject obj) => RhinoObject = obj;
    public RhinoObject RhinoObject { get; }
  }

  /// <summary>A copy of a viewport's camera.</summary>
  public class ViewportInfo
  {
    public ViewportInfo(RhinoViewport viewport)
    {
      CameraLocation = viewport.CameraLocation;
      CameraDirection = viewport.CameraDirection;
      Size = viewport.Size;
    }
    public Point3d CameraLocation { get; }
    public Vector3d CameraDirection { get; }
    public Size Size { get; }
  }
}

namespace Rhino.DocObjects.Custom
{
  using Rhino.FileIO;

  /// <summary>Data a plug-in attaches to a layer, written to and read from files through the archive.</summary>
  public abstract class UserData
  {
    public virtual string Description => GetType().Name;
    public virtual bool ShouldWrite => false;
    protected virtual bool Read(BinaryArchiveReader archive) => true;
    protected virtual bool Write(BinaryArchiveWriter archive) => true;

    internal bool ReadFrom(BinaryArchiveReader archive) => Read(archive);
    internal bool WriteTo(BinaryArchiveWriter archive) => Write(archive);
  }

  public class UserDataList : IEnumerable<UserData>
  {
    readonly List<UserData> _items = new();

    public int Count => _items.Count;

    public UserData? Find(Type userDataType) => _items.FirstOrDefault(x => x.GetType() == userDataType);

    public bool Add(UserData userdata)
    {
      if (Find(userdata.GetType()) != null) return false;
      _items.Add(userdata);
      return true;
    }

    public IEnumerator<UserData> GetEnumerator() => _items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
  }
}
