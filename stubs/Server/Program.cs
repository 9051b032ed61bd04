// Stand-in server for the plug-in's remote services, which can't be had here: the service API
// (projects, spaces, models, users, issue reports, plug-in versions, geometry check), the binary
// store with its downloads, the sign-in service, and the web editor's page. It answers on the
// loopback port of its settings (or --urls), keeps its data in memory and prints each request.
using System.Net;
using System.Text;
using StandInServer;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<Store>();
builder.Services.AddSingleton<SignIn>();
var app = builder.Build();
var store = app.Services.GetRequiredService<Store>();
var signIn = app.Services.GetRequiredService<SignIn>();
var config = app.Configuration;
string Base(HttpContext c) => SignIn.Authority(c);
string DownloadUrl(HttpContext c, StoredFile f) => $"{Base(c)}/files/{f.Id}/{Uri.EscapeDataString(f.FileName)}";
string? UserOf(HttpContext c) => c.Items["sub"] as string;

var latestVersion = config["Plugin:LatestVersion"] ?? "1.0.0";
var package = store.AddFile($"fennonex-{latestVersion}.yak", "", Encoding.UTF8.GetBytes($"FennoNex plug-in package {latestVersion}"));

// One line per request; /api needs a bearer token from the sign-in service, except the plug-in calls.
app.Use(async (context, next) =>
{
  var path = context.Request.Path.Value ?? "";
  if (path.StartsWith("/api/") && !path.StartsWith("/api/Plugin/"))
  {
    var sub = signIn.Validate(context.Request.Headers.Authorization);
    if (sub is null)
      context.Response.StatusCode = 401;
    else
      context.Items["sub"] = sub;
  }
  if (context.Response.StatusCode != 401) await next();
  Console.WriteLine($"{context.Request.Method} {path}{context.Request.QueryString} -> {context.Response.StatusCode}");
});

// Sign-in service
app.MapGet("/.well-known/openid-configuration", (HttpContext c) => signIn.Discovery(c));
// The key list is empty because tokens are signed with a private HMAC key, so clients cannot
// verify signatures from it; Auth0 publishes its RS256 public keys here.
app.MapGet("/.well-known/jwks.json", () => Results.Json(new { keys = Array.Empty<object>() }));
app.MapGet("/authorize", (HttpRequest r) => signIn.Authorize(r));
app.MapPost("/oauth/token", (HttpRequest r) => signIn.Token(r));
app.MapGet("/v2/logout", (HttpRequest r) => signIn.Logout(r));

// Projects and spaces
app.MapGet("/api/v2/Project/GetProjects", () => store.Projects.Values.OrderBy(p => p.CreatedAt).Select(WithSpaces));
app.MapGet("/api/v2/Project/GetProjectById", (string id) =>
  store.Projects.TryGetValue(id, out var p) ? Results.Json(WithSpaces(p)) : Results.NotFound());
app.MapPost("/api/v2/Project/CreateProject", (ProjectRequest body, HttpContext c) =>
{
  var project = new Project(Guid.NewGuid().ToString(), body.Name, body.Description, DateTime.UtcNow, UserOf(c));
  store.Projects[project.Id] = project;
  return WithSpaces(project);
});
app.MapGet("/api/Space/GetSpacesByProjectId", (string projectId) => store.Spaces.Values.Where(s => s.ProjectId == projectId));
app.MapGet("/api/Space/GetSpaceById", (Guid spaceId) =>
  store.Spaces.TryGetValue(spaceId, out var s) ? Results.Json(s) : Results.NotFound());
app.MapPost("/api/Space/CreateSpace", (SpaceRequest body) =>
{
  if (!store.Projects.ContainsKey(body.ProjectId)) return Results.BadRequest(new { message = "Unknown project" });
  var space = new Space(Guid.NewGuid(), body.Name, body.Description, body.Tag, body.ProjectId);
  store.Spaces[space.Id] = space;
  return Results.Json(space);
});

// Model bases and models. CreateModelBase takes the space's id as its projectId, as the plug-in sends it.
app.MapGet("/api/Model/GetModelBases", (Guid spaceId) => store.ModelBases.Values.Where(b => b.SpaceId == spaceId));
app.MapGet("/api/Model/GetModelBaseById", (Guid modelBaseId) =>
  store.ModelBases.TryGetValue(modelBaseId, out var b) ? Results.Json(b) : Results.NotFound());
