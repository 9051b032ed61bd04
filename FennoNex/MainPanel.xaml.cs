/*
 * Hosts the plugin's WPF panel and connects Rhino document events and system resume to the
 * MainViewModel set as DataContext. Every event handler re-posts itself to the UI dispatcher
 * before touching the view model. Object changes are debounced for 500 ms, so a burst of edits
 * yields one geometry check. Layer-structure changes, document opens and resume trigger immediate
 * refreshes. Loaded and Unloaded add and remove the static Rhino subscriptions, guarded by a flag.
 * Smaller handlers position the account menu, select feedback items and size the list's first
 * column.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AsyncAwaitBestPractices;
using Microsoft.Win32;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Serilog;
using FennoNex.Services.GeometryCheck;
using FennoNex.ViewModel;

namespace FennoNex
{
    public partial class MainPanel : UserControl
    {
        private static readonly ILogger _log = Log.ForContext<MainPanel>();

        /// <summary>
        ///     Debounce token source: cancels the previous pending geometry check when a new event fires.
        /// </summary>
        private System.Threading.CancellationTokenSource? _geometryChangeCts;

        /// <summary>
        /// Init runs only on the first load; later loads, such as the panel being shown again,
        /// refresh from the current document instead.
        /// </summary>
        private bool _hasInitCompleted;
        /// <summary>
        /// Guards the static RhinoDoc events so a second subscribe does not add each handler twice
        /// and double every notification.
        /// </summary>
        private bool _eventsSubscribed;

        /// <summary>
        ///     True when user signed in with Auth0.
        /// </summary>
        public bool IsAuthenticated { get; set; }

        private bool IsUserInteractionMaterial { get; set; }
    
        public MainPanel()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                SubscribeToGeometryEvents();
                SystemEvents.PowerModeChanged += OnPowerModeChanged;

                if (!_hasInitCompleted)
                {
                    ((MainViewModel)DataContext).Init().SafeFireAndForget(ex =>
                        _log.Error(ex, "Init failed in MainPanel UserControl_Loaded"));
                    _hasInitCompleted = true;
                }
                else
                {
                    // Re-render from current Rhino document state.
                    if (DataContext is MainViewModel vm) vm.RefreshMetadataAndGeometry();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "UserControl_Loaded failed");
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // The events are static, so they would keep reaching a hidden panel unless removed
            // here.
            UnsubscribeFromGeometryEvents();
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;

            // Cancel any pending debounced check
            _geometryChangeCts?.Cancel();
            _geometryChangeCts?.Dispose();
            _geometryChangeCts = null;
        }

        // ── Geometry change event subscriptions ──────────────────────────────

        private void SubscribeToGeometryEvents()
        {
            if (_eventsSubscribed) return;
            _eventsSubscribed = true;

            RhinoDoc.AddRhinoObject += OnRhinoGeometryEvent;
            RhinoDoc.DeleteRhinoObject += OnRhinoGeometryEvent;
            RhinoDoc.UndeleteRhinoObject += OnRhinoGeometryEvent;
            RhinoDoc.ReplaceRhinoObject += OnRhinoReplaceEvent;
            RhinoDoc.ModifyObjectAttributes += OnRhinoModifyAttributesEvent;
            RhinoDoc.LayerTableEvent += OnRhinoLayerTableEvent;
            RhinoDoc.EndOpenDocument += OnDocumentOpened;
        }

        private void UnsubscribeFromGeometryEvents()
        {
            if (!_eventsSubscribed) return;
            _eventsSubscribed = false;

            RhinoDoc.AddRhinoObject -= OnRhinoGeometryEvent;
            RhinoDoc.DeleteRhinoObject -= OnRhinoGeometryEvent;
            RhinoDoc.UndeleteRhinoObject -= OnRhinoGeometryEvent;
            RhinoDoc.ReplaceRhinoObject -= OnRhinoReplaceEvent;
            RhinoDoc.ModifyObjectAttributes -= OnRhinoModifyAttributesEvent;
            RhinoDoc.LayerTableEvent -= OnRhinoLayerTableEvent;
            RhinoDoc.EndOpenDocument -= OnDocumentOpened;
        }
        
        /// <summary>
        /// Because of the flag, a plain Subscribe would do nothing while the flag is still true.
        /// Unsubscribing first forces the handlers to be added again.
        /// </summary>
        private void ForceResubscribeToGeometryEvents()
        {
            UnsubscribeFromGeometryEvents();
            SubscribeToGeometryEvents();
        }
        
        private void OnDocumentOpened(object? sender, DocumentOpenEventArgs e)
        {
            // Off the UI thread, the handler re-posts itself through the dispatcher so the view
            // model is only touched on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => OnDocumentOpened(sender, e));
                return;
            }

            if (DataContext is MainViewModel vm)
                vm.OnDocumentChanged();
        }

        private void ScheduleGeometryChangeCheck()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(ScheduleGeometryChangeCheck);
                return;
            }

            // Immediately update HasTrebleGeometry so the UI responds
            // without waiting for the async hash comparison.
            if (DataContext is MainViewModel vm)
                vm.RefreshHasTrebleGeometry();

            // The view model's epoch is captured when the event arrives (-1 without a
            // MainViewModel) and handed to the delayed check.
            var scheduledEpoch = DataContext is MainViewModel ep ? ep.GeometryCheckEpoch : -1L;
            
            // Debounce: cancel any pending check and start a new one after 500 ms
            var prevCts = _geometryChangeCts;
            // The new source is stored before the old one is cancelled. For example, with events
            // 100 ms apart, the first two delays are cancelled and only the third reaches the view
            // model, 500 ms after the last event.
            _geometryChangeCts = new System.Threading.CancellationTokenSource();
            prevCts?.Cancel();
            prevCts?.Dispose();

            var token = _geometryChangeCts.Token;
            DebouncedGeometryHashCheckAsync(token, scheduledEpoch)
                .SafeFireAndForget(ex =>
                {
                    // Cancellation is the normal end of a superseded check, so it is not logged.
                    if (ex is not OperationCanceledException)
                        _log.Warning(ex, "DebouncedGeometryHashCheckAsync failed");
                }, continueOnCapturedContext: false);
        }

        private async System.Threading.Tasks.Task DebouncedGeometryHashCheckAsync(
            System.Threading.CancellationToken token,
            long scheduledEpoch)
        {
            // If cancelled during the wait, Delay throws, which ends the task. The check below
            // covers a cancellation that arrives just after the delay completes.
            await System.Threading.Tasks.Task.Delay(500, token);

            if (token.IsCancellationRequested) return;

            // The await resumes on the captured UI context, so DataContext is read on the
            // dispatcher thread.
            if (DataContext is MainViewModel vm)
                vm.OnDocumentGeometryChanged(scheduledEpoch);
        }

        private void OnRhinoGeometryEvent(object? sender, RhinoObjectEventArgs e)
        {
            // Add, delete and undelete all share this handler; the event args are unused.
            ScheduleGeometryChangeCheck();
        }

        private void OnRhinoReplaceEvent(object? sender, RhinoReplaceObjectEventArgs e)
        {
            ScheduleGeometryChangeCheck();
        }

        private void OnRhinoModifyAttributesEvent(object? sender, RhinoModifyObjectAttributesEventArgs e)
        {
            ScheduleGeometryChangeCheck();
        }
        
        private void OnRhinoLayerTableEvent(object? sender, LayerTableEventArgs e)
        {
            // Modifications that keep the layer's name and parent need no
            // metadata refresh (preset / issues display).
            if (e.EventType == LayerTableEventType.Modified
                && e.OldState is { } oldLayer
                && e.NewState is { } newLayer
                && oldLayer.Name == newLayer.Name
                && oldLayer.ParentLayerId == newLayer.ParentLayerId)
                return;

            // Additions, deletions and renames or moves of layers refresh at once, without the
            // debounce.
            ScheduleLayerStructureCheck();
        }

        private void ScheduleLayerStructureCheck()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(ScheduleLayerStructureCheck);
                return;
            }

            if (DataContext is MainViewModel vm)
                vm.RefreshMetadataAndGeometry();
        }

        private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
        {
            // Only resume from sleep matters; suspend and other power events are ignored.
            if (e.Mode != PowerModes.Resume)
                return;

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => OnPowerModeChanged(sender, e));
                return;
            }

            _log.Information("System resumed from sleep — re-subscribing events");
            // Called after resume so the handlers are added again even though the flag still reads
            // as subscribed.
            ForceResubscribeToGeometryEvents();

            if (DataContext is MainViewModel vm)
                vm.RefreshMetadataAndGeometry();
        }
        
        // ── Account avatar popup placement ──────────────────────────────
        private void AccountButton_Click(object sender, RoutedEventArgs e)
        {
            // The menu is opened manually, anchored below the button that was clicked.
            if (sender is Button btn && btn.ContextMenu is { } cm)
            {
                cm.PlacementTarget = btn;
                cm.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                cm.HorizontalOffset = 0;
                cm.VerticalOffset = 0;
                cm.IsOpen = true;

                // Right-align: shift left by the width difference after layout pass
                cm.Dispatcher.InvokeAsync(() =>
                {
                    cm.UpdateLayout();

                    // For example, a 200-wide menu under a 40-wide button is shifted by -160,
                    // which lines up their right edges. A menu narrower than the button stays
                    // left-aligned. Loaded priority lets the opened menu's layout finish first, so
                    // ActualWidth is current.
                    var offset = cm.ActualWidth - btn.ActualWidth;
                    if (offset > 0)
                        cm.HorizontalOffset = -offset;
                }, System.Windows.Threading.DispatcherPriority.Loaded);
            }

        }

        private void FeedbackBadge_Click(object sender, MouseButtonEventArgs e)
        {
            // The clicked badge's own DataContext is the FeedbackItem of its row.
            if (sender is FrameworkElement { DataContext: FeedbackItem item } &&
                DataContext is MainViewModel vm)
            {
                vm.SelectedFeedbackItem = item;
            }
        }

        private void ListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ListView listView = sender as ListView;
            GridView gridView = listView.View as GridView;

            // Column 0 takes the width left after the scrollbar and the other columns, and none
            // when the list is narrower than those.
            var workingWidth = listView.ActualWidth - SystemParameters.VerticalScrollBarWidth;

            for (int i = 1; i < gridView.Columns.Count; i++)
            {
                workingWidth -= gridView.Columns[i].ActualWidth;
            }

            // For example, a 400-wide list with a 17-wide scrollbar and other columns of 100 and
            // 80 gives column 0 a width of 203.
            gridView.Columns[0].Width = Math.Max(0, workingWidth);
        }
    }
}
