/*
 * Property-change hooks for MainViewModel, which the CommunityToolkit source generator calls after
 * the matching observable properties change. Most of them only re-raise PropertyChanged for
 * computed properties that depend on the changed value, so bindings re-read them. Changing a
 * project selection starts an unawaited space load tagged with a fresh version number. Changing
 * the selected feedback item swaps the items' IsSelected flags and saves and restores a per-badge
 * offense index and viewport, keyed by each item's Code.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Windows;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Rhino.PlugIns;
using Sentry;
using FennoNex.Services;
using FennoNex.Services.GeometryCheck;
using FennoNex.Services.TrebleApp;

namespace FennoNex.ViewModel;

public sealed partial class MainViewModel : ObservableObject
{
    // ── Dialog hooks ─────────────────────────────────────────────────────

    // --- Uploading ---

    partial void OnUploadDialogSelectedProjectChanged(ProjectDto value)
    {
        // Each selection bumps the counter and passes the new value to the load, which is not
        // awaited, so its failures are only logged.
        var version = ++_uploadLoadSpacesVersion;
        LoadUploadDialogSpaces(version).SafeFireAndForget(e => _log.LogError(e, "LoadUploadDialogSpaces failed"));
    }

    // --- Fetching ---

    partial void OnFetchDialogSelectedProjectChanged(ProjectDto? value)
    {
        // Same versioned, unawaited pattern as the upload dialog, with its own counter.
        var version = ++_fetchLoadSpacesVersion;
        LoadFetchDialogSpaces(version).SafeFireAndForget(e => _log.LogError(e, "LoadFetchDialogSpaces failed"));
    }

    // ── Treble metadata ───────────────────────────────────────────────────

    partial void OnHasTrebleMetadataChanged(bool value)
    {
        OnPropertyChanged(nameof(PrimaryButtonText));
        OnPropertyChanged(nameof(PrimaryButtonCommand));
        OnPropertyChanged(nameof(PrimaryButtonCommandParameter));
        // Gaining metadata re-evaluates the geometry. Losing it wipes any geometry check state.
        if (value)
            RefreshHasTrebleGeometry();
        else
            ClearGeometryCheckState();
    }

    // ---- GeometryCheck ----

    partial void OnIsGeometryCheckRunningChanged(bool value)
    {
        // Running state changes which text, command and enablement the shared primary button
        // shows, so all of them are re-raised.
        OnPropertyChanged(nameof(CanRunGeometryCheck));
        OnPropertyChanged(nameof(CheckGeometryButtonText));
        OnPropertyChanged(nameof(PrimaryButtonText));
        OnPropertyChanged(nameof(PrimaryButtonCommand));
        OnPropertyChanged(nameof(PrimaryButtonCommandParameter));
        OnPropertyChanged(nameof(IsPrimaryButtonEnabled));
        OnPropertyChanged(nameof(ShowPrimaryButton));
    }

    partial void OnHasGeometryCheckResultsChanged(bool value)
    {
        OnPropertyChanged(nameof(PrimaryButtonText));
        OnPropertyChanged(nameof(PrimaryButtonCommand));
        OnPropertyChanged(nameof(PrimaryButtonCommandParameter));
        OnPropertyChanged(nameof(IsPrimaryButtonEnabled));
    }

    // ---- Upload ----

    partial void OnUploadBytesTransferredChanged(long value)
    {
        OnPropertyChanged(nameof(UploadProgressPercent));
        OnPropertyChanged(nameof(UploadProgressText));
    }

    /// <summary>
    /// Unlike the transferred count, the total also decides IsUploadInProgress.
    /// </summary>
    partial void OnUploadTotalBytesChanged(long value)
    {
        OnPropertyChanged(nameof(UploadProgressPercent));
        OnPropertyChanged(nameof(UploadProgressText));
        OnPropertyChanged(nameof(IsUploadInProgress));
    }

    // ── GeometryCheck results ─────────────────────────────────────────

    // Called by MVVM source-gen when SelectedFeedbackItem changes — ensures conduit
    // always reflects the new selection regardless of which code path triggered it
    // (badge click, a check preselecting its first item, or clearing the check state).
    partial void OnSelectedFeedbackItemChanged(FeedbackItem? oldValue, FeedbackItem? newValue)
    {
        // Keeps the items' own IsSelected flags in step with the single selection.
        if (oldValue is not null)
            oldValue.IsSelected = false;
        if (newValue is not null)
            newValue.IsSelected = true;

        // Save old badge's index and restore the new badge's last-seen index.
        if (oldValue is not null)
        {
            // The old badge's position is remembered under its Code, and its viewport is saved
            // only while zoomed in.
            _badgeOffenseIndices[oldValue.Code] = _currentOffenseIndex;
            if (_isZoomedIn)
                _rhinoDocService?.SaveNamedViewport(oldValue.Code);
        }
        // If badge A was left at index 2, then B, which was never visited, starts at 0, and going
        // back to A restores 2.
        _currentOffenseIndex = newValue is not null && _badgeOffenseIndices.TryGetValue(newValue.Code, out int savedIndex) ? savedIndex : 0;

        OnPropertyChanged(nameof(OffenseCount));
        OnPropertyChanged(nameof(HasZoomableOffenses));
        OnPropertyChanged(nameof(IsZoomedIn));
        OnPropertyChanged(nameof(AreNavArrowsEnabled));
        OnPropertyChanged(nameof(OffenseLabel));

        // When the preview is off, the conduit is not updated here.
        if (IsFeedbackPreviewOn)
            UpdateFeedbackConduit();

        // Zoom only follows the selection if already zoomed in and the new item has geometry to
        // show.
        if (_isZoomedIn && newValue is not null && (newValue.GeometryData?.Count ?? 0) > 0)
        {
            // The conduit is disabled while the view moves and is re-enabled, followed by a
            // redraw, only if it was on before.
            bool wasEnabled = _feedbackConduit?.Enabled ?? false;
            if (_feedbackConduit is not null) _feedbackConduit.Enabled = false;
            // A missing service or no saved viewport for this Code both fall back to zooming to
            // the current offense.
            if (_rhinoDocService?.RestoreNamedViewport(newValue.Code) != true)
                ZoomToCurrentOffense();
            if (_feedbackConduit is not null && wasEnabled)
            {
                _feedbackConduit.Enabled = true;
                _rhinoDocService?.RedrawViews();
            }
        }
    }

    /// <summary>
    /// Toggling the preview refreshes the tooltip and the conduit together.
    /// </summary>
    partial void OnIsFeedbackPreviewOnChanged(bool value)
    {
        OnPropertyChanged(nameof(FeedbackToggleTooltip));
        UpdateFeedbackConduit();
    }
}
