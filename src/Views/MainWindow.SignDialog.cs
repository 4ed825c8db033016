/*
 * Runs a modal dialog that picks a signing certificate, either from the system store or from a
 * PFX/P12 file with a password. It also collects reason, location, contact and, for visible
 * signatures, appearance settings. The local Peek routine re-reads the controls after each change,
 * loads the certificate, redraws the preview and keeps the loaded certificate in chosen. Typed
 * text reaches Peek through a 400 ms timer. On Sign, ownership of chosen moves into the returned
 * SignChoice and the remembered file path and appearance are updated. The remaining certificates,
 * including every store entry, are disposed in finally.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PdfApp.Localization;
using System.Security.Cryptography.X509Certificates;

namespace PdfApp.Views;

/// <summary>
/// Choosing the digital ID and the signing details.
/// </summary>
public partial class MainWindow
{
    /// <summary>Shows the dialog for filling in a signature.</summary>
    async Task<SignChoice?> ChooseSignCertificateAsync(bool visible, Size points, string? existingNote)
    {
        // The store certificates belong to this method, and each one is disposed in finally
        // whatever the outcome.
        List<X509Certificate2> stored = DigitalId.FromStore();
        // chosen is the one certificate currently loaded. It is disposed whenever it is replaced,
        // and it leaves the method only through the returned choice.
        X509Certificate2? chosen = null, shown = null;
        bool accepted = false;

        try
        {
            Window window = new()
            {
                Title = Loc.T("Sig.DialogTitle"),
                Width = 540,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                ShowInTaskbar = false,
                FontSize = 12,
                FlowDirection = FlowDirection,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };

            RadioButton fromComputer = DigitalIdOption("Sig.FromComputer");
            RadioButton useFile = DigitalIdOption("Sig.FromFile");
            // When the store is empty, the store option is disabled and the combo shows one
            // placeholder entry. That entry's index 0 is not a certificate, which Peek guards
            // against by checking the index against stored.Count.
            fromComputer.IsEnabled = stored.Count > 0;
            ComboBox storeBox = FormDialog.Choice(stored.Count <= 0 ? new[] { Loc.T("Sig.NoStoreIds") } : stored.Select(DescribeCertificate), 0);
            TextBox file = FormDialog.Text(_digitalIdFile ?? string.Empty, null);
            // The path is read-only here and changes only through Browse or Create.
            file.IsReadOnly = true;
            file.FlowDirection = FlowDirection.LeftToRight;
            Button browse = FormDialog.DialogButton(Loc.T("Sig.Browse"));
            browse.Margin = new Thickness(6, 0, 0, 0);
            DockPanel fileRow = new();
            DockPanel.SetDock(browse, Dock.Right);
            fileRow.Children.Add(browse);
            fileRow.Children.Add(file);
            TextBox password = FormDialog.Text("", null);
            password.PasswordChar = '•';
            TextBlock passwordLabel = FieldLabel("Sig.Password", 26);
            Button details = FormDialog.DialogButton(Loc.T("Sig.CertDetails"));
            Button create = FormDialog.DialogButton(Loc.T("Sig.MenuCreateId"));
            StackPanel choiceActions = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            choiceActions.Children.Add(details);
            choiceActions.Children.Add(create);

            Grid id = TwoColumnGrid();
            AddGridRow(id, fromComputer, storeBox);
            AddGridRow(id, useFile, fileRow);
            AddGridRow(id, passwordLabel, password);
            AddGridRow(id, null, choiceActions);

            TextBox reason = FormDialog.Text("", Loc.T("Sig.Optional"));
            TextBox place = FormDialog.Text("", Loc.T("Sig.Optional"));
            TextBox contact = FormDialog.Text("", Loc.T("Sig.Optional"));
            reason.MaxLength = 200;
            place.MaxLength = 100;
            contact.MaxLength = 100;

            Button presets = new()
            {
                Content = new PathIcon { Data = Resource<Geometry>("IconChevronDown"), Width = 10, Height = 10 },
                Width = 28,
                MinHeight = 26,
                Padding = new Thickness(0),
                Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            ToolTip.SetTip(presets, Loc.T("Sig.ReasonPresets"));
            MenuFlyout flyout = new() { Placement = PlacementMode.BottomEdgeAlignedRight };
            foreach (string key in new[] { "Sig.Reason1", "Sig.Reason2", "Sig.Reason3", "Sig.Reason4" })
            {
                MenuItem item = new() { Header = Loc.T(key) };
                // Setting Text raises TextChanged, so choosing a preset schedules a delayed
                // preview refresh just like typing.
                item.Click += (_, _) => { reason.Text = Loc.T(key); reason.CaretIndex = reason.Text.Length; };
                flyout.Items.Add(item);
            }

            presets.Flyout = flyout;
            DockPanel reasonRow = new();
            DockPanel.SetDock(presets, Dock.Right);
            reasonRow.Children.Add(presets);
            reasonRow.Children.Add(reason);

            // The three entries must stay in the order of SignatureLook, because the enum is cast
            // to the initial index here and the selected index is cast back to the enum when the
            // dialog is accepted.
            ComboBox look = FormDialog.Choice(new[] { Loc.T("Sig.LookNameDetails"), Loc.T("Sig.LookDetails"), Loc.T("Sig.LookName") },
                (int)_signLook);
            CheckBox frame = new()
            {
                Content = Loc.T("Sig.Frame"),
                IsChecked = _signFrame,
                FontSize = 12,
                MinHeight = 26,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            CheckBox logoBox = new()
            {
                Content = Loc.T("Sig.Leaf"),
                IsChecked = _signLogo,
                FontSize = 12,
                MinHeight = 26,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel appearanceRow = new();
            DockPanel.SetDock(logoBox, Dock.Right);
            DockPanel.SetDock(frame, Dock.Right);
            appearanceRow.Children.Add(logoBox);
            appearanceRow.Children.Add(frame);
            appearanceRow.Children.Add(look);
            Image preview = new() { Stretch = Stretch.Uniform };
            RenderOptions.SetBitmapInterpolationMode(preview, BitmapInterpolationMode.HighQuality);
            Border previewFrame = new()
            {
                Height = 112,
                Padding = new Thickness(10, 8),
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(Color.FromRgb(0xE2, 0xE5, 0xE8)),
                FlowDirection = FlowDirection.LeftToRight,
                Child = preview,
            };

            Grid reasons = TwoColumnGrid();
            AddGridRow(reasons, FieldLabel("Sig.ReasonLabel", 0), reasonRow);
            AddGridRow(reasons, FieldLabel("Sig.LocationLabel", 0), place);
            AddGridRow(reasons, FieldLabel("Sig.ContactLabel", 0), contact);
            // Appearance rows are shown only for visible signatures; otherwise the controls stay
            // hidden and their values are not saved after the dialog closes.
            if (visible)
            {
                AddGridRow(reasons, FieldLabel("Sig.Look", 0), appearanceRow);
                AddGridRow(reasons, null, previewFrame, true);
            }

            TextBlock problem = new() { Foreground = new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C)), TextWrapping = TextWrapping.Wrap, IsVisible = false };

            Button ok = FormDialog.DialogButton(Loc.T("Sig.Sign"));
            ok.Classes.Add("accent");
            ok.IsDefault = true;
            Button no = FormDialog.DialogButton(Loc.T("Dlg.Cancel"));
            no.IsCancel = true;

            StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 2, 0, 0) };
            actions.Children.Add(ok);
            actions.Children.Add(no);

            StackPanel content = new() { Margin = new Thickness(14, 12), Spacing = 9 };
            content.Children.Add(DialogSection("Sig.Group1", id));
            content.Children.Add(DialogSection("Sig.Group2", reasons));
            if (!visible)
            {
                content.Children.Add(SideNote("Sig.NoteInvisible"));
            }

            content.Children.Add(SideNote("Sig.NoteNewFile"));
            if (existingNote != null)
            {
                content.Children.Add(SideNote(existingNote));
            }

            content.Children.Add(problem);
            content.Children.Add(actions);
            window.Content = content;

            // Called after every relevant change, it enables the controls for the chosen source,
            // loads a certificate when one is available, and updates the preview and the error
            // line.
            void Peek()
            {
                bool fromFile = useFile.IsChecked == true;
                storeBox.IsEnabled = !fromFile;
                fileRow.IsEnabled = fromFile;
                passwordLabel.IsEnabled = fromFile;
                password.IsEnabled = fromFile;

                X509Certificate2? picked = null;
                try
                {
                    if (fromFile)
                    {
                        // A missing or empty path is not an error; the preview is just cleared.
                        if (File.Exists(file.Text))
                        {
                            // A wrong password or a bad file throws here, and the catch blocks
                            // below report it.
                            picked = LoadSigningId(file.Text, password.Text);
                        }
                    }
                    else
                    {
                        if (storeBox.SelectedIndex >= 0 && storeBox.SelectedIndex < stored.Count)
                        {
                            // A new instance is made because chosen is disposed on its own, while
                            // the stored entries are disposed separately in finally.
                            picked = new X509Certificate2(stored[storeBox.SelectedIndex]);
                        }
                    }

                    problem.IsVisible = false;
                    if (picked != null)
                    {
                        DrawSignaturePreview(preview, picked, points, reason.Text ?? string.Empty, (place.Text ?? string.Empty).Trim(),
                            Math.Max(0, look.SelectedIndex), frame.IsChecked == true, logoBox.IsChecked == true);
                    }
                    else
                    {
                        DrawSignaturePreview(preview, null);
                    }

                    // The previous certificate is released before it is replaced, so only one
                    // loaded certificate is held at a time.
                    chosen?.Dispose();
                    chosen = picked;
                }
                catch (InvalidOperationException ex)
                {
                    picked?.Dispose();
                    chosen?.Dispose();
                    chosen = null;
                    // Messages from InvalidOperationException are shown as they are; any other
                    // failure gets the generic unreadable text.
                    problem.Text = ex.Message;
                    problem.IsVisible = true;
                    // chosen is null here, so this clears the preview.
                    DrawSignaturePreview(preview, chosen);
                }
                catch
                {
                    picked?.Dispose();
                    chosen?.Dispose();
                    chosen = null;
                    problem.Text = Loc.T("Sig.CertUnreadable");
                    problem.IsVisible = true;
                    DrawSignaturePreview(preview, chosen);
                }
            }

            // This timer delays loading, so a file ID is not reopened on every typed character.
            // Each change restarts it, and Peek runs 400 ms after the last one.
            DispatcherTimer peek = new() { Interval = TimeSpan.FromMilliseconds(400) };

            peek.Tick += (_, _) =>
            {
                peek.Stop();
                Peek();
            };

            void Restart()
            {
                peek.Stop();
                peek.Start();
            }

            // The file option is preselected when a file was remembered from an earlier signing or
            // when the store has no IDs.
            if (_digitalIdFile != null || stored.Count == 0)
            {
                useFile.IsChecked = true;
            }
            else
            {
                fromComputer.IsChecked = true;
            }

            // Handlers are attached after the initial radio choice, so the explicit Peek below
            // performs the first load.
            fromComputer.IsCheckedChanged += (_, _) => Peek();
            useFile.IsCheckedChanged += (_, _) => Peek();
            storeBox.SelectionChanged += (_, _) => Peek();
            look.SelectionChanged += (_, _) => Peek();
            frame.IsCheckedChanged += (_, _) => Peek();
            logoBox.IsCheckedChanged += (_, _) => Peek();
            reason.TextChanged += (_, _) => Restart();
            place.TextChanged += (_, _) => Restart();
            password.TextChanged += (_, _) => Restart();
            Peek();

            browse.Click += async (_, _) =>
            {
                IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    AllowMultiple = false,
                    FileTypeFilter = [new FilePickerFileType(Loc.T("Sig.PfxFilter")) { Patterns = ["*.pfx", "*.p12"] }]
                });
                // A cancelled picker or a file with no local path leaves the dialog unchanged.
                string? path = files.Count == 0 ? null : files[0].TryGetLocalPath();
                if (path != null)
                {
                    file.Text = path;
                    useFile.IsChecked = true;
                    // The old password belongs to the previous file. Clearing it also restarts the
                    // timer, so Peek runs again after the delay.
                    password.Clear();
                    Peek();
                }
            };

            create.Click += async (_, _) =>
            {
                // A null result means creation was cancelled.
                if (await CreateSigningIdAsync(window) is not { } made)
                {
                    return;
                }

                file.Text = made.Path;
                // The new ID's password is filled in, so the new ID loads right away without
                // typing.
                password.Text = made.Password;
                useFile.IsChecked = true;
                Peek();
            };
            details.Click += async (_, _) =>
            {
                // Details are available only while a certificate is loaded.
                if (chosen == null)
                {
                    return;
                }

                await ShowCertificateAsync(window, chosen);
            };

            ok.Click += (_, _) =>
            {
                // The password may have been typed too recently for the timer to have read the ID.
                peek.Stop();
                Peek();
                if (chosen == null)
                {
                    // An error already shown by Peek is kept; otherwise the message asks for an
                    // ID.
                    if (!problem.IsVisible) problem.Text = Loc.T("Sig.NeedFile");
                    problem.IsVisible = true;
                    return;
                }

                // accepted separates Sign from closing by Cancel or the window frame, both of
                // which return null.
                accepted = true;
                window.Close();
            };

            no.Click += (_, _) => window.Close();
            await window.ShowDialog(this);
            // The timer is stopped so a pending tick cannot run Peek after the dialog is gone.
            peek.Stop();
            if (!accepted || chosen == null)
            {
                return null;
            }

            // The file path is remembered only when the file option was used.
            if (useFile.IsChecked == true)
            {
                _digitalIdFile = file.Text;
            }

            if (visible)
            {
                // Math.Max maps an unselected look, index -1, to the first style.
                _signLook = (SignatureLook)Math.Max(0, look.SelectedIndex);
                _signFrame = frame.IsChecked == true;
                _signLogo = logoBox.IsChecked == true;
            }

            // For invisible signatures the choice carries the previously saved appearance fields
            // unchanged.
            SignChoice choice = new(chosen, (reason.Text ?? string.Empty).Trim(), (place.Text ?? string.Empty).Trim(), (contact.Text ?? string.Empty).Trim(), _signLook, _signFrame,
                _signLogo);
            // chosen is cleared so finally does not dispose the certificate that the returned
            // choice now owns.
            chosen = null;
            return choice;
        }
        finally
        {
            chosen?.Dispose();
            shown?.Dispose();
            foreach (X509Certificate2 c in stored)
            {
                c.Dispose();
            }
        }
    }
}
