/*
 * Turns upload and geometry-check progress reports into bound view-model properties, logs geometry
 * progress, and reloads fetch-dialog model bases when the selected space changes.
 */
using System;
using AsyncAwaitBestPractices;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using FennoNex.Services.GeometryCheck;
using FennoNex.Services.TrebleApp;

namespace FennoNex.ViewModel;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Matching ignores case, so adding a name that differs from an entry only in case counts as a
    /// duplicate and Add returns false.
    /// </summary>
    internal static readonly HashSet<string> UnsupportedFetchApplications =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Item1 is the bytes sent so far and Item2 the total; both go straight to the bound
    /// properties.
    /// </summary>
    private void OnUploadProgress((long, long) p)
    {
        UploadBytesTransferred = p.Item1;
        UploadTotalBytes = p.Item2;
    }

    private void LogGeometryCheckProgress(GeometryCheckProgress geoP)
    {
        _log.LogDebug(
            "Geometry check progress: {Status} ({Percent}%)", geoP.Status, geoP.Percent
        );
    }

    private void OnUploadDialogProgress((long, long) p)
    {
        UploadBytesTransferred = p.Item1;
        UploadTotalBytes = p.Item2;
    }

    private void OnGeometryCheckProgress(GeometryCheckProgress geoP)
    {
        GeometryCheckStatus = geoP.Status;
        // A report with no percent hides the bar and sets the percent to 0 rather than keeping the
        // previous value.
        IsGeometryCheckProgressVisible = geoP.Percent.HasValue;
        GeometryCheckPercent = geoP.Percent.GetValueOrDefault();
    }

    #region Fetch dialog commands

    /// <summary>
    /// Fires whenever FetchDialogSelectedSpace changes. Runs LoadFetchDialogModelBases
    /// inside SafeFireAndForget so errors inside the load are logged instead of
    /// becoming unobserved-exception noise.
    /// </summary>
    partial void OnFetchDialogSelectedSpaceChanged(SpaceDto? value)
    {
        LoadFetchDialogModelBases().SafeFireAndForget(e => _log.LogError(e, "LoadFetchDialogModelBases failed"));
    }

    #endregion
}
