// Stand-in server: the geometry check. It opens the uploaded .3dm with the Rhino stand-in, counts the
// mesh faces and finds the naked edges (used by one face only), in metres.
using System.IO.Compression;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace StandInServer;

public static class GeometryChecker
{
  /// <summary>Checks a zip holding one .3dm (or a bare .3dm); stores the feedback and the processed mesh.</summary>
  public static CheckOutcome Run(Store store, StoredFile input)
  {
    var folder = Directory.CreateTempSubdirectory("stand-in-check-").FullName;
    try
    {
      var path = Path.Combine(folder, "input.3dm");
      try
      {
        using var zip = new ZipArchive(new MemoryStream(input.Bytes));
        var entry = zip.Entries.FirstOrDefault(e => e.Name.EndsWith(".3dm", StringComparison.OrdinalIgnoreCase))
          ?? throw new InvalidDataException("The upload holds no .3dm file.");
        entry.ExtractToFile(path);
      }
      catch (InvalidDataException) when (!input.Bytes.AsSpan().StartsWith("PK"u8))
      {
        File.WriteAllBytes(path, input.Bytes);
      }

      using var doc = RhinoDoc.OpenHeadless(path) ?? throw new InvalidDataException("The file is not a model this service can read.");
      double toMeters = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
      var combined = new Mesh();
      foreach (var obj in doc.Objects)
        if (obj.Geometry is Mesh mesh) combined.Append(mesh);

      var errors = new List<string>();
      var nakedEdges = NakedEdges(combined).Select(e => new[] { Scaled(e.From, toMeters), Scaled(e.To, toMeters) }).ToList();
      if (combined.Faces.Count == 0) errors.Add("empty");
      else if (nakedEdges.Count > 0) errors.Add("not_watertight");

      var feedback = new Dictionary<string, object>
      {
        ["errors"] = errors,
        ["warnings"] = new List<string>(),
        ["face_count"] = combined.Faces.Count,
        ["naked_edges"] = nakedEdges,
      };
      long? meshUploadId = combined.Faces.Count > 0 ? StoreMesh(store, input.UserId, combined, doc.ModelUnitSystem, folder) : null;
      return new CheckOutcome(StoreFeedback(store, input.UserId, feedback), meshUploadId);
    }
    catch (Exception e) when (e is InvalidDataException or IOException or JsonException)
    {
      var feedback = new Dictionary<string, object>
      {
        ["errors"] = new List<string> { "invalid_geometry" },
        ["warnings"] = new List<string>(),
        ["user_message"] = e.Message,
      };
      return new CheckOutcome(StoreFeedback(store, input.UserId, feedback), null);
    }
    finally
    {
      Directory.Delete(folder, true);
    }
  }

  static double[] Scaled(Point3d p, double factor) => [p.X * factor, p.Y * factor, p.Z * factor];

  /// <summary>Edges used by exactly one face; vertices at the same place count as one.</summary>
  static List<Line> NakedEdges(Mesh mesh)
  {
    string Key(Point3d p) => $"{Math.Round(p.X, 9)}|{Math.Round(p.Y, 9)}|{Math.Round(p.Z, 9)}";
    var uses = new Dictionary<(string, string), (int Count, Line Edge)>();
    foreach (var face in mesh.Faces)
    {
      int[] corners = face.IsQuad ? [face.A, face.B, face.C, face.D] : [face.A, face.B, face.C];
      for (int i = 0; i < corners.Length; i++)
      {
        Point3d a = mesh.Vertices[corners[i]], b = mesh.Vertices[corners[(i + 1) % corners.Length]];
        var (ka, kb) = (Key(a), Key(b));
        var key = string.CompareOrdinal(ka, kb) < 0 ? (ka, kb) : (kb, ka);
        uses[key] = uses.TryGetValue(key, out var u) ? (u.Count + 1, u.Edge) : (1, new Line(a, b));
      }
    }
    return uses.Values.Where(u => u.Count == 1).Select(u => u.Edge).ToList();
  }

  static long StoreFeedback(Store store, string userId, Dictionary<string, object> feedback) =>
    store.AddFile("feedback.json", userId, JsonSerializer.SerializeToUtf8Bytes(feedback)).Id;

  /// <summary>The processed model: the joined mesh on the Geometry layer, zipped as the plug-in uploads models.</summary>
  static long StoreMesh(Store store, string userId, Mesh mesh, UnitSystem units, string folder)
  {
    using var doc = RhinoDoc.CreateHeadless(null);
    doc.ModelUnitSystem = units;
    int root = doc.Layers.Add(new Layer { Name = "Treble" });
    int geometry = doc.Layers.Add(new Layer { Name = "Geometry", ParentLayerId = doc.Layers[root].Id });
    doc.Objects.AddMesh(mesh, new ObjectAttributes { LayerIndex = geometry });
    var path = Path.Combine(folder, "mesh.3dm");
    doc.SaveAs(path);
    var zipPath = Path.Combine(folder, "mesh.zip");
    using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
      zip.CreateEntryFromFile(path, "mesh.3dm");
    return store.AddFile("mesh.zip", userId, File.ReadAllBytes(zipPath)).Id;
  }
}