app.MapPost("/api/Model/CreateModelBase", (Guid projectId, string modelName) =>
{
  if (!store.Spaces.TryGetValue(projectId, out var space)) return Results.BadRequest(new { message = "Unknown space" });
  var modelBase = new ModelBase(Guid.NewGuid(), modelName, Guid.Parse(space.ProjectId), space.Id, DateTimeOffset.UtcNow);
  store.ModelBases[modelBase.Id] = modelBase;
  return Results.Json(modelBase);
});
app.MapDelete("/api/Model/DeleteModelBase", (Guid modelBaseId) =>
{
  foreach (var m in store.Models.Values.Where(m => m.ModelBaseId == modelBaseId)) store.Models.TryRemove(m.Id, out _);
  return store.ModelBases.TryRemove(modelBaseId, out _) ? Results.Ok() : Results.NotFound();
});
app.MapGet("/api/Model/GetModelsByBaseId", (Guid modelBaseId) => store.Models.Values.Where(m => m.ModelBaseId == modelBaseId));
app.MapGet("/api/Model/GetModel", (Guid modelId) =>
  store.Models.TryGetValue(modelId, out var m) ? Results.Json(m) : Results.NotFound());
app.MapPost("/api/v2/Model/CreateModel", (CreateModelRequest body) =>
{
  if (!store.ModelBases.ContainsKey(body.ModelBaseId)) return Results.BadRequest(new { message = "Unknown model base" });
  if (!store.Files.ContainsKey(body.ModelUploadId)) return Results.BadRequest(new { message = "Unknown model upload" });
  var model = new Model(Guid.NewGuid(), body.ModelName, body.ModelBaseId, DateTimeOffset.UtcNow, body.SourceModelSha256,
    body.SourceModelUploadId, body.ModelUploadId, body.Application, body.ThumbnailUploadId, body.ModelSha256,
    body.ExternalIds, body.ApplicationVersion, body.ApplicationPluginVersion);
  store.Models[model.Id] = model;
  return Results.Json(model);
});
app.MapPost("/api/Model/GetThumbnailsForModelBases", (List<Guid> modelBaseIds, HttpContext c) =>
  modelBaseIds.Distinct()
    .Select(id => (id, latest: store.Models.Values.Where(m => m.ModelBaseId == id).MaxBy(m => m.CreationTime)))
    .Where(x => x.latest?.ThumbnailUploadId is long t && store.Files.ContainsKey(t))
    .Select(x => new KeyValuePair<Guid, string>(x.id, DownloadUrl(c, store.Files[x.latest!.ThumbnailUploadId!.Value]))));

// Users and issue reports
app.MapGet("/api/User/GetUserByAuth0Id", (string auth0Id) =>
  store.UsersByAuth0Id.TryGetValue(auth0Id, out var u) ? Results.Json(u) : Results.NotFound(new { message = "User not found" }));
app.MapPost("/api/User/CreateUser", (User body) =>
{
  var user = body with { Id = Guid.NewGuid() };
  return Results.Json(store.UsersByAuth0Id.GetOrAdd(body.Auth0Id ?? "", user));
});
app.MapPost("/api/User/ResendEmailVerification", (HttpContext c) =>
{
  Console.WriteLine($"Verification e-mail sent again for {UserOf(c)}");
  return Results.Ok();
});
app.MapPost("/api/IssueReport/CreateNewIssueReport", (IssueReport body, HttpContext c) =>
{
  Console.WriteLine($"Issue report from {UserOf(c)} ({body.Application}): \"{body.Description}\" error=\"{body.ErrorMessage}\" fileUploadId={body.FileUploadId?.ToString() ?? "none"}");
  return Results.Ok();
});

// Plug-in versions, without sign-in
app.MapPost("/api/Plugin/GetLatestUrl", (HttpContext c) => DownloadUrl(c, package));
app.MapPost("/api/Plugin/GetMinSupportedVersion", () => config["Plugin:MinSupportedVersion"] ?? "1.0.0");

