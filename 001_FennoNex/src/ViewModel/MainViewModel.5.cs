using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using Git.Wrapper;
using System.Windows;
using AsyncAwaitBestPractices;
using AsyncAwaitBestPractices.MVVM;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Rhino.PlugIns;
using Sentry;
using Treble.Core;
using Treble.Core.GIT;
using Treble.Core.Rhino;
using FennoNex.Rhino;
using Treble.Core.Rhino.Enum;
using Treble.Core.Utils;
using FennoNex.Converter;
using FennoNex.General.Extension;
using FennoNex.Properties;
using FennoNex.Services;
using FennoNex.Services.GIT;
using FennoNex.Services.GeometryCheck;
using FennoNex.Services.Logging;
using FennoNex.Services.TrebleApp;
using FennoNex.Services.Trebleshot;
using static FennoNex.General.Utils.ModelUtils;
using FennoNex.Models.AppConfig;

namespace FennoNex.ViewModel;

public sealed partial class MainViewModel : ObservableObject
{
    // ── Dialog properties ────────────────────────────────────────────────

    // --- Uploading ---

    [ObservableProperty]
    public partial bool IsUploadDialogInitializing { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<ProjectDto> UploadDialogProjects { get; set; }

    [ObservableProperty]
    public partial ProjectDto UploadDialogSelectedProject { get; set; }

    partial void OnUploadDialogSelectedProjectChanged(ProjectDto value)
    {
        // Each selection change bumps the version before loading. A load that finishes after a
        // newer selection can be matched against the latest version by LoadUploadDialogSpaces.
        var version = ++_uploadLoadSpacesVersion;
        LoadUploadDialogSpaces(version).SafeFireAndForget(e => _log.LogError(e, "LoadUploadDialogSpaces failed"));
    }

    [ObservableProperty]
    public partial ObservableCollection<SpaceDto> UploadDialogSpaces { get; set; }

    [ObservableProperty]
    public partial SpaceDto UploadDialogSelectedSpace { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasUploadModelName))]
    public partial string UploadModelName { get; set; }

    [ObservableProperty]
    public partial string UploadDialogError { get; set; }

    // --- Fetching ---

    [ObservableProperty]
    public partial bool IsFetchDialogOpen { get; set; }

    [ObservableProperty]
    public partial bool IsFetchDialogInitializing { get; set; }

    [ObservableProperty]
    public partial bool IsFetchDialogLoadingModels { get; set; }

    [ObservableProperty]
    public partial List<ProjectDto> FetchDialogProjects { get; set; } = [];

    [ObservableProperty]
    public partial ProjectDto? FetchDialogSelectedProject { get; set; }

    partial void OnFetchDialogSelectedProjectChanged(ProjectDto? value)
    {
        // Same versioning as the upload dialog, kept in a separate counter so the two dialogs'
        // loads do not invalidate each other.
        var version = ++_fetchLoadSpacesVersion;
        LoadFetchDialogSpaces(version).SafeFireAndForget(e => _log.LogError(e, "LoadFetchDialogSpaces failed"));
    }

    [ObservableProperty]
    public partial List<SpaceDto> FetchDialogSpaces { get; set; } = [];

    [ObservableProperty]
    public partial SpaceDto? FetchDialogSelectedSpace { get; set; }

    [ObservableProperty]
    public partial List<ModelBaseView> FetchDialogModelBases { get; set; } = [];

    // --- Creating Projects ---

    [ObservableProperty]
    public partial bool IsCreateProjectDialogOpen { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNewProjectName))]
    public partial string NewProjectName { get; set; }

    [ObservableProperty]
    public partial string NewProjectDescription { get; set; }

    [ObservableProperty]
    public partial string CreateProjectError { get; set; }

    // --- Creating Spaces ---

    [ObservableProperty]
    public partial bool IsCreateSpaceDialogOpen { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNewSpaceName))]
    public partial string NewSpaceName { get; set; }

    [ObservableProperty]
    public partial string NewSpaceDescription { get; set; }

    [ObservableProperty]
    public partial string NewSpaceTag { get; set; }

    [ObservableProperty]
    public partial string CreateSpaceError { get; set; }

    // ── Trebleshot state ──────────────────────────────────────────────────

    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(PrimaryButtonText),
                              nameof(PrimaryButtonCommand),
                              nameof(PrimaryButtonCommandParameter))]
    public partial bool HasTrebleMetadata { get; set; }

    /// <summary>
    /// The primary button's text, command and parameter all depend on this flag, so all three are
    /// re-raised here as well as through the attributes.
    /// </summary>
    partial void OnHasTrebleMetadataChanged(bool value)
    {
        OnPropertyChanged(nameof(PrimaryButtonText));
        OnPropertyChanged(nameof(PrimaryButtonCommand));
        OnPropertyChanged(nameof(PrimaryButtonCommandParameter));
        // Gaining metadata re-evaluates whether Treble geometry is present. Losing it clears any
        // geometry check state.
        if (value)
            RefreshHasTrebleGeometryPublic();
        else
            ClearGeometryCheckState();
    }

    // ---- GeometryCheck ----

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanRunGeometryCheck),
                                                  nameof(CheckGeometryButtonText),
                                                  nameof(IsPrimaryButtonEnabled))]
    public partial bool IsGeometryCheckRunning { get; set; }

    /// <summary>
    /// The running flag changes what the primary button shows, whether it is enabled and whether it
    /// is visible, along with the check button itself. Every dependent property is raised here.
    /// </summary>
    partial void OnIsGeometryCheckRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(CanRunGeometryCheck));
        OnPropertyChanged(nameof(CheckGeometryButtonText));
        OnPropertyChanged(nameof(PrimaryButtonText));
        OnPropertyChanged(nameof(PrimaryButtonCommand));
        OnPropertyChanged(nameof(PrimaryButtonCommandParameter));
        OnPropertyChanged(nameof(IsPrimaryButtonEnabled));
        OnPropertyChanged(nameof(ShowPrimaryButton));
    }

    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(PrimaryButtonText),
                              nameof(PrimaryButtonCommand),
                              nameof(PrimaryButtonCommandParameter),
                              nameof(IsPrimaryButtonEnabled))]
    public partial bool HasGeometryCheckResults { get; set; }

    partial void OnHasGeometryCheckResultsChanged(bool value)
    {
        OnPropertyChanged(nameof(PrimaryButtonText));
        OnPropertyChanged(nameof(PrimaryButtonCommand));
        OnPropertyChanged(nameof(PrimaryButtonCommandParameter));
        OnPropertyChanged(nameof(IsPrimaryButtonEnabled));
    }

    // ---- Upload ----
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(UploadProgressPercent), nameof(UploadProgressText))]
    public partial long UploadBytesTransferred { get; set; }

    /// <summary>
    /// Progress percent and text are derived from transferred and total bytes, so they are
    /// re-raised whenever either value changes.
    /// </summary>
    partial void OnUploadBytesTransferredChanged(long value)
    {
        OnPropertyChanged(nameof(UploadProgressPercent));
        OnPropertyChanged(nameof(UploadProgressText));
    }

    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(UploadProgressPercent), nameof(UploadProgressText), nameof(IsUploadInProgress))]
    public partial long UploadTotalBytes { get; set; }

    /// <summary>
    /// A change in the total also changes IsUploadInProgress, which is raised here along with the
    /// progress values.
    /// </summary>
    partial void OnUploadTotalBytesChanged(long value)
    {
        OnPropertyChanged(nameof(UploadProgressPercent));
        OnPropertyChanged(nameof(UploadProgressText));
        OnPropertyChanged(nameof(IsUploadInProgress));
    }

    // ── GeometryCheck results ─────────────────────────────────────────
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(OffenseCount), nameof(HasZoomableOffenses), nameof(AreNavArrowsEnabled), nameof(OffenseLabel))]
    public partial FeedbackItem? SelectedFeedbackItem { get; set; }

    // Called by MVVM source-gen when SelectedFeedbackItem changes — ensures conduit
    // always reflects the new selection regardless of which code path triggered it
    // (badge click, nav arrow, or programmatic from OnRedrawFeedback/ToggleZoomFeedback).
    partial void OnSelectedFeedbackItemChanged(FeedbackItem? oldValue, FeedbackItem? newValue)
    {
        if (oldValue is not null)
            oldValue.IsSelected = false;
        if (newValue is not null)
            newValue.IsSelected = true;

        // Save old badge's index and restore the new badge's last-seen index.
        if (oldValue is not null)
        {
            // Keyed by badge Code, so revisiting a badge resumes at the same offense rather than
            // the first one.
            _badgeOffenseIndices[oldValue.Code] = _currentOffenseIndex;
            // A named viewport is saved only while zoomed in, so switching back can restore the
            // exact camera instead of recomputing a zoom.
            if (_isZoomedIn)
                _rhinoDocService?.SaveNamedViewport(oldValue.Code);
        }
        // Restores the offense position last seen on this badge. A badge visited for the first
        // time, or a null selection, starts at 0.
        _currentOffenseIndex = newValue is not null && _badgeOffenseIndices.TryGetValue(newValue.Code, out int savedIndex) ? savedIndex : 0;

        OnPropertyChanged(nameof(OffenseCount));
        OnPropertyChanged(nameof(HasZoomableOffenses));
        OnPropertyChanged(nameof(IsZoomedIn));
        OnPropertyChanged(nameof(AreNavArrowsEnabled));
        OnPropertyChanged(nameof(OffenseLabel));

        // The conduit is rebuilt only while the preview is on. When it is off, the new selection
        // is drawn the next time the preview is switched on.
        if (IsFeedbackPreviewOn)
            UpdateFeedbackConduit();

        // Re-zooms only when zoom mode is active and the new badge has geometry to frame. A badge
        // with null or empty GeometryData leaves the view as it is.
        if (_isZoomedIn && newValue is not null && (newValue.GeometryData?.Count ?? 0) > 0)
        {
            // The conduit is switched off during the camera change and switched back on only if it
            // was on before. The preview is never turned on here when the user had it off.
            bool wasEnabled = _feedbackConduit?.Enabled ?? false;
            if (_feedbackConduit is not null) _feedbackConduit.Enabled = false;
            // Falls back to zooming on the current offense when no saved viewport exists for this
            // Code, or when the restore does not report true.
            if (_rhinoDocService?.RestoreNamedViewport(newValue.Code) != true)
                ZoomToCurrentOffense();
            if (_feedbackConduit is not null && wasEnabled)
            {
                _feedbackConduit.Enabled = true;
                // Redraw after re-enabling so the restored conduit shows up in the new view.
                _rhinoDocService?.RedrawViews();
            }
        }
    }

    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(FeedbackToggleTooltip))]
    public partial bool IsFeedbackPreviewOn { get; set; }

    /// <summary>
    /// Toggling the preview rebuilds the conduit in both directions, so switching it off also goes
    /// through UpdateFeedbackConduit.
    /// </summary>
    partial void OnIsFeedbackPreviewOnChanged(bool value)
    {
        OnPropertyChanged(nameof(FeedbackToggleTooltip));
        UpdateFeedbackConduit();
    }
}
