/*
 * Tests MainViewModel rules with every service answered by a Fake whose Handlers, keyed by member
 * name, supply the return values. The constructor makes the document report layers, geometry and
 * metadata, and the geometry hash is read from _hash on each call. The tests cover which action
 * the primary button offers, how the dialogs reject missing input, and how late answers for an
 * earlier project selection are ignored. They also cover when geometry changes clear check
 * results, how results are reused for unchanged geometry, and what a session needs before it is
 * authenticated.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Claims;
using FennoNex.Services.Authentication;
using FennoNex.Services.RhinoAbstractions;
using FennoNex.Services.TrebleApp;
using FennoNex.Services.UserContext;
using FennoNex.ViewModel;
using Microsoft.Extensions.Logging.Abstractions;

namespace FennoNex.Tests;

/// <summary>The view model's rules, with its services answered by the test.</summary>
public class ViewModelRuleTests
{
  /// <summary>
  /// Each field pairs the interface handed to the view model with the fake the test configures.
  /// </summary>
  readonly (ITrebleAppApi Service, Fake<ITrebleAppApi> Fake) _api = Fake<ITrebleAppApi>.Create();
  readonly (IRhinoDocumentService Service, Fake<IRhinoDocumentService> Fake) _doc = Fake<IRhinoDocumentService>.Create();
  readonly (IAuthenticationService Service, Fake<IAuthenticationService> Fake) _auth = Fake<IAuthenticationService>.Create();
  readonly (IDialogService Service, Fake<IDialogService> Fake) _dialogs = Fake<IDialogService>.Create();
  readonly UserContext _user = new();
  /// <summary>
  /// The hash handler reads this field at call time, so a test changes the document's geometry hash
  /// just by assigning it.
  /// </summary>
  string? _hash = "h1";

  public ViewModelRuleTests()
  {
    _doc.Fake.Handlers["HasTrebleGeometryObjects"] = _ => true;
    _doc.Fake.Handlers["GetTrebleGeometryHash"] = _ => _hash;
    _doc.Fake.Handlers["GetDocumentModelId"] = _ => null;
    _doc.Fake.Handlers["HasTrebleMetadata"] = _ => true;
    _doc.Fake.Handlers["VerifyTrebleLayers"] = _ => null;
  }

  /// <summary>
  /// Two constructor arguments are null!, so these rules are exercised without those services.
  /// </summary>
  MainViewModel ViewModel() => new(NullLogger<MainViewModel>.Instance, _auth.Service, _api.Service, null!, _user, null!, _doc.Service, _dialogs.Service);

  [Fact]
  public void PrimaryButtonFollowsTheDocumentAndCheckState()
  {
    var vm = ViewModel();
    // The view model's own flags start unset even though the document reports metadata, so a fresh
    // instance offers layer setup.
    Assert.Equal(("Set up layers", vm.CreateTrebleDataCommand, true), (vm.PrimaryButtonText, vm.PrimaryButtonCommand, vm.IsPrimaryButtonEnabled));
    vm.HasTrebleMetadata = true;
    vm.HasTrebleGeometry = false;
    // With metadata but no geometry, the button shows a hint with no command and stays disabled.
    Assert.Equal(("Add geometry", null, false), (vm.PrimaryButtonText, vm.PrimaryButtonCommand, vm.IsPrimaryButtonEnabled));
    vm.HasTrebleGeometry = true;
    Assert.Equal(("Check geometry", vm.CheckGeometryCommand, true), (vm.PrimaryButtonText, vm.PrimaryButtonCommand, vm.IsPrimaryButtonEnabled));
    vm.IsGeometryCheckRunning = true;
    Assert.False(vm.IsPrimaryButtonEnabled);
    Assert.False(vm.ShowPrimaryButton);
    vm.IsGeometryCheckRunning = false;
    vm.HasGeometryCheckResults = true;
    Assert.Equal(("Upload geometry", vm.OpenModelDialogCommand, true), (vm.PrimaryButtonText, vm.PrimaryButtonCommand, vm.IsPrimaryButtonEnabled));
    var modelId = Guid.NewGuid();
    // After upload, the command parameter is the selected model base's LatestModelId, so the web
    // client opens that model.
    vm.SelectedModelBaseView = new ModelBaseView { LatestModelId = modelId };
    vm.IsModelUploaded = true;
    Assert.Equal(("Open in Treble", vm.OpenModelInWebClientCommand, (object?)modelId), (vm.PrimaryButtonText, vm.PrimaryButtonCommand, vm.PrimaryButtonCommandParameter));
  }

  [Fact]
  public async Task DialogsRefuseMissingInput()
  {
    var vm = ViewModel();
    // The name is checked before the space, so once the name is set the error moves on to the
    // missing space.
    await vm.SubmitUploadDialogCommand.ExecuteAsync(null);
    Assert.Equal("Geometry name is required.", vm.UploadDialogError);
    vm.UploadModelName = "Hall";
    await vm.SubmitUploadDialogCommand.ExecuteAsync(null);
    Assert.Equal("Please select a space.", vm.UploadDialogError);
    await vm.SubmitCreateProjectCommand.ExecuteAsync(null);
    Assert.Equal("Project name is required.", vm.CreateProjectError);
    vm.NewSpaceName = "Room";
    // A space name alone is not enough: space creation is refused while no project is selected.
    await vm.SubmitCreateSpaceCommand.ExecuteAsync(null);
    Assert.Equal("No project selected.", vm.CreateSpaceError);
  }

  [Fact]
  public void DialogsKeepTheSpacesOfTheLatestProjectWhenAnEarlierAnswerComesLate()
  {
    var pending = new Dictionary<string, TaskCompletionSource<ICollection<SpaceDto>?>>();
    // Each request stores a fresh TaskCompletionSource under its project id, so the test decides
    // when and in which order each answer arrives.
    _api.Fake.Handlers["GetSpacesByProjectIdAsync"] = a => (pending[(string)a[0]!] = new()).Task;
    _api.Fake.Handlers["GetModelBasesAsync"] = _ => Task.FromResult<ICollection<ModelBaseDto>?>([]);
    _api.Fake.Handlers["GetThumbnailsForModelBasesAsync"] = _ => Task.FromResult<IDictionary<Guid, string>?>(new Dictionary<Guid, string>());
    var vm = ViewModel();
    ICollection<SpaceDto> Spaces(string name) => [new SpaceDto { Id = Guid.NewGuid(), Name = name }];

    vm.UploadDialogSelectedProject = new ProjectDto { Id = "A" };
    vm.UploadDialogSelectedProject = new ProjectDto { Id = "B" };
    // B answers first and A afterwards; the late answer for A must not replace the spaces of the
    // current project B.
    pending["B"].SetResult(Spaces("b"));
    pending["A"].SetResult(Spaces("a"));
    Assert.Equal("b", vm.UploadDialogSelectedSpace!.Name);

    // Selecting again replaces the pending entries, so these completions belong to the fetch
    // dialog's requests.
    vm.FetchDialogSelectedProject = new ProjectDto { Id = "A" };
    vm.FetchDialogSelectedProject = new ProjectDto { Id = "B" };
    pending["B"].SetResult(Spaces("b"));
    // A late failure of the superseded request must leave B's single space in place.
    pending["A"].SetException(new HttpRequestException("late failure"));
    Assert.Equal("b", Assert.Single(vm.FetchDialogSpaces).Name);
  }

  [Fact]
  public void GeometryChangesClearResultsOnlyForAKnownNewHashOfTheCurrentEpoch()
  {
    var vm = ViewModel();
    vm.HasTrebleMetadata = true;
    vm.HasGeometryCheckResults = true;
    vm.SetLastCheckedGeometryHash("h1");

    // An unknown (null) hash is not treated as a change, so the results stay.
    _hash = null;
    vm.OnDocumentGeometryChanged();
    Assert.True(vm.HasGeometryCheckResults);

    _hash = "h2";
    // The epoch is captured before it advances, so this change belongs to an older epoch and is
    // ignored.
    long scheduled = vm.GeometryCheckEpoch;
    vm.AdvanceGeometryCheckEpoch();
    vm.OnDocumentGeometryChanged(scheduled);
    Assert.True(vm.HasGeometryCheckResults);
    // While a check is running, a new hash does not clear the results.
    vm.IsGeometryCheckRunning = true;
    vm.OnDocumentGeometryChanged();
    Assert.True(vm.HasGeometryCheckResults);

    vm.IsGeometryCheckRunning = false;
    // Results are cleared only here: known new hash "h2", current epoch, and no check running.
    vm.OnDocumentGeometryChanged(vm.GeometryCheckEpoch);
    Assert.False(vm.HasGeometryCheckResults);
  }

  [Fact]
  public async Task ACheckOfUnchangedGeometryKeepsThePreviousResults()
  {
    var vm = ViewModel();
    vm.HasTrebleMetadata = true;
    vm.HasTrebleGeometry = true;
    vm.SelectedModel = new ModelDto { ModelUploadId = 7 };
    // The recorded hash "h1" matches what the document reports, so the check keeps the earlier
    // warnings instead of replacing them.
    vm.SetLastCheckedGeometryHash("h1");
    vm.GeometryCheckWarnings.Add("small_edges");
    await vm.CheckGeometryCommand.ExecuteAsync(null);
    Assert.Equal("Geometry unchanged, using previous check results.", vm.GeometryCheckStatus);
    Assert.Equal(["small_edges"], vm.GeometryCheckWarnings);
  }

  /// <summary>
  /// Builds an unsigned JWT with a fixed "sub" claim plus the given claims, expiring one hour from
  /// now.
  /// </summary>
  static string Token(params Claim[] claims) =>
    new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken("test", "test", [new Claim("sub", "auth0|1"), .. claims], null, DateTime.UtcNow.AddHours(1)));

  void SignedInAs(string token, string minSupportedVersion = "1.0.0")
  {
    // The user lookup fails with 404, so sign-in creates the user and echoes back the email it was
    // sent; the update question is answered no.
    _auth.Fake.Handlers["get_IsAuthenticated"] = _ => true;
    _auth.Fake.Handlers["GetOrRefreshAccessTokenAsync"] = _ => Task.FromResult<string?>(token);
    _api.Fake.Handlers["GetUserByAuth0IdAsync"] = _ => Task.FromException<UserDto?>(new TrebleApiException(HttpStatusCode.NotFound, "{}"));
    _api.Fake.Handlers["CreateUserAsync"] = a => Task.FromResult<UserDto?>(new UserDto { Id = Guid.NewGuid(), Email = ((UserDto)a[0]!).Email });
    _api.Fake.Handlers["GetMinSupportedVersionAsync"] = _ => Task.FromResult(new StringResponse { Value = minSupportedVersion });
    _dialogs.Fake.Handlers["ShowYesNoQuestion"] = _ => false;
  }

  [Fact]
  public async Task SessionNeedsAVerifiedEmailAndASupportedVersion()
  {
    // email_verified is false: the user is still created with the token's email, but the session
    // is not authenticated and resend verification is offered.
    SignedInAs(Token(new Claim("email", "new@studio.test"), new Claim("email_verified", "false", ClaimValueTypes.Boolean)));
    var vm = ViewModel();
    await vm.Init();
    Assert.Equal("new@studio.test", _user.CurrentUser.Email);
    Assert.False(vm.IsAuthenticated);
    Assert.True(vm.ShowResendVerification);
    Assert.False(vm.IsDebugModeAllowed);

    // Without an email_verified claim the session is authenticated, and a minimum supported
    // version of 99.0.0 marks this version unsupported.
    SignedInAs(Token(new Claim("email", "new@example.com")), minSupportedVersion: "99.0.0");
    vm = ViewModel();
    await vm.Init();
    Assert.True(vm.IsAuthenticated);
    Assert.True(vm.IsDebugModeAllowed);
    Assert.True(vm.IsUnsupportedVersion);
  }
}
