/*
 * Holds the observable state behind the plugin's main panel: sign-in flags, project, space and
 * model selection, geometry-check progress and results, upload progress, the feedback overlay and
 * several modal dialogs. Most flags are source-generated properties whose change notifications
 * also refresh the derived button text, command and enabled state, so the view only binds and
 * never recomputes. Offense navigation walks the geometry entries of the selected feedback item,
 * zooming the Rhino viewport to each one through the document service. It also keeps the display
 * conduit's highlight and enabled state in step with the zoom, saving the camera on entry and
 * restoring it on exit. Services come from Host in the parameterless constructor or are passed in
 * through the internal one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AsyncAwaitBestPractices;
using FennoNex.Services.Authentication;
using FennoNex.Services.TrebleApp;
using FennoNex.Services.BinaryStore;
using FennoNex.Services.UserContext;
using FennoNex.Services.GeometryCheck;
using FennoNex.Services.RhinoAbstractions;
using Rhino.Display;
using Microsoft.Extensions.Logging;

namespace FennoNex.ViewModel;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly ILogger<MainViewModel> _log;
    private readonly IAuthenticationService _authService;
    private readonly ITrebleAppApi _trebleApi;
    private readonly IBinaryStoreApi _binaryStoreApi;
    private readonly IUserContext _userContext;
    private readonly IGeometryCheckService _geometryCheckService;
    private readonly IRhinoDocumentService _rhinoDocService;
    private readonly IDialogService _dialogService;
    private CancellationTokenSource? _geometryCheckCts;
    private readonly FeedbackConduit _feedbackConduit;
    private string? _lastCheckedGeometryHash;
    /// <summary>
    /// Read and written only through Interlocked, so a 64-bit value is never torn on 32-bit
    /// runtimes and other threads see each increment.
    /// </summary>
    private long _geometryCheckEpoch;

    public long GeometryCheckEpoch => Interlocked.Read(ref _geometryCheckEpoch);

    /// <summary>
    /// Atomic increment; safe to call off the UI thread alongside GeometryCheckEpoch reads.
    /// </summary>
    internal void AdvanceGeometryCheckEpoch() => Interlocked.Increment(ref _geometryCheckEpoch);
    internal void SetLastCheckedGeometryHash(string hash) => _lastCheckedGeometryHash = hash;

    [ObservableProperty]
    private bool _isDebugMode;
    public bool IsDebugModeAllowed { get; set; }

    [ObservableProperty]
    private bool _hasModels;
    
    [ObservableProperty]
    private ProjectDto _selectedProject = null!;
    
    [ObservableProperty]
    private SpaceDto _selectedSpace = null!;

    /// <summary>
    /// A new model changes whether an id is present, so the upload label and primary-button
    /// enablement are re-announced with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedModelId), nameof(ModelUploadButtonText), nameof(IsPrimaryButtonEnabled))]
    private ModelDto _selectedModel = null!;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PrimaryButtonCommand))]
    private ModelBaseDto _selectedModelBase = null!;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PrimaryButtonCommandParameter))]
    private ModelBaseView _selectedModelBaseView = null!;

    /// <summary>
    /// Example: a model whose Id is Guid.Empty (or no model at all) gives "Create new Model"; any
    /// other Id gives "Upload as new Model".
    /// </summary>
    public string ModelUploadButtonText => !HasSelectedModelId ? "Create new Model" : "Upload as new Model";

    public bool HasSelectedModelId
    {
        get
        {
            // The field is declared non-nullable but starts as null!, so this guard is what keeps
            // the getter from throwing before a model is selected.
            if (SelectedModel == null)
            {
                return false;
            }
            return SelectedModel.Id != Guid.Empty;
        }
    }

    [ObservableProperty]
    private bool _isLoginFinished;

    [ObservableProperty]
    private bool _showResendVerification;

    /// <summary>
    /// Counter rather than a flag, so overlapping operations can each mark themselves busy. The
    /// panel stays busy until every set to true has been matched by a set to false. Example: true,
    /// true, false leaves the count at 1 and IsBusy true.
    /// </summary>
    private uint _isBusyCount;
    public bool IsBusy
    {
        get => _isBusyCount != 0;
        set
        {
            if (value)
            {
                _isBusyCount++;
            }
            else
            {
                _isBusyCount--;
            }
            // Raised on every set, even when the visible true/false result does not change.
            OnPropertyChanged();
        }
    }

    [ObservableProperty] private bool _isInitialized;
    [ObservableProperty] private bool _isAuthenticated;
    [ObservableProperty] private bool _isUnsupportedVersion;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRunGeometryCheck), nameof(IsPrimaryButtonEnabled), nameof(PrimaryButtonText), nameof(PrimaryButtonCommand), nameof(PrimaryButtonCommandParameter))]
    private bool _hasTrebleMetadata;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRunGeometryCheck), nameof(IsPrimaryButtonEnabled), nameof(PrimaryButtonText), nameof(PrimaryButtonCommand))]
    private bool _hasTrebleGeometry;

    [ObservableProperty] private string? _authInfo;
    [ObservableProperty] private string? _userEmail;

    // Geometry check state (raw fields for view-model logic)
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRunGeometryCheck), nameof(CheckGeometryButtonText), nameof(IsPrimaryButtonEnabled))]
    private bool _isGeometryCheckRunning;
    [ObservableProperty] private bool _hasGeometryCheckStatus;
    [ObservableProperty] private double _geometryCheckPercent;
    [ObservableProperty] private bool _isGeometryCheckProgressVisible;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PrimaryButtonText), nameof(PrimaryButtonCommand), nameof(PrimaryButtonCommandParameter), nameof(IsPrimaryButtonEnabled))]
    private bool _hasGeometryCheckResults;
    [ObservableProperty] private bool _hasGeometryCheckWarnings;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PrimaryButtonText), nameof(PrimaryButtonCommand), nameof(PrimaryButtonCommandParameter), nameof(IsPrimaryButtonEnabled), nameof(ShowPrimaryButton))]
    private bool _isModelUploaded;

    public ObservableCollection<string> GeometryCheckErrors { get; } = new();
    public ObservableCollection<string> GeometryCheckWarnings { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UploadProgressPercent), nameof(UploadProgressText))]
    private long _uploadBytesTransferred;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UploadProgressPercent), nameof(UploadProgressText), nameof(IsUploadInProgress))]
    private long _uploadTotalBytes;

    /// <summary>
    /// Example: 5,242,880 of 20,971,520 bytes gives 25.0. Returns 0 while the total is unknown,
    /// which avoids dividing by zero.
    /// </summary>
    public double UploadProgressPercent => UploadTotalBytes > 0
        ? (double)UploadBytesTransferred / UploadTotalBytes * 100.0
        : 0;

    /// <summary>
    /// Progress is only reported as in progress for uploads larger than 1 MiB (1024 × 1024 bytes);
    /// smaller ones never report it.
    /// </summary>
    public bool IsUploadInProgress => UploadTotalBytes > 1048576;

    /// <summary>
    /// Example: 3,145,728 of 10,485,760 bytes gives "Uploading 3.0 / 10.0 MB", formatted with the
    /// current culture.
    /// </summary>
    public string UploadProgressText => UploadTotalBytes > 0
        ? $"Uploading {UploadBytesTransferred / (1024.0 * 1024.0):F1} / {UploadTotalBytes / (1024.0 * 1024.0):F1} MB"
        : string.Empty;

    // Geometry check interaction state
    [ObservableProperty] private string _geometryCheckStatus = string.Empty;
    [ObservableProperty] private string _geometryCheckSummary = string.Empty;
    public ObservableCollection<FeedbackItem> FeedbackItems { get; } = new();
    private readonly Dictionary<string, int> _badgeOffenseIndices = new();
    /// <summary>
    /// Passed to FeedbackConduit.GetOffenseBoundingBox when building zoom targets; stays at 1.0
    /// unless changed elsewhere.
    /// </summary>
    private double _metersToDocScale = 1.0;

    // Feedback dialog
    [ObservableProperty] private string _feedbackError = string.Empty;
    [ObservableProperty] private string _feedbackType = "Bug";
    [ObservableProperty] private string _feedbackDescription = string.Empty;
    [ObservableProperty] private bool _feedbackAttachLogs = true;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OffenseCount), nameof(HasZoomableOffenses), nameof(AreNavArrowsEnabled), nameof(OffenseLabel))]
    private FeedbackItem? _selectedFeedbackItem;

    // Feedback preview toggle
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FeedbackToggleTooltip))]
    private bool _isFeedbackPreviewOn;
    public string FeedbackToggleTooltip => IsFeedbackPreviewOn ? "Hide feedback" : "Show feedback";

    // Zoom to offense state
    private int _currentOffenseIndex;
    private bool _isZoomedIn;
    /// <summary>
    /// Number of geometry entries on the selected feedback item; 0 when nothing is selected or it
    /// has no geometry data.
    /// </summary>
    public int OffenseCount => SelectedFeedbackItem?.GeometryData?.Count ?? 0;
    public bool HasZoomableOffenses => OffenseCount > 0;
    public bool IsZoomedIn => _isZoomedIn;
    public bool AreNavArrowsEnabled => _isZoomedIn && OffenseCount > 1;
    /// <summary>
    /// One-based for display: index 2 of 5 offenses reads "3/5". Empty when not zoomed.
    /// </summary>
    public string OffenseLabel => _isZoomedIn && OffenseCount > 0 ? $"{_currentOffenseIndex + 1}/{OffenseCount}" : string.Empty;

    /// <summary>
    /// The conduit is switched off while the camera moves and switched back on, with a redraw, only
    /// if it was on before. An empty selection or an invalid bounding box returns before anything
    /// changes.
    /// </summary>
    private void ZoomToCurrentOffense()
    {
        if (SelectedFeedbackItem == null || OffenseCount == 0) return;

        var bbox = FeedbackConduit.GetOffenseBoundingBox(SelectedFeedbackItem, _currentOffenseIndex, _metersToDocScale);
        if (!bbox.IsValid) return;

        var wasEnabled = _feedbackConduit?.Enabled ?? false;
        if (_feedbackConduit != null) _feedbackConduit.Enabled = false;

        _rhinoDocService?.ZoomToBoundingBox(bbox.Min.X, bbox.Min.Y, bbox.Min.Z, bbox.Max.X, bbox.Max.Y, bbox.Max.Z);
        _feedbackConduit?.SetSelectedOffense(_currentOffenseIndex);

        if (_feedbackConduit != null && wasEnabled)
        {
            _feedbackConduit.Enabled = true;
            _rhinoDocService?.RedrawViews();
        }
    }

    [RelayCommand]
    private void ToggleZoom()
    {
        if (OffenseCount == 0) return;
        // The camera is saved before the first zoom so that leaving zoom can restore the view the
        // user had.
        _isZoomedIn = !_isZoomedIn;
        if (_isZoomedIn)
        {
            _rhinoDocService?.SaveViewportCamera();
            // Named viewports and the badge map are cleared on both entry and exit, so neither
            // carries over between zoom sessions.
            _rhinoDocService?.ClearNamedViewports();
            _badgeOffenseIndices.Clear();
            ZoomToCurrentOffense();
        }
        else
        {
            var wasEnabled = _feedbackConduit?.Enabled ?? false;
            if (_feedbackConduit != null) _feedbackConduit.Enabled = false;
            _rhinoDocService?.ClearNamedViewports();
            _badgeOffenseIndices.Clear();
            _rhinoDocService?.RestoreViewportCamera();
            // -1 removes the highlighted offense from the overlay. _currentOffenseIndex itself is
            // kept, so zooming in again returns to the same offense.
            _feedbackConduit?.SetSelectedOffense(-1);
            if (_feedbackConduit != null && wasEnabled)
            {
                _feedbackConduit.Enabled = true;
                _rhinoDocService?.RedrawViews();
            }
        }
        // _isZoomedIn is a plain field rather than a generated property, so its dependents must be
        // announced by hand.
        OnPropertyChanged(nameof(IsZoomedIn));
        OnPropertyChanged(nameof(AreNavArrowsEnabled));
        OnPropertyChanged(nameof(OffenseLabel));
    }
    [RelayCommand]
    private void NextOffense()
    {
        if (!_isZoomedIn || OffenseCount <= 1) return;
        // Wraps forward: with 3 offenses, index 2 becomes 0.
        _currentOffenseIndex = (_currentOffenseIndex + 1) % OffenseCount;
        ZoomToCurrentOffense();
        OnPropertyChanged(nameof(OffenseLabel));
    }

    [RelayCommand]
    private void PreviousOffense()
    {
        if (!_isZoomedIn || OffenseCount <= 1) return;
        // Adding OffenseCount keeps the left operand non-negative, because C# % keeps the sign of
        // the dividend. With 3 offenses, index 0 becomes (0 - 1 + 3) % 3 = 2.
        _currentOffenseIndex = (_currentOffenseIndex - 1 + OffenseCount) % OffenseCount;
        ZoomToCurrentOffense();
        OnPropertyChanged(nameof(OffenseLabel));
    }

    /// <summary>
    /// Re-pushes the selected item to the overlay and reapplies the highlight when zoomed. The
    /// overlay is shown only while the preview toggle is on and an item is selected. Views are
    /// redrawn in every case, even when no conduit exists.
    /// </summary>
    private void UpdateFeedbackConduit()
    {
        if (_feedbackConduit != null)
        {
            if (IsFeedbackPreviewOn && SelectedFeedbackItem != null)
            {
                _feedbackConduit.SetFeedbackData(SelectedFeedbackItem);
                if (_isZoomedIn) _feedbackConduit.SetSelectedOffense(_currentOffenseIndex);
                _feedbackConduit.Enabled = true;
            }
            else
            {
                _feedbackConduit.Enabled = false;
            }
        }
        _rhinoDocService?.RedrawViews();
    }

    public bool CanRunGeometryCheck => HasTrebleMetadata && HasTrebleGeometry && !IsGeometryCheckRunning;

    public string CheckGeometryButtonText => IsGeometryCheckRunning ? "Checking..." : "Check Geometry";

    /// <summary>
    /// Checked in priority order: missing metadata wins over everything, and an uploaded model wins
    /// over check results. With metadata, results and an upload, the text is "Open in Treble".
    /// </summary>
    public string PrimaryButtonText
    {
        get
        {
            if (!HasTrebleMetadata) return "Set up layers";
            if (IsModelUploaded) return "Open in Treble";
            if (HasGeometryCheckResults) return "Upload geometry";
            return HasTrebleGeometry ? "Check geometry" : "Add geometry";
        }
    }

    /// <summary>
    /// Mirrors the PrimaryButtonText branches one for one. The "Add geometry" case returns no
    /// command.
    /// </summary>
    public ICommand? PrimaryButtonCommand
    {
        get
        {
            if (!HasTrebleMetadata) return CreateTrebleDataCommand;
            if (IsModelUploaded) return OpenModelInWebClientCommand;
            if (HasGeometryCheckResults) return OpenModelDialogCommand;
            return HasTrebleGeometry ? CheckGeometryCommand : null;
        }
    }

    public object? PrimaryButtonCommandParameter
    {
        get
        {
            // Only the uploaded state needs a parameter, the model id handed to the
            // open-in-web-client command. Every other branch binds null.
            if (IsModelUploaded && SelectedModelBaseView != null) return SelectedModelBaseView.LatestModelId;
            return null;
        }
    }

    // Upload dialog
    [ObservableProperty] private bool _isFeedbackDialogOpen;
    [ObservableProperty] private bool _isFeedbackSubmitting;
    [ObservableProperty] private bool _isUploadDialogOpen;
    [ObservableProperty] private bool _isUploadDialogInitializing;
    [ObservableProperty] private ObservableCollection<ProjectDto> _uploadDialogProjects = new();
    [ObservableProperty] private ObservableCollection<SpaceDto> _uploadDialogSpaces = new();
    [ObservableProperty] private ProjectDto? _uploadDialogSelectedProject;
    [ObservableProperty] private SpaceDto? _uploadDialogSelectedSpace;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUploadModelName))]
    private string _uploadModelName = string.Empty;
    [ObservableProperty] private string _uploadDialogError = string.Empty;

    private int _uploadLoadSpacesVersion;

    // Fetch dialog
    [ObservableProperty] private bool _isFetchDialogOpen;
    [ObservableProperty] private bool _isFetchDialogInitializing;
    [ObservableProperty] private bool _isFetchDialogLoadingModels;
    [ObservableProperty] private List<ProjectDto> _fetchDialogProjects = new();
    [ObservableProperty] private List<SpaceDto> _fetchDialogSpaces = new();
    [ObservableProperty] private List<ModelBaseView> _fetchDialogModelBases = new();
    [ObservableProperty] private ProjectDto? _fetchDialogSelectedProject;
    [ObservableProperty] private SpaceDto? _fetchDialogSelectedSpace;
    private int _fetchLoadSpacesVersion;
    private bool _fetchModelBasesRefreshPending;

    // Create project dialog
    [ObservableProperty] private bool _isCreateProjectDialogOpen;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNewProjectName))]
    private string _newProjectName = string.Empty;
    [ObservableProperty] private string _newProjectDescription = string.Empty;
    [ObservableProperty] private string _createProjectError = string.Empty;
    private string? _createProjectCaller;

    // Create space dialog
    [ObservableProperty] private bool _isCreateSpaceDialogOpen;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNewSpaceName))]
    private string _newSpaceName = string.Empty;
    [ObservableProperty] private string _newSpaceDescription = string.Empty;
    [ObservableProperty] private string _newSpaceTag = string.Empty;
    [ObservableProperty] private string _createSpaceError = string.Empty;
    private string? _createSpaceCaller;

    private int _openModalCount;

    public MainViewModel()
    {
        // Services are resolved from the Host service locator when the view creates this instance
        // through the parameterless constructor.
        _log = Host.GetService<ILogger<MainViewModel>>();
        _authService = Host.GetService<IAuthenticationService>();
        _trebleApi = Host.GetService<ITrebleAppApi>();
        _binaryStoreApi = Host.GetService<IBinaryStoreApi>();
        _userContext = Host.GetService<IUserContext>();
        _geometryCheckService = Host.GetService<IGeometryCheckService>();
        _rhinoDocService = Host.GetService<IRhinoDocumentService>();
        _dialogService = Host.GetService<IDialogService>();
        _feedbackConduit = new FeedbackConduit();
    }

    /// <summary>
    /// Takes every service as a parameter instead of using Host. No conduit is created, so the null
    /// checks on _feedbackConduit skip all overlay updates for an instance built this way.
    /// </summary>
    internal MainViewModel(
        ILogger<MainViewModel> log,
        IAuthenticationService authService,
        ITrebleAppApi trebleApi,
        IBinaryStoreApi binaryStoreApi,
        IUserContext userContext,
        IGeometryCheckService geometryCheckService,
        IRhinoDocumentService rhinoDocService,
        IDialogService dialogService)
    {
        _log = log;
        _authService = authService;
        _trebleApi = trebleApi;
        _binaryStoreApi = binaryStoreApi;
        _userContext = userContext;
        _geometryCheckService = geometryCheckService;
        _rhinoDocService = rhinoDocService;
        _dialogService = dialogService;
    }
}
