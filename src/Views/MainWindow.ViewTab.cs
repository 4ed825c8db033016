/*
 * Builds the welcome-screen buttons and runs the View tab of the main window: page navigation,
 * page layouts, grid, night pages, auto-scroll, zoom slider, full screen, theme and read-aloud.
 * Handlers act on CurrentView, the PdfDocumentView in the selected tab, and most finish by calling
 * UpdateToolbar to refresh the controls. UpdateViewTab reads each toggle's state back from that
 * view. SetUpViewTab must run first: it collects the layout toggles, hooks the tunnelled key
 * handler and the zoom slider, and restores the saved night-pages, theme and speech-rate settings.
 * Read-aloud uses one ReadAloud instance, created on first use and only on Windows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Speech.Synthesis;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using PdfApp.Localization;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using CommunityToolkit.Mvvm.ComponentModel;
using PdfApp.Views;

namespace PdfApp.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a pill-shaped button, 40 pixels high with a corner radius of 20. It holds a
        /// 16-pixel icon, taken from the geometry resource named by icon, beside a text label.
        /// </summary>
        private Button StartButton(string icon, string text, bool accent = false)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            content.Children.Add(new PathIcon
            {
                Data = this.Resource<Geometry>(icon),
                Width = 16,
                Height = 16,
            });
            content.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 13.5,
                VerticalAlignment = VerticalAlignment.Center,
            });
            var button = new Button
            {
                Content = content,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Height = 40,
                Margin = new Thickness(0, 0, 0, 8),
                CornerRadius = new CornerRadius(20),
            };
            // The "accent" class is added only on request, so styles that select it touch just
            // these buttons.
            if (accent)
                button.Classes.Add("accent");
            return button;
        }

        /// <summary>
        /// Builds a flat, left-aligned, link-like button. It has a transparent background and no
        /// border, and its icon is tinted with RibbonIconBrush.
        /// </summary>
        private Button SideLink(string icon, string text)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            content.Children.Add(new PathIcon
            {
                Data = this.Resource<Geometry>(icon),
                Width = 16,
                Height = 16,
                Foreground = this.Resource<IBrush>("RibbonIconBrush"),
            });
            content.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
            });
            return new Button
            {
                Content = content,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Height = 36,
                Padding = new Thickness(10, 0),
                CornerRadius = new CornerRadius(5),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
            };
        }

        /// <summary>
        /// Builds a 100-pixel tile with a centred 28-pixel icon above a wrapping label. The right
        /// and bottom margins of 10 space the tiles apart when several sit side by side.
        /// </summary>
        private Button ToolTile(string icon, string text)
        {
            var content = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(new PathIcon
            {
                Data = this.Resource<Geometry>(icon),
                Width = 28,
                Height = 28,
                Foreground = this.Resource<IBrush>("RibbonIconBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            content.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 12.5,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            return new Button
            {
                Content = content,
                Height = 100,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 10, 10),
                Padding = new Thickness(8),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                CornerRadius = new CornerRadius(8),
                Background = this.Resource<IBrush>("RibbonPanelBrush"),
                BorderBrush = this.Resource<IBrush>("RibbonBorderBrush"),
                BorderThickness = new Thickness(1),
            };
        }

        // Quick-start buttons on the welcome screen. The action runs once the
        // picked PDF has actually opened (OpenThenRun waits out the async
        // document load), so a blank initial page cannot swallow the command.
        private async void OpenThenRun(string titleKey, Action command)
        {
            // The picker title is the localized Start.PickFor text filled with the localized title
            // for this quick-start action.
            List<string> files = await PickPdfFilesAsync(Loc.F("Start.PickFor", Loc.T(titleKey)), false);
            if (files.Count == 0)
                return;
            string path = files[0];
            OpenDocument(path);
            PdfDocumentView? view = CurrentView;
            // Runs the command only if the picked file is now the current view, compared
            // case-insensitively. If opening failed or another tab is showing, nothing happens.
            if (view == null || !string.Equals(view.FilePath, path, StringComparison.OrdinalIgnoreCase))
                return;
            Dispatcher.UIThread.Post(() =>
            {
                // Checks again after the post, so the command is dropped if the user switched tabs
                // or closed the view in the meantime.
                if (CurrentView == view)
                    command();
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Keeps dropped items that have a local path, end in ".pdf" in any letter case, and exist
        /// on disk. A drop with no files gives an empty list. Example: dropping "a.PDF" and
        /// "notes.txt" yields just "a.PDF", provided it exists.
        /// </summary>
        private static List<string> DroppedPdfs(DragEventArgs e)
        {
            return (e.DataTransfer.TryGetFiles() ?? Array.Empty<IStorageItem>())
                .Select(item => item.TryGetLocalPath())
                .Where(path => !string.IsNullOrEmpty(path)
                               && path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                               && File.Exists(path))
                .Select(path => path!)
                .ToList();
        }

        private void OnWindowDragOver(object? sender, DragEventArgs e)
        {
            // Leaves drags that a child control has already handled alone.
            if (e.Handled)
                return;
            // Offers a copy only when at least one usable PDF is in the drag, so other drops show
            // the no-drop cursor.
            e.DragEffects = DroppedPdfs(e).Count > 0 ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void OnWindowDrop(object? sender, DragEventArgs e)
        {
            if (e.Handled)
                return;
            List<string> files = DroppedPdfs(e);
            if (files.Count == 0)
                return;
            // Marks the drop handled and closes the backstage so the opened documents become
            // visible. Each PDF is then opened in drop order.
            e.Handled = true;
            if (Backstage.IsVisible)
                CloseBackstage();
            foreach (string file in files)
                OpenDocument(file);
        }

        private void SetUpViewTab(List<Control> ribbonControls)
        {
            // Gathers the layout toggles from both the ribbon and the status bar, so UpdateViewTab
            // keeps every copy in sync. Each toggle's Tag must name a PageLayout value.
            _layoutButtons = ribbonControls.OfType<ToggleButton>()
                .Where(b => b.Classes.Contains("layout"))
                .Concat(StatusTools.Children.OfType<ToggleButton>().Where(b => b.Classes.Contains("layout")))
                .ToList();
            // Tunnel routing lets OnAutoScrollKeys see arrow and Escape keys before the focused
            // control can consume them.
            AddHandler(KeyDownEvent, OnAutoScrollKeys, RoutingStrategies.Tunnel);
            // The slider works in percent while the view works in a factor: a value of 150 gives
            // SetZoom(1.5). Differences under 0.4 percentage points are ignored, so a rounded
            // value written back by UpdateZoomStatus does not trigger another zoom.
            ZoomSlider.ValueChanged += (_, e) =>
            {
                // Skips changes that UpdateZoomStatus makes itself.
                if (_settingZoomSlider)
                    return;
                PdfDocumentView? view = CurrentView;
                if (view != null && Math.Abs(e.NewValue / 100 - view.Zoom) > 0.004)
                    view.SetZoom(e.NewValue / 100);
            };
            // Night pages start on only when the stored value is exactly "1".
            _nightPages = Settings.Get("nightpages") == "1";
            ApplyTheme(Settings.Get("theme"));
            // Clamps a stored speech rate to the range -10 to 10. A missing or unparsable value
            // leaves _speechRate unchanged.
            if (int.TryParse(Settings.Get("speechrate"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int rate))
                _speechRate = Math.Clamp(rate, -10, 10);
            // Disposes the reader when the window closes. The Windows check matches the rule that
            // the reader exists only on Windows.
            Closing += (_, _) =>
            {
                if (OperatingSystem.IsWindows())
                    _reader?.Dispose();
            };
        }

        private void OnBookmarksClick(object? sender, RoutedEventArgs e)
        {
            // An indeterminate toggle state counts as hidden.
            CurrentView?.SetBookmarksVisible(BookmarksToggle.IsChecked ?? false);
            UpdateToolbar();
        }

        private void OnAddBookmarkClick(object? sender, RoutedEventArgs e)
        {
            CurrentView?.AddBookmark(false);
            UpdateToolbar();
        }

        /// <summary>
        /// Enables and checks each View-tab control from the given view; with no view everything is
        /// unchecked or disabled. Pages are zero-based, so on a 10-page document at page 9 the
        /// last-page button is disabled.
        /// </summary>
        private void UpdateViewTab(PdfDocumentView? view)
        {
            bool hasView = view != null;
            FirstPageButton.IsEnabled = hasView && view!.CurrentPage > 0;
            LastPageButton.IsEnabled = hasView && view!.CurrentPage < view.PageCount - 1;
            BackButton.IsEnabled = hasView && view!.CanGoBack;
            ForwardButton.IsEnabled = hasView && view!.CanGoForward;
            foreach (ToggleButton button in _layoutButtons)
            {
                // A toggle is checked only when its Tag parses to the view's current layout.
                button.IsChecked = hasView
                                   && Enum.TryParse(button.Tag as string, out PageLayout layout)
                                   && layout == view!.Layout;
            }
            CoverToggle.IsChecked = hasView && view!.CoverAlone;
            // The cover-alone option is enabled only in the two two-page layouts.
            CoverToggle.IsEnabled = hasView && (view!.Layout is PageLayout.TwoPages or PageLayout.TwoPagesContinuous);
            GridToggle.IsChecked = hasView && view!.GridVisible;
            BookmarksToggle.IsChecked = hasView && view!.BookmarksVisible;
            AutoScrollToggle.IsChecked = hasView && view!.AutoScrolling;
            StatusTools.IsVisible = hasView;
            NightToggle.IsChecked = _nightPages;
            FullScreenToggle.IsChecked = WindowState == WindowState.FullScreen;
            // Both flags are false off Windows and before any reader has been created.
            bool reading = OperatingSystem.IsWindows() && (_reader?.Active ?? false);
            bool paused = OperatingSystem.IsWindows() && (_reader?.Paused ?? false);
            ReadPageButton.IsEnabled = hasView;
            ReadToEndButton.IsEnabled = hasView;
            ReadSelectionButton.IsEnabled = hasView && view!.HasTextSelection;
            PauseReadingButton.IsEnabled = reading;
            StopReadingButton.IsEnabled = reading;
            // While speech is paused, the pause button shows the play icon and the Resume text.
            PauseReadingIcon.Data = this.Resource<Geometry>(paused ? "IconPlay" : "IconPause");
            PauseReadingText.Text = Loc.T(paused ? "Cmd.Resume" : "Cmd.Pause");
        }

        private void OnFirstPageClick(object? sender, RoutedEventArgs e)
        {
            CurrentView?.FirstPage();
        }

        private void OnLastPageClick(object? sender, RoutedEventArgs e)
        {
            CurrentView?.LastPage();
        }

        private void OnBackClick(object? sender, RoutedEventArgs e)
        {
            CurrentView?.GoBack();
        }

        private void OnForwardClick(object? sender, RoutedEventArgs e)
        {
            CurrentView?.GoForward();
        }

        private void OnLayoutClick(object? sender, RoutedEventArgs e)
        {
            PdfDocumentView? view = CurrentView;
            if (view != null
                && sender is Control { Tag: string tag }
                && Enum.TryParse(tag, out PageLayout layout))
            {
                // Switching layout keeps the view's current cover-alone setting.
                view.SetLayout(layout, view.CoverAlone);
            }
            UpdateToolbar();
        }

        private void OnCoverClick(object? sender, RoutedEventArgs e)
        {
            PdfDocumentView? view = CurrentView;
            // Flips cover-alone while keeping the current layout.
            if (view != null)
                view.SetLayout(view.Layout, !view.CoverAlone);
            UpdateToolbar();
        }

        private void OnGridClick(object? sender, RoutedEventArgs e)
        {
            PdfDocumentView? view = CurrentView;
            if (view != null)
                view.SetGridVisible(!view.GridVisible);
            UpdateToolbar();
        }

        private void OnNightClick(object? sender, RoutedEventArgs e)
        {
            // Night pages is a window-wide setting. It is saved and pushed to every open view, not
            // just the current one.
            _nightPages = !_nightPages;
            Settings.Set("nightpages", _nightPages ? "1" : "0");
            foreach (PdfDocumentView view in OpenViews())
                view.SetNightPages(_nightPages);
            UpdateToolbar();
        }

        private IEnumerable<PdfDocumentView> OpenViews()
        {
            // Lists the views of all tabs whose content is a PdfDocumentView; other tab contents
            // are skipped. Reading code uses this list to notice a closed view.
            return Tabs.Items.OfType<TabItem>().Select(t => t.Content).OfType<PdfDocumentView>();
        }

        private void OnAutoScrollKeys(object? sender, KeyEventArgs e)
        {
            bool arrow = e.Key is Key.Left or Key.Up or Key.Right or Key.Down;
            // Arrows with no modifier or with Shift alone go first to NudgeSelectedContent, but
            // not while a TextBox has focus, so text editing keeps its arrows. The key is consumed
            // only if that call returns true.
            if (arrow && (e.KeyModifiers & ~KeyModifiers.Shift) == KeyModifiers.None)
            {
                PdfDocumentView? selected = CurrentView;
                if (selected != null
                    && FocusManager?.GetFocusedElement() is not TextBox
                    && selected.NudgeSelectedContent(e.Key, e.KeyModifiers.HasFlag(KeyModifiers.Shift)))
                {
                    e.Handled = true;
                    return;
                }
            }
            PdfDocumentView? view = CurrentView;
            // Otherwise, the key matters only while auto-scrolling and only for unmodified Escape,
            // Up or Down.
            if (view == null
                || !view.AutoScrolling
                || e.KeyModifiers != KeyModifiers.None
                || e.Key is not (Key.Escape or Key.Up or Key.Down))
            {
                return;
            }
            // Escape stops auto-scroll. Down adds one speed step and Up takes one away. The speed
            // is changed through a static member of PdfDocumentView, and the new value is shown to
            // the user.
            if (e.Key == Key.Escape)
                view.SetAutoScroll(false);
            else
                ShowMessage(Loc.F("View.AutoScrollSpeed", PdfDocumentView.ChangeAutoScrollSpeed(e.Key == Key.Down ? 1 : -1)));
            UpdateToolbar();
            // Marks the key handled so the view does not also treat it as a normal arrow or
            // Escape.
            e.Handled = true;
        }

        private void OnAutoScrollClick(object? sender, RoutedEventArgs e)
        {
            PdfDocumentView? view = CurrentView;
            if (view == null)
                return;
            view.SetAutoScroll(!view.AutoScrolling);
            if (view.AutoScrolling)
            {
                // Focus moves to the view when scrolling starts, and the current speed is
                // reported.
                view.Focus();
                ShowMessage(Loc.F("View.AutoScrollOn", PdfDocumentView.AutoScrollSpeed));
            }
            UpdateToolbar();
        }

        private void UpdateZoomStatus(PdfDocumentView? view)
        {
            // The flag is raised around the write so the slider handler ignores it. The slider
            // value is clamped to its range, but the text shows the rounded real zoom: 1.234 gives
            // "123%".
            _settingZoomSlider = true;
            if (view != null)
                ZoomSlider.Value = Math.Clamp(view.Zoom * 100, ZoomSlider.Minimum, ZoomSlider.Maximum);
            _settingZoomSlider = false;
            ZoomStatusText.Text = view != null ? $"{Math.Round(view.Zoom * 100)}%" : string.Empty;
        }

        private void OnFullScreenClick(object? sender, RoutedEventArgs e)
        {
            SetFullScreen(WindowState != WindowState.FullScreen);
        }

        private void SetFullScreen(bool on)
        {
            // Returns at once when already in the requested state. This also stops
            // _stateBeforeFullScreen from being overwritten with FullScreen.
            if (on == (WindowState == WindowState.FullScreen))
                return;
            if (on)
            {
                // Remembers the previous state, such as Maximized, so leaving full screen restores
                // it.
                _stateBeforeFullScreen = WindowState;
                WindowState = WindowState.FullScreen;
                CloseFindBar();
            }
            else
            {
                WindowState = _stateBeforeFullScreen;
            }
            // Full screen hides the ribbon and status bar and shows the exit button; leaving it
            // reverses this.
            RibbonArea.IsVisible = !on;
            StatusBar.IsVisible = !on;
            ExitFullScreenButton.IsVisible = on;
            UpdateToolbar();
        }

        /// <summary>
        /// Returns true when it consumed the key. F11 toggles full screen. Alt with Left or Right
        /// moves back or forward through the view's history.
        /// </summary>
        private bool HandleViewKeys(KeyEventArgs e, PdfDocumentView? view)
        {
            if (e.Key == Key.F11)
            {
                SetFullScreen(WindowState != WindowState.FullScreen);
                e.Handled = true;
                return true;
            }
            // Escape leaves full screen only when there is no view or the view's tool is a base
            // tool. Otherwise the key is left for the active tool.
            if (e.Key == Key.Escape && WindowState == WindowState.FullScreen
                && (view == null || PdfDocumentView.IsBaseTool(view.Tool)))
            {
                SetFullScreen(false);
                e.Handled = true;
                return true;
            }
            if (view != null && e.KeyModifiers == KeyModifiers.Alt && (e.Key is Key.Left or Key.Right))
            {
                if (e.Key == Key.Left)
                    view.GoBack();
                else
                    view.GoForward();
                e.Handled = true;
                return true;
            }
            return false;
        }

        private void OnThemeClick(object? sender, RoutedEventArgs e)
        {
            // The theme name comes from the clicked control's Tag and is saved after it is
            // applied.
            if (sender is not Control { Tag: string theme })
                return;
            ApplyTheme(theme);
            Settings.Set("theme", theme);
        }

        private void ApplyTheme(string? theme)
        {
            Application? app = Application.Current;
            if (app == null)
                return;
            // Any value other than "light" or "dark", including null, follows the system theme,
            // and the menu checks mirror that.
            app.RequestedThemeVariant = theme switch
            {
                "light" => ThemeVariant.Light,
                "dark" => ThemeVariant.Dark,
                _ => ThemeVariant.Default,
            };
            ThemeLight.IsChecked = theme == "light";
            ThemeDark.IsChecked = theme == "dark";
            ThemeSystem.IsChecked = theme is not ("light" or "dark");
        }

        /// <summary>
        /// Creates the reader on first use and reuses it afterwards. Off Windows it shows a message
        /// and returns null on every call. If construction throws, the error is shown and _reader
        /// stays null, so the next call tries again.
        /// </summary>
        private ReadAloud? Reader()
        {
            if (_reader != null)
                return _reader;
            if (!OperatingSystem.IsWindows())
            {
                ShowMessage(Loc.T("Read.NotAvailable"));
                return null;
            }
            try
            {
                _reader = new ReadAloud { Rate = _speechRate };
                // Changed notifications are posted through the dispatcher so the toolbar refresh
                // runs on the UI thread.
                _reader.Changed += (_, _) => Dispatcher.UIThread.Post(UpdateToolbar);
                return _reader;
            }
            catch (Exception ex)
            {
                ShowMessage(Loc.F("Read.Failed", ex.Message));
                return null;
            }
        }

        private void OnReadPageClick(object? sender, RoutedEventArgs e)
        {
            PdfDocumentView? view = CurrentView;
            if (view != null)
                _ = ReadPagesAsync(view, view.CurrentPage, view.CurrentPage);
        }

        private void OnReadToEndClick(object? sender, RoutedEventArgs e)
        {
            PdfDocumentView? view = CurrentView;
            if (view != null)
                _ = ReadPagesAsync(view, view.CurrentPage, view.PageCount - 1);
        }

        /// <summary>
        /// Reads pages first to last, both zero-based, through the reader. If the view's tab has
        /// been closed, the text supplier returns an empty string. The per-page callback runs on
        /// the UI thread: it stops the reader if the view is gone, follows along only for a
        /// multi-page range while the view is still current, and shows a one-based page number.
        /// Example: page index 2 shows "3".
        /// </summary>
        private async Task ReadPagesAsync(PdfDocumentView view, int first, int last)
        {
            ReadAloud? reader = Reader();
            if (reader == null || !OperatingSystem.IsWindows())
                return;
            try
            {
                bool read = await reader.ReadPagesAsync(first, last,
                    page => OpenViews().Contains(view) ? view.PageTextAsync(page) : Task.FromResult(string.Empty),
                    page => Dispatcher.UIThread.Post(() =>
                    {
                        if (!OpenViews().Contains(view))
                        {
                            if (OperatingSystem.IsWindows())
                                reader.Stop();
                            return;
                        }
                        if (first != last && CurrentView == view && view.CurrentPage != page)
                            view.GoToPage(page);
                        ShowMessage(Loc.F("Read.Reading", page + 1));
                    }),
                    NoVoice);
                // A false result means nothing was read, and the user is told there is no text.
                if (!read)
                    ShowMessage(Loc.T("Read.NoText"));
            }
            catch (Exception ex)
            {
                ShowMessage(Loc.F("Read.Failed", ex.Message));
            }
        }

        private async void OnReadSelectionClick(object? sender, RoutedEventArgs e)
        {
            PdfDocumentView? view = CurrentView;
            // Does nothing unless the current view has selected text.
            if (view == null || !view.HasTextSelection)
                return;
            ReadAloud? reader = Reader();
            if (reader == null || !OperatingSystem.IsWindows())
                return;
            try
            {
                ShowMessage(Loc.T("Read.ReadingSelection"));
                // Errors are caught here, so this async void handler does not throw into the event
                // loop.
                await reader.ReadTextAsync(view.SelectedText, NoVoice);
            }
            catch (Exception ex)
            {
                ShowMessage(Loc.F("Read.Failed", ex.Message));
            }
        }

        /// <summary>
        /// Called when no voice is available. The language argument is not used, and the fixed
        /// message is posted to the UI thread.
        /// </summary>
        private void NoVoice(string language)
        {
            Dispatcher.UIThread.Post(() => ShowMessage(Loc.T("Read.NoArabicVoice")));
        }

        private void OnPauseReadingClick(object? sender, RoutedEventArgs e)
        {
            if (OperatingSystem.IsWindows())
                _reader?.PauseOrResume();
        }

        private void OnStopReadingClick(object? sender, RoutedEventArgs e)
        {
            if (OperatingSystem.IsWindows())
                _reader?.Stop();
            // The stopped message is shown even if nothing was being read.
            ShowMessage(Loc.T("Read.Stopped"));
        }

        private void OnSpeechRateClick(object? sender, RoutedEventArgs e)
        {
            // The rate comes from the menu item's Tag as an invariant-culture integer. Items
            // without a numeric Tag are ignored.
            if (sender is not Control { Tag: string tag }
                || !int.TryParse(tag, NumberStyles.Integer, CultureInfo.InvariantCulture, out int rate))
            {
                return;
            }
            _speechRate = rate;
            // The Tag text is saved as-is, and any existing reader takes the new rate at once.
            Settings.Set("speechrate", tag);
            if (OperatingSystem.IsWindows() && _reader != null)
                _reader.Rate = rate;
        }

        private void OnSpeedMenuOpening(object? sender, EventArgs e)
        {
            // Checks only the menu item whose Tag matches the current rate in invariant format.
            // For example, a rate of -2 matches the Tag "-2".
            if (sender is not MenuFlyout flyout)
                return;
            foreach (MenuItem item in flyout.Items.OfType<MenuItem>())
            {
                item.IsChecked = item.Tag is string tag
                                 && tag == _speechRate.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
