/*
 * Unit tests of the plug-in's helpers and models that need neither the server nor a session, so
 * the class is not in the Plugin collection, though some tests create headless Rhino documents.
 * Each test builds small inputs inline, such as JSON feedback strings or fake directory listings,
 * and asserts exact results. A private conduit subclass reads FeedbackConduit's private
 * _offenseLines field by reflection to see what SetFeedbackData parsed.
 */
using System.ComponentModel;
using System.Net;
using System.Text.Json;
using FennoNex.Geometry;
using FennoNex.Services.Authentication;
using FennoNex.Services.GeometryCheck;
using FennoNex.Services.TrebleApp;
using FennoNex.Utilities;
using Rhino;
using Rhino.Geometry;

namespace FennoNex.Tests;

/// <summary>The rules the jobs rest on, in the plug-in's helpers and models.</summary>
public class RuleTests
{
  [Fact]
  public void PackageCleanupRemovesOnlyVersionsBelowTheHighestOtherThanTheCurrent()
  {
    // With 2.0.0-beta as the highest, 1.2.0 and 0.9.0 are stale: the current 1.0.0 is kept, notes
    // is not a version, the repeated 1.2.0 is listed once, and the throwing delete of 0.9.0 goes
    // to onError instead of the removed list.
    var current = "/home/u/.config/McNeel/packages/8.0/FennoNex/1.0.0";
    var siblings = new[] { "1.0.0", "1.2.0", "2.0.0-beta", "0.9.0", "notes", "1.2.0" }.Select(n => "/home/u/.config/McNeel/packages/8.0/FennoNex/" + n);
    var deleted = new List<string>();
    var failed = new List<string>();
    var removed = PluginPackageCleanup.RemoveStaleVersionDirectories(current, _ => siblings,
      dir => { if (dir.EndsWith("0.9.0")) throw new IOException("in use"); deleted.Add(dir); }, onError: (dir, _) => failed.Add(dir));
    Assert.Equal(["/home/u/.config/McNeel/packages/8.0/FennoNex/1.2.0"], removed);
    Assert.Equal(["/home/u/.config/McNeel/packages/8.0/FennoNex/0.9.0"], failed);
    // A current path outside a Rhino packages folder removes nothing.
    Assert.Empty(PluginPackageCleanup.RemoveStaleVersionDirectories("/opt/FennoNex/1.0.0", _ => siblings, deleted.Add));
    Assert.False(PluginPackageCleanup.IsRhinoPackageVersionDirectory("/packages/8/FennoNex/1.0.0"));
  }

  static GeometryCheckFeedbackDto Feedback(string json) => JsonSerializer.Deserialize<GeometryCheckFeedbackDto>(json)!;

  [Fact]
  public void FeedbackItemsHideEdgeHintsOnceTheMeshIsNotWatertight()
  {
    // With not_watertight among the errors, the small_edges warning adds no item, leaving GW for
    // the naked edges and SG.
    var open = Feedback("""{"errors":["not_watertight"],"warnings":["small_edges"],"naked_edges":[[[0,0,0],[1,0,0]]],"small_tetrahedrons":[[[0,0,0],[1,0,0],[0,1,0],[0,0,1]]]}""");
    Assert.Equal(["GW", "SG"], open.BuildFeedbackItems().Select(i => i.Code));
    var gw = open.BuildFeedbackItems()[0];
    Assert.Equal((FeedbackQueryType.NakedEdges, FeedbackShape.Line), (gw.QueryType, gw.Shape));
    Assert.Equal("Geometry check completed with warnings.", open.Summary);

    // A watertight result keeps the edge hints, ordered EX, IE, SE, and the first has the Poly
    // shape.
    var closed = Feedback("""{"errors":[],"warnings":["small_edges","exclusions"],"isolated_edges":[[[0,0,0],[1,0,0]]],"excluded_faces":[]}""");
    Assert.Equal(["EX", "IE", "SE"], closed.BuildFeedbackItems().Select(i => i.Code));
    Assert.Equal(FeedbackShape.Poly, closed.BuildFeedbackItems()[0].Shape);

    // invalid_geometry without details gives the fallback message shown below.
    var failed = Feedback("""{"errors":["disk_full","invalid_geometry"],"isolated_edges":[[[0,0,0],[1,0,0]]]}""");
    Assert.Equal(["ER", "IG"], failed.BuildFeedbackItems().Select(i => i.Code));
    Assert.True(failed.IsInvalidGeometry);
    Assert.Equal("The geometry is invalid but no additional details were returned.", failed.InvalidGeometryMessage);
  }

