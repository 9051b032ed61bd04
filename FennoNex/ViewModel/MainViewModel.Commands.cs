/*
 * Runs the plugin panel's command layer: startup, sign-in and silent session restore, fetching and
 * uploading models, and keeping geometry-check UI state in step with the Rhino document. Sign-in
 * runs through Init into RestoreSessionAsync or Login, then OnLoginCompleted, CheckVersionSupport,
 * RefreshData and UpdateDataFromModel, which loads model, model base, thumbnail, space and project
 * from _trebleApi in sequence. Document events reach OnDocumentGeometryChanged, OnDocumentChanged
 * and RefreshMetadataAndGeometry, which compare _rhinoDocService.GetTrebleGeometryHash with
 * _lastCheckedGeometryHash and call ClearGeometryCheckState when they differ. IsBusy,
 * IsAuthenticated, _userContext.CurrentUser, _geometryCheckEpoch and _lastCheckedGeometryHash are
 * shared by these methods.
 */
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Rhino.Geometry;
using Semver;
using Serilog;
using Serilog.Events;
using FennoNex.Services;
using FennoNex.Services.Authentication;
using FennoNex.Services.GeometryCheck;
using FennoNex.Services.RhinoAbstractions;
using FennoNex.Services.TrebleApp;
using FennoNex.Services.UserContext;
using UnitsNet;
using UnitsNet.Units;

namespace FennoNex.ViewModel
{
    public sealed partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// The checks run in order, and the first match wins. A document without metadata, an
        /// uploaded model or existing check results all enable the button; otherwise Treble
        /// geometry must exist and CanRunGeometryCheck decides. Example: metadata present, nothing
        /// uploaded, no results and no geometry gives false.
        /// </summary>
        public bool IsPrimaryButtonEnabled
        {
            get
            {
                if (!HasTrebleMetadata) return true;
                if (IsModelUploaded) return true;
                if (HasGeometryCheckResults) return true;
                if (!HasTrebleGeometry) return false;
                return CanRunGeometryCheck;
            }
        }
        /// <summary>
        /// The primary button is shown only while no geometry check is running.
        /// </summary>
        public bool ShowPrimaryButton => !IsGeometryCheckRunning;

        /// <summary>
        /// Whitespace-only names count as missing, the same as null or empty.
        /// </summary>
        public bool HasUploadModelName => !string.IsNullOrWhiteSpace(UploadModelName);
        public bool HasNewProjectName => !string.IsNullOrWhiteSpace(NewProjectName);
        public bool HasNewSpaceName => !string.IsNullOrWhiteSpace(NewSpaceName);

        /// <summary>
        /// Counts modals open at once rather than a flag, so nested dialogs keep IsModalOpen true.
        /// The setter raises IsModalOpen as well, because that computed property has no change
        /// notification of its own, and it raises nothing when the value is unchanged.
        /// </summary>
        public int OpenModalCount
        {
            get => _openModalCount;
            set
            {
                if (_openModalCount != value)
                {
                    _openModalCount = value;
                    OnPropertyChanged(nameof(OpenModalCount));
                    OnPropertyChanged(nameof(IsModalOpen));
                }
            }
        }

        /// <summary>
        /// True until every opened modal has brought the count back down to zero.
        /// </summary>
        public bool IsModalOpen => OpenModalCount > 0;

        /// <summary>
        /// Metadata is read first, and VerifyTrebleLayers runs only when it exists.
        /// OnDocumentGeometryChanged is then called with the default epoch -1, which skips its
        /// epoch filter. Failures are only logged, and IsInitialized still becomes true in finally,
        /// so the panel leaves its startup state even after an error.
        /// </summary>
        internal async Task Init()
        {
            _log.LogInformation("{Method}: starting plugin initialisation", nameof(Init));
            try
            {
                HasTrebleMetadata = _rhinoDocService.HasTrebleMetadata();
                if (HasTrebleMetadata)
                    _rhinoDocService.VerifyTrebleLayers();
                OnDocumentGeometryChanged();

                if (_authService.IsAuthenticated)
                {
                    // Cached credentials take the silent path, which sets IsLoginFinished itself.
                    // Otherwise login is marked finished at once so the login view can show.
                    await RestoreSessionAsync();
                }
                else
                {
                    IsLoginFinished = true;
                }
            }
            catch (Exception ex) { _log.LogError(ex, "{Method}: initialisation failed", nameof(Init)); }
            finally
            {
                IsInitialized = true;
                _log.LogInformation("{Method}: initialisation complete — IsAuthenticated={IsAuthenticated}, HasTrebleMetadata={HasTrebleMetadata}",
                    nameof(Init), IsAuthenticated, HasTrebleMetadata);
            }
        }

