/*
 * Shows a fixed-size dialog describing an available or required update, and lets the user download
 * and launch the installer, continue or exit. The VersionCheckResult passed to the constructor
 * drives every label and whether Continue is enabled. The Download button runs a synchronous chain
 * on the UI thread. DownloadInstaller fetches the file into a temp folder,
 * VerifyChecksumIfAvailable compares its SHA-256 when one was supplied, and
 * StartInstallerInCurrentFolder launches it elevated before the process exits. Any exception in
 * that chain is caught in one handler, which restores the buttons and reports the message, while
 * Continue and Exit close the form with Ignore and Cancel results.
 */
namespace EvneRio
{
    public class VersionCheckForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Never null after construction, because the constructor substitutes an empty result. Its
        /// members can therefore be read throughout without null checks on the object itself.
        /// </summary>
        private readonly VersionCheckResult versionResult;
        /// <summary>
        /// Buttons, status label and progress bar are kept as fields because the download handler
        /// toggles and updates them while it works.
        /// </summary>
        private System.Windows.Forms.Button downloadButton;
        private System.Windows.Forms.Button continueButton;
        private System.Windows.Forms.Button exitButton;
        private System.Windows.Forms.Label statusLabel;
        private System.Windows.Forms.ProgressBar progressBar;

        public VersionCheckForm(VersionCheckResult result)
        {
            versionResult = result ?? new VersionCheckResult();
            BuildInterface();
        }

        private void BuildInterface()
        {
            Text = "dotACARS Free - Update";
            // Uses the running executable's own icon. Any failure is swallowed, so a missing icon
            // never stops the dialog from opening.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); } catch { }
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            Width = 560;
            Height = 390;
            BackColor = FreeTheme.Background;
            Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular);

            System.Windows.Forms.Label titleLabel = new System.Windows.Forms.Label();
            // A required update changes both the wording and the colour of the title.
            titleLabel.Text = versionResult.IsUpdateRequired ? "Update required" : "Update available";
            titleLabel.Left = 32;
            titleLabel.Top = 28;
            titleLabel.Width = 480;
            titleLabel.Height = 34;
            titleLabel.ForeColor = versionResult.IsUpdateRequired ? System.Drawing.Color.FromArgb(255, 193, 84) : FreeTheme.Text;
            titleLabel.Font = new System.Drawing.Font("Segoe UI", 17F, System.Drawing.FontStyle.Bold);

