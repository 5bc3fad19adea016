/*
 * Builds a Manage License dialog entirely in code, inside the constructor. It then asks the
 * LicenseManager for the current state and fills the Status, Plan and Expires rows from it.
 * Activate passes the key box text to the manager, shows the outcome on a single result line, and
 * then rereads the state. Copy puts the machine code on the clipboard and reports on the same
 * result line.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrareLor.Core;

namespace BrareLor.Viewer
{
    /// <summary>
    /// Code-built Manage License dialog with no XAML. It shows the trial or license state and the
    /// machine code, and activates a pasted key offline.
    /// </summary>
    public sealed class LicenseWindow : Window
    {
        static readonly Brush InkBrush = Brush("#1F2933");
        static readonly Brush MutedBrush = Brush("#5E6A78");
        static readonly Brush FaintBrush = Brush("#8A94A2");
        static readonly Brush LineBrush = Brush("#C9D3DF");
        static readonly Brush SuccessBrush = Brush("#1B7F4B");
        static readonly Brush WarningBrush = Brush("#A66300");
        static readonly Brush ErrorBrush = Brush("#B3261E");

        const double BlockGap = 24;
        const double EdgeGap = 26;

        // Like the settings page, this window is a place of first use, so it may start the trial.
        readonly LicenseManager _licenseManager = new LicenseManager(BrareLorSettings.SettingsDirectory, null, null, null, true);
        /// <summary>
        /// Created with the window rather than in BuildLayout, so ActivateKey can always read its
        /// text.
        /// </summary>
        readonly TextBox _keyBox = new TextBox();
        /// <summary>
        /// These fields stay null until BuildLayout assigns them. RefreshLicenseStatus and
        /// ShowResult dereference them with !, so they must run only after BuildLayout.
        /// </summary>
        TextBlock? _statusValue;
        TextBlock? _planValue;
        TextBlock? _expiresValue;
        TextBlock? _result;

        public LicenseWindow()
        {
            BuildLayout();
        }

        void BuildLayout()
        {
            Title = "BrareLor License";
            Width = 460;
            // The width is fixed and the height follows the content, so the window grows when the
            // result line first appears.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Applied after size, resize mode and start location are set, as DialogChrome expects.
            DialogChrome.Apply(this);
            Background = Brushes.White;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12;
            Icon = AppIcon.Load();

            var root = new StackPanel { Margin = new Thickness(EdgeGap, EdgeGap, EdgeGap, 20) };
            root.Children.Add(new TextBlock
            {
                Text = "Manage License",
                FontSize = 19,
                FontWeight = FontWeights.SemiBold,
                Foreground = InkBrush,
            });
            root.Children.Add(new TextBlock
            {
                Text = "Trial status, machine code and offline activation.",
                Foreground = FaintBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 5, 0, 0),
            });

            // Three columns: a 112-pixel label column, a value column that takes the remaining
            // width, and an auto-sized column that only the Copy button uses.
            var details = new Grid { Margin = new Thickness(0, BlockGap, 0, 0) };
            details.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
            details.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            details.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Four rows: Status, Plan, Expires and Machine code.
            for (var i = 0; i < 4; i++)
            {
                details.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            // AddInfo returns the value text block. Status, Plan and Expires start empty and are
            // filled by RefreshLicenseStatus at the end of BuildLayout.
            _statusValue = AboutWindow.AddInfo(details, 0, "Status", string.Empty);
            _planValue = AboutWindow.AddInfo(details, 1, "Plan", string.Empty);
            _expiresValue = AboutWindow.AddInfo(details, 2, "Expires", string.Empty);
            // The code is formatted once for display here. CopyMachineCode reads
            // HardwareId.Current again when it copies.
            var machineCode = AboutWindow.AddInfo(details, 3, "Machine code", HardwareId.Format(HardwareId.Current));
            machineCode.FontFamily = new FontFamily("Consolas");

            var copy = DialogButton.Create("Copy", false, 74);
            copy.Margin = new Thickness(8, 0, 0, 8);
            copy.ToolTip = "Copy the machine code to send it with your order.";
            copy.Click += (_, _) => CopyMachineCode();
            Grid.SetColumn(copy, 2);
            Grid.SetRow(copy, 3);
            details.Children.Add(copy);
            root.Children.Add(details);

            root.Children.Add(new TextBlock
            {
                Text = "License key",
                Foreground = MutedBrush,
                Margin = new Thickness(0, 16, 0, 6),
            });
            _keyBox.FontFamily = new FontFamily("Consolas");
            _keyBox.TextWrapping = TextWrapping.Wrap;
            // A fixed height with wrapping and an automatic scroll bar keeps a long pasted key
            // inside the box.
            _keyBox.Height = 64;
            _keyBox.BorderBrush = LineBrush;
            _keyBox.Padding = new Thickness(4);
            _keyBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            root.Children.Add(_keyBox);

            // Collapsed so it takes no space until ShowResult first makes it visible.
            _result = new TextBlock
            {
                FontSize = 11.5,
                Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed,
            };
            root.Children.Add(_result);

            var actions = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, BlockGap, 0, 0),
            };
            var activate = DialogButton.Create("Activate", true, 74);
            // IsDefault lets Enter in the key box activate the key, since the box does not accept
            // returns.
            activate.IsDefault = true;
            activate.Margin = new Thickness(0, 0, 8, 0);
            activate.Click += (_, _) => ActivateKey();
            actions.Children.Add(activate);

            var close = DialogButton.Create("Close", false, 74);
            // IsCancel makes Escape raise this Click, which closes the window.
            close.IsCancel = true;
            close.Click += (_, _) => Close();
            actions.Children.Add(close);
            root.Children.Add(actions);

            Content = root;
            // Runs last, after the value text blocks it writes to exist.
            RefreshLicenseStatus();
        }

        void RefreshLicenseStatus()
        {
            var state = _licenseManager.GetState();

            // An active license shows "Licensed" in place of the manager's message. Every other
            // status shows the manager's own text.
            _statusValue!.Text = state.Status == LicenseStatus.Active ? "Licensed" : state.Message;
            // Only Active is green and only Trial is amber, as in About.
            _statusValue.Foreground = state.Status switch
            {
                LicenseStatus.Active => SuccessBrush,
                LicenseStatus.Trial => WarningBrush,
                _ => ErrorBrush,
            };
            _planValue!.Text = SettingsText.FormatPlan(state);
            _expiresValue!.Text = SettingsText.FormatExpiry(state);
        }

        /// <summary>
        /// The key is stored only when it is valid for this machine; otherwise the reason is shown
        /// and the current license stays as it was.
        /// </summary>
        void ActivateKey()
        {
            try
            {
                // The key is passed exactly as typed, with no trimming here.
                var state = _licenseManager.Activate(_keyBox.Text);
                if (state.Status == LicenseStatus.Active)
                {
                    ShowResult("License activated.", SuccessBrush);
                }
                else
                {
                    ShowResult("This key was not activated: " + state.Message, ErrorBrush);
                }
            }
            catch (Exception ex)
            {
                // Any exception from Activate is shown on the result line instead of escaping the
                // click handler.
                ShowResult("Could not save the license: " + ex.Message, ErrorBrush);
            }
            // Runs after success, refusal or exception alike, so the rows show whatever the
            // manager now reports.
            RefreshLicenseStatus();
        }

        void CopyMachineCode()
        {
            // The clipboard can be held by another program for a moment, so a failure is reported
            // instead of thrown out of the click handler.
            try
            {
                Clipboard.SetText(HardwareId.Format(HardwareId.Current));
                ShowResult("Machine code copied.", MutedBrush);
            }
            catch (ExternalException)
            {
                ShowResult("Could not copy the machine code. Try again.", ErrorBrush);
            }
        }

        /// <summary>
        /// Activation and Copy share this one line. Each call replaces the previous message and
        /// colour, and the line stays visible afterwards.
        /// </summary>
        void ShowResult(string message, Brush colour)
        {
            _result!.Text = message;
            _result.Foreground = colour;
            _result.Visibility = Visibility.Visible;
        }

        // Frozen, so the shared brushes are read-only and safe to use from any window.
        static Brush Brush(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }
}
