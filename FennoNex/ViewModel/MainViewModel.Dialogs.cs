/*
 * Drives the modal dialogs of the main view model: feedback reporting, uploading Rhino geometry as
 * a new model, fetching an existing model, and creating a project or space from inside the upload
 * dialog. Each dialog is shown and hidden through an Is…DialogOpen flag. The upload and fetch
 * dialogs open at once and then load their project lists in the background, preferring the project
 * and space already selected in the main view. Space lists are loaded with a version number, and a
 * result is applied only while that number still matches the matching version field, so replies
 * that arrive late are dropped. The caller fields let the create-project and create-space dialogs
 * put their new item back into the upload dialog's lists.
 */
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.UI;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using FennoNex.Config.Logging;
using FennoNex.Services;
using FennoNex.Services.TrebleApp;

namespace FennoNex.ViewModel;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Checks the description, optionally uploads today's newest log file, then files an issue
    /// report. Any failure ends up in FeedbackError, and IsFeedbackSubmitting stays true until the
    /// finally block runs, including on the early return.
    /// </summary>
    [RelayCommand]
    private async Task SubmitFeedbackAsync()
    {
        _log.LogInformation("SubmitFeedbackAsync: Report Feedback button clicked");
        try
        {
            FeedbackError = string.Empty;
            IsFeedbackSubmitting = true;
            // Takes the bound values once, so the text that is logged, checked and sent is what
            // the user had at click time, even if the properties change during the awaits below.
            string description = FeedbackDescription;
            bool attachLogs = FeedbackAttachLogs;
            _log.LogInformation("SubmitFeedbackAsync: description='{Description}', attachLogs={AttachLogs}", description, attachLogs);

            if (string.IsNullOrWhiteSpace(description))
            {
                _log.LogWarning("SubmitFeedbackAsync: empty description, aborting");
                FeedbackError = "Description is required.";
                return;
            }

            // Stays null if attaching is off, no matching file or user exists, or any attach step
            // fails; the report is still sent, just without a file.
            long? fileUploadId = null;

            if (attachLogs)
            {
                // The inner catch keeps a failed attachment from cancelling the whole submission;
                // it is only logged as a warning.
                try
                {
                    string logDirectory = SerilogConfigurator.LogDirectory;
                    if (Directory.Exists(logDirectory))
                    {
                        // Matches .log files whose names contain today's local date as eight
                        // digits (yyyyMMdd). If several match, such as rolled parts of one day,
                        // the most recently written one wins.
                        var logFile = new DirectoryInfo(logDirectory)
                            .EnumerateFiles($"*{DateTime.Now:yyyyMMdd}*.log", SearchOption.TopDirectoryOnly)
                            .OrderByDescending(f => f.LastWriteTimeUtc)
                            .FirstOrDefault();
                        if (logFile is not null)
                        {
                            // The rolling file may still be locked by the Serilog file sink.
                            // Copy it to a temp file first to avoid "file in use by another process".
                            string tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                            File.Copy(logFile.FullName, tempPath, overwrite: true);

                            try
                            {
                                var user = _userContext.CurrentUser;
                                // Without a signed-in user nothing is uploaded and the report goes
                                // out without an attachment.
                                if (user is not null)
                                {
                                    var uploadResult = await _binaryStoreApi.UploadFileForUserAsync(
                                        user.Id.ToString(), logFile.Name, tempPath);
                                    // The store returns the id as a string; it is used only if it
                                    // parses as a long, so "123" gives 123, while a null or
                                    // non-numeric id leaves fileUploadId null.
                                    if (uploadResult?.id is not null && long.TryParse(uploadResult.id, out long parsedId))
                                    {
                                        fileUploadId = parsedId;
                                    }
                                }
                            }
                            finally
                            {
                                // Also runs when the upload throws, so the temp copy is never left
                                // behind.
                                File.Delete(tempPath);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Failed to attach logs to feedback");
                }
            }

            _log.LogInformation("SubmitFeedbackAsync: calling CreateIssueReportAsync (fileUploadId={FileUploadId})", fileUploadId);
            // Sends the trimmed description, so surrounding whitespace never reaches the report;
            // the second argument is always an empty string here.
            await _trebleApi.CreateIssueReportAsync(description.Trim(), string.Empty, "Rhino", fileUploadId);
            _log.LogInformation("SubmitFeedbackAsync: feedback submitted successfully");
            _dialogService.ShowMessage("Feedback submitted. Thank you!", "Treble");
            // The text is cleared and the dialog closed only on success; after a failure both stay
            // as they were, so the user can retry without retyping.
            FeedbackDescription = string.Empty;
            IsFeedbackDialogOpen = false;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to submit feedback");
            FeedbackError = "Failed to submit feedback: " + ex.Message;
        }
        finally
        {
            IsFeedbackSubmitting = false;
        }
    }

    /// <summary>
    /// Resets the form and shows the dialog before any data arrives; the project list loads without
    /// being awaited, and its exceptions are only logged through the SafeFireAndForget handler.
    /// </summary>
    [RelayCommand]
    private void OpenUploadDialog()
    {
        UploadDialogError = string.Empty;
        UploadModelName = string.Empty;
        IsUploadDialogOpen = true;

        InitUploadDialogAsync().SafeFireAndForget(e =>
            _log.LogError(e, "InitUploadDialogAsync failed"));
    }

    /// <summary>
    /// Picks the main view's SelectedProject when a project with the same Id is in the fetched
    /// list; otherwise it picks the first by name, or null for an empty list. There is no catch, so
    /// errors reach the handler in OpenUploadDialog, while the finally still clears the busy flag.
    /// </summary>
    private async Task InitUploadDialogAsync()
    {
        IsUploadDialogInitializing = true;
        try
        {
            var projects = (await _trebleApi.GetProjectsAsync()).OrderBy(x => x.Name).ToList();
            UploadDialogProjects = new ObservableCollection<ProjectDto>(projects);

            if (SelectedProject is not null && projects.Any(p => p.Id == SelectedProject.Id))
                UploadDialogSelectedProject = projects.First(p => p.Id == SelectedProject.Id);
            else
                UploadDialogSelectedProject = UploadDialogProjects.FirstOrDefault();
        }
        finally
        {
            IsUploadDialogInitializing = false;
        }
    }

    /// <summary>
    /// Fills the upload dialog's space list for its selected project, choosing the main view's
    /// space by Id when it is present and the first by name otherwise.
    /// </summary>
    private async Task LoadUploadDialogSpaces(int version)
    {
        string? projectId = UploadDialogSelectedProject?.Id;
        if (projectId is null)
        {
            UploadDialogSpaces = new ObservableCollection<SpaceDto>();
            UploadDialogSelectedSpace = null;
            return;
        }

        try
        {
            var spaces = (await _trebleApi.GetSpacesByProjectIdAsync(projectId)).OrderBy(x => x.Name).ToList();
            // A newer load has begun since this one started, so this result is dropped and cannot
            // overwrite the newer list.
            if (version != _uploadLoadSpacesVersion)
            {
                return;
            }

            UploadDialogSpaces = new ObservableCollection<SpaceDto>(spaces);
            if (SelectedSpace is not null && spaces.Any(s => s.Id == SelectedSpace.Id))
                UploadDialogSelectedSpace = spaces.First(s => s.Id == SelectedSpace.Id);
            else
                UploadDialogSelectedSpace = UploadDialogSpaces.FirstOrDefault();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to load spaces for upload dialog");
            // The same version check runs in the failure path, so an old failed request cannot
            // clear a list that a newer request has already filled.
            if (version != _uploadLoadSpacesVersion)
            {
                return;
            }

            UploadDialogSpaces = new ObservableCollection<SpaceDto>();
            UploadDialogSelectedSpace = null;
        }
    }

    [RelayCommand]
    private void CancelUploadDialog()
    {
        IsUploadDialogOpen = false;
    }

    /// <summary>
    /// Checks the form, creates a model base in the chosen space, then uploads the geometry into
    /// it. If the upload yields no model, the base is deleted so no empty base is left behind.
    /// </summary>
    [RelayCommand]
    private async Task SubmitUploadDialog()
    {
        try
        {
            UploadDialogError = string.Empty;

            if (string.IsNullOrWhiteSpace(UploadModelName))
            {
                UploadDialogError = "Geometry name is required.";
                return;
            }

            if (UploadDialogSelectedSpace is null)
            {
                UploadDialogError = "Please select a space.";
                return;
            }

            var name = UploadModelName.Trim();
            var space = UploadDialogSelectedSpace;

            var newModelBase = await _trebleApi.CreateModelBaseAsync(space.Id, name);
            // The dialog closes once the base exists, so the upload itself runs with the dialog
            // hidden.
            IsUploadDialogOpen = false;

            if (newModelBase is not null)
            {
                var newModel = await UploadModel(newModelBase);

                if (newModel is not null)
                {
                    await UpdateDataFromModel(newModel);
                    IsModelUploaded = true;
                }
                else
                {
                    // Must clean up since upload was unsuccessful.
                    try
                    {
                        // A failed cleanup is logged and swallowed, so it does not surface as the
                        // upload's error message.
                        await _trebleApi.DeleteModelBaseAsync(newModelBase.Id);
                    }
                    catch (Exception innerEx)
                    {
                        _log.LogError(innerEx, "Error cleaning up base model after unsuccessful upload");
                    }
                }
            }
        }
        catch (TrebleApiException ex)
        {
            // API errors show the server's message, or a fixed fallback if it is blank; any other
            // exception is logged and shown as a generic message.
            string msg = ex.GetMessage();
            UploadDialogError = string.IsNullOrWhiteSpace(msg) ? "Upload failed unexpectedly." : msg;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "SubmitUploadDialog failed");
            UploadDialogError = "Geometry could not be created.";
        }
    }

    [RelayCommand]
    private void OpenCreateProjectFromUpload()
    {
        // Records where the dialog was opened from; SubmitCreateProject adds the new project to
        // the upload list only when this is "upload".
        _createProjectCaller = "upload";
        NewProjectName = string.Empty;
        NewProjectDescription = string.Empty;
        CreateProjectError = string.Empty;
        IsCreateProjectDialogOpen = true;
    }

    [RelayCommand]
    private void OpenCreateSpaceFromUpload()
    {
        // Does nothing unless the upload dialog has a project, since a new space needs a project
        // id.
        if (UploadDialogSelectedProject?.Id is null) return;
        _createSpaceCaller = "upload";
        NewSpaceName = string.Empty;
        NewSpaceDescription = string.Empty;
        NewSpaceTag = string.Empty;
        CreateSpaceError = string.Empty;
        IsCreateSpaceDialogOpen = true;
    }

    [RelayCommand]
    private void OpenFetchDialog()
    {
        IsFetchDialogOpen = true;
        // Clears the model list left from the last opening before the background load starts.
        // Unlike the upload version, InitFetchDialogAsync catches and logs its own errors.
        FetchDialogModelBases = new List<ModelBaseView>();
        InitFetchDialogAsync().SafeFireAndForget(e =>
            _log.LogError(e, "InitFetchDialogAsync failed"));
    }

    private async Task InitFetchDialogAsync()
    {
        IsFetchDialogInitializing = true;
        try
        {
            var projects = (await _trebleApi.GetProjectsAsync()).OrderBy(x => x.Name).ToList();
            FetchDialogProjects = new List<ProjectDto>(projects);

            if (SelectedProject is not null && projects.Any(p => p.Id == SelectedProject.Id))
                FetchDialogSelectedProject = projects.First(p => p.Id == SelectedProject.Id);
            else
                FetchDialogSelectedProject = FetchDialogProjects.FirstOrDefault();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to initialize fetch dialog");
        }
        finally
        {
            IsFetchDialogInitializing = false;
        }
    }

    /// <summary>
    /// Mirrors LoadUploadDialogSpaces, using _fetchLoadSpacesVersion and plain Lists; the whole
    /// list is replaced rather than changed in place.
    /// </summary>
    private async Task LoadFetchDialogSpaces(int version)
    {
        string? projectId = FetchDialogSelectedProject?.Id;
        if (projectId is null)
        {
            FetchDialogSpaces = new List<SpaceDto>();
            FetchDialogSelectedSpace = null;
            return;
        }

        try
        {
            var spaces = (await _trebleApi.GetSpacesByProjectIdAsync(projectId)).OrderBy(x => x.Name).ToList();
            if (version != _fetchLoadSpacesVersion)
            {
                return;
            }

            FetchDialogSpaces = new List<SpaceDto>(spaces);
            if (SelectedSpace is not null && spaces.Any(s => s.Id == SelectedSpace.Id))
                FetchDialogSelectedSpace = spaces.First(s => s.Id == SelectedSpace.Id);
            else
                FetchDialogSelectedSpace = FetchDialogSpaces.FirstOrDefault();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to load spaces for fetch dialog");
            if (version != _fetchLoadSpacesVersion)
            {
                return;
            }

            FetchDialogSpaces = new List<SpaceDto>();
            FetchDialogSelectedSpace = null;
        }
    }

    [RelayCommand]
    private void CancelFetchDialog()
    {
        IsFetchDialogOpen = false;
    }

    [RelayCommand]
    private async Task SelectFetchModel(Guid modelId)
    {
        // An empty Guid means nothing was chosen, so the dialog stays open and nothing is fetched.
        if (modelId == Guid.Empty)
        {
            return;
        }

        IsFetchDialogOpen = false;
        try
        {
            // With no geometry layer present, no question is asked. Otherwise only an explicit Yes
            // (true) goes ahead; No (false) or Cancel (null) abort the fetch.
            bool replaceExisting = !_rhinoDocService.HasGeometryLayer() || _dialogService.ShowYesNoCancelQuestion(message:
                "Fetching this geometry will replace all geometry in the " + TreblePaths.TrebleRoot + " layer.\n"
                + "Do you want to replace existing Treble geometry?",
                title: "Replace existing Treble geometry?") == true;
            if (replaceExisting)
            {
                await FetchSelectedModel(modelId);
                // The main view takes the fetch dialog's project and space only after the fetch
                // returns without throwing.
                SelectedProject = FetchDialogSelectedProject;
                SelectedSpace = FetchDialogSelectedSpace;
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "SelectFetchModel failed");
        }
    }

    [RelayCommand]
    private void FetchDialogOpenInWebClient(Guid modelId)
    {
        if (modelId == Guid.Empty)
        {
            return;
        }

        var config = Host.GetConfiguration();
        // A configured EDITOR_URL takes precedence. The Guid is appended in its default hyphenated
        // form right after the base, with no separator added.
        string editorBaseUrl = config["EDITOR_URL"] ?? "https://app.dev.vendor.example/editor?mid=";
        _dialogService.OpenUrl(url: editorBaseUrl + modelId.ToString());
    }

    // ── Create Project dialog ──────────────────────────────────────────────

    [RelayCommand]
    private void CancelCreateProject()
    {
        IsCreateProjectDialogOpen = false;
    }

    [RelayCommand]
    private async Task SubmitCreateProject()
    {
        try
        {
            CreateProjectError = string.Empty;

            if (string.IsNullOrWhiteSpace(NewProjectName))
            {
                CreateProjectError = "Project name is required.";
                return;
            }

            var project = await _trebleApi.CreateProjectAsync(
                NewProjectName.Trim(),
                NewProjectDescription?.Trim() ?? string.Empty);
            IsCreateProjectDialogOpen = false;

            // The project is created whatever the caller, but only the "upload" caller gets it
            // added to the list and selected.
            if (project is not null && _createProjectCaller == "upload")
            {
                UploadDialogProjects.Add(project);
                UploadDialogSelectedProject = project;
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "SubmitCreateProject failed");
            CreateProjectError = "Failed to create project.";
        }
    }

    // ── Create Space dialog ────────────────────────────────────────────────

    [RelayCommand]
    private void CancelCreateSpace()
    {
        IsCreateSpaceDialogOpen = false;
    }

    [RelayCommand]
    private async Task SubmitCreateSpace()
    {
        try
        {
            CreateSpaceError = string.Empty;

            if (string.IsNullOrWhiteSpace(NewSpaceName))
            {
                CreateSpaceError = "Space name is required.";
                return;
            }

            // Only the "upload" caller yields a project id; any other value of _createSpaceCaller
            // produces the "No project selected." error without calling the API.
            string? projectId = _createSpaceCaller == "upload"
                ? UploadDialogSelectedProject?.Id
                : null;

            if (string.IsNullOrWhiteSpace(projectId))
            {
                CreateSpaceError = "No project selected.";
                return;
            }

            // Name and project id are required, but description and tag may be null, and they are
            // passed through as null.
            var space = await _trebleApi.CreateSpaceAsync(
                NewSpaceName.Trim(),
                projectId,
                NewSpaceDescription?.Trim(),
                NewSpaceTag?.Trim());
            IsCreateSpaceDialogOpen = false;

            if (space is not null && _createSpaceCaller == "upload")
            {
                // Adds the new space to the current list and selects it, so the upload dialog can
                // use it straight away without reloading spaces.
                UploadDialogSpaces.Add(space);
                UploadDialogSelectedSpace = space;
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "SubmitCreateSpace failed");
            CreateSpaceError = "Failed to create space.";
        }
    }
}