            System.Windows.Forms.Label msgLabel = new System.Windows.Forms.Label();
            msgLabel.Text = versionResult.Message;
            msgLabel.Left = 32;
            msgLabel.Top = 72;
            msgLabel.Width = 480;
            msgLabel.Height = 56;
            msgLabel.ForeColor = FreeTheme.MutedText;
            msgLabel.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular);

            System.Windows.Forms.Label versionInfo = new System.Windows.Forms.Label();
            // Safe prints '-' for a blank version, so an empty field from the server still gives a
            // complete line.
            versionInfo.Text =
                "Installed dotACARS Free version: " + Safe(AppConstants.AppVersion) + "\r\n" +
                "Latest version: " + Safe(versionResult.LatestVersion) + "\r\n" +
                "Minimum supported version: " + Safe(versionResult.MinimumVersion);
            versionInfo.Left = 32;
            versionInfo.Top = 142;
            versionInfo.Width = 480;
            versionInfo.Height = 80;
            versionInfo.ForeColor = FreeTheme.Text;
            versionInfo.Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold);

            statusLabel = new System.Windows.Forms.Label();
            statusLabel.Text = "The update will be installed in the current dotACARS Free folder.";
            statusLabel.Left = 32;
            statusLabel.Top = 220;
            statusLabel.Width = 480;
            statusLabel.Height = 24;
            statusLabel.ForeColor = FreeTheme.MutedText;
            statusLabel.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Regular);

            progressBar = new System.Windows.Forms.ProgressBar();
            progressBar.Left = 32;
            progressBar.Top = 247;
            progressBar.Width = 464;
            progressBar.Height = 8;
            progressBar.Minimum = 0;
            progressBar.Maximum = 100;
            progressBar.Value = 0;
            progressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            // Hidden until a download starts. Its values are coarse stage markers (10, 70, 85 or
            // 90, then 100), not byte-level progress.
            progressBar.Visible = false;

            downloadButton = new System.Windows.Forms.Button();
            downloadButton.Text = "DOWNLOAD UPDATE";
            downloadButton.Left = 32;
            downloadButton.Top = 292;
            downloadButton.Width = 160;
            downloadButton.Height = 38;
            downloadButton.BackColor = FreeTheme.Accent;
            downloadButton.ForeColor = System.Drawing.Color.White;
            downloadButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;

            continueButton = new System.Windows.Forms.Button();
            continueButton.Text = "CONTINUE";
            continueButton.Left = 204;
            continueButton.Top = 292;
            continueButton.Width = 140;
            continueButton.Height = 38;
            continueButton.BackColor = System.Drawing.Color.FromArgb(32, 38, 46);
            continueButton.ForeColor = System.Drawing.Color.White;
            continueButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            // When the update is mandatory, Continue is disabled, so the only ways out are
            // downloading or exiting.
            continueButton.Enabled = !versionResult.IsUpdateRequired;

            exitButton = new System.Windows.Forms.Button();
            exitButton.Text = "EXIT";
            exitButton.Left = 356;
            exitButton.Top = 292;
            exitButton.Width = 140;
            exitButton.Height = 38;
            exitButton.BackColor = System.Drawing.Color.FromArgb(32, 38, 46);
            exitButton.ForeColor = System.Drawing.Color.White;
            exitButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;

            downloadButton.FlatAppearance.BorderColor = FreeTheme.Accent;
            continueButton.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(58, 66, 76);
            exitButton.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(58, 66, 76);

            // Greyer colours mark Continue as unavailable when the update is required.
            if (versionResult.IsUpdateRequired)
            {
                continueButton.ForeColor = System.Drawing.Color.FromArgb(126, 134, 144);
                continueButton.BackColor = System.Drawing.Color.FromArgb(26, 31, 37);
            }

            downloadButton.Click += new System.EventHandler(DownloadButton_Click);
            continueButton.Click += new System.EventHandler(ContinueButton_Click);
            exitButton.Click += new System.EventHandler(ExitButton_Click);

            Controls.Add(titleLabel);
            Controls.Add(msgLabel);
            Controls.Add(versionInfo);
            Controls.Add(statusLabel);
            Controls.Add(progressBar);
            Controls.Add(downloadButton);
            Controls.Add(continueButton);
            Controls.Add(exitButton);
        }

        private void DownloadButton_Click(object sender, System.EventArgs e)
        {
            // Without a URL nothing can be fetched, so the handler stops before changing any
            // control.
            if (string.IsNullOrWhiteSpace(versionResult.DownloadUrl))
            {
                System.Windows.Forms.MessageBox.Show("No download URL was provided by the server.", AppConstants.AppName);
                return;
            }

            // Both buttons are disabled so a second click cannot start another download while this
            // one runs on the UI thread.
            downloadButton.Enabled = false;
            continueButton.Enabled = false;
            progressBar.Visible = true;

            try
            {
                string installerPath = DownloadInstaller();
                VerifyChecksumIfAvailable(installerPath);

                statusLabel.Text = "Starting installer in the current dotACARS Free folder...";
                // DoEvents lets the label repaint. The whole sequence runs synchronously, and
                // without it the window would not redraw until the end.
                System.Windows.Forms.Application.DoEvents();

                StartInstallerInCurrentFolder(installerPath);

                statusLabel.Text = "Installing update...";
                progressBar.Value = 100;
                System.Windows.Forms.Application.DoEvents();

                // Application.Exit ends the message loops, then Environment.Exit(0) ends the whole
                // process at once, including any code that would otherwise run after the dialog
                // returns.
                System.Windows.Forms.Application.Exit();
                System.Environment.Exit(0);
            }
            catch (System.Exception ex)
            {
                // A failure in download, checksum or launch lands here. Download is re-enabled for
                // a retry, and Continue comes back only when the update is optional.
                downloadButton.Enabled = true;
                continueButton.Enabled = !versionResult.IsUpdateRequired;
                statusLabel.Text = "Update failed.";
                System.Windows.Forms.MessageBox.Show("Unable to install update:\r\n\r\n" + ex.Message, AppConstants.AppName);
            }
        }

        private string DownloadInstaller()
        {
            // Downloads go under the system temp folder, in a subfolder per LocalIdentity.
            string updateFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dotACARS", "Updates", AppConstants.LocalIdentity);
            System.IO.Directory.CreateDirectory(updateFolder);

            string installerFile = GetInstallerFileName();
            // The version becomes a subfolder after invalid file-name characters are removed. For
            // example, LatestVersion 1.2.3 gives .../Updates/<identity>/1.2.3/.
            string versionFolderName = SafeFileName(versionResult.LatestVersion);

            if (!string.IsNullOrWhiteSpace(versionFolderName))
            {
                updateFolder = System.IO.Path.Combine(updateFolder, versionFolderName);
                System.IO.Directory.CreateDirectory(updateFolder);
            }

            string installerPath = System.IO.Path.Combine(updateFolder, installerFile);

            statusLabel.Text = "Downloading update...";
            progressBar.Value = 10;
            System.Windows.Forms.Application.DoEvents();

            // Sets the process-wide protocol to TLS 1.2 before the request. This also applies to
            // every later ServicePointManager-based connection in the process.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            using (System.Net.WebClient client = new System.Net.WebClient())
            {
                // Identifies the client and its installed version to the download server.
                client.Headers.Add("User-Agent", "dotACARS Free " + AppConstants.AppVersion);
                // Blocks the UI thread until the file is written. A network or HTTP failure throws
                // into the click handler's catch.
                client.DownloadFile(versionResult.DownloadUrl, installerPath);
            }

            progressBar.Value = 70;
            statusLabel.Text = "Download complete.";
            System.Windows.Forms.Application.DoEvents();

            return installerPath;
        }

        private string GetInstallerFileName()
        {
            // The file name is chosen in this order: the server's InstallerFileName, then the last
            // segment of the URL path, then a fixed default.
            if (!string.IsNullOrWhiteSpace(versionResult.InstallerFileName))
            {
                return SafeFileName(versionResult.InstallerFileName);
            }

            try
            {
                // Uri.LocalPath is the path without query or fragment, so a URL whose path ends in
                // /files/setup.exe yields setup.exe. An unparsable URL throws, the exception is
                // swallowed, and the default name is used.
                System.Uri uri = new System.Uri(versionResult.DownloadUrl);
                string fileName = System.IO.Path.GetFileName(uri.LocalPath);

                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    return SafeFileName(fileName);
                }
            }
            catch
            {
            }

            return "dotACARS_Setup.exe";
        }

        private void VerifyChecksumIfAvailable(string installerPath)
        {
            // The checksum is optional. With none supplied, the progress bar moves straight to 85
            // and no comparison is made.
            if (string.IsNullOrWhiteSpace(versionResult.ChecksumSha256))
            {
                progressBar.Value = 85;
                return;
            }

            statusLabel.Text = "Verifying installer...";
            System.Windows.Forms.Application.DoEvents();

            string expected = NormalizeHash(versionResult.ChecksumSha256);
            // Both sides pass through NormalizeHash, so a server value of the form 'HASH
            // setup.exe' in upper case still matches the lowercase hex computed here.
            string actual = NormalizeHash(CalculateSha256(installerPath));

            if (!string.Equals(expected, actual, System.StringComparison.OrdinalIgnoreCase))
            {
                // Throwing here stops the chain before the installer is launched. The click
                // handler then shows both hashes to the user.
                throw new System.InvalidOperationException("Installer checksum mismatch.\r\n\r\nExpected: " + expected + "\r\nActual: " + actual);
            }

            progressBar.Value = 90;
        }

        private string CalculateSha256(string path)
        {
            using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
            using (System.IO.FileStream stream = System.IO.File.OpenRead(path))
            {
                byte[] hash = sha256.ComputeHash(stream);
                System.Text.StringBuilder builder = new System.Text.StringBuilder();

                for (int i = 0; i < hash.Length; i++)
                {
                    // The x2 format gives two lowercase hex digits per byte, so the 32-byte digest
                    // becomes a 64-character string.
                    builder.Append(hash[i].ToString("x2"));
                }

                return builder.ToString();
            }
        }

        private void StartInstallerInCurrentFolder(string installerPath)
        {
            // StartupPath is the folder of the running executable, and it becomes the installer's
            // target directory.
            string appFolder = System.Windows.Forms.Application.StartupPath;

            if (string.IsNullOrWhiteSpace(appFolder) || !System.IO.Directory.Exists(appFolder))
            {
                throw new System.InvalidOperationException("Could not detect the current dotACARS Free install folder.");
            }

            // The folder is wrapped in quotes so a path containing spaces stays one argument.
            string arguments = "/DIR=\"" + appFolder + "\" /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS=no";

            System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
            psi.FileName = installerPath;
            psi.Arguments = arguments;
            // Verbs are honoured only through the shell, so UseShellExecute must be true for runas
            // to request elevation. If the user declines the prompt, Process.Start throws and the
            // click handler reports the error.
            psi.UseShellExecute = true;
            psi.Verb = "runas";

            System.Diagnostics.Process.Start(psi);
        }
        private void ContinueButton_Click(object sender, System.EventArgs e)
        {
            // Ignore tells the caller to carry on with the current version, while Exit returns
            // Cancel instead.
            DialogResult = System.Windows.Forms.DialogResult.Ignore;
            Close();
        }

        private void ExitButton_Click(object sender, System.EventArgs e)
        {
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Display helper that turns a null or blank value into '-'.
        /// </summary>
        private string Safe(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            return "-";
        }

        /// <summary>
        /// Turns server-provided text into a single file-name segment. It trims the text and
        /// deletes every character listed by Path.GetInvalidFileNameChars, which includes directory
        /// separators, so 'setup:v2.exe' becomes 'setupv2.exe'. Null, blank, or text made only of
        /// invalid characters returns the default installer name.
        /// </summary>
        private string SafeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "dotACARS_Setup.exe";
            }

            string result = value.Trim();
            char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();

            for (int i = 0; i < invalidChars.Length; i++)
            {
                result = result.Replace(invalidChars[i].ToString(), "");
            }

            if (string.IsNullOrWhiteSpace(result))
            {
                return "dotACARS_Setup.exe";
            }

            return result;
        }

        /// <summary>
        /// Accepts a bare hash or a 'hash filename' line. Only the text before the first space is
        /// kept, then lowercased, so ' AB12 setup.exe' becomes 'ab12'; blank input gives an empty
        /// string.
        /// </summary>
        private string NormalizeHash(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            value = value.Trim();

            int spaceIndex = value.IndexOf(' ');

            // The value is already trimmed, so a space can never sit at index 0, and > 0 is
            // enough.
            if (spaceIndex > 0)
            {
                value = value.Substring(0, spaceIndex);
            }

            return value.Trim().ToLowerInvariant();
        }
    }
}