  [Fact]
  public void ApiExceptionMessageComesFromTheBodyWhenItHasOne()
  {
    // Keys are tried in the order message, Message, title; a body without them gives null, plain
    // text is used as is, and a 501-character or blank body gives null.
    string? Message(string? body) => new TrebleApiException(HttpStatusCode.BadRequest, body).GetMessage();
    Assert.Equal("first", Message("""{"message":"first","Message":"second","title":"third"}"""));
    Assert.Equal("second", Message("""{"Message":"second","title":"third"}"""));
    Assert.Equal("third", Message("""{"title":"third"}"""));
    Assert.Null(Message("""{"detail":"none"}"""));
    Assert.Equal("Bad gateway", Message("Bad gateway"));
    Assert.Null(Message(new string('x', 501)));
    Assert.Null(Message(" "));
  }

  [Fact]
  public void ModelBaseViewLabelsTheSourceApplication()
  {
    // A WebClient| prefix and surrounding spaces are stripped and case is ignored; an empty
    // remainder or null gives Unknown.
    string? Source(string? application) => ModelBaseView.FromBase(new ModelBaseDto(), new ModelDto { Application = application }).Source;
    Assert.Equal("VR", Source("WebClient| vr "));
    Assert.Equal("Unknown", Source("WebClient|"));
    Assert.Equal("Unknown", Source(null));
    Assert.Equal("SketchUp", Source("SKETCHUP"));
    Assert.Equal("Archicad", Source("archicad"));
    // The third argument becomes Url, and spacepicker is shown as Space Picker in both labels.
    var view = ModelBaseView.FromBase(new ModelBaseDto { Name = "Base" }, new ModelDto { Id = Guid.NewGuid(), Application = "spacepicker" }, "thumb");
    Assert.Equal(("Space Picker", "Space Picker", "thumb"), (view.Source, view.ApplicationLabel, view.Url));
  }

  /// <summary>
  /// Offenses are kept as raw JsonElements, the form they take after deserializing feedback.
  /// </summary>
  static FeedbackItem Item(FeedbackShape shape, string json) =>
    new("X", "t", "t", "d", "error", FeedbackQueryType.None, shape, JsonSerializer.Deserialize<List<JsonElement>>(json)!.Cast<object>().ToList());

  [Fact]
  public void ConduitParsesOffensesIntoTheirShapes()
  {
    var conduit = new TestConduit();
    // A four-point Plane offense gives 6 lines and a three-point one gives 2.
    conduit.SetFeedbackData(Item(FeedbackShape.Plane, "[[[0,0,0],[1,0,0],[0,1,0],[0,0,1]], [[0,0,0],[1,0,0],[0,1,0]]]"));
    Assert.Equal([6, 2], conduit.Lines.Select(l => l.Count));
    // A four-point Poly gives 4 lines; the malformed second and third offenses give 2 and 0
    // instead of throwing.
    conduit.SetFeedbackData(Item(FeedbackShape.Poly, """[[[0,0,0],[1,0,0],[1,1,0],[0,1,0]], [[0,0,0],["x",1,0,0]], [[1,2]]]"""));
    Assert.Equal([4, 2, 0], conduit.Lines.Select(l => l.Count));
    // A Line offense uses only its first two points, so the third is ignored.
    conduit.SetFeedbackData(Item(FeedbackShape.Line, "[[[0,0,0],[1,0,0],[5,5,5]]]"));
    Assert.Equal(new Point3d(1, 0, 0), conduit.Lines[0].Single().To);
  }

  [Fact]
  public void ConduitBoxesAreScaledAndMissingOffensesGiveUnset()
  {
    var item = Item(FeedbackShape.Line, "[[[0,0,0],[1,2,3]], [[-1,0,0],[0,0,0]]]");
    // Scale 1000 multiplies both corners, so (1,2,3) becomes (1000,2000,3000).
    var box = FeedbackConduit.GetOffenseBoundingBox(item, 0, 1000);
    Assert.Equal((new Point3d(0, 0, 0), new Point3d(1000, 2000, 3000)), (box.Min, box.Max));
    // GetBoundingBox spans every offense, so min X is -1, taken from the second.
    Assert.Equal(-1, FeedbackConduit.GetBoundingBox(item).Min.X);
    // Indexes 2 and -1 are out of range and give an invalid box rather than throwing.
    Assert.False(FeedbackConduit.GetOffenseBoundingBox(item, 2).IsValid);
    Assert.False(FeedbackConduit.GetOffenseBoundingBox(item, -1).IsValid);
  }