        /// <summary>
        /// Mirrors Login without prompting: it gets or refreshes the cached token, decodes its
        /// claims with JwtSecurityTokenHandler, resolves or creates the user, and then sets
        /// IsAuthenticated. Whatever happens, finally clears IsBusy, marks login finished and
        /// awaits OnLoginCompleted.
        /// </summary>
        private async Task RestoreSessionAsync()
        {
            _log.LogInformation("{Method}: restoring session from cached tokens", nameof(RestoreSessionAsync));
            IsLoginFinished = false;
            IsBusy = true;
            try
            {
                var token = await _authService.GetOrRefreshAccessTokenAsync();
                // The early return still passes through finally, so IsBusy is reset and
                // OnLoginCompleted runs with IsAuthenticated unchanged.
                if (string.IsNullOrWhiteSpace(token))
                {
                    _log.LogWarning("{Method}: no valid token available, user must re-login", nameof(RestoreSessionAsync));
                    IsLoginFinished = true;
                    return;
                }

                var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                var jsonToken = handler.ReadJwtToken(token);
                string auth0UserId = jsonToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                string emailClaim = jsonToken.Claims.FirstOrDefault(c => c.Type == "email")?.Value;
                string emailVerifiedClaim = jsonToken.Claims.FirstOrDefault(c => c.Type == "email_verified")?.Value;
                // A missing or unparsable email_verified claim counts as verified; only a parsable
                // false gives false. Example: "false" parses to false and gives false, while "yes"
                // fails TryParse and gives true.
                bool isEmailVerified = string.IsNullOrWhiteSpace(emailVerifiedClaim) || !bool.TryParse(emailVerifiedClaim, out var verified) || verified;

                UserEmail = emailClaim ?? "";

                if (!string.IsNullOrWhiteSpace(auth0UserId))
                {
                    try
                    {
                        // The user is looked up by the sub claim. Only a NotFound response creates
                        // a record, with empty name and phone fields; other API errors fall
                        // through to the outer catch.
                        _userContext.CurrentUser = await _trebleApi.GetUserByAuth0IdAsync(auth0UserId);
                    }
                    catch (TrebleApiException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
                    {
                        _userContext.CurrentUser = await _trebleApi.CreateUserAsync(new UserDto
                        {
                            Auth0Id = auth0UserId,
                            Email = UserEmail,
                            FirstName = "",
                            LastName = "",
                            Phone = ""
                        });
                    }
                }

                // Falls back to the stored email when the token carried none.
                if (string.IsNullOrWhiteSpace(UserEmail) && _userContext.CurrentUser?.Email is not null)
                    UserEmail = _userContext.CurrentUser.Email;

                // The lowercase comparison makes the domain match case-insensitive. This path only
                // ever grants IsDebugModeAllowed and never clears it.
                if (_userContext.CurrentUser?.Email?.ToLower().Contains("@example.") == true)
                    IsDebugModeAllowed = true;

                // Later Sentry events are tagged with this user's email and id.
                if (_userContext.CurrentUser is not null)
                    Sentry.SentrySdk.ConfigureScope(scope =>
                        scope.User = new Sentry.SentryUser { Email = _userContext.CurrentUser.Email, Id = _userContext.CurrentUser.Id.ToString() });

                // Authentication needs both a verified email and a resolved user. An unverified
                // user with a record gets the resend-verification option instead.
                IsAuthenticated = isEmailVerified && _userContext.CurrentUser is not null;
                ShowResendVerification = !isEmailVerified && _userContext.CurrentUser is not null;
                _log.LogDebug("{Method}: session restored — IsAuthenticated={IsAuthenticated}, HasUser={HasUser}",
                    nameof(RestoreSessionAsync), IsAuthenticated, _userContext.CurrentUser is not null);
            }
            catch (Exception e)
            {
                // Any failure, including a JWT that cannot be decoded, clears the user and leaves
                // the session unauthenticated.
                _log.LogError(e, "{Method}: silent session restore failed", nameof(RestoreSessionAsync));
                _userContext.CurrentUser = null;
                IsAuthenticated = false;
            }
            finally
            {
                IsBusy = false;
                IsLoginFinished = true;
                // OnLoginCompleted is awaited on every path, but it does nothing unless
                // IsAuthenticated ended up true.
                await OnLoginCompleted();
            }
        }

        /// <summary>
        /// RelayCommand generates OpenModelDialogCommand for binding; this and the next command
        /// only forward to the dialog helpers.
        /// </summary>
        [RelayCommand]
        private void OpenModelDialog()
        {
            OpenUploadDialog();
        }
        [RelayCommand]
        private void OpenFetchModelDialog()
        {
            OpenFetchDialog();
        }

        [RelayCommand]
        private void CreateTrebleData()
        {
            // SetCurrentLayerToDefault runs after creation so new objects land on the default
            // layer.
            _rhinoDocService.CreateTrebleMetadata();
            _rhinoDocService.SetCurrentLayerToDefault();
            // HasTrebleMetadata is set only after reading back that creation succeeded, and it is
            // never cleared here.
            if(_rhinoDocService.HasTrebleMetadata())
                HasTrebleMetadata = true;
        }

        // fetch model data by selected id
        public async Task FetchSelectedModel(Guid selectedModelId)
        {
            // The geometry is fetched before any model data. Exceptions are not caught and reach
            // the caller, but finally still clears IsBusy.
            _log.LogInformation("{Method}: fetching model {ModelId}", nameof(FetchSelectedModel), selectedModelId);
            IsBusy = true;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var res = await _rhinoDocService.TryFetchModel(selectedModelId);
                // On false an error is shown and the method returns, leaving the previous
                // selection and check state untouched.
                if (!res)
                {
                    _log.LogWarning("{Method}: TryFetchModel returned false for {ModelId}", nameof(FetchSelectedModel), selectedModelId);
                    _dialogService.ShowError("Could not fetch geometry", "Error fetching geometry");
                    return;
                }

                // The model record is requested only after the geometry was placed in the
                // document.
                var model = await _trebleApi.GetModelAsync(selectedModelId);
                await UpdateDataFromModel(model);

                // Clear stale geometry-check UI so the user starts fresh.
                HasGeometryCheckResults = false;
                IsModelUploaded = false;
                FeedbackItems.Clear();
                SelectedFeedbackItem = null;
                GeometryCheckErrors.Clear();
                GeometryCheckWarnings.Clear();
                GeometryCheckStatus = string.Empty;
                HasGeometryCheckStatus = false;

                // Fetch only replaces the local Treble geometry, so create missing
                // metadata layers without wiping the freshly fetched geometry.
                if (!HasTrebleMetadata)
                {
                    // No question is asked: the user has already chosen to fetch into this document.
                    _rhinoDocService.CreateTrebleMetadata(showVerificationDialog: false);
                    // Reads the document back so the flag reflects whether creation actually
                    // succeeded.
                    HasTrebleMetadata = _rhinoDocService.HasTrebleMetadata();
                }
                sw.Stop();
                // Elapsed time is logged only on the success path.
                _log.LogInformation("{Method}: model {ModelId} fetched in {Elapsed}ms", nameof(FetchSelectedModel), selectedModelId, sw.ElapsedMilliseconds);
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async Task UpdateModel()
        {
            IsBusy = true;
            try
            {
                //Update the model
                if (_dialogService.ShowYesNoCancelQuestion("Uploading will overwrite existing geometry in the cloud and invalidate any simulations run using the current geometry.\nDo you want to overwrite the existing geometry?", "Overwrite existing geometry?") is not true)
                    return;

                var uploadedModel = await UploadModel(SelectedModelBase);

                if (uploadedModel is not null)
                {
                    await UpdateDataFromModel(uploadedModel);
                    IsModelUploaded = true;
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "{Method} failed", nameof(UpdateModel));
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Each await depends on the previous result: model, then model base, thumbnail, space and
        /// project. A null model is a no-op. SingleOrDefault throws if more than one thumbnail
        /// comes back, and that exception reaches the caller.
        /// </summary>
        private async Task UpdateDataFromModel(ModelDto model)
        {
            if (model is null)
                return;

            _log.LogDebug("{Method}: updating from ModelId={ModelId}, ModelBaseId={ModelBaseId}",
                nameof(UpdateDataFromModel), model.Id, model.ModelBaseId);
            SelectedModel = model;

            SelectedModelBase = await _trebleApi.GetModelBaseByIdAsync(SelectedModel.ModelBaseId);
            var thumbnails = await _trebleApi.GetThumbnailsForModelBasesAsync([SelectedModelBase.Id]);
            var thumbnail = thumbnails.SingleOrDefault();
            var thumbnailUrl = thumbnail.Value;
            SelectedModelBaseView = ModelBaseView.FromBase(SelectedModelBase, SelectedModel, thumbnailUrl);
            // A base without a SpaceId falls back to its ProjectId for the space lookup.
            var spaceId = SelectedModelBase.SpaceId ?? SelectedModelBase.ProjectId;
            SelectedSpace = await _trebleApi.GetSpaceByIdAsync(spaceId);

            // The project loads only when the space carries a ProjectId string that parses as a
            // Guid; otherwise SelectedProject keeps its previous value.
            if (SelectedSpace?.ProjectId != null && Guid.TryParse(SelectedSpace.ProjectId, out var projectId))
            {
                SelectedProject = await _trebleApi.GetProjectByIdAsync(projectId);
            }
        }

        internal bool TryHandleInvalidGeometry(GeometryCheckFeedbackDto? feedback)
        {
            // Null feedback or a flag that is not true returns false so the caller carries on.
            // Only flagged invalid geometry shows the message and returns true.
            if (feedback?.IsInvalidGeometry != true)
                return false;

            _dialogService.ShowError(feedback.InvalidGeometryMessage, "Invalid geometry");
            return true;
        }

        [RelayCommand]
        private void ToggleDebugMode()
        {
            // Toggles only for allowed users; otherwise it forces debug mode off, which also
            // clears a leftover on-state.
            if (IsDebugModeAllowed)
                IsDebugMode = !IsDebugMode;
            else
                IsDebugMode = false;
        }

        [RelayCommand]
        private async Task Logout()
        {
            try
            {
                // State is reset only after LogoutAsync completes. If it throws, IsAuthenticated
                // and the user are left as they were and the error is only logged.
                await _authService.LogoutAsync();
                IsAuthenticated = false;

                //Reset user info
                AuthInfo = "";
                UserEmail = "";
                _userContext.CurrentUser = null;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "{Method} failed", nameof(Logout));
            }
        }

        [RelayCommand]
        private async Task Login()
        {
            // This early return comes before the try, so finally does not run and AuthInfo,
            // IsLoginFinished and OnLoginCompleted are untouched.
            if (_authService.IsAuthenticated)
            {
                return;
            }
            IsLoginFinished = false;
            // Results are gathered in locals and published together in finally, so bindings never
            // see a half-finished login.
            var isAuthenticated = false;
            var isEmailVerified = false;
            ShowResendVerification = false;
            var authInfo = "";
            UserEmail = "";
            IsDebugModeAllowed = false;
            IsDebugMode = false;

            HasModels = false;

            IsBusy = true;
            try
            {
                var loginSucceeded = await _authService.LoginAsync();
                // A declined or failed login returns here. Finally then publishes IsAuthenticated
                // as false, because isEmailVerified is still false.
                if (!loginSucceeded)
                {
                    return;
                }

                // Read user info from the cached access token (JWT)
                var token = await _authService.GetOrRefreshAccessTokenAsync();
                if (string.IsNullOrWhiteSpace(token))
                {
                    authInfo += "Login succeeded but no access token was returned.\n";
                    return;
                }

                var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                var jsonToken = handler.ReadJwtToken(token);
                string emailClaim = jsonToken.Claims.FirstOrDefault(c => c.Type == "email")?.Value;
                string auth0UserId = jsonToken.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                string emailVerifiedClaim = jsonToken.Claims.FirstOrDefault(c => c.Type == "email_verified")?.Value;
                // Same rule as in RestoreSessionAsync, with isEmailVerified reused as the TryParse
                // output. Example: "true" parses and yields true; an absent claim short-circuits
                // to true.
                isEmailVerified = string.IsNullOrWhiteSpace(emailVerifiedClaim) || !bool.TryParse(emailVerifiedClaim, out isEmailVerified) || isEmailVerified;

                UserEmail = emailClaim ?? "";
                isAuthenticated = true;

                // An unverified user is warned but still resolved below, so ShowResendVerification
                // can become true.
                if (isAuthenticated is true && isEmailVerified is false)
                {
                    _dialogService.ShowWarning("Please verify your email before proceeding with login.\nYou have received an email with a verification link.", "Email must be verified");
                    authInfo += "Please verify your email.\n";
                }

                if (!string.IsNullOrWhiteSpace(auth0UserId))
                {
                    try
                    {
                        // As in RestoreSessionAsync, only NotFound creates a user. Other API
                        // errors go to the TrebleApiException handler.
                        _userContext.CurrentUser = await _trebleApi.GetUserByAuth0IdAsync(auth0UserId);
                    }
                    catch (TrebleApiException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
                    {
                        _userContext.CurrentUser = await _trebleApi.CreateUserAsync(new UserDto
                        {
                            Auth0Id = auth0UserId,
                            Email = UserEmail,
                            FirstName = "",
                            LastName = "",
                            Phone = ""
                        });
                    }
                }

                if (string.IsNullOrWhiteSpace(UserEmail))
                {
                    if (_userContext.CurrentUser?.Email is not null)
                        UserEmail = _userContext.CurrentUser.Email;
                }

                if (_userContext.CurrentUser?.Email?.ToLower().Contains("@example.") == true)
                {
                    IsDebugModeAllowed = true;
                }

                if (_userContext.CurrentUser is not null)
                    Sentry.SentrySdk.ConfigureScope(scope =>
                        scope.User = new Sentry.SentryUser { Email = _userContext.CurrentUser.Email, Id = _userContext.CurrentUser.Id.ToString() });
            }
            catch (TrebleApiException e)
            {
                // API errors show the service's message, falling back to a generic one. Logout
                // runs fire-and-forget, with its failures routed to the log.
                _log.LogWarning(e, "ApiException during login");
                var serviceError = e.GetMessage() ?? "Service error";
                _dialogService.ShowError(serviceError, "");

                Logout().SafeFireAndForget((Exception ex) => _log.LogError(ex, "{Method} failed", nameof(Logout)));
            }
            catch (Exception e)
            {
                // Any other error appends its message to AuthInfo, which finally publishes.
                _log.LogError(e, "Login failed");
                isAuthenticated = false;
                authInfo += e.Message;

                Logout().SafeFireAndForget((Exception ex) => _log.LogError(ex, "{Method} failed", nameof(Logout)));
            }
            finally
            {
                IsBusy = false;
                // All three conditions must hold. Example: a verified token whose user lookup
                // failed still gives false.
                IsAuthenticated = isEmailVerified && isAuthenticated && _userContext.CurrentUser is not null;
                ShowResendVerification = !isEmailVerified && _userContext.CurrentUser is not null;
                IsLoginFinished = true;
                AuthInfo = authInfo;
                await OnLoginCompleted();
            }
        }



        [RelayCommand]
        private async Task ResendEmailVerification()
        {
            try
            {
                // Failures are logged only; the user gets no dialog.
                await _trebleApi.ResendEmailVerificationAsync();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "{Method} failed", nameof(ResendEmailVerification));
            }
        }

        [RelayCommand]
        private async Task DownloadLatest()
        {
            IsBusy = true;
            // The temp folder is created before the try so finally can delete it whether the
            // download succeeds or fails.
            var tempFolder = IOUtil.GetTempFolder();
            try
            {
                await Util.DownloadLatestPlugin(tempFolder);
            }
            catch (Exception e)
            {
                var userMessage = "Error downloading latest version of plugin";
                _log.LogError(e, "{UserMessage}", userMessage);
                _dialogService.ShowError(userMessage, "");
            }
            finally
            {
                IsBusy = false;
                IOUtil.DeleteFolder(tempFolder);
            }
        }

        private async Task OnLoginCompleted()
        {
            // Does nothing unless authenticated. The version check runs first, and data loads only
            // when the version is supported.
            if (IsAuthenticated)
            {
                IsBusy = true;
                try
                {
                    try
                    {
                        if (await CheckVersionSupport() is false)
                        {
                            // An unsupported version stops here, so no model data is loaded for an
                            // outdated plugin.
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        // Errors from the version check, such as an unparsable version or an API
                        // failure, end the session through a fire-and-forget logout.
                        AuthInfo += "Login error";
                        _log.LogError(e, "OnLoginCompleted failed unexpectedly, logging out.");
                        _dialogService.ShowError("Login procedure failed unexpectedly. Please try again later.", "");

                        Logout().SafeFireAndForget((Exception ex) => _log.LogError(ex, "{Method} failed", nameof(Logout)));
                        return;
                    }

                    // Fire-and-forget so login completion does not wait on network loads; failures
                    // are only logged.
                    RefreshData().SafeFireAndForget(ex => _log.LogError(ex, "{Method} failed", nameof(RefreshData)));
                }
                finally
                {
                    IsBusy = false;
                }
            }
        }

        [RelayCommand]
        private async Task RefreshData()
        {
            _log.LogDebug("{Method}: refreshing data from document", nameof(RefreshData));
            IsBusy = true;
            try
            {
                var modelId = _rhinoDocService.GetDocumentModelId();
                // A missing or empty model id in the document loads nothing and leaves the current
                // selection unchanged.
                if (modelId.HasValue && modelId.Value != Guid.Empty)
                {
                    var id = modelId.Value;
                    var model = await _trebleApi.GetModelAsync(id);
                    await UpdateDataFromModel(model);
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "{Method} failed", nameof(RefreshData));
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task<bool> CheckVersionSupport()
        {
            // Both versions must parse under strict SemVer, or Parse throws to the caller.
            // CompareSortOrderTo below 0 means the plugin is older. Example: plugin 1.2.0 against
            // minimum 1.3.0 compares to -1, so it is unsupported.
            var minSupportedVersionResponse = await _trebleApi.GetMinSupportedVersionAsync();
            var pluginVersion = Util.GetPluginVersion();
            IsUnsupportedVersion = SemVersion.Parse(pluginVersion, SemVersionStyles.Strict)
                .CompareSortOrderTo(SemVersion.Parse(minSupportedVersionResponse.Value, SemVersionStyles.Strict)) < 0;
            if (IsUnsupportedVersion)
            {
                if (_dialogService.ShowYesNoQuestion($"The Treble plugin version {pluginVersion} is no longer supported.\n Do you want to download the latest version?", "Plugin version no longer supported"))
                {
                    await DownloadLatest();
                }
            }
            // Returns false even after the user chose to download, so the current session does not
            // go on to load data.
            return !IsUnsupportedVersion;
        }

        [RelayCommand]
        private void OpenModelInWebClient(Guid modelId)
        {
            // An empty id opens nothing. The editor base comes from the EDITOR_URL setting or a
            // built-in default, and the Guid is appended in its default hyphenated form.
            if (modelId == Guid.Empty)
                return;
            var editorUrl = Host.GetConfiguration()["EDITOR_URL"] ?? "https://app.editor.example/editor?mid=";
            _dialogService.OpenUrl(editorUrl + modelId.ToString());
        }

        /// <summary>
        /// Cancels the currently running geometry check.
        /// </summary>
        [RelayCommand]
        private void CancelGeometryCheck()
        {
            // A no-op when no check has created a source. Cancellation only takes effect where the
            // running check observes the token.
            _geometryCheckCts?.Cancel();
        }

        /// <summary>
        /// Called when document geometry changes. Performs no model translation, no
        /// geometry-metric recomputation, and no POST — just refreshes whether Treble geometry
        /// is present and clears stale check state when the checked geometry has changed.
        /// </summary>
        public void OnDocumentGeometryChanged(long scheduledEpoch = -1)
        {
            // Geometry presence is refreshed even while a check runs or when the event is stale;
            // only the reset below is skipped.
            RefreshHasTrebleGeometry();

            if (IsGeometryCheckRunning)
                return;

            // Ignore events scheduled before the most recent check/fetch/clear.
            if (scheduledEpoch >= 0 && scheduledEpoch != Interlocked.Read(ref _geometryCheckEpoch))
                return;

            // With no recorded hash there is nothing to compare, which also holds after
            // ClearGeometryCheckState.
            if (_lastCheckedGeometryHash is null)
                return;
            if (!HasGeometryCheckResults && !IsModelUploaded)
                return;

            try
            {
                var currentHash = _rhinoDocService.GetTrebleGeometryHash();
                // A null hash means it could not be computed and keeps the current state; only a
                // different non-null hash resets it.
                if (currentHash is not null && currentHash != _lastCheckedGeometryHash)
                {
                    _log.LogInformation("Treble geometry changed (hash {Old} -> {New}), resetting to Check model",
                        _lastCheckedGeometryHash, currentHash);
                    ClearGeometryCheckState();
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Failed to compute geometry hash for change detection");
            }
        }

        private void ClearGeometryCheckState()
        {
            // Every check flag, list and text goes back to its initial value. Nulling the hash
            // makes later geometry events return early until a new check records one, and the
            // scale returns to 1.0.
            HasGeometryCheckResults = false;
            HasGeometryCheckWarnings = false;
            IsModelUploaded = false;
            IsFeedbackPreviewOn = false;
            FeedbackItems.Clear();
            SelectedFeedbackItem = null;
            GeometryCheckErrors.Clear();
            GeometryCheckWarnings.Clear();
            GeometryCheckStatus = string.Empty;
            GeometryCheckSummary = string.Empty;
            HasGeometryCheckStatus = false;
            _lastCheckedGeometryHash = null;
            _metersToDocScale = 1.0;
        }

        /// <summary>
        /// Clears fetched model state and reloads data for the open Rhino document.
        /// </summary>
        public void OnDocumentChanged()
        {
            try
            {
                // Without an active document nothing is cleared, so the previous state stays
                // visible.
                if (!_rhinoDocService.HasActiveDocument)
                    return;

                // Old results and selection are cleared before the new document is read, so
                // nothing from the previous document lingers. Data reloads only for an
                // authenticated session.
                ClearGeometryCheckState();
                SelectedModel = null;
                SelectedModelBase = null;
                SelectedModelBaseView = null;

                HasTrebleMetadata = _rhinoDocService.HasTrebleMetadata();
                RefreshHasTrebleGeometry();
                if (IsAuthenticated)
                    RefreshData().SafeFireAndForget(ex => _log.LogError(ex, "RefreshData failed after document change"));
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "OnDocumentChanged failed");
            }
        }

        /// <summary>
        /// Refresh Treble metadata presence and geometry-object presence from the open document
        /// without touching model state or running a geometry check. Cheap, no network.
        /// Clears geometry check results (including hash) if the document geometry changed
        /// while the panel was hidden.
        /// </summary>
        public void RefreshMetadataAndGeometry()
        {
            try {
                // Unlike OnDocumentGeometryChanged, the reset here ignores running checks, epochs
                // and IsModelUploaded; it needs only existing results and a recorded hash.
                if (!_rhinoDocService.HasActiveDocument)
                    return;

                HasTrebleMetadata = _rhinoDocService.HasTrebleMetadata();
                RefreshHasTrebleGeometry();

                // Clear stale check state when the document changed while the panel was hidden.
                if (HasGeometryCheckResults && _lastCheckedGeometryHash is not null)
                {
                    try
                    {
                        var currentHash = _rhinoDocService.GetTrebleGeometryHash();
                        // A null current hash keeps the results; only a different non-null hash
                        // clears them.
                        if (currentHash is not null && currentHash != _lastCheckedGeometryHash)
                        {
                            _log.LogInformation("Geometry changed while panel was hidden (hash {Old} -> {New}), resetting",
                                _lastCheckedGeometryHash, currentHash);
                            ClearGeometryCheckState();
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.LogWarning(ex, "Hash comparison skipped on panel re-show");
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "RefreshMetadataAndGeometry failed");
            }
        }

        /// <summary>Updates <see cref="HasTrebleGeometry"/> only (no metric recomputation). No POST.</summary>
        public void RefreshHasTrebleGeometry()
        {
            try
            {
                // If the query throws, HasTrebleGeometry keeps its previous value and the warning
                // is only logged.
                HasTrebleGeometry = _rhinoDocService.HasTrebleGeometryObjects();
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Failed to check for Treble geometry objects");
            }
        }

        [RelayCommand]
        private void OpenFeedbackDialog()
        {
            // Each opening resets the form to a "Bug" report with logs attached, so an earlier
            // draft is not carried over.
            FeedbackError = string.Empty;
            FeedbackDescription = string.Empty;
            FeedbackType = "Bug";
            FeedbackAttachLogs = true;
            IsFeedbackDialogOpen = true;
        }

        [RelayCommand]
        private void CancelFeedback()
        {
            // Only closes the dialog; the fields are reset the next time it opens.
            IsFeedbackDialogOpen = false;
        }
    }
}
