using Auth0.OidcClient;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ookii.Dialogs.Wpf;
using Rhino;
using Serilog;
using System.Windows;
using System.Windows.Controls;
using Treble.Core;
using Treble.Core.Api;
using Treble.Core.Auth;
using Treble.Core.Extensions;
using FennoNex.Helpers;
using FennoNex.Services;
using FennoNex.Services.GeometryCheck;
using Size = System.Drawing.Size;
using Window = System.Windows.Window;

namespace FennoNex.ViewModel
{
    public sealed partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// The selection feeds the primary button's command parameter, so that property is
        /// re-raised on change.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PrimaryButtonCommandParameter))]
        ModelBaseView _selectedModelBaseView;

        [ObservableProperty]
        bool _isLoginFinished;

        [ObservableProperty]
        bool _showResendVerification;

        [ObservableProperty]
        bool _isInitialized;

        [ObservableProperty]
        bool _isAuthenticated;

        [ObservableProperty]
        bool _isUnsupportedVersion;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanRunGeometryCheck))]
        [NotifyPropertyChangedFor(nameof(IsPrimaryButtonEnabled))]
        bool _hasTrebleMetadata;

        /// <summary>
        /// Geometry presence alters both the button label and the command it runs, so every
        /// dependent computed property must be re-raised here or bindings keep showing stale
        /// values.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanRunGeometryCheck))]
        [NotifyPropertyChangedFor(nameof(IsPrimaryButtonEnabled))]
        [NotifyPropertyChangedFor(nameof(PrimaryButtonText))]
        [NotifyPropertyChangedFor(nameof(PrimaryButtonCommand))]
        bool _hasTrebleGeometry;

        [ObservableProperty]
        string _authInfo;

        [ObservableProperty]
        string _userEmail;

        [ObservableProperty]
        bool _isGeometryCheckRunning;

        [ObservableProperty]
        bool _hasGeometryCheckStatus;

        [ObservableProperty]
        string _geometryCheckStatus;

        [ObservableProperty]
        double _geometryCheckPercent;

        [ObservableProperty]
        bool _isGeometryCheckProgressVisible;

        [ObservableProperty]
        bool _hasGeometryCheckResults;

        [ObservableProperty]
        string _geometryCheckSummary;

        [ObservableProperty]
        bool _hasGeometryCheckWarnings;

        /// <summary>
        /// Upload state drives five computed primary-button properties; when adding one that reads
        /// this field, list it here as well, since nothing else notifies the view.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PrimaryButtonText))]
        [NotifyPropertyChangedFor(nameof(PrimaryButtonCommand))]
        [NotifyPropertyChangedFor(nameof(PrimaryButtonCommandParameter))]
        [NotifyPropertyChangedFor(nameof(IsPrimaryButtonEnabled))]
        [NotifyPropertyChangedFor(nameof(ShowPrimaryButton))]
        bool _isModelUploaded;

        /// <summary>
        /// Transferred and total bytes are kept as separate raw counts; any percentage derived from
        /// them must treat a zero total as the empty case.
        /// </summary>
        [ObservableProperty]
        long _uploadBytesTransferred;

        [ObservableProperty]
        long _uploadTotalBytes;

        [ObservableProperty]
        FeedbackItem? _selectedFeedbackItem;

        [ObservableProperty]
        bool _isFeedbackPreviewOn;

        [ObservableProperty]
        bool _isFeedbackDialogOpen;

        [ObservableProperty]
        string _feedbackError;

        [ObservableProperty]
        bool _isFeedbackSubmitting;

        [ObservableProperty]
        string _feedbackType;

        [ObservableProperty]
        string _feedbackDescription;

        [ObservableProperty]
        bool _feedbackAttachLogs;

        [ObservableProperty]
        bool _isUploadDialogOpen;
    }
}
