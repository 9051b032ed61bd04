// Stand-in for Rhino (RhinoCommon): a document's layer, object, view and string tables.
using System.Collections;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables;

public enum LayerTableEventType { Added = 0, Deleted = 1, Undeleted = 2, Modified = 3, Sorted = 4, Current = 5 }

public class LayerTableEventArgs : EventArgs
{
  internal LayerTableEventArgs(RhinoDoc doc, LayerTableEventType type, int index, Layer? oldState, Layer? newState)
  {
    Document = doc;
    EventType = type;
    LayerIndex = index;
    OldState = oldState;
    NewState = newState;
  }
  public RhinoDoc Document { get; }
  public LayerTableEventType EventType { get; }
  public int LayerIndex { get; }
  public Layer? OldState { get; }
  public Layer? NewState { get; }
}

public sealed class LayerTable : IEnumerable<Layer>
{
  readonly List<Layer> _layers = new();
  int _current;

  internal LayerTable(RhinoDoc doc) => Document = doc;

  public RhinoDoc Document { get; }
  public int Count => _layers.Count;
  /// <summary>As in Rhino, an index out of range gives the current layer.</summary>
  public Layer this[int index] => index >= 0 && index < _layers.Count ? _layers[index] : CurrentLayer;
  public Layer CurrentLayer
  {
    get
    {
      if (_layers.Count == 0) Add(new Layer { Name = "Default" });
      return _layers[_current];
    }
  }

