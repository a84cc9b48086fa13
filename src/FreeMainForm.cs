/*
 * Runs a borderless WinForms window that shows a login screen and, after a successful login, a
 * flight dashboard, swapping the two panels inside one content panel below a custom title bar.
 * Profiles are loaded from FreeProfileStore at construction, and the login fields are copied into
 * the selected profile before any server call; a successful login through AcarsFlightController
 * opens the dashboard and starts trying simulator connectors every five seconds. Controller and
 * connector events can arrive off the UI thread, so their handlers marshal back with BeginInvoke
 * before UpdateMainUi redraws labels and buttons from controller state. A position timer started
 * with a flight sends live positions at intervals the controller supplies, and it is stopped on
 * end, discard, logout and close. Layout is recomputed in code on every resize by ReflowLayout
 * instead of relying only on anchors.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EvneRio
{
    public class FreeMainForm : Form
    {
        /// <summary>
        /// Used with SendMessage in TitleBar_MouseDown: releasing the mouse capture first lets
        /// Windows take over the drag that follows.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        /// <summary>
        /// Integer overload, used to post the caption-click message that starts a native window
        /// move.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        /// <summary>
        /// String overload with Unicode marshalling, so managed text can be passed as lParam;
        /// SetCueBanner uses it.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        /// <summary>
        /// Together with HTCAPTION, this makes Windows treat a press on the custom title bar as a
        /// press on a real caption, so the form can be dragged even though FormBorderStyle is None.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 0x2;

        /// <summary>
        /// Loads and saves the whole profile list at once; saving happens after a profile is
        /// removed, on each successful PrepareSelectedProfile, and after login.
        /// </summary>
        private readonly FreeProfileStore profileStore;
        private readonly AcarsFlightController controller;
        /// <summary>
        /// Never empty once the constructor has run: a default entry is added when the store
        /// returns none, and removal is refused while only one profile is left.
        /// </summary>
        private readonly System.Collections.Generic.List<FreeProfile> profiles;
        /// <summary>
        /// The profile the login fields are read into and written from;
        /// ProfileComboBox_SelectedIndexChanged and ReloadProfiles keep it in step with the combo
        /// selection.
        /// </summary>
        private FreeProfile selectedProfile;

        private Panel titleBar;
        private Panel contentPanel;

        private Panel loginPanel;
        private Panel mainPanel;

        private PictureBox loginLogo;
        private FreeWordMark loginBrandMark;
        private FreeRoundedPanel loginCard;

        /// <summary>
        /// The profile selector, name field and server type box are created hidden, but
        /// ReloadProfiles and ApplyProfileToForm still fill them, so their values still feed
        /// ReadFormIntoProfile.
        /// </summary>
        private ComboBox profileComboBox;
        private FreeInputField profileNameTextBox;
        private FreeInputField urlTextBox;
        private ComboBox serverTypeComboBox;
        private FreeInputField pilotIdTextBox;
        private FreeInputField passwordTextBox;
        /// <summary>
        /// Hidden, yet its state decides whether the password is stored. The initializer sets it
        /// checked, but ApplyProfileToForm then sets it from whether the profile already holds a
        /// protected password, so for a profile without one the password typed at login is not
        /// kept.
        /// </summary>
        private CheckBox rememberPasswordCheckBox;
        private Label loginStatusLabel;
        private FreeButton loginButton;

        private Label connectedLabel;
        private Label pilotLabel;
        private Label simulatorLabel;
        private Label bidFlightLabel;
        private Label bidOriginLabel;
        private Label bidDestinationLabel;
        private Label bidAircraftLabel;
        private Label bidRegistrationLabel;
        private Label bidStatusLabel;
        private Label trackingStatusLabel;
        private Label footerVersionLabel;
        private PictureBox footerLogo;
        private FreeWordMark footerWordMark;

        private FreeRoundedPanel bidCard;
        private FreeRoundedPanel trackingPanel;

        private FreeButton logoutButton;
        private FreeButton importBidButton;
        private FreeButton startFlightButton;
        private FreeButton endFlightButton;
        private FreeButton sendFlightButton;
        private FreeButton discardButton;
        private FreeButton updateButton;

        /// <summary>
        /// Both are WinForms timers, whose Tick runs on the UI thread, so their handlers touch
        /// controls and the controller directly without marshalling.
        /// </summary>
        private Timer autoConnectTimer;
        private Timer positionTimer;

        /// <summary>
        /// The one simulator connector in use, or null; TryConnectToSimulator replaces it, and
        /// WndProc forwards window messages to it.
        /// </summary>
        private ISimulatorConnector currentConnector;

        /// <summary>
        /// The order of setup matters: selectedProfile must be set before BuildLoginPanel, whose
        /// final ReloadProfiles reads it; BuildShell must create contentPanel before the panels are
        /// sized from it and added to it; and ShowLoginPanel needs both panels built.
        /// </summary>
        public FreeMainForm()
        {
            profileStore = new FreeProfileStore();
            profiles = profileStore.Load();

            controller = new AcarsFlightController();
            // Controller events wired here can fire before the dashboard labels exist;
            // UpdateMainUi returns early in that case.
            controller.StateChanged += Controller_StateChanged;
            controller.LogMessage += Controller_LogMessage;

            // A first run with no saved profiles still gets one entry, so profiles[0] below is
            // always valid.
            if (profiles.Count == 0)
            {
                profiles.Add(new FreeProfile { Name = "My Virtual Airline", ServerType = "Auto" });
            }

            selectedProfile = profiles[0];

            BuildShell();
            BuildLoginPanel();
            BuildMainPanel();
            ShowLoginPanel();

            ReflowLayout();
        }

        /// <summary>
        /// Enter on the login screen logs in wherever focus is. Returning true marks the key as
        /// handled, so it is not passed on to the default processing that would also fire the
        /// AcceptButton, which is the same login button.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Return)
            {
                if (loginPanel != null && loginPanel.Visible)
                {
                    LoginButton_Click(loginButton, EventArgs.Empty);
                    return true;
                }
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Sets the window up with no native frame; the custom title bar, the close and minimize
        /// buttons and the rounded Region set in OnResize take the place of the frame. Setting Size
        /// here already raises OnResize, before contentPanel exists.
        /// </summary>
        private void BuildShell()
        {
            Text = "dotACARS Free";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.None;
            MinimumSize = new Size(620, 720);
            Size = new Size(650, 800);
            BackColor = FreeTheme.Background;
            ForeColor = FreeTheme.Text;
            DoubleBuffered = true;

            // Sized from the client width at this point, which is 650 after Size was set, and
            // stretched later by its anchors.
            titleBar = new Panel
            {
                Left = 0,
                Top = 0,
                Width = ClientSize.Width,
                Height = 54,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.FromArgb(14, 17, 21)
            };

            // Each child of the title bar forwards MouseDown to the same handler, because a press
            // on a child control does not reach the panel's handler, and the bar could otherwise
            // be dragged only by its empty parts.
            titleBar.MouseDown += TitleBar_MouseDown;

            PictureBox titleIcon = CreateLogoPictureBox(26, 11, 36, 32);
            titleIcon.MouseDown += TitleBar_MouseDown;

            Label titleLabel = new Label
            {
                Text = "dotACARS Free",
                Left = 70,
                Top = 14,
                Width = 260,
                Height = 28,
                ForeColor = FreeTheme.Text,
                Font = FreeTheme.Bold(12)
            };
            titleLabel.MouseDown += TitleBar_MouseDown;

            // Placed from the right edge: with no border the client width equals the form width,
            // 650, so close sits at x 596 and minimize at 542, and the Right anchor keeps them
            // there as the window resizes.
            Button closeButton = CreateWindowButton("X", ClientSize.Width - 54, 0);
            closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Close goes through OnFormClosing, which can still cancel the close while a flight is
            // tracked.
            closeButton.Click += (sender, e) => Close();

            Button minimizeButton = CreateWindowButton("-", ClientSize.Width - 108, 0);
            minimizeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            minimizeButton.Click += (sender, e) => WindowState = FormWindowState.Minimized;

            // Fills everything below the 54-pixel title bar; for the initial 650x800 window that
            // is 650x746, and both screen panels dock inside it.
            contentPanel = new FreeBackgroundPanel
            {
                Left = 0,
                Top = 54,
                Width = ClientSize.Width,
                Height = ClientSize.Height - 54,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = FreeTheme.Background
            };

            titleBar.Controls.Add(titleIcon);
            titleBar.Controls.Add(titleLabel);
            titleBar.Controls.Add(minimizeButton);
            titleBar.Controls.Add(closeButton);

            Controls.Add(titleBar);
            Controls.Add(contentPanel);
        }

        /// <summary>
        /// Builds a 54x54 square that matches the title bar height, with a flat style and hover and
        /// press colors; TabStop is off so keyboard focus skips the window buttons.
        /// </summary>
        private Button CreateWindowButton(string text, int left, int top)
        {
            Button button = new Button
            {
                Text = text,
                Left = left,
                Top = top,
                Width = 54,
                Height = 54,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                ForeColor = FreeTheme.Muted,
                Font = FreeTheme.Regular(12),
                TabStop = false
            };
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(35, 40, 47);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(45, 50, 58);
            return button;
        }

        /// <summary>
        /// Loads Assets/logo.png from the application folder. When the file is missing or fails to
        /// load, the box is returned with no image, so building the UI never fails because of the
        /// logo.
        /// </summary>
        private PictureBox CreateLogoPictureBox(int left, int top, int width, int height)
        {
            PictureBox box = new PictureBox
            {
                Left = left,
                Top = top,
                Width = width,
                Height = height,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                TabStop = false
            };

            string logoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "logo.png");
            if (!File.Exists(logoPath))
            {
                return box;
            }

            try
            {
                box.Image = LoadPreparedLogo(logoPath);
            }
            catch
            {
                box.Image = null;
            }

            return box;
        }

        /// <summary>
        /// Crops the logo to its non-white content plus a 10-pixel margin, then turns the remaining
        /// near-white pixels transparent. For example, content found at (100,50)-(300,150) in a
        /// 400x200 image grows to (90,40)-(310,160), a 220x120 result. The source is disposed by
        /// the using block, so any result returned is a new bitmap.
        /// </summary>
        private Image LoadPreparedLogo(string logoPath)
        {
            using (Bitmap source = new Bitmap(logoPath))
            {
                Rectangle bounds = FindLogoBounds(source);
                // An image with no pixel darker than the threshold has empty bounds and is
                // returned as an uncropped copy.
                if (bounds.Width <= 0 || bounds.Height <= 0)
                {
                    return new Bitmap(source);
                }

                int padding = 10;
                bounds = Rectangle.FromLTRB(
                    Math.Max(0, bounds.Left - padding),
                    Math.Max(0, bounds.Top - padding),
                    Math.Min(source.Width, bounds.Right + padding),
                    Math.Min(source.Height, bounds.Bottom + padding));

                // The target is the same size as the source rectangle, so DrawImage copies pixels
                // at 1:1 with no scaling.
                Bitmap cropped = new Bitmap(bounds.Width, bounds.Height);
                using (Graphics graphics = Graphics.FromImage(cropped))
                {
                    graphics.Clear(Color.Transparent);
                    graphics.DrawImage(source, new Rectangle(0, 0, cropped.Width, cropped.Height), bounds, GraphicsUnit.Pixel);
                }

                // The cut-off is the exact opposite of the test in FindLogoBounds: a pixel is
                // cleared only if all three channels are above 245, the same pixels the bounds
                // search left out. GetPixel and SetPixel are called once per pixel, so the cost
                // grows with image area.
                for (int y = 0; y < cropped.Height; y++)
                {
                    for (int x = 0; x < cropped.Width; x++)
                    {
                        Color pixel = cropped.GetPixel(x, y);
                        if (pixel.R > 245 && pixel.G > 245 && pixel.B > 245)
                        {
                            cropped.SetPixel(x, y, Color.Transparent);
                        }
                    }
                }

                return cropped;
            }
        }

        /// <summary>
        /// Scans every pixel for one with any channel at 245 or below and returns the smallest
        /// rectangle holding them all. The starting values are inverted extremes, so the first
        /// matching pixel sets all four edges at once.
        /// </summary>
        private Rectangle FindLogoBounds(Bitmap bitmap)
        {
            int left = bitmap.Width;
            int top = bitmap.Height;
            int right = -1;
            int bottom = -1;

            for (int y = 0; y < bitmap.Height; y++)
            {
                for (int x = 0; x < bitmap.Width; x++)
                {
                    Color pixel = bitmap.GetPixel(x, y);
                    if (pixel.R <= 245 || pixel.G <= 245 || pixel.B <= 245)
                    {
                        left = Math.Min(left, x);
                        top = Math.Min(top, y);
                        right = Math.Max(right, x);
                        bottom = Math.Max(bottom, y);
                    }
                }
            }

            // When no pixel matches, right and bottom stay at -1, below left and top, and
            // Rectangle.Empty tells the caller to skip cropping.
            if (right < left || bottom < top)
            {
                return Rectangle.Empty;
            }

            // Right and bottom are inclusive pixel indexes, so one is added to each; a single dark
            // pixel at (5,7) yields a 1x1 rectangle at (5,7).
            return Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
        }

        /// <summary>
        /// The positions set here are only starting values: ReflowLoginLayout later sets the bounds
        /// of the logo, brand mark, card, fields and status label and widens the visible buttons.
        /// Controls inside loginCard use coordinates relative to the card.
        /// </summary>
        private void BuildLoginPanel()
        {
            loginPanel = new FreeBackgroundPanel
            {
                Dock = DockStyle.Fill,
                BackColor = FreeTheme.Background
            };

            loginLogo = CreateLogoPictureBox(0, 38, 130, 110);
            loginLogo.Anchor = AnchorStyles.Top;

            loginBrandMark = new FreeWordMark
            {
                Left = 0,
                Top = 150,
                Width = contentPanel.Width,
                Height = 40,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Centered = true,
                FontSize = 24
            };

            loginCard = new FreeRoundedPanel
            {
                Width = 520,
                Height = 374,
                Left = (contentPanel.Width - 520) / 2,
                Top = 250,
                Anchor = AnchorStyles.Top,
                BackColor = Color.FromArgb(18, 21, 25),
                BorderColor = Color.FromArgb(50, 56, 64),
                CornerRadius = 12,
                SoftHighlight = true
            };

            // Profile management controls are built and wired even though they are not shown.
            profileComboBox = new ComboBox { Visible = false };
            FreeTheme.StyleComboBox(profileComboBox);
            profileComboBox.SelectedIndexChanged += ProfileComboBox_SelectedIndexChanged;

            FreeButton addProfileButton = new FreeButton { Text = "New", Visible = false };
            addProfileButton.Click += AddProfileButton_Click;

            FreeButton deleteProfileButton = new FreeButton { Text = "Remove", Visible = false };
            deleteProfileButton.Click += DeleteProfileButton_Click;

            // While this field is hidden, ReadFormIntoProfile leaves the profile's name as it is
            // rather than reading it from here.
            profileNameTextBox = CreateTextBox(26, 0, 1, "Profile name", FreeInputIcon.None);
            profileNameTextBox.Visible = false;

            urlTextBox = CreateTextBox(26, 50, 468, "https://crew.virtualairline.com", FreeInputIcon.Globe);
            // The item strings must match stored ServerType values exactly: ApplyProfileToForm
            // looks them up by IndexOf and falls back to index 0, "Auto", so an unknown stored
            // type is written back as "Auto" on the next ReadFormIntoProfile.
            serverTypeComboBox = new ComboBox { Visible = false };
            FreeTheme.StyleComboBox(serverTypeComboBox);
            serverTypeComboBox.Items.Add("Auto");
            serverTypeComboBox.Items.Add("phpVMS 5");
            serverTypeComboBox.Items.Add("phpVMS 7");

            pilotIdTextBox = CreateTextBox(26, 128, 468, "Enter your Pilot ID or email", FreeInputIcon.User);
            passwordTextBox = CreateTextBox(26, 206, 468, "Enter your password", FreeInputIcon.Lock);
            passwordTextBox.UseSystemPasswordChar = true;
            // The custom field raises EnterPressed itself, and it is routed to the same login path
            // as the button.
            passwordTextBox.EnterPressed += LoginInput_EnterPressed;
            rememberPasswordCheckBox = new CheckBox
            {
                Text = "Remember password securely",
                Left = 0,
                Top = 0,
                Width = 240,
                Height = 24,
                Visible = false,
                Checked = true,
                ForeColor = FreeTheme.Muted,
                BackColor = Color.Transparent,
                Font = FreeTheme.Regular(9)
            };

            loginButton = new FreeButton
            {
                Text = "Login",
                Left = 26,
                Top = 264,
                Width = 468,
                Height = 38,
                AccentButton = true
            };
            loginButton.Click += LoginButton_Click;

            FreeButton testButton = new FreeButton
            {
                Text = "Check Connection",
                Left = 26,
                Top = 316,
                Width = 468,
                Height = 34,
                OutlineButton = true,
                Glyph = FreeButtonGlyph.Connection
            };
            testButton.Click += TestButton_Click;

            // Placed in the gap between the password field, which ends at y 240, and the login
            // button at y 264: 242 plus 18 ends at 260.
            loginStatusLabel = new Label
            {
                Text = "",
                Left = 26,
                Top = 242,
                Width = 468,
                Height = 18,
                ForeColor = FreeTheme.Muted,
                Font = FreeTheme.Regular(8.75f),
                BackColor = Color.Transparent
            };

            loginCard.Controls.Add(profileComboBox);
            loginCard.Controls.Add(addProfileButton);
            loginCard.Controls.Add(deleteProfileButton);
            loginCard.Controls.Add(CreateLoginLabel("Virtual Airline URL", 26, 26, 180));
            loginCard.Controls.Add(profileNameTextBox);
            loginCard.Controls.Add(urlTextBox);
            loginCard.Controls.Add(serverTypeComboBox);
            loginCard.Controls.Add(CreateLoginLabel("Pilot ID / Email", 26, 104, 150));
            loginCard.Controls.Add(CreateLoginLabel("Password", 26, 182, 120));
            loginCard.Controls.Add(pilotIdTextBox);
            loginCard.Controls.Add(passwordTextBox);
            loginCard.Controls.Add(rememberPasswordCheckBox);
            loginCard.Controls.Add(loginButton);
            loginCard.Controls.Add(testButton);
            loginCard.Controls.Add(loginStatusLabel);

            loginPanel.Controls.Add(loginLogo);
            loginPanel.Controls.Add(loginBrandMark);
            loginPanel.Controls.Add(loginCard);

            contentPanel.Controls.Add(loginPanel);

            // Runs last because ApplyProfileToForm writes into every field created above.
            ReloadProfiles();
        }

        /// <summary>
        /// The hard-coded coordinates assume a layout about 1080 wide; ReflowMainLayout moves and
        /// resizes most of these controls from the real panel size. The panel stays hidden until
        /// ShowMainPanel.
        /// </summary>
        private void BuildMainPanel()
        {
            mainPanel = new FreeBackgroundPanel
            {
                Dock = DockStyle.Fill,
                BackColor = FreeTheme.Background,
                Visible = false
            };

            // Once this label is assigned, UpdateMainUi treats the dashboard as built.
            connectedLabel = CreateLabel("Disconnected", 34, 26, 560, 28, false);
            connectedLabel.Font = FreeTheme.Regular(10);

            pilotLabel = CreateLabel("", 690, 20, 250, 38, false);
            pilotLabel.TextAlign = ContentAlignment.MiddleRight;

            logoutButton = new FreeButton
            {
                Text = "Logout",
                Left = 950,
                Top = 22,
                Width = 96,
                Height = 36,
                OutlineButton = true
            };
            logoutButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            logoutButton.Click += LogoutButton_Click;

            bidCard = new FreeRoundedPanel
            {
                Left = 34,
                Top = 86,
                Width = 1012,
                Height = 250,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.FromArgb(22, 26, 31),
                BorderColor = Color.FromArgb(50, 56, 64),
                AccentLeftBorder = true,
                SoftHighlight = true
            };

            Label bidTitleLabel = CreateLabel("Active Bid", 28, 22, 260, 34, false);
            bidTitleLabel.Font = FreeTheme.Bold(17);

            // Value labels show "-" until UpdateMainUi fills them from the active bid.
            bidFlightLabel = CreateValueLabel(330, 76);
            bidOriginLabel = CreateValueLabel(330, 112);
            bidDestinationLabel = CreateValueLabel(330, 148);
            bidAircraftLabel = CreateValueLabel(330, 184);
            bidRegistrationLabel = CreateValueLabel(760, 184);
            bidStatusLabel = CreateValueLabel(330, 220);

            bidCard.Controls.Add(bidTitleLabel);
            bidCard.Controls.Add(CreateLabel("Flight:", 28, 76, 180, 24, true));
            bidCard.Controls.Add(CreateLabel("Origin:", 28, 112, 180, 24, true));
            bidCard.Controls.Add(CreateLabel("Destination:", 28, 148, 180, 24, true));
            bidCard.Controls.Add(CreateLabel("Aircraft:", 28, 184, 180, 24, true));
            bidCard.Controls.Add(CreateLabel("Registration:", 610, 184, 140, 24, true));
            bidCard.Controls.Add(CreateLabel("Status:", 28, 220, 180, 24, true));
            bidCard.Controls.Add(bidFlightLabel);
            bidCard.Controls.Add(bidOriginLabel);
            bidCard.Controls.Add(bidDestinationLabel);
            bidCard.Controls.Add(bidAircraftLabel);
            bidCard.Controls.Add(bidRegistrationLabel);
            bidCard.Controls.Add(bidStatusLabel);

            importBidButton = new FreeButton
            {
                Text = "Import Bid",
                Left = 34,
                Top = 362,
                Width = 242,
                Height = 50,
                OutlineButton = true
            };
            importBidButton.Click += ImportBidButton_Click;

            startFlightButton = new FreeButton
            {
                Text = "Start Flight",
                Left = 294,
                Top = 362,
                Width = 242,
                Height = 50,
                AccentButton = true
            };
            startFlightButton.Click += StartFlightButton_Click;

            // End Flight is placed inside trackingPanel rather than in the button row, so
            // ReflowMainLayout positions it relative to that panel.
            endFlightButton = new FreeButton
            {
                Text = "End Flight",
                Left = 554,
                Top = 362,
                Width = 154,
                Height = 50,
                DangerButton = true
            };
            endFlightButton.Click += EndFlightButton_Click;

            sendFlightButton = new FreeButton
            {
                Text = "Send Flight",
                Left = 724,
                Top = 362,
                Width = 154,
                Height = 50,
                AccentButton = true
            };
            sendFlightButton.Click += SendFlightButton_Click;

            discardButton = new FreeButton
            {
                Text = "Discard",
                Left = 894,
                Top = 362,
                Width = 152,
                Height = 50,
                OutlineButton = true
            };
            discardButton.Click += DiscardButton_Click;

            trackingPanel = new FreeRoundedPanel
            {
                Left = 34,
                Top = 442,
                Width = 1012,
                Height = 90,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.FromArgb(18, 23, 25),
                BorderColor = Color.FromArgb(54, 76, 60),
                SoftHighlight = true
            };

            trackingStatusLabel = CreateLabel("Live tracking standby", 86, 20, 600, 30, false);
            trackingStatusLabel.Font = FreeTheme.Bold(12);

            simulatorLabel = CreateLabel("Waiting for simulator data", 86, 50, 860, 24, true);

            Label liveIcon = CreateLabel("(( ))", 28, 30, 50, 30, false);
            liveIcon.ForeColor = FreeTheme.Green;
            liveIcon.Font = FreeTheme.Bold(15);
            liveIcon.TextAlign = ContentAlignment.MiddleCenter;

            trackingPanel.Controls.Add(liveIcon);
            trackingPanel.Controls.Add(trackingStatusLabel);
            trackingPanel.Controls.Add(simulatorLabel);
            trackingPanel.Controls.Add(endFlightButton);

            footerLogo = CreateLogoPictureBox(34, 560, 38, 32);
            footerLogo.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

            footerWordMark = new FreeWordMark
            {
                Left = 82,
                Top = 560,
                Width = 138,
                Height = 32,
                Centered = false,
                FontSize = 10f,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };

            footerVersionLabel = CreateLabel("v" + AppConstants.AppVersion, 224, 566, 80, 24, true);
            footerVersionLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

            updateButton = new FreeButton
            {
                Text = "Check for Updates",
                Left = 846,
                Top = 550,
                Width = 200,
                Height = 40,
                OutlineButton = true
            };
            updateButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            updateButton.Click += UpdateButton_Click;

            // endFlightButton is not added here because it is a child of trackingPanel.
            mainPanel.Controls.Add(connectedLabel);
            mainPanel.Controls.Add(pilotLabel);
            mainPanel.Controls.Add(logoutButton);
            mainPanel.Controls.Add(bidCard);
            mainPanel.Controls.Add(importBidButton);
            mainPanel.Controls.Add(startFlightButton);
            mainPanel.Controls.Add(sendFlightButton);
            mainPanel.Controls.Add(discardButton);
            mainPanel.Controls.Add(trackingPanel);
            mainPanel.Controls.Add(footerLogo);
            mainPanel.Controls.Add(footerWordMark);
            mainPanel.Controls.Add(footerVersionLabel);
            mainPanel.Controls.Add(updateButton);

            contentPanel.Controls.Add(mainPanel);
        }

        /// <summary>
        /// Every login input is 34 high, the same height ReflowLoginLayout uses when it resizes the
        /// fields.
        /// </summary>
        private FreeInputField CreateTextBox(int left, int top, int width, string placeholder, FreeInputIcon icon)
        {
            return new FreeInputField
            {
                Left = left,
                Top = top,
                Width = width,
                Height = 34,
                Placeholder = placeholder,
                Icon = icon,
                Font = FreeTheme.Regular(9.25f)
            };
        }

        /// <summary>
        /// Does nothing for a null box or blank text. Otherwise it hooks HandleCreated so the text
        /// is sent again each time the native handle is recreated, and it also sends at once when a
        /// handle already exists; hooking first means a handle created later is not missed.
        /// </summary>
        private void SetCueBanner(TextBox box, string text)
        {
            if (box == null || string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            box.HandleCreated += (sender, args) =>
            {
                SendMessage(box.Handle, 0x1501, new IntPtr(1), text);
            };

            if (box.IsHandleCreated)
            {
                SendMessage(box.Handle, 0x1501, new IntPtr(1), text);
            }
        }

        private Label CreateLoginLabel(string text, int left, int top, int width)
        {
            return new Label
            {
                Text = text,
                Left = left,
                Top = top,
                Width = width,
                Height = 18,
                ForeColor = Color.FromArgb(240, 242, 245),
                Font = FreeTheme.Regular(8.75f),
                BackColor = Color.Transparent
            };
        }

        /// <summary>
        /// The muted flag picks both color and font: muted labels use regular 9 in the muted color,
        /// the others bold 10 in the text color.
        /// </summary>
        private Label CreateLabel(string text, int left, int top, int width, int height, bool muted)
        {
            return new Label
            {
                Text = text,
                Left = left,
                Top = top,
                Width = width,
                Height = height,
                ForeColor = muted ? FreeTheme.Muted : FreeTheme.Text,
                Font = muted ? FreeTheme.Regular(9) : FreeTheme.Bold(10),
                BackColor = Color.Transparent
            };
        }

        private Label CreateValueLabel(int left, int top)
        {
            return new Label
            {
                Text = "-",
                Left = left,
                Top = top,
                Width = 260,
                Height = 24,
                ForeColor = FreeTheme.Text,
                Font = FreeTheme.Bold(10),
                BackColor = Color.Transparent
            };
        }

        /// <summary>
        /// Rebuilds the combo items from the profile list. After Items.Clear the index is -1, so
        /// setting SelectedIndex always changes it and raises SelectedIndexChanged, which updates
        /// selectedProfile from the item. If selectedProfile is no longer in the list, index 0 is
        /// chosen and the first profile becomes selected.
        /// </summary>
        private void ReloadProfiles()
        {
            profileComboBox.Items.Clear();
            foreach (FreeProfile profile in profiles)
            {
                profileComboBox.Items.Add(profile);
            }

            int index = profiles.IndexOf(selectedProfile);
            profileComboBox.SelectedIndex = index >= 0 ? index : 0;
            ApplyProfileToForm(selectedProfile);
        }

        /// <summary>
        /// Copies a profile into the login fields, turning null strings into empty text; a null
        /// profile leaves the fields as they are. The password comes from the profile's stored form
        /// through GetPassword.
        /// </summary>
        private void ApplyProfileToForm(FreeProfile profile)
        {
            if (profile == null)
            {
                return;
            }

            profileNameTextBox.Text = profile.Name ?? "";
            urlTextBox.Text = profile.CrewCenterUrl ?? "";
            pilotIdTextBox.Text = profile.PilotId ?? "";
            passwordTextBox.Text = profile.GetPassword();
            rememberPasswordCheckBox.Checked = !string.IsNullOrWhiteSpace(profile.ProtectedPassword);

            string serverType = string.IsNullOrWhiteSpace(profile.ServerType) ? "Auto" : profile.ServerType;
            int index = serverTypeComboBox.Items.IndexOf(serverType);
            serverTypeComboBox.SelectedIndex = index >= 0 ? index : 0;
        }

        /// <summary>
        /// The reverse of ApplyProfileToForm. A hidden name field keeps the existing name and fills
        /// in a default only when it is blank. The URL is normalized before it is stored, and with
        /// remember unchecked the stored password is cleared to "".
        /// </summary>
        private void ReadFormIntoProfile(FreeProfile profile)
        {
            if (profile == null)
            {
                return;
            }

            if (profileNameTextBox.Visible)
            {
                profile.Name = profileNameTextBox.Text.Trim();
            }
            else if (string.IsNullOrWhiteSpace(profile.Name))
            {
                profile.Name = "dotACARS Free Profile";
            }

            profile.CrewCenterUrl = NormalizeUrl(urlTextBox.Text);
            profile.ServerType = serverTypeComboBox.SelectedItem != null
                ? serverTypeComboBox.SelectedItem.ToString()
                : "Auto";
            profile.PilotId = pilotIdTextBox.Text.Trim();

            if (rememberPasswordCheckBox.Checked)
            {
                profile.SetPassword(passwordTextBox.Text);
            }
            else
            {
                profile.SetPassword("");
            }
        }

        /// <summary>
        /// Ignores a selection that is not a FreeProfile, such as no selection while the items are
        /// being cleared.
        /// </summary>
        private void ProfileComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            FreeProfile profile = profileComboBox.SelectedItem as FreeProfile;
            if (profile == null)
            {
                return;
            }

            selectedProfile = profile;
            ApplyProfileToForm(selectedProfile);
        }

        /// <summary>
        /// The new profile is only added to the in-memory list; it reaches disk on the next save,
        /// such as a successful PrepareSelectedProfile.
        /// </summary>
        private void AddProfileButton_Click(object sender, EventArgs e)
        {
            FreeProfile profile = new FreeProfile { Name = "New Virtual Airline", ServerType = "Auto" };
            profiles.Add(profile);
            selectedProfile = profile;
            ReloadProfiles();
            loginStatusLabel.Text = "New profile created.";
        }

        /// <summary>
        /// Refuses to remove the last profile so the list is never empty, selects the first
        /// remaining one and saves at once.
        /// </summary>
        private void DeleteProfileButton_Click(object sender, EventArgs e)
        {
            if (selectedProfile == null || profiles.Count <= 1)
            {
                loginStatusLabel.Text = "Keep at least one profile.";
                return;
            }

            profiles.Remove(selectedProfile);
            selectedProfile = profiles[0];
            profileStore.Save(profiles);
            ReloadProfiles();
            loginStatusLabel.Text = "Profile removed.";
        }

        /// <summary>
        /// PrepareSelectedProfile runs first, registering the profile from the form and saving it;
        /// the client is created only after that. Only the outcome is shown to the user, green for
        /// success and the warning color otherwise, not the error detail.
        /// </summary>
        private void TestButton_Click(object sender, EventArgs e)
        {
            if (!PrepareSelectedProfile())
            {
                return;
            }

            AcarsServerClient client = new AcarsServerClient();
            AcarsOperationResult result = client.TestConnection();
            loginStatusLabel.ForeColor = result.Success ? FreeTheme.Green : FreeTheme.Warning;
            loginStatusLabel.Text = result.Success ? "Connection OK." : "Connection Failed";
        }

        /// <summary>
        /// Enter from the password field is ignored once the login panel is hidden, so it cannot
        /// start a second login from the dashboard.
        /// </summary>
        private void LoginInput_EnterPressed(object sender, EventArgs e)
        {
            if (loginPanel == null || !loginPanel.Visible)
            {
                return;
            }

            LoginButton_Click(loginButton, EventArgs.Empty);
        }

        /// <summary>
        /// Checks the URL through PrepareSelectedProfile before the credentials, logs in with the
        /// trimmed pilot ID and the untrimmed password, and on success saves the profiles, shows
        /// the dashboard and begins simulator auto-connect. Every login failure shows the same
        /// "Connection Failed" text.
        /// </summary>
        private void LoginButton_Click(object sender, EventArgs e)
        {
            if (!PrepareSelectedProfile())
            {
                return;
            }

            string password = passwordTextBox.Text;
            if (string.IsNullOrWhiteSpace(pilotIdTextBox.Text) || string.IsNullOrWhiteSpace(password))
            {
                loginStatusLabel.ForeColor = FreeTheme.Warning;
                loginStatusLabel.Text = "Enter Pilot ID/e-mail and password.";
                return;
            }

            loginStatusLabel.ForeColor = FreeTheme.Muted;
            loginStatusLabel.Text = "Authenticating...";
            // Login is called directly on the UI thread and returns its result, so the form is
            // repainted here to make "Authenticating..." visible before the call.
            Refresh();

            AcarsOperationResult result = controller.Login(pilotIdTextBox.Text.Trim(), password);
            if (!result.Success)
            {
                loginStatusLabel.ForeColor = FreeTheme.Warning;
                loginStatusLabel.Text = "Connection Failed";
                return;
            }

            // The saved profile takes the pilot ID from the session rather than the typed text.
            selectedProfile.PilotId = controller.Session.PilotId;
            if (rememberPasswordCheckBox.Checked)
            {
                selectedProfile.SetPassword(password);
            }

            profileStore.Save(profiles);
            ShowMainPanel();
            StartSimulatorAutoConnect();
            UpdateMainUi();
        }

        /// <summary>
        /// Returns false, with the reason in loginStatusLabel, when no URL was entered or when
        /// setting up the runtime profile throws. On success the runtime profile loaded from the
        /// URL gets the server type, any non-blank profile name and a fixed application name, and
        /// the profile list is saved. The form is read into the profile even when this returns
        /// false, but the result is then not saved.
        /// </summary>
        private bool PrepareSelectedProfile()
        {
            if (selectedProfile == null)
            {
                selectedProfile = new FreeProfile();
            }

            ReadFormIntoProfile(selectedProfile);

            if (string.IsNullOrWhiteSpace(selectedProfile.CrewCenterUrl))
            {
                loginStatusLabel.ForeColor = FreeTheme.Warning;
                loginStatusLabel.Text = "Enter the Virtual Airline URL.";
                return false;
            }

            try
            {
                VaProfileManager.UseProfile(selectedProfile.ToVaProfile());
                VaProfile runtimeProfile = VaProfileManager.ReloadFromUrl(selectedProfile.CrewCenterUrl);
                runtimeProfile.ServerType = selectedProfile.ServerType;
                if (!string.IsNullOrWhiteSpace(selectedProfile.Name))
                {
                    runtimeProfile.VaName = selectedProfile.Name;
                }

                runtimeProfile.AppName = "dotACARS Free";
                profileStore.Save(profiles);
                return true;
            }
            catch
            {
                loginStatusLabel.ForeColor = FreeTheme.Warning;
                loginStatusLabel.Text = "Connection Failed";
                return false;
            }
        }

        private void ShowLoginPanel()
        {
            // MinimumSize must be lowered before Size is set: with the dashboard's 880x620 minimum
            // still in place, a 650-wide size would be clamped up. A window wider than 760, such
            // as the 980-wide dashboard after logout, or shorter than 740 is reset to 650x800 and
            // centered.
            MinimumSize = new Size(620, 720);
            if (Width > 760 || Height < 740)
            {
                Size = new Size(650, 800);
                CenterToScreen();
            }

            loginPanel.Visible = true;
            mainPanel.Visible = false;
            // Enter on the login screen presses the login button.
            AcceptButton = loginButton;
            ReflowLayout();
        }

        /// <summary>
        /// Raising the minimum to 880x620 already enlarges a smaller window; any width under 980 is
        /// then set to 980x650 and centered. Clearing AcceptButton keeps Enter from pressing the
        /// hidden login button.
        /// </summary>
        private void ShowMainPanel()
        {
            MinimumSize = new Size(880, 620);
            if (Width < 980)
            {
                Size = new Size(980, 650);
                CenterToScreen();
            }

            loginPanel.Visible = false;
            mainPanel.Visible = true;
            AcceptButton = null;
            ReflowLayout();
        }

        /// <summary>
        /// The UI is refreshed whether the import succeeded or failed, so the bid card always
        /// reflects the controller.
        /// </summary>
        private void ImportBidButton_Click(object sender, EventArgs e)
        {
            AcarsBidResult result = controller.ImportBid();
            if (!result.Success)
            {
                MessageBox.Show(result.ErrorMessage, "dotACARS Free", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            UpdateMainUi();
        }

        /// <summary>
        /// With no connector, "Unknown" is passed as the simulator name, and the connection flag is
        /// passed on for the controller to judge. The position timer starts only if the controller
        /// accepted the start.
        /// </summary>
        private void StartFlightButton_Click(object sender, EventArgs e)
        {
            bool simulatorConnected = IsSimulatorConnected();
            string simulator = currentConnector != null ? currentConnector.Name : "Unknown";

            AcarsOperationResult result = controller.StartFlight(simulator, simulatorConnected);
            if (!result.Success)
            {
                MessageBox.Show(result.ErrorMessage, "dotACARS Free", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            StartPositionTimer();
            UpdateMainUi();
        }

        /// <summary>
        /// On failure the timer is left running, since tracking may still be active.
        /// </summary>
        private void EndFlightButton_Click(object sender, EventArgs e)
        {
            AcarsOperationResult result = controller.EndFlight();
            if (!result.Success)
            {
                MessageBox.Show(result.ErrorMessage, "dotACARS Free", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            StopPositionTimer();
            UpdateMainUi();
        }

        /// <summary>
        /// Needs a Yes at the prompt. A failed send returns before UpdateMainUi, so the Send and
        /// Discard buttons stay as they were for another try.
        /// </summary>
        private void SendFlightButton_Click(object sender, EventArgs e)
        {
            DialogResult confirm = MessageBox.Show("Send this flight to the Virtual Airline?", "dotACARS Free", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes)
            {
                return;
            }

            AcarsSubmitResult result = controller.SendFlight("");
            if (!result.Success)
            {
                MessageBox.Show(result.ErrorMessage, "dotACARS Free", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            MessageBox.Show("Flight sent successfully.", "dotACARS Free", MessageBoxButtons.OK, MessageBoxIcon.Information);
            UpdateMainUi();
        }

        private void DiscardButton_Click(object sender, EventArgs e)
        {
            DialogResult confirm = MessageBox.Show("Discard the current flight state?", "dotACARS Free", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes)
            {
                return;
            }

            // The timer is stopped before the controller discards, so no position tick runs
            // between the two.
            StopPositionTimer();
            controller.DiscardFlight();
            UpdateMainUi();
        }

        /// <summary>
        /// Stops position reports and the simulator connector before logging out of the controller,
        /// then returns to the login screen.
        /// </summary>
        private void LogoutButton_Click(object sender, EventArgs e)
        {
            StopPositionTimer();
            StopSimulator();
            controller.Logout();
            ShowLoginPanel();
        }

        /// <summary>
        /// Three outcomes: a failed check shows its error, an up-to-date result shows a notice, and
        /// an available update opens VersionCheckForm modally over this window, which is disposed
        /// when it closes.
        /// </summary>
        private void UpdateButton_Click(object sender, EventArgs e)
        {
            VersionCheckResult result = VersionCheckService.Check(controller.Session);
            if (!result.Success)
            {
                MessageBox.Show("Update check failed: " + result.ErrorMessage, "dotACARS Free", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!result.IsUpdateAvailable)
            {
                MessageBox.Show("dotACARS Free is up to date.", "dotACARS Free", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (VersionCheckForm form = new VersionCheckForm(result))
            {
                form.ShowDialog(this);
            }
        }

        /// <summary>
        /// The timer is created once and reused across logout and login. A connection attempt is
        /// made right away instead of waiting the first five seconds.
        /// </summary>
        private void StartSimulatorAutoConnect()
        {
            if (autoConnectTimer == null)
            {
                autoConnectTimer = new Timer();
                autoConnectTimer.Interval = 5000;
                autoConnectTimer.Tick += AutoConnectTimer_Tick;
            }

            autoConnectTimer.Start();
            TryConnectToSimulator();
        }

        /// <summary>
        /// Every 5000 ms, retries the connection while no connector reports being connected.
        /// </summary>
        private void AutoConnectTimer_Tick(object sender, EventArgs e)
        {
            if (IsSimulatorConnected())
            {
                return;
            }

            TryConnectToSimulator();
        }

        /// <summary>
        /// A connector that is connected or still connecting is kept; any other is torn down first.
        /// Then SimConnect, FSUIPC and X-Plane are tried in that order, and the first whose Connect
        /// does not throw becomes current even if it has not connected yet. If all three throw,
        /// currentConnector is null and the next tick starts over.
        /// </summary>
        private void TryConnectToSimulator()
        {
            if (currentConnector != null)
            {
                if (currentConnector.IsConnected || currentConnector.Status == SimulatorConnectionStatus.Connecting)
                {
                    return;
                }

                DetachAndDisposeConnector();
            }

            if (TryStartConnector(new SimConnectConnector()))
            {
                return;
            }

            if (TryStartConnector(new FSUIPCConnector()))
            {
                return;
            }

            TryStartConnector(new XPlaneBridgeConnector());
        }

        /// <summary>
        /// The connector is made current and its events attached before Connect, so events raised
        /// during Connect reach the handlers and WndProc already forwards window messages to it. If
        /// Connect throws, DetachAndDisposeConnector tears down this same connector through
        /// currentConnector.
        /// </summary>
        private bool TryStartConnector(ISimulatorConnector connector)
        {
            try
            {
                currentConnector = connector;
                AttachConnectorEvents(connector);
                // The form's window handle is passed to the connector; WndProc forwards this
                // window's messages to it.
                connector.Connect(Handle);
                UpdateMainUi();
                return true;
            }
            catch
            {
                DetachAndDisposeConnector();
                return false;
            }
        }

        private void AttachConnectorEvents(ISimulatorConnector connector)
        {
            connector.TelemetryReceived += CurrentConnector_TelemetryReceived;
            connector.StatusChanged += CurrentConnector_StatusChanged;
            connector.LogMessage += CurrentConnector_LogMessage;
        }

        /// <summary>
        /// Handlers are removed first so a connector that is shutting down raises nothing into the
        /// form. Exceptions from Disconnect or Dispose are swallowed, so the field is always
        /// cleared and the next attempt starts fresh.
        /// </summary>
        private void DetachAndDisposeConnector()
        {
            if (currentConnector == null)
            {
                return;
            }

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
        /// Stops polling and releases the connector; the timer object is kept so
        /// StartSimulatorAutoConnect can restart it.
        /// </summary>
        private void StopSimulator()
        {
            if (autoConnectTimer != null)
            {
                autoConnectTimer.Stop();
            }

            DetachAndDisposeConnector();
            UpdateMainUi();
        }

        /// <summary>
        /// Status Connecting alone does not count; only IsConnected does.
        /// </summary>
        private bool IsSimulatorConnected()
        {
            return currentConnector != null && currentConnector.IsConnected;
        }

        /// <summary>
        /// When raised on another thread, the handler re-queues itself on the UI thread with
        /// BeginInvoke, which does not wait, and returns; the queued call then feeds the snapshot
        /// to the controller and refreshes the UI.
        /// </summary>
        private void CurrentConnector_TelemetryReceived(object sender, SimulatorTelemetryEventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<object, SimulatorTelemetryEventArgs>(CurrentConnector_TelemetryReceived), sender, e);
                return;
            }

            controller.ProcessTelemetry(e.Snapshot);
            UpdateMainUi();
        }

        private void CurrentConnector_StatusChanged(object sender, SimulatorStatusChangedEventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<object, SimulatorStatusChangedEventArgs>(CurrentConnector_StatusChanged), sender, e);
                return;
            }

            UpdateMainUi();
        }

        /// <summary>
        /// Uses the controller's log handler, which does the UI-thread marshalling, so both sources
        /// show in the same label.
        /// </summary>
        private void CurrentConnector_LogMessage(object sender, string e)
        {
            Controller_LogMessage(sender, e);
        }

        /// <summary>
        /// The interval comes from the controller at each start and again after every tick, so the
        /// reporting rate can change during a flight.
        /// </summary>
        private void StartPositionTimer()
        {
            if (positionTimer == null)
            {
                positionTimer = new Timer();
                positionTimer.Tick += PositionTimer_Tick;
            }

            positionTimer.Interval = controller.GetNextPositionReportIntervalMs();
            positionTimer.Start();
        }

        private void StopPositionTimer()
        {
            if (positionTimer != null)
            {
                positionTimer.Stop();
            }
        }

        /// <summary>
        /// The timer keeps running while tracking is inactive; such ticks send nothing and leave
        /// the interval as it is.
        /// </summary>
        private void PositionTimer_Tick(object sender, EventArgs e)
        {
            if (!controller.TrackingActive)
            {
                return;
            }

            controller.SendLivePosition();
            positionTimer.Interval = controller.GetNextPositionReportIntervalMs();
        }

        private void Controller_StateChanged(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<object, EventArgs>(Controller_StateChanged), sender, e);
                return;
            }

            UpdateMainUi();
        }

        /// <summary>
        /// Shows the latest non-blank message, cut to 86 characters, in the tracking status label;
        /// the next UpdateMainUi overwrites it with the state text.
        /// </summary>
        private void Controller_LogMessage(object sender, string e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<object, string>(Controller_LogMessage), sender, e);
                return;
            }

            if (!string.IsNullOrWhiteSpace(e) && trackingStatusLabel != null)
            {
                trackingStatusLabel.Text = Shorten(e, 86);
            }
        }

        /// <summary>
        /// Safe to call before the main panel exists, since it returns while connectedLabel is
        /// null. Button visibility and enabled state follow the controller state: import and start
        /// are shown until the flight ends, then send and discard replace them, laid out in their
        /// row again.
        /// </summary>
        private void UpdateMainUi()
        {
            if (connectedLabel == null)
            {
                return;
            }

            // The shown URL comes from AppConstants rather than the selected profile.
            string url = AppConstants.CrewCenterUrl;
            connectedLabel.Text = "Connected to: " + (string.IsNullOrWhiteSpace(url) ? "-" : url);

            string pilotName = controller.Session != null ? controller.Session.PilotName : "";
            string pilotId = controller.Session != null ? controller.Session.PilotId : "";
            // Without a pilot name the label shows only the ID; with one it shows the name and the
            // ID on two lines.
            pilotLabel.Text = string.IsNullOrWhiteSpace(pilotName) ? pilotId : pilotName + "\r\nPilot ID: " + pilotId;

            BidInfo bid = controller.ActiveBid;
            bidFlightLabel.Text = bid != null ? NullDash(bid.FlightNumber) : "-";
            bidOriginLabel.Text = bid != null ? NullDash(bid.DepartureIcao) : "-";
            bidDestinationLabel.Text = bid != null ? NullDash(bid.ArrivalIcao) : "-";
            bidAircraftLabel.Text = bid != null ? NullDash(bid.Aircraft) : "-";
            bidRegistrationLabel.Text = bid != null ? NullDash(bid.Registration) : "-";
            bidStatusLabel.Text = controller.FlightStatusText;

            string simText = "Source: ";
            if (currentConnector == null)
            {
                simText += "waiting for connection";
            }
            else
            {
                simText += GetSimulatorLiveStatusDisplay();
            }

            if (controller.LastSnapshot != null)
            {
                // F0 rounds to whole numbers, so a ground speed of 123.6 is shown as "124".
                simText += " | GS " + controller.LastSnapshot.GroundSpeedKnots.ToString("F0")
                    + " kt | Alt " + controller.LastSnapshot.AltitudeFeet.ToString("F0") + " ft";
            }

            simulatorLabel.Text = simText;
            // Tracking and ended states replace the simulator line with a fixed message, so the
            // source and speed text built above is shown only in the third branch.
            if (controller.TrackingActive)
            {
                trackingStatusLabel.Text = "Live tracking active";
                trackingStatusLabel.ForeColor = FreeTheme.Green;
                simulatorLabel.Text = "ACARS messages are being transmitted";
            }
            else if (controller.FlightEnded)
            {
                trackingStatusLabel.Text = "Flight ended - ready to send";
                trackingStatusLabel.ForeColor = FreeTheme.Warning;
                simulatorLabel.Text = "PIREP is ready for submission";
            }
            else
            {
                trackingStatusLabel.Text = controller.ActiveBid != null ? "Bid imported" : "Live tracking standby";
                trackingStatusLabel.ForeColor = FreeTheme.Text;
                simulatorLabel.Text = simText;
            }

            sendFlightButton.Visible = controller.FlightEnded;
            discardButton.Visible = controller.FlightEnded;
            importBidButton.Visible = !controller.FlightEnded;
            startFlightButton.Visible = !controller.FlightEnded;
            // Layout depends on which button pair is visible, so it is redone right after the
            // visibility changes.
            ReflowMainLayout();

            importBidButton.Enabled = controller.IsLoggedIn && !controller.TrackingActive && !controller.FlightEnded;
            // Start needs a login, an imported bid, no flight in progress or ended, and a
            // connected simulator; losing the simulator disables it again on the next refresh.
            startFlightButton.Enabled = controller.IsLoggedIn && controller.ActiveBid != null && !controller.TrackingActive && !controller.FlightEnded && IsSimulatorConnected();
            endFlightButton.Enabled = controller.TrackingActive;
            sendFlightButton.Enabled = controller.FlightEnded;
            discardButton.Enabled = controller.ActiveBid != null || controller.TrackingActive || controller.FlightEnded;
            updateButton.Enabled = controller.IsLoggedIn;
        }

        /// <summary>
        /// Counts the connector as connected when IsConnected is true or its Status reports
        /// Connected; any other state reads as waiting.
        /// </summary>
        private string GetSimulatorLiveStatusDisplay()
        {
            if (currentConnector == null)
            {
                return "waiting for connection";
            }

            string source = GetSimulatorConnectorDisplayName(currentConnector);
            if (currentConnector.IsConnected || currentConnector.Status == SimulatorConnectionStatus.Connected)
            {
                return source + " - connected";
            }

            return source + " - waiting for connection";
        }

        /// <summary>
        /// Known connection types get fixed labels; any other type falls back to the connector's
        /// own Name.
        /// </summary>
        private string GetSimulatorConnectorDisplayName(ISimulatorConnector connector)
        {
            if (connector == null)
            {
                return "Source";
            }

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
        /// contentPanel is null when OnResize first fires, from the Size set inside BuildShell, and
        /// this guard covers that call.
        /// </summary>
        private void ReflowLayout()
        {
            if (contentPanel == null)
            {
                return;
            }

            ReflowLoginLayout();
            ReflowMainLayout();
        }

        /// <summary>
        /// Centers the logo, brand mark and card as one block. For a 650x746 panel: the card is
        /// min(532, max(500, 586)) = 532 wide, the block is 118+6+54+32+374 = 584 high, the top
        /// offset is max(14, 81) = 81, the logo sits at x 251 and the card at x 59, with 480-wide
        /// inner fields.
        /// </summary>
        private void ReflowLoginLayout()
        {
            if (loginPanel == null || loginLogo == null || loginCard == null)
            {
                return;
            }

            int panelW = Math.Max(1, loginPanel.ClientSize.Width);
            int panelH = Math.Max(1, loginPanel.ClientSize.Height);

            int cardW = Math.Min(532, Math.Max(500, panelW - 64));
            int cardH = 374;

            int logoW = 148;
            int logoH = 118;
            int brandH = 54;
            int contentHeight = logoH + 6 + brandH + 32 + cardH;
            int topOffset = Math.Max(14, (panelH - contentHeight) / 2);

            loginLogo.SetBounds((panelW - logoW) / 2, topOffset, logoW, logoH);
            loginBrandMark.SetBounds(0, loginLogo.Bottom + 6, panelW, brandH);
            loginCard.SetBounds((panelW - cardW) / 2, loginBrandMark.Bottom + 32, cardW, cardH);

            int innerLeft = 26;
            int innerWidth = cardW - (innerLeft * 2);
            urlTextBox.SetBounds(innerLeft, 50, innerWidth, 34);
            pilotIdTextBox.SetBounds(innerLeft, 128, innerWidth, 34);
            passwordTextBox.SetBounds(innerLeft, 206, innerWidth, 34);
            loginStatusLabel.SetBounds(innerLeft, 242, innerWidth, 18);

            // Only visible buttons are widened, so the hidden profile buttons keep their size.
            foreach (Control control in loginCard.Controls)
            {
                if (control is FreeButton && control.Visible)
                {
                    control.Left = innerLeft;
                    control.Width = innerWidth;
                }
            }

            loginLogo.BringToFront();
            loginBrandMark.BringToFront();
            loginCard.BringToFront();
        }

        /// <summary>
        /// For a 980x596 panel: pageW = min(1050, max(860, 932)) = 932, left = 24, top = max(18,
        /// 38) = 38, the bid card ends at 352, the buttons sit at 376 and are 457 wide each with an
        /// 18 gap, and the tracking panel spans 450 to 540.
        /// </summary>
        private void ReflowMainLayout()
        {
            if (mainPanel == null || bidCard == null || trackingPanel == null)
            {
                return;
            }

            int w = Math.Max(1, mainPanel.ClientSize.Width);
            int h = Math.Max(1, mainPanel.ClientSize.Height);
            int pageW = Math.Min(1050, Math.Max(860, w - 48));
            int left = (w - pageW) / 2;

            int dashboardHeight = 520;
            int top = Math.Max(18, (h - dashboardHeight) / 2);

            int rowH = 42;
            connectedLabel.SetBounds(left, top + 6, Math.Max(220, pageW - 380), 28);
            logoutButton.SetBounds(left + pageW - 96, top, 96, 36);
            pilotLabel.SetBounds(logoutButton.Left - 270, top - 2, 250, rowH);

            bidCard.SetBounds(left, top + 64, pageW, 250);
            // Value labels start at x 330 and stretch to 28 pixels short of the card edge, e.g.
            // 932 - 330 - 28 = 574, never narrower than 220.
            bidFlightLabel.Width = Math.Max(220, pageW - bidFlightLabel.Left - 28);
            bidOriginLabel.Width = bidFlightLabel.Width;
            bidDestinationLabel.Width = bidFlightLabel.Width;
            // Capped at 260 so the aircraft value ends at 590, before the Registration caption at
            // 610.
            bidAircraftLabel.Width = Math.Max(220, Math.Min(260, pageW - bidAircraftLabel.Left - 28));
            bidStatusLabel.Width = bidFlightLabel.Width;
            bidRegistrationLabel.Width = Math.Max(120, pageW - bidRegistrationLabel.Left - 28);

            int buttonTop = bidCard.Bottom + 24;
            int buttonH = 50;
            int gap = 18;
            int halfButtonW = (pageW - gap) / 2;

            if (controller != null && controller.FlightEnded)
            {
                sendFlightButton.SetBounds(left, buttonTop, halfButtonW, buttonH);
                discardButton.SetBounds(left + halfButtonW + gap, buttonTop, pageW - halfButtonW - gap, buttonH);
            }
            else
            {
                importBidButton.SetBounds(left, buttonTop, halfButtonW, buttonH);
                startFlightButton.SetBounds(left + halfButtonW + gap, buttonTop, pageW - halfButtonW - gap, buttonH);
            }

            trackingPanel.SetBounds(left, buttonTop + buttonH + 24, pageW, 90);
            trackingStatusLabel.Width = pageW - 300;
            simulatorLabel.Width = pageW - 300;
            // Relative to trackingPanel, so the button follows the panel's right edge: x 762 for a
            // 932-wide panel.
            endFlightButton.SetBounds(trackingPanel.Width - 170, 30, 146, 36);

            // The footer follows the tracking panel but is kept at least 46 pixels above the
            // bottom: min(558, 550) = 550 in the example above.
            int footerTop = Math.Min(trackingPanel.Bottom + 18, h - 46);
            footerLogo.SetBounds(left, footerTop + 2, 38, 32);
            footerWordMark.SetBounds(left + 50, footerTop + 4, 132, 28);
            footerVersionLabel.SetBounds(left + 190, footerTop + 9, 100, 24);
            updateButton.SetBounds(left + pageW - 200, footerTop, 200, 40);
        }

        /// <summary>
        /// Only the left button drags. Releasing capture and posting a caption press hands the drag
        /// to Windows, which moves the window as if its native title bar were pressed.
        /// </summary>
        private void TitleBar_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            ReleaseCapture();
            SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
        }

        /// <summary>
        /// Every message is offered to the current connector first; base processing always follows,
        /// so the connector cannot stop normal handling.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (currentConnector != null)
            {
                currentConnector.ProcessWindowMessage(ref m);
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Reclips the window to a rectangle with 12-pixel rounded corners at its new size, then
        /// reflows both screens. The path is disposed after the Region is built from it.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            using (GraphicsPath path = FreeRoundedPanel.CreateRoundedRectanglePath(new Rectangle(0, 0, Width, Height), 12))
            {
                Region = new Region(path);
            }

            ReflowLayout();
        }

        /// <summary>
        /// Closing during tracking needs confirmation; No cancels and leaves everything running.
        /// Yes finishes live tracking before the timers and the simulator are stopped.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (controller.TrackingActive)
            {
                DialogResult result = MessageBox.Show("A flight is currently being tracked. Close dotACARS Free anyway?", "dotACARS Free", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (result != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }

                controller.FinishLiveTracking();
            }

            StopPositionTimer();
            StopSimulator();
            base.OnFormClosing(e);
        }

        private static string NormalizeUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            value = value.Trim().TrimEnd('/');
            if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                value = "https://" + value;
            }

            return value;
        }

        /// <summary>
        /// Trims and cuts the text so the result, with its "...", is at most maxLength long: a
        /// 100-character message becomes its first 83 characters plus "...", 86 in all. Blank input
        /// gives "".
        /// </summary>
        private static string Shorten(string value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            value = value.Trim();
            if (value.Length <= maxLength)
            {
                return value;
            }

            return value.Substring(0, maxLength - 3) + "...";
        }

        /// <summary>
        /// Blank or null values show as "-"; other values are trimmed.
        /// </summary>
        private static string NullDash(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
        }
    }
}