  [Fact]
  public void ConduitOrdersOffensesByProximityFromTheLowestCorner()
  {
    // An offense whose points cannot be read sorts after all the valid ones.
    var item = Item(FeedbackShape.Line, "[[[3,3,0],[3,3,0]], [[0,0,5],[0,0,5]], [[\"bad\"]], [[0,1,5],[0,1,5]], [[4,3,0],[4,3,0]]]");
    FeedbackConduit.SortOffensesByProximity(item);
    Assert.Equal(["[[0,0,5],[0,0,5]]", "[[0,1,5],[0,1,5]]", "[[3,3,0],[3,3,0]]", "[[4,3,0],[4,3,0]]", "[[\"bad\"]]"],
      item.GeometryData!.Select(o => ((JsonElement)o).GetRawText()));
  }

  /// <summary>
  /// Reads the base class's private _offenseLines by name, so renaming that field makes these tests
  /// fail at run time rather than at build.
  /// </summary>
  sealed class TestConduit : FeedbackConduit
  {
    public List<List<Line>> Lines => (List<List<Line>>)typeof(FeedbackConduit)
      .GetField("_offenseLines", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(this)!;
  }

  [Fact]
  public void TokenStoreValidityAndCache()
  {
    // An expired access token is invalid, and with no refresh token the refresh check fails too; a
    // store with no expiry at all is also invalid.
    var store = new AuthTokenStore { AccessToken = "a", AccessTokenExpiry = DateTimeOffset.UtcNow.AddMinutes(-1) };
    Assert.False(store.IsAccessTokenValid());
    Assert.False(store.IsRefreshTokenValid());
    store.AccessTokenExpiry = DateTimeOffset.UtcNow.AddMinutes(1);
    store.RefreshToken = "r";
    Assert.True(store.IsAccessTokenValid() && store.IsRefreshTokenValid());
    Assert.False(new AuthTokenStore { AccessToken = "a" }.IsAccessTokenValid());

    // A JSON round trip keeps Version "1.0", the refresh token and the expiry to the second.
    var read = AuthTokenStore.FromJson(store.ToJson())!;
    Assert.Equal(("1.0", "r", store.AccessTokenExpiry!.Value.ToUnixTimeSeconds()), (read.Version, read.RefreshToken, read.AccessTokenExpiry!.Value.ToUnixTimeSeconds()));

    // JwtTokenInfo reads the expiry claim of this unsigned token back as the same UTC instant.
    var jwt = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().WriteToken(
      new System.IdentityModel.Tokens.Jwt.JwtSecurityToken(expires: new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc)));
    Assert.Equal(new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero), new JwtTokenInfo(jwt).Expiry);
  }

  [Fact]
  public void VerifyLayerPathCreatesMissingLevelsOnlyWhenAsked()
  {
    var doc = RhinoDoc.CreateHeadless(null);
    // Without createIfMissing the lookup fails with index -1 and adds no layer.
    Assert.False(RhinoUtil.VerifyLayerPath(doc, "Treble::Errors", out var index, out _, createIfMissing: false));
    Assert.Equal((-1, 0), (index, doc.Layers.Count));

    // The single-colon form resolves to the same double-colon full path; the new layer is red and
    // a second lookup returns the same index.
    Assert.True(RhinoUtil.VerifyLayerPath(doc, "Treble:Errors", out index, out _));
    Assert.Equal(("Treble::Errors", System.Drawing.Color.Red.ToArgb()), (doc.Layers[index].FullPath, doc.Layers[index].Color.ToArgb()));
    Assert.True(RhinoUtil.VerifyLayerPath(doc, "Treble::Errors", out var again, out _));
    Assert.Equal(index, again);
    // colorOverride sets the colour, and the count of 3 is the root plus the two child layers.
    RhinoUtil.VerifyLayerPath(doc, "Treble::Debug", out index, out _, colorOverride: System.Drawing.Color.Blue);
    Assert.Equal(System.Drawing.Color.Blue.ToArgb(), doc.Layers[index].Color.ToArgb());
    Assert.Equal(3, doc.Layers.Count);
  }

  [Fact]
  public void DocumentModelIdIsStoredOnTheTrebleRootLayer()
  {
    // A document with an unrelated layer has no plug-in user data; setting the model id creates
    // the root layer and stores the id there.
    var doc = RhinoDoc.CreateHeadless(null);
    doc.Layers.Add(new Rhino.DocObjects.Layer { Name = "Walls" });
    Assert.Null(RhinoUtil.GetTrebleUserData(doc));
    var id = Guid.NewGuid();
    RhinoUtil.SetDocumentModelId(doc, id);
    Assert.True(doc.Layers.FindByFullPath(TreblePaths.TrebleRoot, -1) >= 0);
    Assert.Equal(id, RhinoUtil.GetDocumentModelId(doc));
  }

  [Fact]
  public void UnitsConvertAndMapToUnitsNetNames()
  {
    // 1500 mm is 1.5 m and 1 ft is 0.3048 m; custom units throw.
    Assert.Equal(1.5, UnitConverter.Convert(1500, UnitSystem.Millimeters, UnitSystem.Meters), 9);
    Assert.Equal(0.3048, UnitConverter.Convert(1, UnitSystem.Feet, UnitSystem.Meters), 9);
    Assert.ThrowsAny<Exception>(() => UnitConverter.Convert(1, UnitSystem.CustomUnits, UnitSystem.Meters));

    // Every length unit except the five excluded maps to a name that UnitsNet's LengthUnit can
    // parse; Microns maps to Micrometer, None throws InvalidOperationException and Gigameters
    // throws NotSupportedException.
    foreach (var unit in Enum.GetValues<TrebleLengthUnit>().Except([TrebleLengthUnit.None, TrebleLengthUnit.Unset, TrebleLengthUnit.CustomUnits, TrebleLengthUnit.Gigameters, TrebleLengthUnit.Megameters]))
      Assert.True(Enum.TryParse<UnitsNet.Units.LengthUnit>(LengthUnitMapping.ToLengthUnitName(unit), out _), unit.ToString());
    Assert.Equal("Micrometer", LengthUnitMapping.ToLengthUnitName(TrebleLengthUnit.Microns));
    Assert.Throws<InvalidOperationException>(() => LengthUnitMapping.ToLengthUnitName(TrebleLengthUnit.None));
    Assert.Throws<NotSupportedException>(() => LengthUnitMapping.ToLengthUnitName(TrebleLengthUnit.Gigameters));
  }

  enum Quality
  {
    [Description("Best there is")] HIGH_QUALITY,
    LOW_QUALITY
  }

  [Fact]
  public void SmallHelpersFormatAndClamp()
  {
    // A Description attribute wins; without one, LOW_QUALITY becomes "Low Quality". A non-enum
    // type throws.
    Assert.Equal(["Best there is", "Low Quality"], EnumHelper.GetAllValuesAndDescriptions(typeof(Quality)).Select(v => v.Description));
    Assert.Throws<ArgumentException>(() => EnumHelper.GetAllValuesAndDescriptions(typeof(string)));
    // Percent caps at 100 when done exceeds total and is 0 for a zero total; 1572864 bytes is 1.5
    // × 1048576, shown as 1.50 MB.
    Assert.Equal(100, UploadProgressCalculator.CalculatePercent(1500, 1000));
    Assert.Equal(0, UploadProgressCalculator.CalculatePercent(5, 0));
    Assert.Equal("1.50 / 2.00 MB", UploadProgressCalculator.FormatProgressText(1572864, 2097152));
    Assert.Equal(50, ConverterLogic.CalculateProgressWidth(150, 50));
    // Level names are case-sensitive: "Error" gets the same colour as "info", not the red of 220
    // given to "error".
    Assert.Equal((byte)220, ConverterLogic.FeedbackLevelToColor("error").R);
    Assert.Equal(ConverterLogic.FeedbackLevelToColor("info"), ConverterLogic.FeedbackLevelToColor("Error"));
    // A null time prints as dashes and a target in the past as zero.
    Assert.Equal("--:--:--", Formatting.FormatTimeSince(null));
    Assert.Equal("00:00:00", Formatting.FormatTimeUntil(DateTime.UtcNow.AddHours(-1)));
    // The name is the last path segment, URL-decoded, with the query dropped even when it contains
    // a slash.
    Assert.Equal("my model.yak", UrlUtil.GetFileNameFromUrl("http://host/files/12/my%20model.yak?sig=a/b"));
  }

  [Fact]
  public void FileOperationsZipUnzipAndDeleteQuietly()
  {
    var folder = FileOperations.GetTempFolder();
    var file = Path.Combine(folder, "a.txt");
    File.WriteAllText(file, "content");
    FileOperations.CreateZipFile(new FileInfo(file), Path.Combine(folder, "a.zip"));
    FileOperations.UnzipFile(Path.Combine(folder, "a.zip"), Path.Combine(folder, "out"));
    Assert.Equal("content", File.ReadAllText(Path.Combine(folder, "out", "a.txt")));
    FileOperations.DeleteFolder(folder);
    // Deleting the already removed folder a second time must not throw.
    FileOperations.DeleteFolder(folder);
    Assert.False(Directory.Exists(folder));
  }
}
