/*
 * Builds an About dialog entirely in code, showing product details, the running assembly's
 * version, the license state and the machine code, with buttons for the user guide, license
 * management, diagnostics and closing. The constructor calls BuildLayout, which stacks five
 * auto-height rows in a root grid and ends by reading the license state, so the license row is
 * filled before the window first appears. The version row, the update check and its status line
 * share the _updateButton, _updateStatus and _checking fields. While a check is awaited the link
 * is disabled, and the result is reported as one of three messages. The license text is read again
 * each time the license window closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using BrareLor.Core;
using Microsoft.Win32;

namespace BrareLor.Viewer
{
    public sealed class AboutWindow : Window
    {
        /// <summary>
        /// The palette lives in static fields built once for the type. Each brush comes from the
        /// Brush helper at the end of the class, so every one is frozen.
        /// </summary>
        static readonly Brush InkBrush = Brush("#1F2933");
        static readonly Brush MutedBrush = Brush("#5E6A78");
        static readonly Brush FaintBrush = Brush("#8A94A2");
        static readonly Brush LineBrush = Brush("#C9D3DF");
        static readonly Brush HairlineBrush = Brush("#E8EBEF");
        static readonly Brush AccentBrush = Brush("#266C87");
        static readonly Brush AccentHoverBrush = Brush("#1F5C73");
        static readonly Brush SuccessBrush = Brush("#1B7F4B");
        static readonly Brush WarningBrush = Brush("#A66300");
        static readonly Brush ErrorBrush = Brush("#B3261E");

        /// <summary>
        /// Spacing in device-independent units. BlockGap separates the header from the details and
        /// the publisher line from the buttons. EdgeGap pads the root grid on three sides, while
        /// the bottom uses 20.
        /// </summary>
        const double RowGap = 8;
        const double BlockGap = 24;
        const double EdgeGap = 26;

        /// <summary>
        /// Each window gets its own manager. RefreshLicenseStatus reads state from it on demand
        /// rather than caching it.
        /// </summary>
        readonly LicenseManager _licenseManager = new LicenseManager(BrareLorSettings.SettingsDirectory);
        /// <summary>
        /// These are assigned while BuildLayout runs and stay null before that, which is why the
        /// methods that use them check for null first.
        /// </summary>
        TextBlock? _licenseValue;
        TextBlock? _updateStatus;
        Button? _updateButton;
        /// <summary>
        /// True while an update check is being awaited, so a second click cannot start an
        /// overlapping check.
        /// </summary>
        bool _checking;

        public AboutWindow()
        {
            BuildLayout();
        }

        void BuildLayout()
        {
            Title = "About BrareLor";
            Width = 460;
            // The width is fixed and the height follows the content, so when the update status
            // line becomes visible the window grows taller.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            DialogChrome.Apply(this);
            Background = Brushes.White;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12;
            Icon = AppIcon.Load();

            // Five rows from top to bottom: header, details, hairline, publisher line and buttons.
            var root = new Grid { Margin = new Thickness(EdgeGap, EdgeGap, EdgeGap, 20) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // BuildHeader adds the header to root itself and returns it, so only the row is set
            // here.
            Grid.SetRow(BuildHeader(root), 0);

            var details = new Grid { Margin = new Thickness(0, BlockGap, 0, 0) };
            // Labels get a fixed 112-unit column and values take the rest. The four rows hold
            // Product, Version, License and Machine code, in that order.
            details.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
            details.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (var i = 0; i < 4; i++)
            {
                details.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            AddInfo(details, 0, "Product", "Instant database lookup for Microsoft Excel");
            AddVersionRow(details, 1);
            // This row starts empty. The returned TextBlock is kept so RefreshLicenseStatus can
            // fill in its text and colour now and again after the license window closes.
            _licenseValue = AddInfo(details, 2, "License", string.Empty);
            // The machine code is formatted once, when the window is built, and is not refreshed
            // afterwards.
            AddInfo(details, 3, "Machine code", HardwareId.Format(HardwareId.Current));
            Grid.SetRow(details, 1);
            root.Children.Add(details);

            var hairline = new Border
            {
                Height = 1,
                Background = HairlineBrush,
                Margin = new Thickness(0, 16, 0, 0),
                Opacity = 0.9,
            };
            Grid.SetRow(hairline, 2);
            root.Children.Add(hairline);

            var publisherLine = BuildPublisherLine();
            Grid.SetRow(publisherLine, 3);
            root.Children.Add(publisherLine);

            var actions = new Grid();
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var manage = CreateButton("Manage License", primary: false);
            // Manage sits in the star column with left alignment, so it hugs the left edge while
            // the two auto columns push diagnostics and OK to the right.
            manage.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            manage.Click += (_, _) => OpenLicenseWindow();
            Grid.SetColumn(manage, 0);
            actions.Children.Add(manage);

            var diagnostics = CreateButton("Save diagnostics...", primary: false);
            // The right margin leaves an 8-unit gap before OK.
            diagnostics.Margin = new Thickness(0, 0, 8, 0);
            diagnostics.ToolTip = "Save a log file you can send to support.";
            diagnostics.Click += (_, _) => SaveDiagnostics();
            Grid.SetColumn(diagnostics, 1);
            actions.Children.Add(diagnostics);

            var ok = CreateButton("OK", primary: true);
            // IsDefault lets Enter activate OK, which closes the window.
            ok.IsDefault = true;
            ok.Click += (_, _) => Close();
            Grid.SetColumn(ok, 2);
            actions.Children.Add(ok);

            Grid.SetRow(actions, 4);
            root.Children.Add(actions);

            Content = root;
            // This has to come last because it needs _licenseValue, which is only assigned while
            // the details grid is being built.
            RefreshLicenseStatus();
        }

        // The title and tagline, plus a button that opens the user guide.
        Panel BuildHeader(Grid root)
        {
            var header = new StackPanel();
            header.Children.Add(new TextBlock
            {
                Text = "BrareLor",
                FontSize = 19,
                FontWeight = FontWeights.SemiBold,
                Foreground = InkBrush,
            });

            header.Children.Add(new TextBlock
            {
                Text = "A Caldebex add-in for Microsoft Excel",
                FontSize = 12,
                Foreground = FaintBrush,
                Margin = new Thickness(0, 5, 0, 0),
            });
            header.Children.Add(new TextBlock
            {
                Text = "Read stock, orders and product details from your databases, beside your worksheet.",
                Foreground = MutedBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 14, 0, 0),
            });

            // The guide button and its caption are grouped so the caption sits directly under the
            // button.
            var guidePanel = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };

            var userGuide = CreateButton("Open user guide", primary: false);
            userGuide.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            userGuide.ToolTip = "Connections, columns, filters, sorting and Advanced SQL. Available offline.";
            userGuide.Click += (_, _) => OpenUserGuide();
            guidePanel.Children.Add(userGuide);
            guidePanel.Children.Add(new TextBlock
            {
                Text = "Setup and everyday use, explained step by step.",
                FontSize = 11.5,
                Foreground = FaintBrush,
                Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            });

            header.Children.Add(guidePanel);
            // The header is added to root here, so the caller only has to set its row.
            root.Children.Add(header);
            return header;
        }

        Panel BuildPublisherLine()
        {
            var line = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 14, 0, BlockGap),
            };
            // The year is read from the local clock when the window is built.
            line.Children.Add(new TextBlock
            {
                Text = "Copyright © " + DateTime.Now.Year + " Caldebex. All rights reserved.",
                FontSize = 11.5,
                Foreground = FaintBrush,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });

            var website = CreateLink("caldebex.com");
            website.ToolTip = "Open caldebex.com in your browser";
            website.Margin = new Thickness(8, 0, 0, 0);
            website.FontSize = 11.5;
            // OpenUrl logs any failure instead of throwing, so a click with no browser available
            // leaves the dialog open and shows no error.
            website.Click += (_, _) => OpenUrl("https://caldebex.com");
            line.Children.Add(website);

            return line;
        }

        // The version sits next to its own update check, so the window stays compact.
        void AddVersionRow(Grid grid, int row)
        {
            // Unlike the Center alignment in AddInfo, this label is aligned to Top so it stays
            // level with the version text when the status line below makes the stack taller.
            var label = new TextBlock
            {
                Text = "Version",
                Foreground = MutedBrush,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 0, 8),
            };
            Grid.SetColumn(label, 0);
            Grid.SetRow(label, row);
            grid.Children.Add(label);

            var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };

            var versionLine = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The text is Version.ToString of GetAppVersion. For example, the fallback Version(1,
            // 0) shows as "1.0".
            versionLine.Children.Add(new TextBlock
            {
                Text = GetAppVersion().ToString(),
                Foreground = InkBrush,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });

            _updateButton = CreateLink("Check for updates");
            _updateButton.ToolTip = "Ask caldebex.com whether a newer version is available.";
            _updateButton.Margin = new Thickness(16, 0, 0, 0);
            // The handler awaits the check. Repeat clicks are blocked both by disabling the link
            // and by the _checking guard inside the method.
            _updateButton.Click += async (_, _) => await CheckForUpdatesAsync();
            versionLine.Children.Add(_updateButton);

            stack.Children.Add(versionLine);

            // The status line stays collapsed until the first message, so no empty gap shows under
            // the version.
            _updateStatus = new TextBlock
            {
                Foreground = MutedBrush,
                FontSize = 11.5,
                Margin = new Thickness(0, 5, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed,
            };
            stack.Children.Add(_updateStatus);

            Grid.SetColumn(stack, 1);
            Grid.SetRow(stack, row);
            grid.Children.Add(stack);
        }

        /// <summary>
        /// Returns at once if a check is already running or the version row has not been built. The
        /// flag and the disabled link are set before the await and restored after it whatever the
        /// result. Any status other than UpToDate or UpdateAvailable is reported as a failure to
        /// reach the server.
        /// </summary>
        async Task CheckForUpdatesAsync()
        {
            if (_checking || _updateButton == null || _updateStatus == null)
            {
                return;
            }

            _checking = true;
            _updateButton.IsEnabled = false;
            ShowUpdateStatus("Checking...", MutedBrush);

            // Because the check starts from a UI event, the await resumes on the dispatcher
            // thread, so the controls below can be updated directly.
            var result = await UpdateCheck.RunAsync(GetAppVersion());

            _checking = false;
            _updateButton.IsEnabled = true;

            switch (result.Status)
            {
                case UpdateCheckStatus.UpToDate:
                    ShowUpdateStatus("You have the latest version.", SuccessBrush);
                    break;

                case UpdateCheckStatus.UpdateAvailable:
                    ShowUpdateStatus("Version " + result.LatestVersion + " is available.", AccentBrush);
                    // The status is set before the confirm dialog opens, so the new message
                    // already shows behind the dialog.
                    OfferDownload(result);
                    break;

                default:
                    ShowUpdateStatus("Could not reach caldebex.com.", WarningBrush);
                    break;
            }
        }

        /// <summary>
        /// Each call replaces both the text and the colour and makes the line visible. There is no
        /// call that hides it again.
        /// </summary>
        void ShowUpdateStatus(string message, Brush colour)
        {
            if (_updateStatus == null)
            {
                return;
            }

            _updateStatus.Text = message;
            _updateStatus.Foreground = colour;
            _updateStatus.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Builds the message from the installed and latest versions and opens the download address
        /// only when Confirm returns true. Choosing Cancel just leaves the status line showing the
        /// new version.
        /// </summary>
        void OfferDownload(UpdateCheckResult result)
        {
            var open = BrareLorDialog.Confirm(
                this,
                "BrareLor update",
                "A newer version is available",
                "You have version " + result.InstalledVersion +
                ". Version " + result.LatestVersion + " is published on caldebex.com.\n\n" +
                "Open the download page now?",
                "Download",
                "Cancel");

            if (open)
            {
                OpenUrl(result.DownloadUrl);
            }
        }

        /// <summary>
        /// UseShellExecute lets the shell open the address with its default handler. Failures are
        /// only written to the diagnostic log and are never shown to the user.
        /// </summary>
        static void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write(LogLevel.Warning, "Could not open " + url + ": " + ex.Message);
            }
        }

        // Opens the local user guide, or the online guide when no local copy is found.
        void OpenUserGuide()
        {
            // A local guide file is opened with its associated program. When FindPath returns
            // null, the online guide opens instead. Errors from FindPath or from starting the
            // local file reach the catch below, but OpenUrl handles its own errors, so a failed
            // online fallback shows no dialog.
            try
            {
                var path = UserGuide.FindPath();
                if (path != null)
                {
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                    return;
                }

                OpenUrl("https://caldebex.com/brarelor/getting-started/");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write(LogLevel.Warning, "Could not open the user guide: " + ex.Message);
                BrareLorDialog.ShowInfo(this, "BrareLor guide",
                    "Could not open the guide", "Try again from About, or visit caldebex.com/brarelor/getting-started/.");
            }
        }

        /// <summary>
        /// Puts the label in column 0 and the value in column 1 of the given row, then returns the
        /// value block so the caller can change it later. Long values are cut off with an ellipsis
        /// instead of wrapping, so each row stays on one line.
        /// </summary>
        internal static TextBlock AddInfo(Grid grid, int row, string labelText, string value)
        {
            var label = new TextBlock
            {
                Text = labelText,
                Foreground = MutedBrush,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8),
            };
            Grid.SetColumn(label, 0);
            Grid.SetRow(label, row);
            grid.Children.Add(label);

            var text = new TextBlock
            {
                Text = value,
                Foreground = InkBrush,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 0, 8),
            };
            Grid.SetColumn(text, 1);
            Grid.SetRow(text, row);
            grid.Children.Add(text);
            return text;
        }

        /// <summary>
        /// Only Active is shown in the success colour and only Trial in the warning colour. Every
        /// other status, including expired, mismatched or not activated, uses the error colour.
        /// </summary>
        void RefreshLicenseStatus()
        {
            if (_licenseValue == null)
            {
                return;
            }

            var state = _licenseManager.GetState();

            _licenseValue.Text = FormatLicenseState(state);
            _licenseValue.Foreground = state.Status switch
            {
                LicenseStatus.Active => SuccessBrush,
                LicenseStatus.Trial => WarningBrush,
                _ => ErrorBrush,
            };
        }

        /// <summary>
        /// ShowDialog blocks until the license window closes, so the refresh afterwards picks up
        /// any activation or removal made there.
        /// </summary>
        void OpenLicenseWindow()
        {
            var window = new LicenseWindow { Owner = this };
            window.ShowDialog();
            RefreshLicenseStatus();
        }

        /// <summary>
        /// For an Active license with Site edition and customer "Sales", the result is "Site
        /// license - Sales". With a blank customer it is just "Site license", and any edition other
        /// than Site reads "Seat license". A Trial with DaysRemaining of -2 shows "Trial - 0 days
        /// left" because of Math.Max. Any status not listed falls through to "Not activated".
        /// </summary>
        static string FormatLicenseState(LicenseState state)
        {
            switch (state.Status)
            {
                case LicenseStatus.Active:
                    var edition = state.Edition == LicenseEdition.Site ? "Site license" : "Seat license";
                    return string.IsNullOrWhiteSpace(state.Customer) ? edition : edition + " - " + state.Customer;

                case LicenseStatus.Trial:
                    return string.Format("Trial - {0} days left", Math.Max(0, state.DaysRemaining));

                case LicenseStatus.TrialExpired:
                    return "Trial expired";

                case LicenseStatus.LicenseExpired:
                    return "License expired";

                case LicenseStatus.HardwareMismatch:
                    return "License belongs to another computer";

                case LicenseStatus.InvalidLicense:
                    return "Invalid license";

                default:
                    return "Not activated";
            }
        }

        /// <summary>
        /// The suggested file name carries a local-time stamp in yyyyMMdd-HHmm form. ShowDialog
        /// returns a nullable bool, so both cancel and null count as "do nothing". A failed write
        /// is shown as a warning with the exception's message, and nothing is logged.
        /// </summary>
        void SaveDiagnostics()
        {
            var dialog = new SaveFileDialog
            {
                Title = "Save diagnostics",
                FileName = "brarelor-diagnostics-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".txt",
                DefaultExt = ".txt",
                Filter = "Text file (*.txt)|*.txt",
            };

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                File.WriteAllText(dialog.FileName, DiagnosticLog.Collect());
                BrareLorDialog.ShowInfo(this,
                    "BrareLor",
                    "Diagnostics saved",
                    "Send this file to support:\n\n" + dialog.FileName);
            }
            catch (Exception ex)
            {
                BrareLorDialog.ShowWarning(this, "BrareLor", "Could not save the diagnostics", ex.Message);
            }
        }

        /// <summary>
        /// Primary buttons pass 74 and all others pass 118 as the third argument to
        /// DialogButton.Create.
        /// </summary>
        static Button CreateButton(string text, bool primary)
        {
            return DialogButton.Create(text, primary, primary ? 74 : 118);
        }

        // A flat hyperlink that is underlined on hover and on keyboard focus, so it can be
        // used from the keyboard as well as with the mouse.
        static Button CreateLink(string text)
        {
            var button = new Button
            {
                Cursor = System.Windows.Input.Cursors.Hand,
                Foreground = AccentBrush,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FocusVisualStyle = null,
            };

            var caption = new TextBlock { Text = text };
            button.Content = caption;

            // Both local functions capture caption, so every link's handlers change only its own
            // text.
            void EmphasisOn() => caption.TextDecorations = TextDecorations.Underline;

            void EmphasisOff() => caption.TextDecorations = null;

            button.MouseEnter += (_, _) =>
            {
                EmphasisOn();
                // Hover also switches to the darker accent, and MouseLeave restores the normal
                // one. Keyboard focus changes only the underline.
                button.Foreground = AccentHoverBrush;
            };

            button.MouseLeave += (_, _) =>
            {
                EmphasisOff();
                button.Foreground = AccentBrush;
            };

            button.GotKeyboardFocus += (_, _) => EmphasisOn();
            button.LostKeyboardFocus += (_, _) => EmphasisOff();
            // A disabled link is drawn at half opacity, as happens to the update link while a
            // check runs.
            button.IsEnabledChanged += (_, _) => button.Opacity = button.IsEnabled ? 1 : 0.5;
            // The template drops the standard button chrome and keeps only the caption over a
            // Transparent border. A Transparent brush is still hit-testable, so the gaps between
            // letters stay clickable.
            button.Template = LinkTemplate();
            return button;
        }

        /// <summary>
        /// The XAML is parsed on every call, so each link gets its own template instance.
        /// </summary>
        static ControlTemplate LinkTemplate()
        {
            return (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
                "TargetType=\"Button\">" +
                "  <Border Background=\"Transparent\">" +
                "    <ContentPresenter VerticalAlignment=\"Center\"/>" +
                "  </Border>" +
                "</ControlTemplate>");
        }

        static Version GetAppVersion()
        {
            // If the assembly name has no version, 1.0 is shown and sent to the update check.
            return typeof(AboutWindow).Assembly.GetName().Version ?? new Version(1, 0);
        }

        // Frozen, so the shared brushes are read-only and safe to use from any window.
        static Brush Brush(string hex)
        {
            // An unparsable string would throw here, while the type's static fields are being
            // initialized.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }
}
