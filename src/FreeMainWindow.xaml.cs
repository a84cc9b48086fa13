/*
 * Runs the login and flight-tracking window of a free ACARS client. The login panel copies the
 * form into a stored profile, reloads the airline configuration from the entered URL and signs in
 * through AcarsFlightController. The main panel then drives the bid, start, end, send and discard
 * steps. After login a five-second DispatcherTimer keeps trying to attach one simulator connector,
 * and an HwndSource hook forwards window messages to it. Connector and controller events are moved
 * onto the UI thread and end in UpdateMainUi, which rebuilds every label and button state from
 * controller properties, while a second timer sends live positions during tracking.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace EvneRio
{
    public partial class FreeMainWindow : System.Windows.Window
    {
        /// <summary>
        /// Reads and writes the whole profiles list; every edit to selectedProfile reaches disk
        /// only through a Save of that list.
        /// </summary>
        private readonly FreeProfileStore profileStore;
        private readonly AcarsFlightController controller;
        /// <summary>
        /// Loaded once in the constructor; selectedProfile refers to an entry of this list, so
        /// saving the list also saves its edits.
        /// </summary>
        private readonly List<FreeProfile> profiles;
        /// <summary>
        /// Set to the first profile at startup and replaced only when PrepareSelectedProfile finds
        /// it null.
        /// </summary>
        private FreeProfile selectedProfile;

        /// <summary>
        /// Created on the first login, stopped by StopSimulator, and restarted when the simulator
        /// source changes while logged in.
        /// </summary>
        private DispatcherTimer autoConnectTimer;
        private DispatcherTimer positionTimer;
        /// <summary>
        /// The single active connector, or null when none exists; it is cleared only through
        /// DetachAndDisposeConnector so its event handlers are removed first.
        /// </summary>
        private ISimulatorConnector currentConnector;
        /// <summary>
        /// Native window handle handed to connectors in Connect; zero until the window source
        /// exists.
        /// </summary>
        private IntPtr windowHandle;
        private HwndSource hwndSource;
        /// <summary>
        /// Last connector creation or connect failure; cleared when a new connector start begins
        /// and shown on the status line while no flight is tracked or ended.
        /// </summary>
        private string simulatorConnectionError;
        private bool isPasswordVisible;
        /// <summary>
        /// Re-entrancy guard: while true, each password change handler skips copying into the other
        /// control, so one edit does not bounce back and forth.
        /// </summary>
        private bool isPasswordSyncing;

        public FreeMainWindow()
        {
            // Profiles and the controller are set up before InitializeComponent; UpdateMainUi
            // returns early while the named controls are still null, so early controller events do
            // no harm.
            profileStore = new FreeProfileStore();
            profiles = profileStore.Load();
            controller = new AcarsFlightController();
            controller.StateChanged += Controller_StateChanged;
            controller.LogMessage += Controller_LogMessage;

            // Ensures profiles[0] exists on first run, when the store returns an empty list.
            if (profiles.Count == 0)
            {
                profiles.Add(new FreeProfile { Name = "My Virtual Airline", ServerType = "Auto" });
            }

            selectedProfile = profiles[0];

            // Must run before ApplyProfileToForm and the panel calls, which write into the named
            // controls.
            InitializeComponent();

            footerVersionText.Text = "v" + AppConstants.AppVersion;
            ApplyProfileToForm(selectedProfile);
            ShowLoginPanel();
            UpdateMainUi();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The handle exists only once the source is initialized, so the message hook can be
            // installed no earlier than here.
            windowHandle = new WindowInteropHelper(this).Handle;
            EnsureWindowMessageHook();
        }

        /// <summary>
        /// Wraps every window message as a WinForms Message and passes it to the current connector;
        /// it returns zero and never sets handled, so WPF still processes each message normally.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (currentConnector != null)
            {
                System.Windows.Forms.Message message = System.Windows.Forms.Message.Create(hwnd, msg, wParam, lParam);
                currentConnector.ProcessWindowMessage(ref message);
            }

            return IntPtr.Zero;
        }

        private void WindowChromeBorder_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            UpdateRoundedWindowClip();
        }

        private void WindowChromeBorder_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            UpdateRoundedWindowClip();
        }

        /// <summary>
        /// Keeps the rounded chrome in step with the window: 18 px border corners and a 17 px
        /// content clip when normal, square corners when maximized.
        /// </summary>
        private void UpdateRoundedWindowClip()
        {
            if (WindowChromeBorder == null || WindowChromeContent == null)
                return;

            double width = WindowChromeContent.ActualWidth;
            double height = WindowChromeContent.ActualHeight;

            // Before the first layout pass ActualWidth and ActualHeight are zero, and a clip built
            // from them would hide all content.
            if (width <= 0 || height <= 0)
                return;

            double cornerRadius = WindowState == System.Windows.WindowState.Maximized ? 0 : 18;
            // One pixel smaller than the border radius so the clipped content sits inside the
            // rounded border stroke.
            double visualCornerRadius = WindowState == System.Windows.WindowState.Maximized ? 0 : 17;

            WindowChromeBorder.CornerRadius = new System.Windows.CornerRadius(cornerRadius);
            WindowChromeContent.Clip = new System.Windows.Media.RectangleGeometry(
                new System.Windows.Rect(0, 0, width, height),
                visualCornerRadius,
                visualCornerRadius);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double click on the title bar maximizes or restores instead of starting a drag.
            if (e.ClickCount == 2)
            {
                ToggleWindowState();
                return;
            }

            try
            {
                // DragMove throws when the left button is no longer pressed by the time it runs;
                // that exception is swallowed so a quick click does nothing.
                DragMove();
            }
            catch
            {
            }
        }

        private void MinimizeButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ToggleWindowState();
        }

        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

        private void ToggleWindowState()
        {
            WindowState = WindowState == System.Windows.WindowState.Maximized
                ? System.Windows.WindowState.Normal
                : System.Windows.WindowState.Maximized;

            // Queued at Loaded priority so the clip is rebuilt after layout has produced the new
            // ActualWidth and ActualHeight for the changed state.
            Dispatcher.BeginInvoke(new Action(delegate { UpdateRoundedWindowClip(); }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);
            // Also covers state changes made outside ToggleWindowState, such as the minimize
            // button or the system menu.
            Dispatcher.BeginInvoke(new Action(delegate { UpdateRoundedWindowClip(); }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Typing in the masked box copies the text into the plain box; the flag stops the plain
        /// box's TextChanged from writing the same value back.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!isPasswordSyncing && visiblePasswordTextBox != null)
            {
                isPasswordSyncing = true;
                visiblePasswordTextBox.Text = passwordBox.Password;
                isPasswordSyncing = false;
            }

            UpdatePasswordHintVisibility();
        }

        /// <summary>
        /// Mirror of PasswordBox_PasswordChanged for the revealed text box, so both controls always
        /// hold the same password.
        /// </summary>
        private void VisiblePasswordTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!isPasswordSyncing && passwordBox != null)
            {
                isPasswordSyncing = true;
                passwordBox.Password = visiblePasswordTextBox.Text;
                isPasswordSyncing = false;
            }

            UpdatePasswordHintVisibility();
        }

        private void PasswordRevealButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            TogglePasswordVisibility();
        }

        /// <summary>
        /// Swaps which of the two password controls is shown, copying the value into the one
        /// becoming visible so nothing typed is lost.
        /// </summary>
        private void TogglePasswordVisibility()
        {
            if (passwordBox == null || visiblePasswordTextBox == null)
                return;

            // Held true across the whole swap so the copy and the visibility change fire neither
            // sync handler.
            isPasswordSyncing = true;

            if (!isPasswordVisible)
            {
                visiblePasswordTextBox.Text = passwordBox.Password;
                passwordBox.Visibility = System.Windows.Visibility.Collapsed;
                visiblePasswordTextBox.Visibility = System.Windows.Visibility.Visible;
                isPasswordVisible = true;

                if (passwordRevealButton != null)
                    passwordRevealButton.Tag = "Visible";

                visiblePasswordTextBox.Focus();
                // Puts the caret after the existing text so typing continues at the end instead of
                // at the start.
                visiblePasswordTextBox.CaretIndex = visiblePasswordTextBox.Text.Length;
            }
            else
            {
                passwordBox.Password = visiblePasswordTextBox.Text;
                visiblePasswordTextBox.Visibility = System.Windows.Visibility.Collapsed;
                passwordBox.Visibility = System.Windows.Visibility.Visible;
                isPasswordVisible = false;

                if (passwordRevealButton != null)
                    passwordRevealButton.Tag = null;

                passwordBox.Focus();
            }

            isPasswordSyncing = false;
            UpdatePasswordHintVisibility();
        }

        /// <summary>
        /// The placeholder hint is shown only while the password, read from whichever control is
        /// active, is empty.
        /// </summary>
        private void UpdatePasswordHintVisibility()
        {
            if (passwordHintText == null)
                return;

            string current = GetCurrentPassword();
            passwordHintText.Visibility = string.IsNullOrEmpty(current)
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Reads from the visible control; the text box result is null-coalesced, and a missing
        /// password box yields an empty string.
        /// </summary>
        private string GetCurrentPassword()
        {
            if (isPasswordVisible && visiblePasswordTextBox != null)
                return visiblePasswordTextBox.Text ?? "";

            return passwordBox == null ? "" : passwordBox.Password;
        }

        /// <summary>
        /// Enter in any login input takes the same path as clicking the login button, including its
        /// validation and status messages.
        /// </summary>
        private void LoginInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != Key.Return)
                return;

            LoginButton_Click(loginButton, new System.Windows.RoutedEventArgs());
            e.Handled = true;
        }

        /// <summary>
        /// Saves the form into the profile and reloads the airline configuration before testing, so
        /// the test uses the URL just typed.
        /// </summary>
        private void TestConnectionButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!PrepareSelectedProfile())
                return;

            SetLoginStatus("Checking connection...", "MutedBrush");
            // The test call below runs synchronously on the UI thread; pumping first lets the
            // "Checking connection..." text render before the window blocks.
            PumpUi();

            var client = new AcarsServerClient();
            var result = client.TestConnection();
            SetLoginStatus(result.Success ? "Connection OK." : "Connection Failed", result.Success ? "GreenBrush" : "WarningBrush");
        }

        /// <summary>
        /// Runs the whole login on the UI thread: profile preparation, field check, a blocking
        /// controller login, then the switch to the main panel and the start of simulator
        /// auto-connect.
        /// </summary>
        private void LoginButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!PrepareSelectedProfile())
                return;

            string password = GetCurrentPassword();

            // Checked after PrepareSelectedProfile, so an empty ID or password has already been
            // written into the profile at this point.
            if (string.IsNullOrWhiteSpace(pilotIdTextBox.Text) || string.IsNullOrWhiteSpace(password))
            {
                SetLoginStatus("Enter Pilot ID/e-mail and password.", "WarningBrush");
                return;
            }

            SetLoginStatus("Authenticating...", "MutedBrush");
            loginButton.IsEnabled = false;
            // Lets the disabled button and "Authenticating..." text paint before the blocking
            // login call.
            PumpUi();

            try
            {
                var result = controller.Login(pilotIdTextBox.Text.Trim(), password);

                if (!result.Success)
                {
                    SetLoginStatus("Connection Failed", "WarningBrush");
                    return;
                }

                // Stores the pilot ID returned by the session rather than the typed text, which
                // may have been an e-mail address.
                selectedProfile.PilotId = controller.Session.PilotId;
                selectedProfile.SetPassword(password);
                profileStore.Save(profiles);

                ShowMainPanel();
                // Simulator auto-connect starts only after a successful login and is stopped again
                // by logout or close.
                StartSimulatorAutoConnect();
                UpdateMainUi();
            }
            finally
            {
                // Re-enables the button on every exit: failure, success and any exception from
                // Login.
                loginButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Copies the form into the selected profile, validates the URL, applies the profile and
        /// reloads the airline configuration from that URL; it returns false and sets a login
        /// status message on an empty URL or on any exception.
        /// </summary>
        private bool PrepareSelectedProfile()
        {
            if (selectedProfile == null)
            {
                selectedProfile = new FreeProfile { Name = "dotACARS Free Profile", ServerType = "Auto" };
                profiles.Add(selectedProfile);
            }

            selectedProfile.Name = string.IsNullOrWhiteSpace(selectedProfile.Name) ? "dotACARS Free Profile" : selectedProfile.Name.Trim();
            selectedProfile.CrewCenterUrl = NormalizeUrl(urlTextBox.Text);
            selectedProfile.ServerType = string.IsNullOrWhiteSpace(selectedProfile.ServerType) ? "Auto" : selectedProfile.ServerType;
            selectedProfile.PilotId = pilotIdTextBox.Text.Trim();
            // The password is stored with the profile here, before login has succeeded.
            selectedProfile.SetPassword(GetCurrentPassword());

            if (string.IsNullOrWhiteSpace(selectedProfile.CrewCenterUrl))
            {
                SetLoginStatus("Enter the Virtual Airline URL.", "WarningBrush");
                return false;
            }

            try
            {
                // UseProfile must come first so ReloadFromUrl works against this profile; the
                // loaded result then has its server type, name and app name overwritten with the
                // local values.
                VaProfileManager.UseProfile(selectedProfile.ToVaProfile());
                VaProfile loadedProfile = VaProfileManager.ReloadFromUrl(selectedProfile.CrewCenterUrl);
                loadedProfile.ServerType = selectedProfile.ServerType;

                if (!string.IsNullOrWhiteSpace(selectedProfile.Name))
                    loadedProfile.VaName = selectedProfile.Name;

                loadedProfile.AppName = "dotACARS Free";
                profileStore.Save(profiles);
                return true;
            }
            catch
            {
                SetLoginStatus("Connection Failed", "WarningBrush");
                return false;
            }
        }

        /// <summary>
        /// Fills the login form from a stored profile; a null profile leaves the form untouched.
        /// </summary>
        private void ApplyProfileToForm(FreeProfile profile)
        {
            if (profile == null)
                return;

            urlTextBox.Text = profile.CrewCenterUrl ?? "";
            pilotIdTextBox.Text = profile.PilotId ?? "";

            string password = profile.GetPassword();
            passwordBox.Password = password;
            visiblePasswordTextBox.Text = password;
            // Called directly so the placeholder hint reflects the loaded password without waiting
            // on a change event.
            PasswordBox_PasswordChanged(passwordBox, new System.Windows.RoutedEventArgs());

            UpdateSimulatorSourceDisplay();
        }

        /// <summary>
        /// Sets the login panel's minimum size; a window wider than 760 or shorter than 740, such
        /// as the main panel at 920 by 820, is reset to 650 by 800 and centered.
        /// </summary>
        private void ShowLoginPanel()
        {
            MinWidth = 620;
            MinHeight = 700;

            if (Width > 760 || Height < 740)
            {
                Width = 650;
                Height = 800;
                CenterOnWorkArea();
            }

            // Re-masks a revealed password so the login panel always opens with the masked box.
            if (isPasswordVisible)
                TogglePasswordVisibility();

            loginView.Visibility = System.Windows.Visibility.Visible;
            mainView.Visibility = System.Windows.Visibility.Collapsed;
            // Clears any earlier login status message.
            SetLoginStatus("", "MutedBrush");
        }

        /// <summary>
        /// Raises the minimum size for the main panel; coming from the 650-wide login size, the
        /// width test below triggers and the window grows to 920 by 820.
        /// </summary>
        private void ShowMainPanel()
        {
            MinWidth = 860;
            MinHeight = 700;

            if (Width < 900 || Height < 780)
            {
                Width = 920;
                Height = 820;
                CenterOnWorkArea();
            }

            loginView.Visibility = System.Windows.Visibility.Collapsed;
            mainView.Visibility = System.Windows.Visibility.Visible;
        }

        private void ImportBidButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // A failed import shows the controller's message, but the UI is refreshed either way.
            AcarsBidResult result = controller.ImportBid();

            if (!result.Success)
                ShowWarning(result.ErrorMessage);

            UpdateMainUi();
        }

        private void StartFlightButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            bool simulatorConnected = IsSimulatorConnected();
            // The controller receives the connector name, or "Unknown" without one, and the
            // connection flag, and decides itself whether the start is allowed.
            string source = currentConnector != null ? currentConnector.Name : "Unknown";
            AcarsOperationResult result = controller.StartFlight(source, simulatorConnected);

            if (!result.Success)
            {
                ShowWarning(result.ErrorMessage);
                return;
            }

            // The position timer starts only after the controller has accepted the start.
            StartPositionTimer();
            UpdateMainUi();
        }

        private void EndFlightButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AcarsOperationResult result = controller.EndFlight();

            if (!result.Success)
            {
                ShowWarning(result.ErrorMessage);
                return;
            }

            // Live position reports stop only once the end has succeeded; a failed end keeps them
            // running.
            StopPositionTimer();
            UpdateMainUi();
        }

        private void SendFlightButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.MessageBoxResult confirm = System.Windows.MessageBox.Show(
                this,
                "Send this flight to the Virtual Airline?",
                "dotACARS Free",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            if (confirm != System.Windows.MessageBoxResult.Yes)
                return;

            // Submitted with an empty string argument after the user confirms.
            AcarsSubmitResult result = controller.SendFlight("");

            if (!result.Success)
            {
                ShowWarning(result.ErrorMessage);
                return;
            }

            System.Windows.MessageBox.Show(this, "Flight sent successfully.", "dotACARS Free", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            UpdateMainUi();
        }

        private void DiscardButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.MessageBoxResult confirm = System.Windows.MessageBox.Show(
                this,
                "Discard the current flight state?",
                "dotACARS Free",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (confirm != System.Windows.MessageBoxResult.Yes)
                return;

            // The position timer stops before the controller drops the flight, so no tick fires
            // against a discarded flight.
            StopPositionTimer();
            controller.DiscardFlight();
            UpdateMainUi();
        }

        private void LogoutButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Order is timer, simulator, session; StopSimulator also refreshes the main UI before
            // the login panel is shown.
            StopPositionTimer();
            StopSimulator();
            controller.Logout();
            ShowLoginPanel();
        }

        private void UpdateButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Uses the current session; a failed check and an up-to-date result each end with a
            // message box.
            VersionCheckResult result = VersionCheckService.Check(controller.Session);

            if (!result.Success)
            {
                ShowWarning("Update check failed: " + result.ErrorMessage);
                return;
            }

            if (!result.IsUpdateAvailable)
            {
                System.Windows.MessageBox.Show(this, "dotACARS Free is up to date.", "dotACARS Free", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // VersionCheckForm is disposable, so it is shown modally inside a using block and
            // disposed when closed.
            using (var form = new VersionCheckForm(result))
            {
                form.ShowDialog();
            }
        }

        /// <summary>
        /// Builds a borderless, transparent modal dialog in code that lists the four simulator
        /// sources, with the saved one highlighted; changing the source is refused while a flight
        /// is being tracked.
        /// </summary>
        private void SimulatorSourceButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (controller.TrackingActive)
            {
                ShowWarning("End the active flight before changing simulator source.");
                return;
            }

            SimulatorConnectionType current = GetSelectedSimulatorConnectionType();

            var dialog = new System.Windows.Window
            {
                Owner = this,
                Title = "Simulator Source",
                Width = 430,
                Height = 390,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                WindowStyle = System.Windows.WindowStyle.None,
                ResizeMode = System.Windows.ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                ShowInTaskbar = false
            };

            // Esc closes the dialog without changing the source.
            dialog.KeyDown += delegate(object keySender, System.Windows.Input.KeyEventArgs keyArgs)
            {
                if (keyArgs.Key == System.Windows.Input.Key.Escape)
                {
                    keyArgs.Handled = true;
                    dialog.Close();
                }
            };

            var card = new System.Windows.Controls.Border
            {
                CornerRadius = new System.Windows.CornerRadius(14),
                Background = Brush("BackgroundBrush"),
                BorderBrush = Brush("BorderBrush"),
                BorderThickness = new System.Windows.Thickness(1),
                SnapsToDevicePixels = true
            };

            var rootGrid = new System.Windows.Controls.Grid();
            rootGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(58) });
            rootGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

            var titleBar = new System.Windows.Controls.Grid
            {
                Margin = new System.Windows.Thickness(22, 0, 8, 0)
            };
            titleBar.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            titleBar.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(52) });
            // The custom title row stands in for the missing system title bar; DragMove exceptions
            // are swallowed as in the main window.
            titleBar.MouseLeftButtonDown += delegate(object s, System.Windows.Input.MouseButtonEventArgs args)
            {
                try { dialog.DragMove(); }
                catch { }
            };

            var titleText = new System.Windows.Controls.TextBlock
            {
                Text = "Simulator Source",
                Foreground = Brush("TextBrush"),
                FontFamily = (System.Windows.Media.FontFamily)FindResource("AppFontFamily"),
                FontSize = 20,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            System.Windows.Controls.Grid.SetColumn(titleText, 0);
            titleBar.Children.Add(titleText);

            var closeButton = new System.Windows.Controls.Button
            {
                Style = (System.Windows.Style)FindResource("CloseChromeButtonStyle"),
                ToolTip = "Close"
            };
            closeButton.Click += delegate(object s, System.Windows.RoutedEventArgs args) { dialog.Close(); };
            closeButton.Content = new System.Windows.Controls.Viewbox
            {
                Width = 15,
                Height = 15,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Child = new System.Windows.Shapes.Path
                {
                    Fill = Brush("TextBrush"),
                    Data = (System.Windows.Media.Geometry)FindResource("CloseIconGeometry")
                }
            };
            System.Windows.Controls.Grid.SetColumn(closeButton, 1);
            titleBar.Children.Add(closeButton);

            System.Windows.Controls.Grid.SetRow(titleBar, 0);
            rootGrid.Children.Add(titleBar);

            // Sits in the title row aligned to its bottom edge, forming a thin line under the 58
            // px header.
            var divider = new System.Windows.Controls.Border
            {
                Height = 1,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Background = Brush("BorderBrush"),
                Opacity = 0.45
            };
            System.Windows.Controls.Grid.SetRow(divider, 0);
            rootGrid.Children.Add(divider);

            var panel = new System.Windows.Controls.StackPanel
            {
                Margin = new System.Windows.Thickness(22, 22, 22, 20)
            };

            // Options appear in the same order Auto tries connectors, after Auto itself.
            AddSimulatorOption(panel, dialog, SimulatorConnectionType.Auto, current);
            AddSimulatorOption(panel, dialog, SimulatorConnectionType.SimConnect, current);
            AddSimulatorOption(panel, dialog, SimulatorConnectionType.FSUIPC, current);
            AddSimulatorOption(panel, dialog, SimulatorConnectionType.XPlaneBridge, current);

            System.Windows.Controls.Grid.SetRow(panel, 1);
            rootGrid.Children.Add(panel);

            card.Child = rootGrid;
            dialog.Content = card;

            dialog.ShowDialog();
        }

        /// <summary>
        /// Adds one full-width option button; the saved source uses the primary style, the others
        /// the outline style, and each click saves its captured type and closes the dialog.
        /// </summary>
        private void AddSimulatorOption(System.Windows.Controls.StackPanel panel, System.Windows.Window dialog, SimulatorConnectionType type, SimulatorConnectionType current)
        {
            var button = new System.Windows.Controls.Button
            {
                Height = 52,
                Margin = new System.Windows.Thickness(0, 0, 0, 12),
                Style = (System.Windows.Style)FindResource(type == current ? "PrimaryButtonStyle" : "OutlineButtonStyle"),
                Content = GetSimulatorSourceDisplayName(type)
            };

            button.Click += delegate(object s, System.Windows.RoutedEventArgs args)
            {
                SaveSimulatorSource(type);
                dialog.Close();
            };

            panel.Children.Add(button);
        }

        /// <summary>
        /// Persists the choice as the enum name, then rebuilds the connection only when logged in,
        /// so a change made on the login screen waits for the next login.
        /// </summary>
        private void SaveSimulatorSource(SimulatorConnectionType type)
        {
            if (selectedProfile == null)
                return;

            selectedProfile.SimulatorConnectionType = type.ToString();
            profileStore.Save(profiles);
            UpdateSimulatorSourceDisplay();

            if (!controller.IsLoggedIn)
                return;

            // Any existing connector is torn down so TryConnectToSimulator builds one of the new
            // type instead of keeping the old one.
            DetachAndDisposeConnector();

            if (autoConnectTimer != null)
                autoConnectTimer.Start();

            TryConnectToSimulator();
        }

        private void UpdateSimulatorSourceDisplay()
        {
            if (simulatorSourceText != null)
                simulatorSourceText.Text = GetSimulatorSourceDisplayName(GetSelectedSimulatorConnectionType());
        }

        /// <summary>
        /// The timer is created and wired only once; later calls just restart it, and the first
        /// connection attempt runs immediately instead of after five seconds.
        /// </summary>
        private void StartSimulatorAutoConnect()
        {
            if (autoConnectTimer == null)
            {
                autoConnectTimer = new DispatcherTimer();
                autoConnectTimer.Interval = TimeSpan.FromSeconds(5);
                autoConnectTimer.Tick += AutoConnectTimer_Tick;
            }

            autoConnectTimer.Start();
            TryConnectToSimulator();
        }

        private void AutoConnectTimer_Tick(object sender, EventArgs e)
        {
            // Each tick retries only while no connector reports connected, so a live connection is
            // never replaced by the timer.
            if (!IsSimulatorConnected())
                TryConnectToSimulator();
        }

        /// <summary>
        /// An existing connector that is connected or still connecting is kept; any other is
        /// disposed and a new one is started.
        /// </summary>
        private void TryConnectToSimulator()
        {
            if (currentConnector != null)
            {
                if (currentConnector.IsConnected || currentConnector.Status == SimulatorConnectionStatus.Connecting)
                    return;

                DetachAndDisposeConnector();
            }

            SimulatorConnectionType selectedType = GetSelectedSimulatorConnectionType();

            // A specific source is tried alone; failures are left to the next timer tick.
            if (selectedType != SimulatorConnectionType.Auto)
            {
                TryStartConnectorByType(selectedType);
                return;
            }

            // Auto tries SimConnect, then FSUIPC, then X-Plane, and stops at the first connector
            // whose Connect returns without throwing, even if it has not connected yet; on a later
            // tick that idle connector is disposed and the order starts again.
            if (TryStartConnectorByType(SimulatorConnectionType.SimConnect))
                return;

            if (TryStartConnectorByType(SimulatorConnectionType.FSUIPC))
                return;

            TryStartConnectorByType(SimulatorConnectionType.XPlaneBridge);
        }

        /// <summary>
        /// Exceptions thrown while constructing the connector are caught here, separately from
        /// those thrown by Connect inside TryStartConnector.
        /// </summary>
        private bool TryStartConnectorByType(SimulatorConnectionType type)
        {
            try
            {
                return TryStartConnector(CreateSimulatorConnector(type));
            }
            catch (Exception ex)
            {
                simulatorConnectionError = BuildConnectorCreationErrorMessage(type, ex);
                Controller_LogMessage(this, simulatorConnectionError);
                UpdateMainUi();
                return false;
            }
        }

        /// <summary>
        /// Auto and any other value not listed fall through to SimConnect.
        /// </summary>
        private ISimulatorConnector CreateSimulatorConnector(SimulatorConnectionType type)
        {
            switch (type)
            {
                case SimulatorConnectionType.FSUIPC:
                    return new FSUIPCConnector();
                case SimulatorConnectionType.XPlaneBridge:
                    return new XPlaneBridgeConnector();
                case SimulatorConnectionType.SimConnect:
                default:
                    return new SimConnectConnector();
            }
        }

        /// <summary>
        /// The connector is made current and its events are attached before Connect, so events
        /// raised during Connect are already handled; on failure it is unhooked, disposed and
        /// cleared.
        /// </summary>
        private bool TryStartConnector(ISimulatorConnector connector)
        {
            try
            {
                simulatorConnectionError = null;
                currentConnector = connector;
                AttachConnectorEvents(connector);
                connector.Connect(GetWindowHandle());
                UpdateMainUi();
                return true;
            }
            catch (Exception ex)
            {
                simulatorConnectionError = BuildConnectorErrorMessage(connector, ex);
                Controller_LogMessage(this, simulatorConnectionError);
                DetachAndDisposeConnector();
                UpdateMainUi();
                return false;
            }
        }

        /// <summary>
        /// Prefers the connector's own display name and falls back to the saved source name when
        /// the connector is null.
        /// </summary>
        private string BuildConnectorErrorMessage(ISimulatorConnector connector, Exception ex)
        {
            string connectorName = connector != null
                ? GetSimulatorConnectorDisplayName(connector)
                : GetSimulatorSourceDisplayName(GetSelectedSimulatorConnectionType());

            return FormatSimulatorException(connectorName, ex);
        }

        private string BuildConnectorCreationErrorMessage(SimulatorConnectionType type, Exception ex)
        {
            return FormatSimulatorException(GetSimulatorSourceDisplayName(type), ex);
        }

        /// <summary>
        /// Turns a connector exception into one status line; SimConnect failures get specific hints
        /// picked by the exception's type name, compared as a string.
        /// </summary>
        private string FormatSimulatorException(string connectorName, Exception ex)
        {
            string exceptionName = ex != null ? ex.GetType().Name : "Unknown";
            string message = FlattenExceptionMessage(ex);
            // The file checks below are SimConnect's own; FSUIPC and X-Plane show their exception.
            if (!connectorName.EndsWith("SimConnect"))
                return connectorName + " failed: " + message;

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string managedSimConnect = System.IO.Path.Combine(baseDir, "Microsoft.FlightSimulator.SimConnect.dll");
            string nativeSimConnect = System.IO.Path.Combine(baseDir, "SimConnect.dll");

            // A BadImageFormatException here is reported as a bitness mismatch between the process
            // and SimConnect.
            if (exceptionName == "BadImageFormatException")
                return connectorName + " failed: 32-bit process / 64-bit SimConnect. Build and run x64.";

            // For load failures the managed SimConnect assembly is checked first and the native
            // SimConnect.dll second, both in the application base directory.
            if (exceptionName == "DllNotFoundException" || exceptionName == "FileNotFoundException" || exceptionName == "FileLoadException")
            {
                if (!System.IO.File.Exists(managedSimConnect))
                    return connectorName + " failed: missing Microsoft.FlightSimulator.SimConnect.dll beside exe: " + managedSimConnect;

                if (!System.IO.File.Exists(nativeSimConnect))
                    return connectorName + " failed: missing native SimConnect.dll beside exe. Microsoft.FlightSimulator.SimConnect.dll exists, but it depends on SimConnect.dll. Expected: " + nativeSimConnect;

                return connectorName + " failed: SimConnect DLL files were found, but Windows could not load one native dependency. Details: " + message;
            }

            return connectorName + " failed: " + message;
        }

        /// <summary>
        /// Joins the whole inner exception chain into one line, for example
        /// "InvalidOperationException: a | Inner COMException: b".
        /// </summary>
        private string FlattenExceptionMessage(Exception ex)
        {
            if (ex == null)
                return "unknown error";

            string message = ex.GetType().Name + ": " + ex.Message;
            Exception inner = ex.InnerException;

            while (inner != null)
            {
                message = message + " | Inner " + inner.GetType().Name + ": " + inner.Message;
                inner = inner.InnerException;
            }

            return message;
        }

        /// <summary>
        /// Fetches the handle lazily when a connector starts before it was stored, and makes sure
        /// the message hook is in place.
        /// </summary>
        private IntPtr GetWindowHandle()
        {
            if (windowHandle == IntPtr.Zero)
                windowHandle = new WindowInteropHelper(this).Handle;

            EnsureWindowMessageHook();
            return windowHandle;
        }

        /// <summary>
        /// Safe to call repeatedly: the hook is added at most once, and nothing happens while the
        /// handle is still zero.
        /// </summary>
        private void EnsureWindowMessageHook()
        {
            if (windowHandle == IntPtr.Zero || hwndSource != null)
                return;

            hwndSource = HwndSource.FromHwnd(windowHandle);

            if (hwndSource != null)
                hwndSource.AddHook(WndProc);
        }

        private void AttachConnectorEvents(ISimulatorConnector connector)
        {
            connector.TelemetryReceived += CurrentConnector_TelemetryReceived;
            connector.StatusChanged += CurrentConnector_StatusChanged;
            connector.LogMessage += CurrentConnector_LogMessage;
        }

        /// <summary>
        /// Unsubscribes before Disconnect and Dispose so the closing connector raises no more UI
        /// events; exceptions from teardown are swallowed and the field is cleared regardless.
        /// </summary>
        private void DetachAndDisposeConnector()
        {
            if (currentConnector == null)
                return;

            try
            {
                currentConnector.TelemetryReceived -= CurrentConnector_TelemetryReceived;
                currentConnector.StatusChanged -= CurrentConnector_StatusChanged;
                currentConnector.LogMessage -= CurrentConnector_LogMessage;
                currentConnector.Disconnect();
                currentConnector.Dispose();
            }
            catch
            {
            }

            currentConnector = null;
        }

        /// <summary>
        /// Stops retries as well as the connection, so no new connector appears until auto-connect
        /// is started again.
        /// </summary>
        private void StopSimulator()
        {
            if (autoConnectTimer != null)
                autoConnectTimer.Stop();

            DetachAndDisposeConnector();
            UpdateMainUi();
        }

        private bool IsSimulatorConnected()
        {
            // Only the connector's own IsConnected counts; a status of Connecting does not.
            return currentConnector != null && currentConnector.IsConnected;
        }

        /// <summary>
        /// Parses the saved source case-insensitively after trimming; a null profile, a blank value
        /// or an unparsable string all mean Auto.
        /// </summary>
        private SimulatorConnectionType GetSelectedSimulatorConnectionType()
        {
            if (selectedProfile == null || string.IsNullOrWhiteSpace(selectedProfile.SimulatorConnectionType))
                return SimulatorConnectionType.Auto;

            SimulatorConnectionType type;
            if (Enum.TryParse(selectedProfile.SimulatorConnectionType.Trim(), true, out type))
                return type;

            return SimulatorConnectionType.Auto;
        }

        /// <summary>
        /// Names the saved choice shown in the source label and the dialog buttons; Auto is the
        /// default.
        /// </summary>
        private string GetSimulatorSourceDisplayName(SimulatorConnectionType type)
        {
            switch (type)
            {
                case SimulatorConnectionType.SimConnect:
                    return "SimConnect";
                case SimulatorConnectionType.FSUIPC:
                    return "FSUIPC";
                case SimulatorConnectionType.XPlaneBridge:
                    return "X-Plane";
                case SimulatorConnectionType.Auto:
                default:
                    return "Auto";
            }
        }

        /// <summary>
        /// Names the live connector, with SimConnect shown as "MSFS / SimConnect";
        /// FormatSimulatorException relies on both forms ending with "SimConnect".
        /// </summary>
        private string GetSimulatorConnectorDisplayName(ISimulatorConnector connector)
        {
            if (connector == null)
                return GetSimulatorSourceDisplayName(GetSelectedSimulatorConnectionType());

            switch (connector.ConnectionType)
            {
                case SimulatorConnectionType.SimConnect:
                    return "MSFS / SimConnect";
                case SimulatorConnectionType.FSUIPC:
                    return "FSUIPC";
                case SimulatorConnectionType.XPlaneBridge:
                    return "X-Plane";
                default:
                    return connector.Name;
            }
        }

        /// <summary>
        /// Connector events may arrive on other threads; the handler re-posts itself to the
        /// dispatcher and does its work only on the UI thread.
        /// </summary>
        private void CurrentConnector_TelemetryReceived(object sender, SimulatorTelemetryEventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action<object, SimulatorTelemetryEventArgs>(CurrentConnector_TelemetryReceived), sender, e);
                return;
            }

            // Every snapshot goes to the controller and triggers a full UI refresh.
            controller.ProcessTelemetry(e.Snapshot);
            UpdateMainUi();
        }

        private void CurrentConnector_StatusChanged(object sender, SimulatorStatusChangedEventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action<object, SimulatorStatusChangedEventArgs>(CurrentConnector_StatusChanged), sender, e);
                return;
            }

            UpdateMainUi();
        }

        private void CurrentConnector_LogMessage(object sender, string e)
        {
            Controller_LogMessage(sender, e);
        }

        /// <summary>
        /// The tick handler is attached once; the first interval comes from the controller each
        /// time tracking starts.
        /// </summary>
        private void StartPositionTimer()
        {
            if (positionTimer == null)
            {
                positionTimer = new DispatcherTimer();
                positionTimer.Tick += PositionTimer_Tick;
            }

            positionTimer.Interval = TimeSpan.FromMilliseconds(controller.GetNextPositionReportIntervalMs());
            positionTimer.Start();
        }

        private void StopPositionTimer()
        {
            if (positionTimer != null)
                positionTimer.Stop();
        }

        /// <summary>
        /// Skips sending once tracking has stopped, and reads the interval again after each send so
        /// the controller can change the report rate.
        /// </summary>
        private void PositionTimer_Tick(object sender, EventArgs e)
        {
            if (!controller.TrackingActive)
                return;

            controller.SendLivePosition();
            positionTimer.Interval = TimeSpan.FromMilliseconds(controller.GetNextPositionReportIntervalMs());
        }

        /// <summary>
        /// Controller events are marshalled to the UI thread the same way as connector events.
        /// </summary>
        private void Controller_StateChanged(object sender, EventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action<object, EventArgs>(Controller_StateChanged), sender, e);
                return;
            }

            UpdateMainUi();
        }

        /// <summary>
        /// Shows the latest log line shortened to 86 characters, a 100-character line becoming its
        /// first 83 characters plus "..."; the next UpdateMainUi overwrites it.
        /// </summary>
        private void Controller_LogMessage(object sender, string e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action<object, string>(Controller_LogMessage), sender, e);
                return;
            }

            if (!string.IsNullOrWhiteSpace(e) && trackingStatusText != null)
                trackingStatusText.Text = Shorten(e, 86);
        }

        /// <summary>
        /// Rebuilds the whole main panel from controller state; it returns early until the named
        /// controls exist.
        /// </summary>
        private void UpdateMainUi()
        {
            if (connectedEndpointText == null)
                return;

            string currentUrl = AppConstants.CrewCenterUrl;
            connectedEndpointText.Text = string.IsNullOrWhiteSpace(currentUrl) ? "-" : currentUrl;

            string pilotName = controller.Session != null ? controller.Session.PilotName : "";
            string pilotId = controller.Session != null ? controller.Session.PilotId : "";
            pilotNameText.Text = string.IsNullOrWhiteSpace(pilotName) ? NullDash(pilotId) : pilotName;
            pilotIdDisplayText.Text = "Pilot ID: " + NullDash(pilotId);
            pilotInitialsText.Text = BuildInitials(pilotName, pilotId);

            BidInfo bid = controller.ActiveBid;
            bidFlightText.Text = bid != null ? NullDash(bid.FlightNumber) : "-";
            bidOriginText.Text = bid != null ? NullDash(bid.DepartureIcao) : "-";
            bidDestinationText.Text = bid != null ? NullDash(bid.ArrivalIcao) : "-";
            bidAircraftText.Text = bid != null ? FormatAircraft(bid.Aircraft, bid.Registration) : "-";
            bidStatusText.Text = controller.FlightStatusText;

            // For example "Source: MSFS / SimConnect - connected | GS 245 kt | Alt 12000 ft" once
            // a snapshot exists.
            string liveText = "Source: " + GetSimulatorLiveStatusDisplay();
            if (controller.LastSnapshot != null)
            {
                liveText = liveText +
                    " | GS " + controller.LastSnapshot.GroundSpeedKnots.ToString("F0") + " kt" +
                    " | Alt " + controller.LastSnapshot.AltitudeFeet.ToString("F0") + " ft";
            }
            simulatorText.Text = liveText;

            // Tracking and ended states replace the source line with fixed messages; only the idle
            // state shows the live text.
            if (controller.TrackingActive)
            {
                trackingStatusText.Text = "Live tracking active";
                trackingStatusText.Foreground = Brush("GreenBrush");
                trackingDot.Fill = Brush("GreenBrush");
                bidStatusDot.Fill = Brush("GreenBrush");
                simulatorText.Text = "ACARS messages are being transmitted";
            }
            else if (controller.FlightEnded)
            {
                trackingStatusText.Text = "Flight ended - ready to send";
                trackingStatusText.Foreground = Brush("WarningBrush");
                trackingDot.Fill = Brush("WarningBrush");
                bidStatusDot.Fill = Brush("WarningBrush");
                simulatorText.Text = "PIREP is ready for submission";
            }
            else
            {
                // A simulator connection error stays on the status line until a connector starts.
                trackingStatusText.Text = !string.IsNullOrWhiteSpace(simulatorConnectionError)
                    ? Shorten(simulatorConnectionError, 86)
                    : controller.ActiveBid != null ? "Bid imported" : "Live tracking standby";
                trackingStatusText.Foreground = Brush("TextBrush");
                trackingDot.Fill = IsSimulatorConnected() ? Brush("GreenBrush") : Brush("MutedBrush");
                // While idle the bid dot turns to the warning colour once a bid is imported, and
                // stays muted without one.
                bidStatusDot.Fill = controller.ActiveBid != null ? Brush("WarningBrush") : Brush("MutedBrush");
                simulatorText.Text = liveText;
            }

            // Send and discard appear only after a flight has ended, and import and start are
            // hidden at that point.
            sendFlightButton.Visibility = controller.FlightEnded ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            discardButton.Visibility = controller.FlightEnded ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            importBidButton.Visibility = controller.FlightEnded ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            startFlightButton.Visibility = controller.FlightEnded ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

            importBidButton.IsEnabled = controller.IsLoggedIn && !controller.TrackingActive && !controller.FlightEnded;
            // Starting needs a login, an imported bid, no tracked or ended flight, and a connected
            // simulator.
            startFlightButton.IsEnabled = controller.IsLoggedIn && controller.ActiveBid != null && !controller.TrackingActive && !controller.FlightEnded && IsSimulatorConnected();
            endFlightButton.IsEnabled = controller.TrackingActive;
            sendFlightButton.IsEnabled = controller.FlightEnded;
            // Discard stays enabled while any bid or flight state exists, including during
            // tracking.
            discardButton.IsEnabled = controller.ActiveBid != null || controller.TrackingActive || controller.FlightEnded;
            updateButton.IsEnabled = controller.IsLoggedIn;
            simulatorSourceButton.IsEnabled = controller.IsLoggedIn && !controller.TrackingActive;

            UpdateSimulatorSourceDisplay();
        }

        /// <summary>
        /// Reports connected when either the connector's IsConnected flag or its Status says so,
        /// otherwise waiting.
        /// </summary>
        private string GetSimulatorLiveStatusDisplay()
        {
            if (currentConnector == null)
                return GetSimulatorSourceDisplayName(GetSelectedSimulatorConnectionType()) + " - waiting for connection";

            string name = GetSimulatorConnectorDisplayName(currentConnector);

            if (currentConnector.IsConnected || currentConnector.Status == SimulatorConnectionStatus.Connected)
                return name + " - connected";

            return name + " - waiting for connection";
        }

        /// <summary>
        /// While tracking, closing needs confirmation; declining cancels the close and leaves
        /// tracking and timers running, and accepting finishes live tracking before the timers and
        /// simulator stop.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (controller.TrackingActive)
            {
                System.Windows.MessageBoxResult confirm = System.Windows.MessageBox.Show(
                    this,
                    "A flight is currently being tracked. Close dotACARS Free anyway?",
                    "dotACARS Free",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning);

                if (confirm != System.Windows.MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }

                controller.FinishLiveTracking();
            }

            StopPositionTimer();
            StopSimulator();
            base.OnClosing(e);
        }

        /// <summary>
        /// Removes the message hook and controller subscriptions after the window is gone, so no
        /// handlers run on a closed window.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (hwndSource != null)
            {
                hwndSource.RemoveHook(WndProc);
                hwndSource = null;
            }

            controller.StateChanged -= Controller_StateChanged;
            controller.LogMessage -= Controller_LogMessage;
            base.OnClosed(e);
        }

        private void SetLoginStatus(string text, string brushKey)
        {
            loginStatusText.Text = text ?? "";
            loginStatusText.Foreground = Brush(brushKey);
        }

        /// <summary>
        /// FindResource throws when the key is missing, so every brush key passed in must exist in
        /// the resources.
        /// </summary>
        private System.Windows.Media.Brush Brush(string key)
        {
            return (System.Windows.Media.Brush)FindResource(key);
        }

        private void ShowWarning(string message)
        {
            System.Windows.MessageBox.Show(this, message, "dotACARS Free", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }

        /// <summary>
        /// A synchronous Invoke at Background priority returns only after pending higher-priority
        /// work such as layout and rendering has run, letting status text paint before a blocking
        /// call.
        /// </summary>
        private void PumpUi()
        {
            Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate { }));
        }

        /// <summary>
        /// Shrinks the window to at most the work area less 40 px, though never below the minimum
        /// size, then centers it; on a 728 px tall work area a height of 820 becomes max(700, 688),
        /// which is 700.
        /// </summary>
        private void CenterOnWorkArea()
        {
            System.Windows.Rect workArea = System.Windows.SystemParameters.WorkArea;
            double maxWidth = Math.Max(MinWidth, workArea.Width - 40);
            double maxHeight = Math.Max(MinHeight, workArea.Height - 40);

            if (Width > maxWidth)
                Width = maxWidth;

            if (Height > maxHeight)
                Height = maxHeight;

            Left = workArea.Left + ((workArea.Width - Width) / 2);
            Top = workArea.Top + ((workArea.Height - Height) / 2);
        }

        private static string FormatAircraft(string aircraft, string registration)
        {
            // Aircraft and registration are shown as "type / registration", or the type alone when
            // no registration is given.
            string first = NullDash(aircraft);
            string second = string.IsNullOrWhiteSpace(registration) ? "" : registration.Trim();

            if (!string.IsNullOrWhiteSpace(second))
                return first + " / " + second;

            return first;
        }

        /// <summary>
        /// Uses the name, else the pilot ID; "alpha bravo" gives "AB", "alpha" gives "AL", "a"
        /// gives "A", and a blank source gives "DA".
        /// </summary>
        private static string BuildInitials(string name, string pilotId)
        {
            string source = string.IsNullOrWhiteSpace(name) ? pilotId : name;

            if (string.IsNullOrWhiteSpace(source))
                return "DA";

            // Spaces, tabs, hyphens and underscores all separate words, so "alpha-bravo_charlie"
            // takes its first and last words and gives "AC".
            string[] parts = source.Trim().Split(new char[] { ' ', '\t', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length >= 2)
                return (parts[0].Substring(0, 1) + parts[parts.Length - 1].Substring(0, 1)).ToUpperInvariant();

            if (parts[0].Length >= 2)
                return parts[0].Substring(0, 2).ToUpperInvariant();

            return parts[0].Substring(0, 1).ToUpperInvariant();
        }

        /// <summary>
        /// Blank input becomes an empty string, which PrepareSelectedProfile treats as a missing
        /// URL.
        /// </summary>
        private static string NormalizeUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            value = value.Trim().TrimEnd('/');

            if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // Input without an http or https scheme gets https, and an existing scheme is
                // matched case-insensitively and kept.
                value = "https://" + value;
            }

            return value;
        }

        /// <summary>
        /// Returns at most maxLength characters including the three dots, so 86 keeps 83 characters
        /// of text.
        /// </summary>
        private static string Shorten(string value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            value = value.Trim();
            if (value.Length <= maxLength)
                return value;

            return value.Substring(0, maxLength - 3) + "...";
        }

        /// <summary>
        /// Blank or null values are shown as a dash, and other values are trimmed.
        /// </summary>
        private static string NullDash(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
        }
    }
}