// Binary store and downloads
app.MapPost("/api/Upload/UploadFileForUser", async (string userId, string fileName, HttpContext c) =>
{
  using var buffer = new MemoryStream();
  await c.Request.Body.CopyToAsync(buffer);
  var file = store.AddFile(fileName, userId, buffer.ToArray());
  return Results.Json(new { id = file.Id.ToString() });
});
app.MapGet("/api/Upload/GetDownloadUrl", (long fileUploadId, HttpContext c) =>
  store.Files.TryGetValue(fileUploadId, out var f) ? Results.Json(DownloadUrl(c, f)) : Results.NotFound());
app.MapGet("/files/{id:long}/{name}", (long id) =>
  store.Files.TryGetValue(id, out var f) ? Results.File(f.Bytes, "application/octet-stream", f.FileName) : Results.NotFound());

// Geometry check: the task moves on with each poll until it completes
var pollsToComplete = Math.Max(1, config.GetValue("GeometryCheck:PollsToComplete", 3));
app.MapMethods("/api/GeometryCheck/StartGeometryCheckTask", ["PATCH"], (long fileUploadId, GeometryCheckSettings settings) =>
{
  if (!store.Files.TryGetValue(fileUploadId, out var input)) return Results.NotFound(new { message = "Unknown upload" });
  var run = new CheckRun { Id = Guid.NewGuid(), InputUploadId = fileUploadId, Outcome = GeometryChecker.Run(store, input) };
  store.Checks[run.Id] = run;
  return Results.Json(TaskOf(run));
});
app.MapGet("/api/GeometryCheck/GetGeometryCheckTask", (Guid geometryCheckTaskId) =>
{
  if (!store.Checks.TryGetValue(geometryCheckTaskId, out var run)) return Results.NotFound();
  if (!run.Cancelled) run.Polls++;
  return Results.Json(TaskOf(run));
});
app.MapGet("/api/GeometryCheck/GetGeometryCheckResult", (Guid taskId, HttpContext c) =>
  store.Checks.TryGetValue(taskId, out var run) && Status(run) == "Completed"
    ? Results.Json(new
    {
      id = Guid.NewGuid(),
      taskId,
      meshUploadId = run.Outcome.MeshUploadId?.ToString(),
      feedbackDownloadUrl = DownloadUrl(c, store.Files[run.Outcome.FeedbackUploadId]),
    })
    : Results.NotFound(new { message = "The check has no result" }));
app.MapMethods("/api/GeometryCheck/CancelGeometryCheckTask", ["PATCH"], (Guid geometryCheckTaskId) =>
{
  if (!store.Checks.TryGetValue(geometryCheckTaskId, out var run)) return Results.NotFound();
  run.Cancelled = true;
  return Results.Ok();
});

// The web editor's page for a model
app.MapGet("/editor", (Guid mid) => store.Models.TryGetValue(mid, out var m)
  ? Results.Content($"<html><body><h1>{WebUtility.HtmlEncode(m.Name)}</h1></body></html>", "text/html")
  : Results.NotFound());

app.Run();

object WithSpaces(Project p) => new
{
  p.Id, p.Name, p.Description, p.CreatedAt, p.CreatedBy, p.ProjectId,
  SpacesCount = store.Spaces.Values.Count(s => s.ProjectId == p.Id)
};

string Status(CheckRun run) => run.Cancelled ? "Cancelled" : run.Polls >= pollsToComplete ? "Completed" : run.Polls == 0 ? "Pending" : "InProgress";

GeometryCheckTask TaskOf(CheckRun run)
{
  var status = Status(run);
  var percent = status == "Completed" ? 100.0 : 100.0 * run.Polls / pollsToComplete;
  var message = status switch
  {
    "Pending" => "Geometry check queued...",
    "Completed" => "Geometry check completed.",
    "Cancelled" => "Geometry check cancelled.",
    _ => run.Polls == 1 ? "Reading geometry..." : "Checking watertightness...",
  };
  return new GeometryCheckTask(run.Id, run.InputUploadId.ToString(), run.Outcome.MeshUploadId?.ToString(),
    run.Outcome.FeedbackUploadId.ToString(), DateTimeOffset.UtcNow,
    new SolveTask(run.Id, "GeometryCheck", status, DateTimeOffset.UtcNow, percent, null, null, message));
}

record ProjectRequest(string Name, string? Description);
record SpaceRequest(string Name, string? Description, string? Tag, string ProjectId);
record IssueReport(string? Description, string? ErrorMessage, string? Application, long? FileUploadId);
record GeometryCheckSettings(int BasisOrder, double ElementsPerWavelength, double CrossoverFrequency);
