/*
 * Extends a WPF ComboBox with a search box inside its drop-down that filters the items shown, and
 * a keyboard "pending" row that only becomes the selection on Enter. Each change to FilterText
 * refreshes the default collection view of ItemsSource through FilterPredicate. That predicate
 * keeps the current selection in the view but marks it so its row is collapsed while open. Up and
 * Down move a pending index through a snapshot of the filtered view and mirror it onto containers
 * as the IsPending attached flag, while mouse handlers drive a separate IsHover flag. Opening
 * hooks mouse handlers and focuses the search box; closing unhooks them, clears both flags and by
 * default empties the filter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace FennoNex.Controls
{
	public class SearchableComboBox : ComboBox
	{
		private TextBox _searchBox;
		private Popup _popup;
		private FrameworkElement _popupRoot;
		/// <summary>
		/// Default view of ItemsSource that carries FilterPredicate; null when ItemsSource is null,
		/// in which case filtering and keyboard moves do nothing.
		/// </summary>
		private ICollectionView _view;
		/// <summary>
		/// Together with _pendingIndex, tracks the row reached by Up/Down. Null and -1 mean nothing
		/// is pending. The index is an offset into MovePending's filtered snapshot, not into Items.
		/// </summary>
		private object _pendingItem;
		private int _pendingIndex = -1;
		/// <summary>
		/// True only around the assignment in CommitPendingSelection, so OnSelectionChanged skips
		/// its refresh and bookkeeping for that one change.
		/// </summary>
		private bool _suppressSelectionChange;
		/// <summary>
		/// Anchor that the first arrow press starts from; updated on each selection change and on
		/// commit.
		/// </summary>
		private object _lastCommittedItem;

		//Hover state tracking (mouse only)
		private bool _isMouseSelection;
		/// <summary>
		/// Set by FilterPredicate when SelectedItem fails the filter but is kept in the view. The
		/// row is then collapsed while open and skipped by MovePending.
		/// </summary>
		private bool _selectedItemFilteredOut;

		private enum PendingSource
		{
			None,
			Keyboard
		}
		private PendingSource _pendingSource;

		/// <summary>
		/// Held in fields so that the same delegate instances added when the drop-down opens can be
		/// removed when it closes.
		/// </summary>
		private readonly MouseEventHandler _globalMouseMoveHandler;
		private readonly MouseEventHandler _globalMouseLeaveHandler;

		/// <summary>
		/// Two-way by default, so a bound source sees each edit; every change re-runs the filter
		/// through RefreshFilter.
		/// </summary>
		public static readonly DependencyProperty FilterTextProperty =
			DependencyProperty.Register(
				nameof(FilterText),
				typeof(string),
				typeof(SearchableComboBox),
				new FrameworkPropertyMetadata(string.Empty,
					FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
					OnFilterTextChanged));

		/// <summary>
		/// Name of a public instance property, matched case-insensitively, whose value is the text
		/// searched; changing it re-filters.
		/// </summary>
		public static readonly DependencyProperty FilterMemberPathProperty =
			DependencyProperty.Register(
				nameof(FilterMemberPath),
				typeof(string),
				typeof(SearchableComboBox),
				new PropertyMetadata(null, (d,_) => ((SearchableComboBox)d).RefreshFilter()));

		public static readonly DependencyProperty WatermarkProperty =
			DependencyProperty.Register(
				nameof(Watermark),
				typeof(string),
				typeof(SearchableComboBox),
				new PropertyMetadata("Type to filter..."));

		/// <summary>
		/// When true, OnDropDownClosed empties FilterText so the next opening shows all items.
		/// </summary>
		public static readonly DependencyProperty ClearFilterOnCloseProperty =
			DependencyProperty.Register(
				nameof(ClearFilterOnClose),
				typeof(bool),
				typeof(SearchableComboBox),
				new PropertyMetadata(true));

		/// <summary>
		/// Attached flags set on ComboBoxItem containers for the style to read: IsPending marks the
		/// keyboard row, and IsHover marks the row under the mouse.
		/// </summary>
		internal static readonly DependencyProperty IsPendingProperty =
			DependencyProperty.RegisterAttached(
				"IsPending",
				typeof(bool),
				typeof(SearchableComboBox),
				new FrameworkPropertyMetadata(false));

		internal static readonly DependencyProperty IsHoverProperty =
			DependencyProperty.RegisterAttached(
				"IsHover",
				typeof(bool),
				typeof(SearchableComboBox),
				new FrameworkPropertyMetadata(false));

		static SearchableComboBox()
		{
			// Points the default style key at this type, so the look and the PART_SearchBox and
			// PART_Popup parts come from a style keyed to SearchableComboBox.
			DefaultStyleKeyProperty.OverrideMetadata(typeof(SearchableComboBox),
				new FrameworkPropertyMetadata(typeof(SearchableComboBox)));
		}

		public SearchableComboBox()
		{
			_globalMouseMoveHandler = new MouseEventHandler(Global_MouseMove);
			_globalMouseLeaveHandler = new MouseEventHandler(Global_MouseLeave);
		}

		/// <summary>
		/// Each handler is removed before being added, so applying the template more than once does
		/// not subscribe it twice.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			_searchBox = GetTemplateChild("PART_SearchBox") as TextBox;
			_popup = GetTemplateChild("PART_Popup") as Popup;
			// The popup's direct child is the element whose bounds and hit tests decide whether
			// the mouse is inside the drop-down.
			_popupRoot = _popup?.Child as FrameworkElement;

			if (_searchBox != null)
			{
				_searchBox.KeyDown -= SearchBox_KeyDown;
				_searchBox.KeyDown += SearchBox_KeyDown;
				_searchBox.PreviewKeyDown -= SearchBox_PreviewKeyDown;
				_searchBox.PreviewKeyDown += SearchBox_PreviewKeyDown;
			}

			if (_popupRoot != null)
			{
				_popupRoot.MouseLeave -= PopupChild_MouseLeave;
				_popupRoot.MouseLeave += PopupChild_MouseLeave;
				_popupRoot.PreviewMouseMove -= PopupRoot_PreviewMouseMove;
				_popupRoot.PreviewMouseMove += PopupRoot_PreviewMouseMove;
			}

			DropDownOpened -= OnDropDownOpened;
			DropDownClosed -= OnDropDownClosed;
			DropDownOpened += OnDropDownOpened;
			DropDownClosed += OnDropDownClosed;

			// The view is filtered and pending state cleared before the current selection is
			// recorded as the anchor for keyboard navigation.
			EnsureCollectionView();
			ResetPending();

		_lastCommittedItem = SelectedItem;

		ItemContainerGenerator.StatusChanged -= ItemContainerGenerator_StatusChanged;
		ItemContainerGenerator.StatusChanged += ItemContainerGenerator_StatusChanged;
		}

		private void PopupChild_MouseLeave(object sender, MouseEventArgs e)
		{
			if (!IsDropDownOpen)
				return;

			ClearAllExplicitHovers();
		}

		/// <summary>
		/// Hit-tests the pointer and walks up the visual tree until it reaches the popup root. If
		/// no ComboBoxItem lies on that path, for example over padding or the search box, every
		/// hover flag is cleared.
		/// </summary>
		private void PopupRoot_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			if (!IsDropDownOpen)
				return;

			var element = sender as FrameworkElement;
			if (element == null) return;
			var pos = e.GetPosition(element);
			var hit = element.InputHitTest(pos) as DependencyObject;
			bool over = false;

			while (hit != null && hit != element)
			{
				if (hit is ComboBoxItem)
				{
					over = true;
					break;
				}

				hit = VisualTreeHelper.GetParent(hit);
			}

			// If not over any ComboBoxItem within popup, clear all hover indicators.
			if (!over)
				ClearAllExplicitHovers();
		}

		/// <summary>
		/// When containers finish generating while open, such as after a filter refresh, the
		/// pending flags are re-applied at Background priority so the new containers get them.
		/// </summary>
		private void ItemContainerGenerator_StatusChanged(object sender, EventArgs e)
		{
			if (ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
			{
				if (IsDropDownOpen)
				{
					Dispatcher.BeginInvoke(new Action(UpdatePendingHighlight),
						System.Windows.Threading.DispatcherPriority.Background);
				}
			}
		}

		public string FilterText
		{
			get => (string)GetValue(FilterTextProperty);
			set => SetValue(FilterTextProperty, value);
		}

		private static void OnFilterTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((SearchableComboBox)d).RefreshFilter();
		}

		public string FilterMemberPath
		{
			get => (string)GetValue(FilterMemberPathProperty);
			set => SetValue(FilterMemberPathProperty, value);
		}

		public string Watermark
		{
			get => (string)GetValue(WatermarkProperty);
			set => SetValue(WatermarkProperty, value);
		}

		public bool ClearFilterOnClose
		{
			get => (bool)GetValue(ClearFilterOnCloseProperty);
			set => SetValue(ClearFilterOnCloseProperty, value);
		}

		public static void SetIsPending(DependencyObject d, bool value) => d.SetValue(IsPendingProperty, value);
		public static bool GetIsPending(DependencyObject d) => (bool)d.GetValue(IsPendingProperty);

		public static void SetIsHover(DependencyObject d, bool value) => d.SetValue(IsHoverProperty, value);
		public static bool GetIsHover(DependencyObject d) => (bool)d.GetValue(IsHoverProperty);

		/// <summary>
		/// Wires the mouse handlers on each prepared container. The -= before += keeps a
		/// re-prepared container from receiving each event twice.
		/// </summary>
		protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
		{
			base.PrepareContainerForItemOverride(element, item);

			if (element is ComboBoxItem cbi)
			{
				cbi.MouseEnter -= Hover_MouseEnter;
				cbi.MouseEnter += Hover_MouseEnter;
				cbi.MouseLeave -= Hover_MouseLeave;
				cbi.MouseLeave += Hover_MouseLeave;
				cbi.MouseLeftButtonUp -= Item_MouseLeftButtonUp;
				cbi.MouseLeftButtonUp += Item_MouseLeftButtonUp;
				cbi.MouseLeftButtonDown -= Item_MouseLeftButtonDown;
				cbi.MouseLeftButtonDown += Item_MouseLeftButtonDown;
			}
		}

		private void Item_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			_isMouseSelection = true;
		}

		/// <summary>
		/// Keeps _isMouseSelection true for the click and resets it when the dispatcher reaches
		/// ApplicationIdle, after pending work of higher priority.
		/// </summary>
		private void Item_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (!IsDropDownOpen)
				return;

			_isMouseSelection = true;

			Dispatcher.BeginInvoke(new Func<bool>(() => _isMouseSelection = false),
				System.Windows.Threading.DispatcherPriority.ApplicationIdle);
		}

		private void Hover_MouseEnter(object sender, MouseEventArgs e)
		{
			if (!IsDropDownOpen)
				return;

			if (sender is ComboBoxItem item)
			{
				// Clearing every realized container first leaves this row as the only one with
				// IsHover; InvalidateVisual and UpdateLayout make the change show at once.
				ClearAllExplicitHovers();

				SetIsHover(item, true);
				item.InvalidateVisual();
				item.UpdateLayout();
			}
		}

		private void Hover_MouseLeave(object sender, MouseEventArgs e)
		{
			if (!IsDropDownOpen)
				return;

			if (sender is ComboBoxItem item && GetIsHover(item))
			{
				SetIsHover(item, false);
				item.InvalidateVisual();
				item.UpdateLayout();
			}
		}

		/// <summary>
		/// Only realized containers are touched; ContainerFromIndex yields null for items without
		/// one, so those are skipped.
		/// </summary>
		private void ClearAllExplicitHovers()
		{
			for (int i = 0; i < Items.Count; i++)
				if (ItemContainerGenerator.ContainerFromIndex(i) is ComboBoxItem cbi)
					SetIsHover(cbi, false);
		}

		private void ClearHoverForKeyboardNav()
		{
			ClearAllExplicitHovers();
			UpdateHoverHighlight();
		}

		/// <summary>
		/// Queued at Render priority. Each realized container's flags are set false, laid out, then
		/// restored and invalidated, which makes style triggers on those flags re-evaluate.
		/// </summary>
		private void UpdateHoverHighlight()
		{
			if (!IsDropDownOpen)
				return;

			Dispatcher.BeginInvoke(new Action(() =>
			{
				for (int i = 0; i < Items.Count; i++)
				{
					if (ItemContainerGenerator.ContainerFromIndex(i) is ComboBoxItem cbi)
					{
						bool wasHover = GetIsHover(cbi);
						bool wasPending = GetIsPending(cbi);
						SetIsHover(cbi, false);
						SetIsPending(cbi, false);
						cbi.UpdateLayout();
						SetIsHover(cbi, wasHover);
						SetIsPending(cbi, wasPending);
						cbi.InvalidateVisual();
					}
				}
			}), System.Windows.Threading.DispatcherPriority.Render);
		}

		/// <summary>
		/// Detaches the filter from any earlier view before taking the default view of the current
		/// ItemsSource. That default view is shared per collection by CollectionViewSource, so
		/// other controls bound to the same collection see this filter too.
		/// </summary>
		private void EnsureCollectionView()
		{
			if (_view != null)
				_view.Filter = null;
			if (ItemsSource == null)
			{
				_view = null;
				return;
			}

			_view = CollectionViewSource.GetDefaultView(ItemsSource);
			if (_view != null)
				_view.Filter = FilterPredicate;
		}

		private bool FilterPredicate(object obj)
		{
			if (obj == null) return false;
			// Selected item (current SelectedItem) is always included so WPF keeps its container created.
			var text = GetItemText(obj);
			// Case-insensitive substring test against the trimmed filter: "ab " matches "Cabin". A
			// blank or whitespace filter passes everything.
			bool passes = string.IsNullOrWhiteSpace(FilterText) ||
			              text.IndexOf(FilterText.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
			if (obj == SelectedItem)
			{
				// Even if not passing, keep it (we hide visually)
				_selectedItemFilteredOut = !passes;
				return true;
			}
			return passes;
		}

		private string GetItemText(object item)
		{
			// Reads the FilterMemberPath property by reflection. If it is missing, holds null or
			// throws, the item's ToString() is used, and an empty string for a null item.
			if (!string.IsNullOrEmpty(FilterMemberPath))
			{
				try
				{
					var p = item.GetType().GetProperty(FilterMemberPath,
						BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
					if (p != null)
					{
						var v = p.GetValue(item);
						if (v != null) return v.ToString() ?? string.Empty;
					}
				}
				catch { }
			}
			return item?.ToString() ?? string.Empty;
		}

		/// <summary>
		/// The view is refreshed first so _selectedItemFilteredOut is recomputed, then the selected
		/// row's visibility follows it. Any pending row is dropped, because its index referred to
		/// the old filtered list.
		/// </summary>
		private void RefreshFilter()
		{
			_view?.Refresh();
			UpdateSelectedItemContainerVisibility();
			ResetPending();
			UpdatePendingHighlight();
		}

		protected override void OnSelectionChanged(SelectionChangedEventArgs e)
		{
			// A commit from CommitPendingSelection only passes through to the base, leaving the
			// anchor to be set there.
			if (_suppressSelectionChange)
			{
				base.OnSelectionChanged(e);
				return;
			}

			// A user-driven change makes the new item the navigation anchor and refreshes the
			// view, so FilterPredicate re-decides which item is kept despite the filter.
			_lastCommittedItem = SelectedItem;
			_view?.Refresh();
			base.OnSelectionChanged(e);
			UpdateSelectedItemContainerVisibility();
		}

		protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
		{
			base.OnItemsSourceChanged(oldValue, newValue);
			EnsureCollectionView();
		}

		private void OnDropDownOpened(object sender, EventArgs e)
		{
			// Added with handledEventsToo, so moves already handled by child elements still reach
			// these handlers.
			AddHandler(Mouse.MouseMoveEvent, _globalMouseMoveHandler, true);
			AddHandler(Mouse.MouseLeaveEvent, _globalMouseLeaveHandler, true);

			_isMouseSelection = false;
			//Ensure visibility reflects current sourceData
			_view?.Refresh();

			// Focus and reset steps are queued at Background priority, so they run after
			// higher-priority work such as layout of the opened popup.
			Dispatcher.BeginInvoke(new Action(() =>
			{
				_searchBox?.Focus();
				if (_searchBox != null)
					_searchBox.CaretIndex = _searchBox.Text.Length;

				//Start with no hover anywhere.
				ClearAllExplicitHovers();
				ResetPending();

				//Explicitly reset hover + pending
				for (int i = 0; i < Items.Count; i++)
				{
					if (ItemContainerGenerator.ContainerFromIndex(i) is ComboBoxItem cbi)
					{
						SetIsHover(cbi, false);
						SetIsPending(cbi, false);
						cbi.InvalidateVisual();
					}
				}

				// Only pending highlight uses selection (keyboard)
				UpdatePendingHighlight();
				UpdateSelectedItemContainerVisibility();
			}), System.Windows.Threading.DispatcherPriority.Background);
		}

		private void OnDropDownClosed(object sender, EventArgs e)
		{
			RemoveHandler(Mouse.MouseMoveEvent, _globalMouseMoveHandler);
			RemoveHandler(Mouse.MouseLeaveEvent, _globalMouseLeaveHandler);

			ClearAllExplicitHovers();
			ClearPendingHighlight();
			_isMouseSelection = false;
			// Restore the hidden selected item row AFTER close
			Dispatcher.BeginInvoke(new Action(UpdateSelectedItemContainerVisibility),
				System.Windows.Threading.DispatcherPriority.Background);

			// Setting FilterText goes through OnFilterTextChanged, so the view is refreshed
			// without the filter as part of closing.
			if (ClearFilterOnClose && !string.IsNullOrEmpty(FilterText))
				FilterText = string.Empty;
		}

		private void UpdateSelectedItemContainerVisibility()
		{
			// Finds the container whose DataContext is the selected item. It is collapsed only
			// while open and filtered out, and made visible in every other case. Nothing changes
			// if there is no selection or no realized container for it.
			if (SelectedItem == null) return;

			for (int i = 0; i < Items.Count; i++)
			{
				if (ItemContainerGenerator.ContainerFromIndex(i) is ComboBoxItem cbi &&
					ReferenceEquals(cbi.DataContext, SelectedItem))
				{
					bool hide = IsDropDownOpen && _selectedItemFilteredOut;
					cbi.Visibility = hide ? Visibility.Collapsed : Visibility.Visible;
					break;
				}
			}
		}

		private void SearchBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Down)
			{
				BeginKeyboardNav();
				MovePending(+1);
				e.Handled = true;
			}
			else if (e.Key == Key.Up)
			{
				BeginKeyboardNav();
				MovePending(-1);
				e.Handled = true;
			}
			else if (e.Key == Key.Enter)
			{
				CommitPendingSelection();
				e.Handled = true;
			}
			else if (e.Key == Key.Escape)
			{
				// Escape first clears a non-empty filter; only when the filter is already empty
				// does it close the drop-down.
				if (!string.IsNullOrEmpty(FilterText))
				{
					FilterText = string.Empty;
					e.Handled = true;
				}
				else
				{
					IsDropDownOpen = false;
					e.Handled = true;
				}
			}
		}

		private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
		}

		/// <summary>
		/// Runs in the tunneling phase for the whole control, so while open, arrows and Enter are
		/// handled here before the search box sees them; Escape with an empty filter is left
		/// unhandled. While closed, a letter, digit, Space or Backspace opens the drop-down and
		/// then queues focusing and emptying the search box.
		/// </summary>
		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			base.OnPreviewKeyDown(e);
			if (IsDropDownOpen)
			{
				if (e.Key == Key.Down || e.Key == Key.Up)
				{
					BeginKeyboardNav();
					e.Handled = true;
					MovePending(e.Key == Key.Down ? 1 : -1);
					_searchBox?.Focus();
				}
				else if (e.Key == Key.Enter)
				{
					CommitPendingSelection();
					e.Handled = true;
				}
				else if (e.Key == Key.Escape)
				{
					if (!string.IsNullOrEmpty(FilterText))
					{
						FilterText = string.Empty;
						e.Handled = true;
					}
				}
				else if (_searchBox != null && !_searchBox.IsFocused && IsTextInputKey(e))
				{
					_searchBox.Focus();
					_searchBox.CaretIndex = _searchBox.Text.Length;
				}
			}
			else if (IsTextInputKey(e))
			{
				IsDropDownOpen = true;
				Dispatcher.BeginInvoke(new Action(() =>
				{
					if (_searchBox != null)
					{
						_searchBox.Focus();
						_searchBox.Text = string.Empty;
					}
				}), System.Windows.Threading.DispatcherPriority.Background);
			}
		}
		private void BeginKeyboardNav()
		{
			// Mouse hover is cleared before a keyboard move, so the pending row becomes the one
			// emphasized.
			ClearHoverForKeyboardNav();
			_pendingSource = PendingSource.Keyboard;
		}

		private void Global_MouseMove(object sender, MouseEventArgs e)
		{
			if (!IsDropDownOpen || _popupRoot == null)
				return;

			// Position is in the popup root's own coordinates, so inside means 0..ActualWidth by
			// 0..ActualHeight; anything beyond clears hover.
			var p = Mouse.GetPosition(_popupRoot);

			//Outside → ensure no hover
			if (p.X < 0 || p.Y < 0 || p.X > _popupRoot.ActualWidth || p.Y > _popupRoot.ActualHeight)
				ClearAllExplicitHovers();
		}

		private void Global_MouseLeave(object sender, MouseEventArgs e)
		{
			if (!IsDropDownOpen)
				return;
		}

		private void ResetPending()
		{
			_pendingIndex = -1;
			_pendingItem = null;
			_pendingSource = PendingSource.None;
		}

		/// <summary>
		/// Works on a snapshot of the filtered view with nulls and the collapsed selected row
		/// removed. With nothing pending, the first press selects the last committed item (or
		/// row 0) instead of moving. After that it wraps around: Up from 0 with 5 rows gives 4,
		/// Down from 4 gives 0.
		/// </summary>
		private void MovePending(int delta)
		{
			if (_view == null) return;

			var list = new List<object>();
			foreach (var o in _view)
				if (o != null && !(_selectedItemFilteredOut && o == SelectedItem)) list.Add(o);

			if (list.Count == 0)
			{
				ResetPending();
				UpdatePendingHighlight();
				return;
			}

			// Re-locates the pending item in this fresh snapshot, since a refresh may have shifted
			// it. If it is gone, the press acts as a first press.
			EnsurePendingIndexValid(list);

			if (_pendingIndex < 0)
			{
				if (_lastCommittedItem != null)
				{
					int idx = list.IndexOf(_lastCommittedItem);
					_pendingIndex = idx >= 0 ? idx : 0;
				}
				else
				{
					_pendingIndex = 0;
				}
			}
			else
			{
				_pendingIndex += delta;
				if (_pendingIndex < 0)
					_pendingIndex = list.Count - 1;
				else if (_pendingIndex >= list.Count)
					_pendingIndex = 0;
			}

			// The range check here means an out-of-range index gives no pending item instead of an
			// exception.
			_pendingItem = (_pendingIndex >= 0 && _pendingIndex < list.Count) ? list[_pendingIndex] : null;
			_pendingSource = PendingSource.Keyboard;
			UpdatePendingHighlight();
			ScrollPendingIntoView();
		}

		/// <summary>
		/// The pending item wins over the index. For example, an item at 3 that sits at 1 after
		/// filtering gets index 1. An index with no item is filled in only if it is in range.
		/// </summary>
		private void EnsurePendingIndexValid(List<object> list)
		{
			if (_pendingItem != null)
			{
				int idx = list.IndexOf(_pendingItem);
				if (idx >= 0)
					_pendingIndex = idx;
				else
				{
					_pendingIndex = -1;
					_pendingItem = null;
				}
				return;
			}

			if (_pendingIndex >= 0 && _pendingIndex < list.Count)
			{
				_pendingItem = list[_pendingIndex];
			}
		}

		/// <summary>
		/// Finds the pending item's realized container and queues BringIntoView at Background
		/// priority. An item without a container is not scrolled to.
		/// </summary>
		private void ScrollPendingIntoView()
		{
			if (_pendingItem == null) return;

			for (int i = 0; i < Items.Count; i++)
			{
				var container = ItemContainerGenerator.ContainerFromIndex(i);
				if (container is ComboBoxItem cbi && ReferenceEquals(cbi.DataContext, _pendingItem))
				{
					Dispatcher.BeginInvoke(new Action(() =>
					{
						try { cbi.BringIntoView(); } catch { }
					}), System.Windows.Threading.DispatcherPriority.Background);
					return;
				}
			}
		}

		private void CommitPendingSelection()
		{
			// Enter with nothing pending just closes the drop-down and leaves the selection
			// unchanged.
			if (_pendingItem == null)
			{
				IsDropDownOpen = false;
				return;
			}
			// With suppression on, OnSelectionChanged skips the view refresh and the anchor
			// update, so the anchor is set directly afterwards.
			_suppressSelectionChange = true;
			SelectedItem = _pendingItem;
			_suppressSelectionChange = false;
			_lastCommittedItem = SelectedItem;
			IsDropDownOpen = false;
		}

		/// <summary>
		/// Sets IsPending only on the container whose DataContext is the pending item, forcing it
		/// off for rows that fail the view's filter. When closed, it clears every flag and the
		/// pending state.
		/// </summary>
		private void UpdatePendingHighlight()
		{
			if (!IsDropDownOpen)
			{
				ClearPendingHighlight();
				return;
			}

			for (int i = 0; i < Items.Count; i++)
			{
				if (ItemContainerGenerator.ContainerFromIndex(i) is ComboBoxItem cbi)
				{
					// If item does not pass current filter, force pending false.
					if (_view != null && !_view.PassesFilter(cbi.DataContext))
					{
						SetIsPending(cbi, false);
						continue;
					}

					bool shouldBePending =
						_pendingItem != null && ReferenceEquals(cbi.DataContext, _pendingItem);

					SetIsPending(cbi, shouldBePending);
				}
			}

			// After any pending index recalculation (filter change, keyboard move, commit edge cases),
			// ensure selected item visibility matches its filter state.
			if (IsDropDownOpen)
				UpdateSelectedItemContainerVisibility();
		}

		/// <summary>
		/// Zero-based position of the item in the filtered view by reference, or -1 when absent,
		/// null or without a view.
		/// </summary>
		private int GetFilteredIndexOf(object dataItem)
		{
			if (dataItem == null || _view == null) return -1;
			int i = 0;
			foreach (var o in _view)
			{
				if (o == dataItem) return i;
				i++;
			}
			return -1;
		}

		private void ClearPendingHighlight()
		{
			for (int i = 0; i < Items.Count; i++)
			{
				if (ItemContainerGenerator.ContainerFromIndex(i) is ComboBoxItem cbi)
					SetIsPending(cbi, false);
			}
			// Resetting the pending fields too means the next first arrow press starts again from
			// _lastCommittedItem.
			_pendingItem = null;
			_pendingIndex = -1;
			_pendingSource = PendingSource.None;
		}

		/// <summary>
		/// Keys that count as typing: letters, top-row and keypad digits, Space and Backspace.
		/// Other keys do not open the drop-down.
		/// </summary>
		private static bool IsTextInputKey(KeyEventArgs e)
		{
			if (e.Key == Key.Back || e.Key == Key.Space) return true;
			if (e.Key >= Key.A && e.Key <= Key.Z) return true;
			if (e.Key >= Key.D0 && e.Key <= Key.D9) return true;
			if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9) return true;
			return false;
		}
	}

	internal static class CollectionViewExtensions
	{
		public static bool PassesFilter(this ICollectionView view, object item)
		{
			// A view without a Filter accepts every item.
			if (view.Filter == null) return true;
			return view.Filter(item);
		}
	}
}