  /// <summary>Adds a layer; its name must be unique among its siblings and its parent must exist.</summary>
  public int Add(Layer layer)
  {
    if (string.IsNullOrWhiteSpace(layer.Name) || layer.Name.Contains("::")) return -1;
    if (layer.ParentLayerId != Guid.Empty && FindId(layer.ParentLayerId) == null) return -1;
    if (_layers.Any(l => !l.IsDeleted && l.ParentLayerId == layer.ParentLayerId
                         && string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase))) return -1;
    if (layer.Id == Guid.Empty || FindId(layer.Id) != null) layer.Id = Guid.NewGuid();
    // The passed Layer object itself is stored and given its Id, Index and table here;
    // RhinoCommon's Add instead copies the layer's settings into a new document layer and leaves
    // the argument unattached.
    layer.Index = _layers.Count;
    layer.Table = this;
    _layers.Add(layer);
    Document.OnLayerEvent(LayerTableEventType.Added, layer.Index, null, layer);
    return layer.Index;
  }

  public Layer? FindId(Guid id) => _layers.FirstOrDefault(l => l.Id == id && !l.IsDeleted);

  public Layer? FindIndex(int index) => index >= 0 && index < _layers.Count ? _layers[index] : null;

  /// <summary>Finds a layer by a "Parent::Child" path, ignoring case; notFoundReturnValue otherwise.</summary>
  public int FindByFullPath(string layerPath, int notFoundReturnValue)
  {
    var layer = _layers.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase));
    return layer?.Index ?? notFoundReturnValue;
  }

  public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
  {
    if (FindIndex(layerIndex) is not { IsDeleted: false }) return false;
    _current = layerIndex;
    Document.OnLayerEvent(LayerTableEventType.Current, layerIndex, null, _layers[layerIndex]);
    return true;
  }

  /// <summary>
  /// Deletes a layer with its sub-layers and their objects. As in Rhino, a tree that holds the
  /// current layer is refused.
  /// </summary>
  public bool Purge(int layerIndex, bool quiet)
  {
    if (FindIndex(layerIndex) is not { IsDeleted: false } layer) return false;
    var tree = new List<Layer>();
    void Collect(Layer l)
    {
      tree.Add(l);
      foreach (var child in l.GetChildren() ?? []) Collect(child);
    }
    Collect(layer);
    if (tree.Any(l => l.Index == _current)) return false;
    foreach (var l in tree)
    {
      Document.Objects.Delete(Document.Objects.FindByLayer(l).Select(o => o.Id), quiet);
      // Layers are only flagged as deleted and stay in the list, and their objects go through
      // Delete, so those objects can still be undeleted; RhinoCommon's Purge removes them
      // permanently.
      l.IsDeleted = true;
      Document.OnLayerEvent(LayerTableEventType.Deleted, l.Index, l, null);
    }
    return true;
  }

  internal void OnModified(Layer oldState, Layer layer) =>
    Document.OnLayerEvent(LayerTableEventType.Modified, layer.Index, oldState, layer);

  public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();
  IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class ObjectTable : IEnumerable<RhinoObject>
{
  readonly List<RhinoObject> _objects = new();
  readonly Dictionary<Guid, RhinoObject> _deleted = new();

  internal ObjectTable(RhinoDoc doc) => Document = doc;

  public RhinoDoc Document { get; }
  public int Count => _objects.Count;

  /// <summary>
  /// Adds a copy of the geometry. An unused ObjectId in the attributes is kept as the object's id;
  /// invalid geometry is refused with Guid.Empty.
  /// </summary>
  public Guid Add(GeometryBase geometry, ObjectAttributes? attributes)
  {
    if (geometry == null || !geometry.IsValid) return Guid.Empty;
    var attrs = attributes?.Duplicate() ?? new ObjectAttributes { LayerIndex = Document.Layers.CurrentLayer.Index };
    if (attrs.ObjectId == Guid.Empty || FindId(attrs.ObjectId) != null) attrs.ObjectId = Guid.NewGuid();
    var obj = new RhinoObject(Document, geometry.Duplicate(), attrs);
    _objects.Add(obj);
    Document.OnAdd(obj);
    return obj.Id;
  }

  public Guid AddMesh(Mesh mesh, ObjectAttributes? attributes) => Add(mesh, attributes);

  public RhinoObject? FindId(Guid id) => _objects.FirstOrDefault(o => o.Id == id);

  public RhinoObject[] FindByLayer(Layer layer) => _objects.Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();

  /// <summary>
  /// includeLights and includeGrips are ignored in this stub; in RhinoCommon they decide whether
  /// selected lights and grips are included.
  /// </summary>
  public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => _objects.Where(o => o.IsSelected).ToList();

  public bool Delete(Guid objectId, bool quiet)
  {
    if (FindId(objectId) is not { } obj) return false;
    _objects.Remove(obj);
    _deleted[obj.Id] = obj;
    Document.OnDelete(obj);
    return true;
  }

  public int Delete(IEnumerable<Guid> objectIds, bool quiet) => objectIds.ToList().Count(id => Delete(id, quiet));

  public bool Undelete(Guid objectId)
  {
    if (!_deleted.Remove(objectId, out var obj)) return false;
    _objects.Add(obj);
    Document.OnUndelete(obj);
    return true;
  }

  /// <summary>Replaces an object's geometry, keeping its id and attributes.</summary>
  public bool Replace(Guid objectId, GeometryBase geometry)
  {
    int i = _objects.FindIndex(o => o.Id == objectId);
    if (i < 0 || geometry == null || !geometry.IsValid) return false;
    var old = _objects[i];
    _objects[i] = new RhinoObject(Document, geometry.Duplicate(), old.Attributes);
    Document.OnReplace(old, _objects[i]);
    return true;
  }

  public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
  {
    if (FindId(objectId) is not { } obj) return false;
    obj.Attributes = newAttributes.Duplicate();
    obj.Attributes.ObjectId = objectId;
    Document.OnModifyAttributes(obj);
    return true;
  }

  public IEnumerator<RhinoObject> GetEnumerator() => _objects.ToList().GetEnumerator();
  IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class ViewTable
{
  readonly List<RhinoView> _views;

  internal ViewTable(RhinoDoc doc)
  {
    Document = doc;
    _views = [new RhinoView(doc)];
  }

  public RhinoDoc Document { get; }
  /// <summary>
  /// This is always the single view made in the constructor; RhinoCommon returns whichever view is
  /// active, or null when the document has none.
  /// </summary>
  public RhinoView ActiveView => _views[0];

  /// <summary>Redraws every view, which runs the enabled display conduits.</summary>
  public void Redraw()
  {
    foreach (var view in _views) view.Redraw();
  }
}

public sealed class StringTable
{
  internal readonly Dictionary<string, string> Values = new();

  public string? GetValue(string key) => Values.TryGetValue(key, out var value) ? value : null;

  public string? SetString(string key, string value)
  {
    var previous = GetValue(key);
    Values[key] = value;
    return previous;
  }
}
