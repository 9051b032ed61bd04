// Stand-in for Rhino (RhinoCommon): the model file, in a JSON format of the stand-in's own (not
// openNURBS), with its archive of user data.
using System.Drawing;
using System.Text.Json;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;

namespace Rhino.Collections
{
  public class ArchivableDictionary
  {
    internal readonly Dictionary<string, string> Values = new();

    public ArchivableDictionary() { }

    public ArchivableDictionary(int version, string name)
    {
      Version = version;
      Name = name;
    }

    public int Version { get; set; }
    public string Name { get; set; } = "";
    public object this[string key] => Values[key];
    public bool ContainsKey(string key) => Values.ContainsKey(key);
    public bool Set(string key, string val)
    {
      Values[key] = val;
      return true;
    }
  }
}

namespace Rhino.FileIO
{
  public class BinaryArchiveWriter
  {
    internal List<ArchivableDictionary> Dictionaries { get; } = new();
    public void WriteDictionary(ArchivableDictionary dictionary) => Dictionaries.Add(dictionary);
  }

  public class BinaryArchiveReader
  {
    readonly Queue<ArchivableDictionary> _dictionaries;
    internal BinaryArchiveReader(IEnumerable<ArchivableDictionary> dictionaries) => _dictionaries = new(dictionaries);
    public ArchivableDictionary ReadDictionary() => _dictionaries.Count > 0 ? _dictionaries.Dequeue() : new ArchivableDictionary();
  }

  public class FileWriteOptions : IDisposable
  {
    public bool WriteUserData { get; set; }
    public bool SuppressDialogBoxes { get; set; }
    /// <summary>
    /// Dispose does nothing here, while Rhino's FileWriteOptions releases the native options object
    /// it wraps.
    /// </summary>
    public void Dispose() { }
  }

  internal static class ModelFile
  {
    const string Format = "rhino-stand-in 1";

    sealed record DictionaryData(int Version, string Name, Dictionary<string, string> Values);
    sealed record UserDataData(Guid Type, List<DictionaryData> Dictionaries);
    sealed record LayerData(Guid Id, string Name, Guid Parent, int Color, Dictionary<string, string> UserStrings, List<UserDataData> UserData);
    sealed record ObjectData(Guid Id, Guid Layer, string? Name, GeometryRecord Geometry);
    sealed record FileData(string Format, UnitSystem Units, double AbsoluteTolerance, double AngleTolerance,
      Dictionary<string, string> Strings, List<LayerData> Layers, List<ObjectData> Objects);

    public static bool Write(RhinoDoc doc, string path, bool writeUserData)
    {
      try
      {
        var layers = doc.Layers.Where(l => !l.IsDeleted).ToList();
        var data = new FileData(Format, doc.ModelUnitSystem, doc.ModelAbsoluteTolerance, doc.ModelAngleToleranceRadians,
          new(doc.Strings.Values),
          layers.Select(l => new LayerData(l.Id, l.Name, l.ParentLayerId, l.Color.ToArgb(), new(l.UserStrings),
            writeUserData ? l.UserData.Where(u => u.ShouldWrite).Select(WriteUserData).ToList() : [])).ToList(),
          doc.Objects.Where(o => o.Attributes.LayerIndex >= 0 && o.Attributes.LayerIndex < doc.Layers.Count)
            .Select(o => new ObjectData(o.Id, doc.Layers[o.Attributes.LayerIndex].Id, o.Attributes.Name, o.Geometry.ToRecord())).ToList());
        File.WriteAllText(path, JsonSerializer.Serialize(data));
        return true;
      }
      catch (Exception e)
      {
        RhinoApp.WriteLine($"Could not write {path}: {e.Message}");
        return false;
      }
    }

    static UserDataData WriteUserData(UserData userData)
    {
      var writer = new BinaryArchiveWriter();
      userData.WriteTo(writer);
      return new UserDataData(userData.GetType().GUID,
        writer.Dictionaries.Select(d => new DictionaryData(d.Version, d.Name, new(d.Values))).ToList());
    }

    public static bool Read(RhinoDoc doc, string path)
    {
      try
      {
        var data = JsonSerializer.Deserialize<FileData>(File.ReadAllText(path));
        if (data?.Format != Format) return false;
        doc.ModelUnitSystem = data.Units;
        doc.ModelAbsoluteTolerance = data.AbsoluteTolerance;
        doc.ModelAngleToleranceRadians = data.AngleTolerance;
        foreach (var (key, value) in data.Strings) doc.Strings.SetString(key, value);
        foreach (var l in data.Layers)
        {
          var layer = new Layer { Name = l.Name, ParentLayerId = l.Parent, Color = Color.FromArgb(l.Color) };
          layer.Id = l.Id;
          foreach (var (key, value) in l.UserStrings) layer.SetUserString(key, value);
          foreach (var u in l.UserData)
            if (ReadUserData(u) is { } userData) layer.UserData.Add(userData);
          doc.Layers.Add(layer);
        }
        foreach (var o in data.Objects)
        {
          var layer = doc.Layers.FindId(o.Layer);
          doc.Objects.Add(GeometryBase.FromRecord(o.Geometry), new ObjectAttributes { ObjectId = o.Id, LayerIndex = layer?.Index ?? 0, Name = o.Name });
        }
        return true;
      }
      catch (Exception e) when (e is JsonException or IOException or InvalidDataException or NotSupportedException or IndexOutOfRangeException)
      {
        RhinoApp.WriteLine($"Could not read {path}: {e.Message}");
        return false;
      }
    }

    /// <summary>User data is read by the loaded class whose Guid it was written with; unknown data is dropped.</summary>
    static UserData? ReadUserData(UserDataData data)
    {
      var type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(LoadableTypes)
        .FirstOrDefault(t => t is { IsAbstract: false } && t.IsSubclassOf(typeof(UserData)) && t.GUID == data.Type);
      if (type == null) return null;
      var userData = (UserData)Activator.CreateInstance(type)!;
      var reader = new BinaryArchiveReader(data.Dictionaries.Select(d =>
      {
        var dictionary = new ArchivableDictionary(d.Version, d.Name);
        foreach (var (key, value) in d.Values) dictionary.Set(key, value);
        return dictionary;
      }));
      return userData.ReadFrom(reader) ? userData : null;
    }

    static IEnumerable<Type> LoadableTypes(System.Reflection.Assembly assembly)
    {
      try
      {
        return assembly.GetTypes();
      }
      catch (System.Reflection.ReflectionTypeLoadException e)
      {
        return e.Types.OfType<Type>();
      }
    }
  }
}
