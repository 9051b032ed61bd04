/*
 * Checks two service clients: a binary store upload reports byte progress and turns a failed HTTP
 * answer into a TrebleApiException that carries the status code, and the geometry check service
 * passes on a failed task's user error message. The upload test first needs a signed-in session
 * from SignedInViewModel before it takes services from Host.
 */
using System.Net;
using FennoNex.Services.Authentication;
using FennoNex.Services.BinaryStore;
using FennoNex.Services.GeometryCheck;
using FennoNex.Services.TrebleApp;
using Microsoft.Extensions.Logging.Abstractions;
using static FennoNex.Tests.Helpers;

namespace FennoNex.Tests;

/// <summary>The service clients' rules against the stand-in server.</summary>
[Collection("Plugin")]
public class ServiceTests
{
  /// <summary>
  /// Collects every progress pair so the test can count the reports and inspect the last one.
  /// </summary>
  sealed class Reports(List<(long, long)> list) : IProgress<(long, long)>
  {
    public void Report((long, long) value) => list.Add(value);
  }

  [Fact]
  public async Task UploadReportsProgressAndAFailedUploadThrowsWithTheBody()
  {
    await SignedInViewModel();
    var file = Path.GetTempFileName();
    // The file holds 3 * 1024 * 1024 + 5 = 3145733 zero bytes, and both values of the last
    // progress report must equal that length.
    File.WriteAllBytes(file, new byte[3 * 1024 * 1024 + 5]);
    var reports = new List<(long, long)>();
    var upload = await Host.GetService<IBinaryStoreApi>().UploadFileForUserAsync("user", "big.bin", file, new Reports(reports));
    Assert.True(long.TryParse(upload!.id, out _));
    Assert.True(reports.Count > 1);
    Assert.Equal((3L * 1024 * 1024 + 5, 3L * 1024 * 1024 + 5), reports[^1]);

    // Pointing the client at a path under "/missing" makes the upload fail, and the error must
    // reach the caller with StatusCode NotFound.
    var wrongStore = new BinaryStoreApi(PluginFixture.ServerUrl + "/missing", Host.GetService<IAuthenticationService>(), "1.0.0");
    var error = await Assert.ThrowsAsync<TrebleApiException>(() => wrongStore.UploadFileForUserAsync("user", "big.bin", file));
    Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
  }

  [Fact]
  public async Task FailedCheckGivesTheUsersErrorMessage()
  {
    var (api, fake) = Fake<ITrebleAppApi>.Create();
    var id = Guid.NewGuid();
    // Start hands back a task id, and polling that id returns Status "Error", so RunAsync must
    // report the UserErrorMessage with no mesh upload id and no feedback.
    fake.Handlers["StartGeometryCheckAsync"] = _ => Task.FromResult<GeometryCheckTaskDto?>(new GeometryCheckTaskDto { Id = id });
    fake.Handlers["GetGeometryCheckTaskAsync"] = _ => Task.FromResult<GeometryCheckTaskDto?>(new GeometryCheckTaskDto
    {
      Id = id,
      Task = new SolveTaskDto { Status = "Error", UserErrorMessage = "The model is too large." }
    });
    var result = await new GeometryCheckService(api, NullLogger<GeometryCheckService>.Instance).RunAsync(1, null, CancellationToken.None);
    Assert.Equal((null, "The model is too large.", null), (result!.MeshUploadId, result.ErrorMessage, result.Feedback));
  }
}
