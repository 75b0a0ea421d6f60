/*
 * Code-behind for the main window. It wires view-model events to the playlist and slide-preview
 * lists and keeps their WPF selection in step with the view model. It also turns mouse, keyboard,
 * drag-and-drop and context-menu input into view-model calls, mostly by taking a
 * MediaFileViewModel or SlideViewModel from a DataContext and acting on its Model. The gesture
 * handlers share per-press fields: _startPoint is written by every press handler, and the
 * pending-row and drag flags set on mouse-down and mouse-move are read and reset on mouse-up.
 * Elements inside templates, such as the playlist ScrollViewer, are looked up only once the window
 * has loaded, and closing the window runs the view model's close command and then shuts down the
 * whole application.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MiteZo.Helpers;
using MiteZo.Model;
using MiteZo.Services;
using MiteZo.ViewModels;
using Microsoft.Extensions.Logging;
using Screen = System.Windows.Forms.Screen;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace MiteZo
{
    public partial class MainWindowNew : Window
    {
        private readonly ILogger<MainWindowNew> _logger;
        private readonly ISettingsService _settingsService;
        private readonly IThemeService _themeService;
        private readonly MainWindowVM _viewModel;
        /// <summary>
        /// Custom data format name for row reordering. DragOver and Drop test for it to tell an
        /// internal move from an external file drop. Its payload is a List&lt;MediaFile&gt; in
        /// playlist order.
        /// </summary>
        private const string PlaylistDragDataFormat = "MiteZo.PlaylistSelection";

        // Drop indicator and scroll viewers located after load
        private Rectangle _dropIndicator;
        /// <summary>
        /// Set on Loaded from PlaylistView's template; AutoScrollPlaylistDuringDrag looks it up
        /// again while it is still null.
        /// </summary>
        private ScrollViewer _playlistScrollViewer;
        /// <summary>
        /// Looked up lazily by ScrollPreviewListBoxToCenter on first use and then kept.
        /// </summary>
        private ScrollViewer? _previewScrollViewer;
        private bool _isShuttingDown;

        // Drag & drop and click selection tracking
        private Point _startPoint;
        /// <summary>
        /// Row pressed when the click policy chose DeferCollapse; whether the selection collapses
        /// to it is decided on mouse-up. Cleared when a drag starts and on every mouse-up.
        /// </summary>
        private ListBoxItem? _pendingPlaylistSingleSelectItem;
        /// <summary>
        /// Becomes true once a playlist drag passes the system drag threshold, so the following
        /// mouse-up does not collapse the multi-selection. Reset on every press and release.
        /// </summary>
        private bool _playlistDragStarted;
        /// <summary>
        /// Distance in PlaylistView coordinates from its top or bottom edge within which a drag
        /// scrolls the list.
        /// </summary>
        private const double PlaylistAutoScrollEdgeMargin = 30.0;
        /// <summary>
        /// Gesture state shared by the slider press, move and release handlers. It decides whether
        /// a press became a drag and which value a release applies.
        /// </summary>
        private readonly SliderGesture _positionSliderGesture = new(0d);

        public MainWindowNew(
            MainWindowVM viewModel,
            ILogger<MainWindowNew> logger,
            ISettingsService settingsService,
            IThemeService themeService,
            PresentationSleepBlocker sleepBlocker)
        {
            _viewModel = viewModel;
            _logger = logger;
            _settingsService = settingsService;
            // A delegate is passed rather than the current value, so the guard reads
            // sleepBlocker.IsBlocking each time it checks.
            ScreenSaverGuard.Attach(this, () => sleepBlocker.IsBlocking);
            DataContext = _viewModel;
            _themeService = themeService;

            // Apply theme from settings
            _themeService.SetTheme(_settingsService.USettings.WindowTheme);

            // Sets only Left, Top, Width, Height and the startup location, which are window
            // properties and do not need the named elements that InitializeComponent creates.
            RestoreWindowPlacement();
            InitializeComponent();
            MiteZo.Helpers.WindowAppearance.Attach(this);
            // These handlers need VideoPositionSlider, so they can be registered only after
            // InitializeComponent has created it.
            VideoPositionSlider.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(Slider_ForceClick), true);
            VideoPositionSlider.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(Slider_ForceRelease), true);
            // A nearly transparent Grid inside the VideoView carries the program context menu
            // and the double-click handler.
            var videoHost = new System.Windows.Controls.Grid();
            // A non-null brush makes the Grid hit-testable, so clicks and right-clicks over the
            // video reach it. An alpha of 1 out of 255 keeps it practically invisible.
            videoHost.Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
            // FindResource throws when the key cannot be found, so a ProgramContextMenu resource
            // must be in scope at this point.
            videoHost.ContextMenu = (System.Windows.Controls.ContextMenu)FindResource("ProgramContextMenu");
            videoHost.MouseLeftButtonDown += Program_MouseLeftButtonDown;
            VideoView.Content = videoHost;

            BlackVideoHostBackground.Attach(this);
            Loaded += (_, _) =>
            {
                // Deferred to Loaded, when VideoView is part of the visual tree; its MediaPlayer
                // is read at that moment, not at construction.
                MiteZo.Helpers.TaskbarThumbnail.KeepFullPreview(
                    this, VideoView.MediaPlayer);

            };
            // Subscribe to the Loaded event to find our DropIndicator and ScrollViewer.
            Loaded += MainWindow_Loaded;
            // Loaded handlers run in subscription order, so the selection sync in
            // MainWindow_Loaded happens before the drop indicator and playlist ScrollViewer are
            // looked up.
            Loaded += MainWindow_FindDropIndicator;
            // Closing is raised by the Close call in btnClose_Click as well as by any other way of
            // closing the window.
            Closing += MainWindow_Closing;
        }

        private void MainWindow_FindDropIndicator(object sender, RoutedEventArgs e)
        {
            _dropIndicator = DropLineIndicator; // We gave it x:Name="DropLineIndicator" in XAML
            // The ScrollViewer comes from the ListBox template and can still be null here; drag
            // auto-scroll then retries the lookup.
            _playlistScrollViewer = FindVisualChild<ScrollViewer>(PlaylistView);
        }

        /// <summary>
        /// Uses the stored placement when its Left lies within the screen surface span. Only Left
        /// is checked; Top, Width and Height are taken as stored. Otherwise a 1000 by 700 window is
        /// centered on the primary screen.
        /// </summary>
        private void RestoreWindowPlacement()
        {
            const int defaultWidth = 1000;
            const int defaultHeight = 700;
            // Example: with MinScreenSurfaceLeft -1920 and MaxScreenSurfaceRight 1920, a stored
            // Left of 2500 fails the upper bound and falls through to centering. A Left of 1919
            // passes.
            if (_settingsService.USettings.MediaControlWindowParameters.Left >= _settingsService.MinScreenSurfaceLeft &&
                _settingsService.USettings.MediaControlWindowParameters.Left < _settingsService.MaxScreenSurfaceRight)
            {
                Left = _settingsService.USettings.MediaControlWindowParameters.Left;
                Top = _settingsService.USettings.MediaControlWindowParameters.Top;
                Width = _settingsService.USettings.MediaControlWindowParameters.Width;
                Height = _settingsService.USettings.MediaControlWindowParameters.Height;
                return;
            }
            // Screen.PrimaryScreen from Windows Forms is nullable, hence the fallback below.
            Screen? primaryScreen = Screen.PrimaryScreen;
            if (primaryScreen != null)
            {
                // Center the window on the primary screen
                int centeredLeft = primaryScreen.Bounds.X + (primaryScreen.Bounds.Width - defaultWidth) / 2;
                int centeredTop = primaryScreen.Bounds.Y + (primaryScreen.Bounds.Height - defaultHeight) / 2;

                Left = centeredLeft;
                Top = centeredTop;
                Width = defaultWidth;
                Height = defaultHeight;
            }
            else
            {
                // No primary screen found: WPF centers the window itself at its current size.
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }

        /// <summary>
        /// The view model's close command decides whether closing may continue. If the command
        /// cannot execute, the close goes straight on to application shutdown. Exceptions are
        /// caught and logged because they would otherwise escape an async void method.
        /// </summary>
        private async void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                Trace.WriteLine("MainWindow_Closing called. Checking preference...");

                // Let the view model decide whether the close may proceed (e.g. after a save prompt).
                if (_viewModel.CloseCommand.CanExecute(null))
                {
                    // ExecuteAsync returns whether closing may go on; false means the user backed
                    // out.
                    bool shouldClose = await _viewModel.CloseCommand.ExecuteAsync(null);
                    if (!shouldClose)
                    {
                        // User cancelled the close: stay open.
                        e.Cancel = true;
                        return;
                    }
                }

                // Always quit the entire application when the main window is closed.
                _isShuttingDown = true;
                // Application.Current.Shutdown ends the whole application, including any other
                // open windows.
                ShutdownApplication();

                return;
            }
            catch (Exception ex)
            {
                _logger.LogError($"MainWindow MainWindow_Closing error: {ex.Message}");
            }
        }

        /// <summary>
        /// Wraps Application.Current.Shutdown so that a failure is logged instead of propagating
        /// out of the Closing handler.
        /// </summary>
        private void ShutdownApplication()
        {
            try
            {
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                _logger.LogError($"MainWindow: Shutdown failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Subscriptions are made on Loaded. The two Apply calls then push selections the view
        /// model already held, since changes made before the handlers were attached raised no event
        /// here.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribe to collection changes of the preview slides
            _viewModel.Playlist.PreviewSlideViewModels.CollectionChanged += PreviewSlideViewModels_CollectionChanged;

            // Subscribe to existing slide items' PropertyChanged events
            foreach (var slideVM in _viewModel.Playlist.PreviewSlideViewModels)
            {
                // Slides already present never appear in a CollectionChanged event, so they are
                // subscribed here one by one.
                slideVM.PropertyChanged += SlideViewModel_PropertyChanged;
            }

            _viewModel.Playlist.PropertyChanged += ViewModel_PropertyChanged;
            _viewModel.Help.PropertyChanged += HelpPane_PropertyChanged;
            ApplyPlaylistSelectionFromViewModel();
            ApplyPreviewSelectionFromViewModel();
        }

        /// <summary>
        /// Mirrors the view model's current playlist item into PlaylistView. A null item clears the
        /// whole selection. Otherwise the item is assigned only when it is not already selected,
        /// because assigning SelectedItem replaces all selected rows and would drop a
        /// multi-selection that already contains it.
        /// </summary>
        private void ApplyPlaylistSelectionFromViewModel()
        {
            var selectedItem = _viewModel.Playlist.SelectedPlaylistItemVM;
            if (selectedItem == null)
            {
                PlaylistView.SelectedItems.Clear();
                return;
            }

            if (!PlaylistView.SelectedItems.Contains(selectedItem))
            {
                PlaylistView.SelectedItem = selectedItem;
            }

            // Scrolls in both cases, so the current item is visible even when the selection was
            // left untouched.
            PlaylistView.ScrollIntoView(selectedItem);
        }

        /// <summary>
        /// Assigns only when the value differs, so a selection that already matches raises no extra
        /// SelectionChanged.
        /// </summary>
        private void ApplyPreviewSelectionFromViewModel()
        {
            var selectedItem = _viewModel.Playlist.SelectedPreviewSlideVM;
            if (PreviewListBox.SelectedItem != selectedItem)
            {
                PreviewListBox.SelectedItem = selectedItem;
            }
        }

        /// <summary>
        /// Keeps one PropertyChanged subscription per slide: removed slides are unsubscribed and
        /// added ones subscribed. For a Move action the same slide appears in both lists and ends
        /// with a single subscription.
        /// </summary>
        private void PreviewSlideViewModels_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Handle removed items
            if (e.OldItems != null)
            {
                foreach (SlideViewModel removed in e.OldItems)
                {
                    removed.PropertyChanged -= SlideViewModel_PropertyChanged;
                }
            }

            // Handle new items
            if (e.NewItems != null)
            {
                foreach (SlideViewModel added in e.NewItems)
                {
                    added.PropertyChanged += SlideViewModel_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// Reacts only to HelpColumnWidth. The column gets a 150 minimum while the help section is
        /// visible and 0 otherwise, so a hidden column can shrink to nothing.
        /// </summary>
        private void HelpPane_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(_viewModel.Help.HelpColumnWidth))
            {
                var helpVisible = _viewModel.Help.HelpSectionVisibility == Visibility.Visible;
                HelpColumnDef.MinWidth = helpVisible ? 150 : 0;
                HelpColumnDef.Width = _viewModel.Help.HelpColumnWidth;
            }
        }

        /// <summary>
        /// Handles two properties of the playlist view model: a new playlist item re-syncs
        /// PlaylistView, and a new preview slide re-syncs PreviewListBox and may center it. Any
        /// other property name returns at the second check.
        /// </summary>
        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(_viewModel.Playlist.SelectedPlaylistItemVM))
            {
                ApplyPlaylistSelectionFromViewModel();
                return;
            }

            if (e.PropertyName != nameof(_viewModel.Playlist.SelectedPreviewSlideVM))
            {
                return;
            }

            ApplyPreviewSelectionFromViewModel();

            // Centering on selection happens only while no slide is playing, the current file's
            // PlayerType is MediaPlayerType.VLC and a slide is selected. While a slide plays,
            // SlideViewModel_PropertyChanged centers the playing one instead.
            var noPreviewActive = _viewModel.Playlist.PreviewSlideViewModels.All(s => !s.IsPlaying);
            var isVlcMode = _viewModel.Playlist.SelectedPlaylistItem?.PlayerType == MediaPlayerType.VLC;

            if (noPreviewActive && isVlcMode && _viewModel.Playlist.SelectedPreviewSlideVM != null)
            {
                // InvokeAsync queues the scroll behind the current dispatcher work, so the
                // selection change can be laid out first. The lambda reads SelectedPreviewSlideVM
                // when it runs, not now.
                Dispatcher.InvokeAsync(() => ScrollPreviewListBoxToCenter(_viewModel.Playlist.SelectedPreviewSlideVM));
            }
        }

        /// <summary>
        /// Centers a slide when its IsPlaying turns true; a slide that stops playing is ignored.
        /// </summary>
        private void SlideViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SlideViewModel.IsPlaying))
            {
                if (sender is SlideViewModel changedVm && changedVm.IsPlaying)
                {
                    Dispatcher.InvokeAsync(() => ScrollPreviewListBoxToCenter(changedVm));
                }
            }
        }

        /// <summary>
        /// Scrolls PreviewListBox horizontally so the slide's container sits in the middle of the
        /// viewport. It falls back to ScrollIntoView when either the ScrollViewer or the item's
        /// container cannot be found.
        /// </summary>
        private void ScrollPreviewListBoxToCenter(SlideViewModel vm)
        {
            // 1. Find the ScrollViewer if we haven't already
            if (_previewScrollViewer == null)
            {
                _previewScrollViewer = FindVisualChild<ScrollViewer>(PreviewListBox);
            }

            if (_previewScrollViewer == null)
            {
                // ScrollIntoView only brings the item into view; it does not center it.
                PreviewListBox.ScrollIntoView(vm);
                return;
            }

            // 2. Ensure layout is still valid
            PreviewListBox.UpdateLayout();

            // 3. Find the specific UI element for this ViewModel
            var itemContainer = PreviewListBox.ItemContainerGenerator.ContainerFromItem(vm) as FrameworkElement;
            if (itemContainer == null)
            {
                PreviewListBox.ScrollIntoView(vm);
                return;
            }

            // 4. Calculate position relative to the ScrollViewer
            var itemRelativePoint = itemContainer.TransformToAncestor(_previewScrollViewer).Transform(new Point(0, 0));
            // TransformToAncestor gives the position within the visible viewport; adding
            // HorizontalOffset converts it to a position in the full scrolled content.
            double itemLeftInScroll = itemRelativePoint.X + _previewScrollViewer.HorizontalOffset;
            double itemWidth = itemContainer.ActualWidth;

            // 5. Calculate Center Offset
            // TargetOffset = ItemCenter - ViewportCenter
            double targetOffset = (itemLeftInScroll + (itemWidth / 2.0)) - (_previewScrollViewer.ViewportWidth / 2.0);

            // 6. Clamp and Scroll
            targetOffset = Math.Max(0, Math.Min(targetOffset, _previewScrollViewer.ScrollableWidth));
            _previewScrollViewer.ScrollToHorizontalOffset(targetOffset);
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void btnMaximizeRestore_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }
            else
            {
                WindowState = WindowState.Maximized;
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Close raises Closing, so this button also goes through MainWindow_Closing and its
            // shutdown path.
            Close();
        }

        // Right-click: preserve the multi-selection set unless the user right-clicks
        // an item outside the current selection, in which case it replaces it.
        private void ListBoxItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A right-click inside a row's notes TextBox leaves the playlist selection as it is.
            if (IsFromRowTextBox(e.OriginalSource))
            {
                return;
            }

            if (sender is not ListBoxItem item)
            {
                return;
            }

            // With no modifier held, a right-click on an unselected row clears the other rows
            // first. With any modifier held, the row is added to the existing selection.
            if (!item.IsSelected && Keyboard.Modifiers == ModifierKeys.None)
            {
                PlaylistView.SelectedItems.Clear();
            }

            item.IsSelected = true;

            // Mirror into the view model so commands keyed on the current item target this row.
            if (item.DataContext is MediaFileViewModel vm)
            {
                _viewModel.PlaylistItemSelected(vm.Model);
            }
        }

        private void PlaylistContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu menu)
            {
                return;
            }

            // Every entry is available only while the playlist can be changed.
            foreach (var menuItem in menu.Items.OfType<MenuItem>())
            {
                menuItem.IsEnabled = _viewModel.Files.CanChangePlaylist;
            }
        }

        private void ItemContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu menu)
            {
                return;
            }

            // PlacementTarget is the element the menu opened on. When it is not a playlist row,
            // model is null and Properties is disabled below.
            var target = (menu.PlacementTarget as FrameworkElement)?.DataContext as MediaFileViewModel;
            var model = target?.Model;

            // Single evaluator for the item menu state; Paste follows CanChangePlaylist.
            var state = _viewModel.GetPlaylistItemMenuState(model, GetOrderedSelectedPlaylistItems());
            // Entries are matched by their Tag string. Entries with other tags, and children that
            // are not MenuItem such as separators, are left unchanged.
            foreach (var menuItem in menu.Items.OfType<MenuItem>())
            {
                if (Equals(menuItem.Tag, "DeleteSelection"))
                {
                    menuItem.IsEnabled = state.DeleteEnabled;
                }
                else if (Equals(menuItem.Tag, "Paste"))
                {
                    menuItem.IsEnabled = _viewModel.Files.CanChangePlaylist;
                }
                else if (Equals(menuItem.Tag, "PlayPause"))
                {
                    menuItem.Header = state.PlayPauseText;
                    menuItem.IsEnabled = state.PlayPauseEnabled;
                }
                else if (Equals(menuItem.Tag, "Stop"))
                {
                    menuItem.IsEnabled = state.StopEnabled;
                }
                else if (Equals(menuItem.Tag, "Properties"))
                {
                    menuItem.IsEnabled = model != null;
                }
            }
        }

        // Routes window-level key presses: delete and paste act on the playlist selection,
        // everything else that is not ignored goes to Window_KeyDown.
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // KeyRouting.Decide gets the key, the modifiers, whether a TextBox or the playlist has
            // focus, and a delegate for the delete check, so CanDeletePlaylistItems runs only if
            // Decide invokes it.
            switch (KeyRouting.Decide(e.Key, Keyboard.Modifiers,
                Keyboard.FocusedElement is TextBox, PlaylistView.IsKeyboardFocusWithin,
                () => _viewModel.CanDeletePlaylistItems(GetOrderedSelectedPlaylistItems())))
            {
                case KeyRouteAction.Ignore:
                    return;

                case KeyRouteAction.DeleteSelectedItems:
                    DeleteSelectedPlaylistItemsFromSelection();
                    e.Handled = true;
                    return;

                case KeyRouteAction.PasteIntoPlaylist:
                    PasteIntoPlaylist();
                    e.Handled = true;
                    return;

                // Marking the tunneling preview event handled also stops the paired bubbling
                // KeyDown from reaching handlers that do not ask for handled events, so the key is
                // not processed a second time.
                default:
                    Window_KeyDown(sender, e);
                    e.Handled = true;
                    return;
            }
        }

        // Window-level shortcuts are passed on to the view model.
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // A TextBox has keyboard focus: the key was meant for text entry.
            if (Keyboard.FocusedElement is TextBox)
            {
                return;
            }

            // SendKeyStroke receives only the Key; the modifier state is not passed on here.
            _viewModel.SendKeyStroke(e.Key);
            e.Handled = true;
        }

        private void PlaylistSection_MouseEnter(object sender, MouseEventArgs e)
        {
            // When the cursor enters the playlist area, release AddMediaButton from the
            // Storyboard and restore its regular opacity
            AddMediaButton.BeginAnimation(UIElement.OpacityProperty, null);
            AddMediaButton.ClearValue(UIElement.OpacityProperty);
        }

        /// <summary>
        /// True when the event originated inside a TextBox of a playlist row (walking up to the
        /// ListBoxItem), so row selection, drag and double-click leave text editing alone.
        /// </summary>
        private static bool IsFromRowTextBox(object originalSource)
        {
            DependencyObject? current = originalSource as DependencyObject;
            while (current != null && current is not ListBoxItem)
            {
                if (current is TextBox)
                {
                    return true;
                }

                // VisualTreeHelper.GetParent accepts only Visual or Visual3D and throws for other
                // objects such as text content elements, so those are walked through their logical
                // parent instead. The loop ends at the row's ListBoxItem or at the tree root, and
                // then returns false.
                current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : System.Windows.LogicalTreeHelper.GetParent(current);
            }

            return false;
        }

        private void NotesTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                // The text at focus time is stored in Tag so that Escape can restore it.
                tb.Tag = tb.Text;
            }
        }

        private void NotesTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox tb)
            {
                return;
            }

            if (e.Key == Key.Enter || e.Key == Key.Escape)
            {
                // Escape restores the stored text; Enter keeps what was typed. Both keys end
                // editing.
                if (e.Key == Key.Escape && tb.Tag is string originalText)
                {
                    tb.Text = originalText;
                }

                // Moving focus to the row's container makes the TextBox lose keyboard focus, which
                // raises NotesTextBox_LostKeyboardFocus. Without a container, focus is cleared,
                // which raises the same event.
                var container = ItemsControl.ContainerFromElement(PlaylistView, tb) as ListBoxItem;
                if (container != null)
                {
                    container.Focus();
                }
                else
                {
                    Keyboard.ClearFocus();
                }

                // Handled keeps Enter and Escape from reaching the row, the ListBox or the window
                // shortcuts.
                e.Handled = true;
            }
        }

        private void NotesTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                if (tb.DataContext is MediaFileViewModel vm)
                {
                    // Any loss of focus calls FinishNotesEdit, not only Enter or Escape; clicking
                    // elsewhere does too.
                    vm.FinishNotesEdit();
                }
            }
        }

        private void PlaylistItem_MouseMove(object sender, MouseEventArgs e)
        {
            if (IsFromRowTextBox(e.OriginalSource))
            {
                return;
            }

            // Compute how far we've moved
            // If we exceed the threshold, START THE drag
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (sender is ListBoxItem item)
                {
                    if (item.DataContext is MediaFileViewModel vm)
                    {
                        // Both this point and _startPoint are relative to the window, so their
                        // difference is in window coordinates. _startPoint comes from
                        // ListBoxItem_MouseLeftButtonDown.
                        Point currentPos = e.GetPosition(null);
                        Vector diff = _startPoint - currentPos;
                        if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                            Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                        {
                            // Marking the drag stops the following mouse-up from collapsing the
                            // selection to one row.
                            _playlistDragStarted = true;
                            _pendingPlaylistSingleSelectItem = null;

                            var draggedFile = vm.Model;

                            // Drag the entire selection when the dragged row is part of it,
                            // otherwise just the row that started the drag.
                            var orderedSelection = GetOrderedSelectedPlaylistItems();
                            if (orderedSelection.Count == 0 || !orderedSelection.Contains(draggedFile))
                            {
                                // Example: with rows 2 and 5 selected, dragging row 5 carries both
                                // rows in list order, while dragging unselected row 7 carries only
                                // row 7.
                                orderedSelection = new List<MediaFile> { draggedFile };
                            }

                            // Create a DataObject carrying the dragged files
                            var dataObj = new DataObject();
                            dataObj.SetData(PlaylistDragDataFormat, orderedSelection);

                            // DoDragDrop runs a modal loop and returns only after the drop
                            // completes or is cancelled, so PlaylistView_Drop has handled the
                            // payload before this handler ends.
                            DragDrop.DoDragDrop(item, dataObj, DragDropEffects.Move);
                        }
                    }
                }
            }
        }

        private void PlaylistView_DragOver(object sender, DragEventArgs e)
        {
            // Nothing to do until the DropIndicator has been found.
            if (_dropIndicator == null)
                return;

            // Scrolling first, with its UpdateLayout, means the drop index below is computed from
            // row positions after the scroll.
            AutoScrollPlaylistDuringDrag(e);

            // Are we dragging playlist rows to reorder?
            if (e.Data.GetDataPresent(PlaylistDragDataFormat))
            {
                e.Effects = DragDropEffects.Move;
                UpdateDropIndicator(e);
            }
            // Or dragging in new media files from file browser?
            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                if (_viewModel.Files.IsImporting) // Ignore file drops while loading
                {
                    e.Effects = DragDropEffects.None;
                    _dropIndicator.Visibility = Visibility.Hidden;
                }
                else
                {
                    e.Effects = DragDropEffects.Copy;
                    UpdateDropIndicator(e, isExternal: true);
                }
            }
            else
            {
                // Not acceptable. Hide the line.
                e.Effects = DragDropEffects.None;
                _dropIndicator.Visibility = Visibility.Hidden;
            }

            // Handled stops the ListBox's own drag handling from overriding the effect chosen
            // here.
            e.Handled = true;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

        }

        private void PlaylistView_DragLeave(object sender, DragEventArgs e)
        {
            // Hide the indicator
            if (_dropIndicator != null)
                _dropIndicator.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Async because file imports are awaited. The indicator is hidden first, so it disappears
        /// even when the drop carries nothing usable or fails, and exceptions are logged instead of
        /// escaping the async void handler.
        /// </summary>
        private async void PlaylistView_Drop(object sender, DragEventArgs e)
        {
            try
            {
                if (_dropIndicator != null)
                    _dropIndicator.Visibility = Visibility.Hidden;

                var vm = _viewModel; // shorter
                if (vm == null) return;

                if (e.Data.GetDataPresent(PlaylistDragDataFormat))
                {
                    // Re-ordering playlist rows - move every selected row to the drop position
                    var draggedFiles = e.Data.GetData(PlaylistDragDataFormat) as List<MediaFile>;
                    if (draggedFiles != null && draggedFiles.Count > 0)
                    {
                        // A value of -1, meaning below the midpoint of the last row, is passed on
                        // unchanged.
                        var dropIndex = GetDropIndex(e);
                        vm.MoveSelectedPlaylistItemsToIndex(draggedFiles.AsReadOnly(), dropIndex);
                        // After the move the same files are selected again by model, at their new
                        // positions.
                        RestorePlaylistSelection(draggedFiles);
                    }
                }
                else if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    // Dropping new media from the file browser
                    var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
                    var dropIndex = GetDropIndex(e);
                    // The files are opened at the drop position, which is -1 when they are dropped
                    // below the last row's midpoint.
                    await vm.Files.OpenFileFromArgsAsync(paths.ToList(), dropIndex, true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PlaylistView_Drop error.");
            }
        }

        /// <summary>
        /// Returns the index of where a drop should happen,
        /// or -1 if dropped below all items, etc.
        /// </summary>
        private int GetDropIndex(DragEventArgs e)
        {
            var pos = e.GetPosition(PlaylistView);
            for (int i = 0; i < PlaylistView.Items.Count; i++)
            {
                var container = PlaylistView.ItemContainerGenerator.ContainerFromIndex(i) as ListBoxItem;
                if (container != null)
                {
                    var itemPos = container.TranslatePoint(new Point(0, 0), PlaylistView);
                    var itemRect = VisualTreeHelper.GetDescendantBounds(container);
                    // Example: with rows 20 high at Y 0, 20 and 40, a pointer at Y 25 is above row
                    // 1's midpoint of 30 and gives 1. At Y 55 it is past every midpoint and gives
                    // -1. Rows without a generated container are skipped.
                    if (pos.Y < (itemPos.Y + itemRect.Height / 2.0))
                        return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Places the drop line above the row at the drop index, or at the bottom of the last row
        /// when the index is -1. With an empty list, or when the needed container is not generated,
        /// the line stays at Y 0.
        /// </summary>
        private void UpdateDropIndicator(DragEventArgs e, bool isExternal = false)
        {
            int dropIndex = GetDropIndex(e);

            double lineY = 0.0;

            // Case: no items => we put line at top
            if (dropIndex == -1)
            {
                if (PlaylistView.Items.Count > 0)
                {
                    // Possibly at the bottom
                    var lastItem = PlaylistView.ItemContainerGenerator.ContainerFromIndex(PlaylistView.Items.Count - 1) as ListBoxItem;
                    if (lastItem != null)
                    {
                        // The point at the container's full ActualHeight is its bottom edge in
                        // PlaylistView coordinates.
                        var relativePos = lastItem.TranslatePoint(new Point(0, lastItem.ActualHeight), PlaylistView);
                        lineY = relativePos.Y;
                    }
                }
                else
                {
                    lineY = 0;
                }
            }
            else
            {
                // Insert above the item
                var container = PlaylistView.ItemContainerGenerator.ContainerFromIndex(dropIndex) as ListBoxItem;
                if (container != null)
                {
                    var relativePos = container.TranslatePoint(new Point(0, 0), PlaylistView);
                    lineY = relativePos.Y;
                }
            }

            // Position our line on the Canvas
            if (_dropIndicator != null)
            {
                _dropIndicator.Visibility = Visibility.Visible;
                // Top and Left are Canvas attached properties, so they position the indicator only
                // while its parent is a Canvas.
                Canvas.SetTop(_dropIndicator, lineY);
                Canvas.SetLeft(_dropIndicator, 0);
            }
        }

        /// <summary>
        /// Runs on every DragOver, which WPF raises repeatedly while the pointer hovers, so holding
        /// the pointer near an edge keeps scrolling one line per event. Example: with ActualHeight
        /// 400 and the 30 margin, Y below 30 scrolls up and Y above 370 scrolls down. Nothing
        /// happens when the content fits.
        /// </summary>
        private void AutoScrollPlaylistDuringDrag(DragEventArgs e)
        {
            if (_playlistScrollViewer == null)
            {
                _playlistScrollViewer = FindVisualChild<ScrollViewer>(PlaylistView);
            }

            if (_playlistScrollViewer == null || _playlistScrollViewer.ScrollableHeight <= 0)
            {
                return;
            }

            var pos = e.GetPosition(PlaylistView);
            if (pos.Y < PlaylistAutoScrollEdgeMargin && _playlistScrollViewer.VerticalOffset > 0)
            {
                _playlistScrollViewer.LineUp();
                // UpdateLayout applies the new offset at once, so row positions read later in the
                // same DragOver are current.
                PlaylistView.UpdateLayout();
            }
            else if (pos.Y > PlaylistView.ActualHeight - PlaylistAutoScrollEdgeMargin &&
                     _playlistScrollViewer.VerticalOffset < _playlistScrollViewer.ScrollableHeight)
            {
                _playlistScrollViewer.LineDown();
                PlaylistView.UpdateLayout();
            }
        }

        /// <summary>
        /// Depth-first search that returns the first T in pre-order, testing each child before its
        /// descendants. A null parent or no match gives null.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
        {
            if (parent == null)
                return null;

            int childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                // If this child is of type T, return it
                if (child is T typedChild)
                    return typedChild;

                // Otherwise, search within this child
                var deeperChild = FindVisualChild<T>(child);
                if (deeperChild != null)
                    return deeperChild;
            }

            return null;
        }

        private async void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (IsFromRowTextBox(e.OriginalSource))
            {
                return;
            }

            // Double-click on a playlist item starts playback of that file via PlayOverRideCommand.
            try
            {
                // The command is executed with a null parameter; the row that was clicked is not
                // passed to it.
                if (DataContext is MainWindowVM mainVm && mainVm.Program.PlayOverRideCommand != null)
                {
                    await mainVm.Program.PlayOverRideCommand.ExecuteAsync(null);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ListViewItem_MouseDoubleClick error.");
            }
            finally
            {
                // Set in finally, so the double-click is marked handled even when playback fails.
                e.Handled = true;
            }
        }
        private void PreviewListBoxItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Mark event as handled to prevent bubbling up to ListBox
            e.Handled = true;
        }

        // Mouse Left Button Down (start of potential drag or click selection choice)
        private void ListBoxItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Press state is reset before any early return, so a press inside a notes TextBox also
            // clears an earlier pending row and drag flag. The window-relative _startPoint is what
            // PlaylistItem_MouseMove measures against.
            _startPoint = e.GetPosition(null);
            _playlistDragStarted = false;
            _pendingPlaylistSingleSelectItem = null;

            if (IsFromRowTextBox(e.OriginalSource))
            {
                return;
            }

            if (sender is not ListBoxItem item)
            {
                return;
            }

            // PlaylistClickPolicy decides from the modifiers, whether the row is already selected
            // and how many rows are selected. DeferCollapse marks the press handled so the ListBox
            // keeps the multi-selection, which leaves a drag of all selected rows possible and
            // postpones the collapse to mouse-up. QueueItem tells the view model about the row.
            // Any other action leaves the ListBox's default handling alone.
            var action = PlaylistClickPolicy.OnMouseDown(
                Keyboard.Modifiers, item.IsSelected, PlaylistView.SelectedItems.Count);
            if (action == PlaylistMouseDownAction.DeferCollapse)
            {
                _pendingPlaylistSingleSelectItem = item;
                e.Handled = true;
            }
            else if (action == PlaylistMouseDownAction.QueueItem && item.DataContext is MediaFileViewModel vm)
            {
                _viewModel.PlaylistItemSelected(vm.Model);
            }
        }

        private void ListBoxItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not ListBoxItem item)
            {
                _pendingPlaylistSingleSelectItem = null;
                _playlistDragStarted = false;
                return;
            }

            // The policy gets whether this row was deferred at mouse-down, whether a drag
            // happened, and the current modifier and selection state. Both fields are cleared
            // right after, whatever the outcome.
            bool collapseToSingle = PlaylistClickPolicy.ShouldCollapseOnMouseUp(
                _pendingPlaylistSingleSelectItem == item,
                _playlistDragStarted,
                Keyboard.Modifiers,
                item.IsSelected,
                PlaylistView.SelectedItems.Count);
            _pendingPlaylistSingleSelectItem = null;
            _playlistDragStarted = false;

            if (!collapseToSingle || item.DataContext is not MediaFileViewModel vm)
            {
                return;
            }

            var file = vm.Model;
            // Collapsing: only this row stays selected and takes keyboard focus, and the view
            // model is told about it.
            PlaylistView.SelectedItems.Clear();
            item.IsSelected = true;
            item.Focus();
            Keyboard.Focus(item);
            _viewModel.PlaylistItemSelected(file);
            e.Handled = true;
        }

        // Mouse left button down => user clicked on a preview ListBoxItem.
        private void PreviewListBoxItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var slideVM = ((ListBoxItem)sender).DataContext as SlideViewModel;

            // For double-clicks the press is marked handled so the ListBox skips its selection
            // logic; single clicks still select normally. In both cases the click count goes to
            // the view model.
            if (e.ClickCount >= 2)
            {
                e.Handled = true; // Suppress ListBox default selection code
            }
            // Not awaited: the async void helper makes the view-model call and logs its
            // exceptions, so this handler returns at once.
            PreviewSlideClickedAsync(slideVM, e.ClickCount);
        }

        private async void PreviewSlideClickedAsync(SlideViewModel? slideVM, int clickCount)
        {
            try
            {
                await _viewModel.SlidePreview.PreviewSlideClicked(slideVM, clickCount);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PreviewSlideClicked error.");
            }
        }


        private void PreviewListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void PlaylistView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Scroll only, so focus remains in Playlist
            if (PlaylistView.SelectedItem != null)
            {
                // ScrollIntoView moves the list without taking focus from it.
                PlaylistView.ScrollIntoView(PlaylistView.SelectedItem);
            }
        }

        // Mouse left button down: remember the start position of a potential drag.
        // The drag itself starts in PreviewItemBorder_PreviewMouseMove once the threshold is exceeded.
        private void PreviewItemBorder_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // This press handler and the playlist's share _startPoint; each gesture sets it on its
            // own press.
            _startPoint = e.GetPosition(null);
        }

        private void PreviewItemBorder_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Mouse moved with button down?
            // Check if we've moved beyond the threshold to start a drag
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point mousePos = e.GetPosition(null);
                Vector diff = _startPoint - mousePos;

                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    // Retrieve the slide from the DataContext
                    // Start the drag
                    var border = sender as Border;
                    var slideVM = border?.DataContext as SlideViewModel;

                    if (slideVM != null)
                    {
                        // Perform drag 'n' drop with the slide model as payload
                        DragDrop.DoDragDrop(border, slideVM.Model, DragDropEffects.Move);
                    }
                }
            }
        }

        #region Slider Handling

        private void VideoPositionSlider_PreviewMouseLeftButtonDown(object sender,
            MouseButtonEventArgs e)
        {
            // no-op: press and release are handled in the Slider_Force* handlers,
            // attached in the constructor with handledEventsToo: true.
        }

        private void VideoPositionSlider_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            Point currentMouse = e.GetPosition(VideoPositionSlider);

            // Move gets the X position within the slider and whether the left button is held.
            // While it reports a drag, the view model is told on every move.
            bool dragEngaged = _positionSliderGesture.Move(
                currentMouse.X, e.LeftButton == MouseButtonState.Pressed);
            if (dragEngaged)
            {
                _viewModel.Program.UserIsMovingPositionSlider(true);
            }
        }

        // Slider_ForceClick / Slider_ForceRelease are attached with handledEventsToo, because the
        // slider's own handlers mark press and release as handled.

        private void Slider_ForceClick(object sender, MouseButtonEventArgs e)
        {
            // Overwrites the shared _startPoint, this time relative to the slider rather than the
            // window.
            _startPoint = e.GetPosition(VideoPositionSlider);
            // Press records the slider value at the moment of the press.
            _positionSliderGesture.Press(VideoPositionSlider.Value);
        }

        private async void Slider_ForceRelease(object sender, MouseButtonEventArgs e)
        {
            // Exceptions must not leave async void (crash risk)
            try
            {
                // The gesture distinguishes click from drag and yields the value to apply.
                double releasedValue = _positionSliderGesture.Release(VideoPositionSlider.Value);
                // The view model receives the value returned by Release, which need not be the
                // slider's current Value.
                _viewModel.Program.PositionSliderClickReleased(releasedValue);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Slider_ForceRelease error.");
            }
        }

        #endregion

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// SelectedItems keeps the order in which rows were selected; sorting by index in Items
        /// gives playlist order. Example: selecting row 5 and then row 2 yields the models of rows
        /// 2 and 5. Items that are not MediaFileViewModel are dropped.
        /// </summary>
        private List<MediaFile> GetOrderedSelectedPlaylistItems()
        {
            return PlaylistView.SelectedItems
                .OfType<MediaFileViewModel>()
                .OrderBy(vm => PlaylistView.Items.IndexOf(vm))
                .Select(vm => vm.Model)
                .ToList();
        }

        private void RestorePlaylistSelection(IReadOnlyList<MediaFile> itemsToSelect)
        {
            // Each model is matched to the first row whose Model compares equal with ==, scanning
            // all rows for each model. Models no longer in the list are dropped.
            var viewModels = itemsToSelect
                .Select(item => PlaylistView.Items
                    .OfType<MediaFileViewModel>()
                    .FirstOrDefault(vm => vm.Model == item))
                .Where(vm => vm != null)
                .ToList()!;

            // None of the files is still listed: the selection falls back to the view model's own
            // current item.
            if (viewModels.Count == 0)
            {
                ApplyPlaylistSelectionFromViewModel();
                return;
            }

            PlaylistView.SelectedItems.Clear();
            foreach (var vm in viewModels)
            {
                PlaylistView.SelectedItems.Add(vm);
            }

            // Scrolls to the first file in the list passed in.
            PlaylistView.ScrollIntoView(viewModels[0]);
        }

        // Context menu Move Up / Move Down for the ordered selection.
        private void MoveSelectedPlaylistItemsUp_Click(object sender, RoutedEventArgs e)
        {
            // The ordered list is taken before the move, and the same files are then reselected at
            // their new positions.
            var ordered = GetOrderedSelectedPlaylistItems();
            if (ordered.Count == 0)
            {
                return;
            }

            _viewModel.MoveSelectedPlaylistItemsUp(ordered.AsReadOnly());
            RestorePlaylistSelection(ordered);
        }

        private void MoveSelectedPlaylistItemsDown_Click(object sender, RoutedEventArgs e)
        {
            var ordered = GetOrderedSelectedPlaylistItems();
            if (ordered.Count == 0)
            {
                return;
            }

            _viewModel.MoveSelectedPlaylistItemsDown(ordered.AsReadOnly());
            RestorePlaylistSelection(ordered);
        }

        /// <summary>
        /// A double-click on the video area toggles play and pause; single clicks fall through
        /// untouched. Activate brings the window forward before the toggle.
        /// </summary>
        private async void Program_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount != 2)
            {
                return;
            }

            e.Handled = true;
            Activate();
            try
            {
                await _viewModel.Program.PlayPauseMedia();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Program double-click error.");
            }
        }

        // Closing the program ContextMenu can leave focus elsewhere; reclaim
        // window focus so the next double-click lands here.
        private void ProgramContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            Activate();
        }

        private void ProgramContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu menu)
            {
                return;
            }

            // One state object from the view model sets both the Play/Pause label and the enabled
            // flags.
            var state = _viewModel.GetProgramMenuState();
            foreach (var menuItem in menu.Items.OfType<MenuItem>())
            {
                if (Equals(menuItem.Tag, "PlayPause"))
                {
                    menuItem.Header = state.PlayPauseText;
                    menuItem.IsEnabled = state.PlayPauseEnabled;
                }
                else if (Equals(menuItem.Tag, "Stop"))
                {
                    menuItem.IsEnabled = state.StopEnabled;
                }
            }
        }

        // The sender is the slide context menu or one of its items; the slide the user
        // right-clicked is the menu's PlacementTarget.
        private static SlideViewModel? GetMenuSlide(object sender)
        {
            // MenuItem.Parent is the ContextMenu only for top-level entries; for nested items this
            // yields null, and so no slide.
            ContextMenu? menu = sender as ContextMenu ?? (sender as MenuItem)?.Parent as ContextMenu;
            return (menu?.PlacementTarget as FrameworkElement)?.DataContext as SlideViewModel;
        }

        private void PreviewSlideContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu menu)
            {
                return;
            }

            // Single evaluator for the slide menu state.
            var state = _viewModel.GetSlideMenuState(GetMenuSlide(menu)?.Model);
            foreach (var menuItem in menu.Items.OfType<MenuItem>())
            {
                if (Equals(menuItem.Tag, "PlayPause"))
                {
                    menuItem.Header = state.PlayPauseText;
                    menuItem.IsEnabled = state.PlayPauseEnabled;
                }
                else if (Equals(menuItem.Tag, "Stop"))
                {
                    menuItem.IsEnabled = state.StopEnabled;
                }
            }
        }

        private void PlaylistProperties_Click(object sender, RoutedEventArgs e)
        {
            // The row is found through the menu's PlacementTarget. A click on an item that is not
            // directly inside a ContextMenu finds no row and returns.
            var target = ((sender as MenuItem)?.Parent as ContextMenu)?.PlacementTarget as FrameworkElement;
            if (target?.DataContext is not MediaFileViewModel vm)
            {
                return;
            }

            _viewModel.ShowFileProperties(vm.Model);
        }

        private async void PlaylistPlayPause_Click(object sender, RoutedEventArgs e)
        {
            var target = ((sender as MenuItem)?.Parent as ContextMenu)?.PlacementTarget as FrameworkElement;
            if (target?.DataContext is not MediaFileViewModel vm)
            {
                return;
            }

            try
            {
                // Play or pause the right-clicked row.
                await _viewModel.Program.PlayOrPauseFile(vm.Model);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Playlist menu Play/Pause error.");
            }
        }

        private async void PreviewSlidePlayPause_Click(object sender, RoutedEventArgs e)
        {
            var slideVM = GetMenuSlide(sender);
            if (slideVM == null)
            {
                return;
            }

            try
            {
                // Play the slide itself, pausing if it is already active.
                await _viewModel.Program.PlayOrPauseSlide(slideVM.Model);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Slide Preview menu Play/Pause error.");
            }
        }

        private async void ProgramPlayPause_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await _viewModel.Program.PlayPauseMedia();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Program menu Play/Pause error.");
            }
        }

        // Same command as the Stop button.
        private async void ProgramStop_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await _viewModel.Program.StopMedia();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Program menu Stop error.");
            }
        }

        private void PasteIntoPlaylist_Click(object sender, RoutedEventArgs e)
        {
            PasteIntoPlaylist();
        }

        /// <summary>
        /// Async void helper shared by the menu click and the paste key route; exceptions are
        /// logged instead of escaping.
        /// </summary>
        private async void PasteIntoPlaylist()
        {
            try
            {
                await _viewModel.Files.PasteIntoPlaylist();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PasteIntoPlaylist error.");
            }
        }

        private void DeleteSelectedPlaylistItems_Click(object sender, RoutedEventArgs e)
        {
            DeleteSelectedPlaylistItemsFromSelection();
        }

        private void DeleteSelectedPlaylistItemsFromSelection()
        {
            // Read the order before deleting: the deletion changes the current item,
            // which replaces PlaylistView.SelectedItems.
            var ordered = GetOrderedSelectedPlaylistItems();
            if (ordered.Count == 0)
            {
                return;
            }

            // The view model receives the files in playlist order.
            _viewModel.DeleteSelectedPlaylistItems(ordered.AsReadOnly());
        }

        private void VolumeSlider_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Called on every mouse move over the volume slider, whether or not a button is
            // pressed.
            _viewModel.Program.UserIsMovingVolumeSlider();
        }
    }
}
