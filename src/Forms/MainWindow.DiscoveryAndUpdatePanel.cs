/*
 * Connects the window to an OPC UA server, builds its tag inventory, runs elevated service
 * commands and drives the client update panel. OnConnectClick checks for a client certificate when
 * certificate auth is chosen, then connects. On success it awaits DiscoverAndApplyTagsAsync before
 * starting the tag refresh timer; on failure it arms the auto-retry timer instead. Discovery saves
 * a deduplicated inventory, optionally syncs with the cloud, and subscribes only to the configured
 * monitored tags. StatusUpdater maps status text to colors and stops auto-retry on
 * security-endpoint errors, while UpdatePanel keeps its labels and buttons in step with the update
 * service's stored settings and the last check result of this session.
 */
using AlvaTix.CloudClient.Services;

namespace AlvaTix.CloudClient.Forms;

public partial class MainWindow : Form
{
    private sealed partial class ConnectionWorkflows
    {
        /// <summary>
        /// Returns the number of deduplicated inventory tags, not the number monitored. It returns
        /// 0 without touching anything when the URL is blank or the service is not connected.
        /// updateStatus only controls whether the status label is rewritten; the log line is
        /// appended whenever the guard is passed.
        /// </summary>
        internal async Task<int> DiscoverAndApplyTagsAsync(string serverUrl, bool updateStatus)
        {
            if (string.IsNullOrWhiteSpace(serverUrl) || !Window._opcuaService.IsConnected)
            {
                return 0;
            }

            var discoveredFullPaths = await Window._opcuaService.AutoDiscoverAndSaveTagsAsync(serverUrl);
            var savedTags = Window._opcuaService.LoadSavedTags(serverUrl);
            // Freshly discovered paths win. Saved tags are used only when discovery returns none,
            // so a server that reports nothing now still keeps the inventory saved earlier.
            var knownNodes = discoveredFullPaths.Count > 0
                ? discoveredFullPaths
                : savedTags;

            // Drops blank paths and groups the rest case-insensitively after trimming. Each path
            // takes the first non-blank display name in its group, trimmed, or else the path
            // itself. Example: ("Line1/Temp", "") and (" line1/temp ", "Temp ") become one entry
            // ("Line1/Temp", "Temp").
            var inventoryNodes = knownNodes
                .Where(t => !string.IsNullOrWhiteSpace(t.fullPath))
                .GroupBy(t => t.fullPath.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    var displayName = g.Select(x => x.displayName).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name));
                    return (fullPath: g.Key, displayName: string.IsNullOrWhiteSpace(displayName) ? g.Key : displayName!.Trim());
                })
                .ToList();
            // The deduplicated inventory is saved for this server before the cloud sync runs.
            Window._opcuaService.SaveDiscoveredTags(inventoryNodes, serverUrl);

            var cloudPublishedCount = 0;
            var appliedCount = 0;
            // Cloud sync runs only when a cloud service exists and is registered. Otherwise both
            // counts stay 0, and the log line reports those zeros.
            if (Window._cloudService is not null && Window._cloudService.IsRegistered)
            {
                // Bidirectional sync: publish the local node list and consume cloud-managed tags.
                (cloudPublishedCount, appliedCount) = await Window._cloudService.SyncManagedTagsBidirectionalAsync(Window._opcuaService, serverUrl);
            }

            // Apply cloud-managed monitoring selection.
            var monitoredTags = Window._opcuaService.LoadConfiguredMonitoredTags(serverUrl)
                .Where(t => !string.IsNullOrWhiteSpace(t.fullPath))
                .GroupBy(t => t.fullPath.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    // Same dedupe rule as the inventory, applied to the configured monitored tags
                    // that are read after the cloud sync.
                    var displayName = g.Select(x => x.displayName).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name));
                    return (fullPath: g.Key, displayName: string.IsNullOrWhiteSpace(displayName) ? g.Key : displayName!.Trim());
                })
                .ToList();

            // The monitored list comes only from the configured tags, never from the inventory. An
            // empty configuration therefore subscribes to nothing, even when discovery found many
            // tags.
            IReadOnlyList<(string fullPath, string displayName)> tagsToApply = monitoredTags;

            // Called even when the list is empty, which replaces any earlier monitored set with
            // none.
            Window._opcuaService.SetMonitoredTags(tagsToApply);

            // Runs after the new monitored set is in place, so handlers see the updated selection.
            Window.OnTagDiscoveryCompleted(serverUrl);

            if (tagsToApply.Count > 0)
            {
                appendStatusLog($"Discovery saved {inventoryNodes.Count} tag(s) locally; cloud published {cloudPublishedCount} tag(s) and applied {appliedCount} managed tag(s); monitoring {tagsToApply.Count} configured business tag(s).");
            }
            else
            {
                appendStatusLog($"Discovery saved {inventoryNodes.Count} tag(s) locally; cloud sync applied {appliedCount} managed tag(s). No business tags are selected yet, so the client will not subscribe or send any tag until you enable it in Tag Manager.");
            }

            if (updateStatus)
            {
                if (tagsToApply.Count > 0)
                {
                        // Example: 120 inventory tags with 5 configured gives "120 Total
                        // Discovered Tags (5 Active in Tag Manager)" in green.
                        statusValue.Text = $"[OK] Connected: {inventoryNodes.Count} Total Discovered Tags ({tagsToApply.Count} Active in Tag Manager)";
                        statusValue.ForeColor = Color.Green;
                }
                else
                {
                        statusValue.Text = $"[INFO] Connected: {inventoryNodes.Count} Total Discovered Tags (0 Active - select in Tag Manager)";
                        statusValue.ForeColor = Color.DarkOrange;
                }
            }

            // Callers get 0 both from the early guard and from a discovery that leaves nothing
            // usable.
            return inventoryNodes.Count;
        }

        /// <summary>
        /// async void event handler. The button is disabled first so a second click cannot start
        /// another connect while this one awaits. Each path that ends without connecting enables it
        /// again.
        /// </summary>
        internal async void OnConnectClick(object? sender, EventArgs e)
        {
            connectBtn.Enabled = false;
            // Cleared so the security-fix dialog in StatusUpdater can appear again for this
            // attempt.
            Window._securityFixDialogShown = false;
            var serverUrl = serverCombo.Text;
            // Strip a trailing " [...]" suffix from the displayed server entry
            if (serverUrl.Contains(" ["))
                serverUrl = serverUrl.Substring(0, serverUrl.IndexOf(" [")).Trim();
            // Index 1 means certificate auth. Any other index, including -1 when nothing is
            // selected, connects anonymously.
            var useCertificate = authCombo.SelectedIndex == 1;

            // Check certificate before connecting
            if (useCertificate)
            {
                // The certificate is looked up under roaming AppData in AlvaTix\Certificates. Only
                // the file's existence is checked here.
                var appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlvaTix", "Certificates");
                var certPfxPath = Path.Combine(appDataPath, "AlvaTixClient.pfx");
                
                if (!File.Exists(certPfxPath))
                {
                    var result = MessageBox.Show(
                        "Client certificate not found!\n\nWould you like to generate a certificate now?",
                        "Certificate Required",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning);
                    
                    // Both answers abort the connect. Yes only adds a pointer to certificate
                    // management.
                    if (result == DialogResult.Yes)
                    {
                        MessageBox.Show("Please use the Certificate Management section below to generate a certificate first.", "Generate Certificate", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    connectBtn.Enabled = true;
                    return;
                }
            }

            var connected = await Window._opcuaService.ConnectAsync(serverUrl, useCertificate);
            if (connected)
            {
                statusValue.Text = useCertificate ? "[OK] Connected (Certificate)" : "[OK] Connected (Anonymous)";
                statusValue.ForeColor = Color.Green;
                lastCheckValue.Text = DateTime.Now.ToString("HH:mm:ss");
                Window.UpdateOPCStatus(true, DateTime.Now);

                // Store successful connection settings for auto-retry
                Window._lastServerUrl = serverUrl;
                Window._lastUseCertificate = useCertificate;
                // Persists the combo text as shown, suffix included, while _lastServerUrl holds
                // the stripped URL used for retries.
                Window.SaveConnectionSettings(serverCombo.Text, useCertificate, Window._autoRetryIntervalMs);
                // A successful connect resets the retry count, turns auto-reconnect on for later
                // drops and stops any pending retry.
                Window._autoRetryAttempts = 0;
                Window._autoReconnectEnabled = true;
                Window._autoRetryTimer.Stop();

                // Automatically refresh the latest tag inventory before the tag refresh starts.
                statusValue.Text = "Discovering tags...";
                // Discovery is awaited before the tag refresh timer starts, so the first refresh
                // runs against the newly applied monitored tags. A failed discovery leaves the
                // session up and is reported in the status.
                try
                {
                    await DiscoverAndApplyTagsAsync(serverUrl, true);
                }
                catch (Exception ex)
                {
                    statusValue.Text = $"[WARN] Tag discovery failed: {ex.Message}";
                    statusValue.ForeColor = Color.DarkOrange;
                    appendStatusLog(statusValue.Text);
                }
                // Starts whether discovery succeeded or failed, because the session itself is up
                // either way.
                tagRefreshTimer.Start();

                // Connection inputs stay locked until a disconnect re-enables them.
                connectBtn.Enabled = false;
                disconnectBtn.Enabled = true;
                serverCombo.Enabled = false;
                authCombo.Enabled = false;
                saveBtn.Enabled = false;
            }
            else
            {
                // The failure path keeps the same retry state as success but starts the retry
                // timer. Connect also stays enabled for a manual retry.
                statusValue.Text = "[OFF] Connection failed - Auto-retry enabled";
                statusValue.ForeColor = Color.Red;
                connectBtn.Enabled = true;
                
                // Store failed connection settings for auto-retry
                Window._lastServerUrl = serverUrl;
                Window._lastUseCertificate = useCertificate;
                Window._autoRetryAttempts = 0;
                Window._autoReconnectEnabled = true;
                Window._autoRetryTimer.Start();
            }
        }

        /// <summary>
        /// Runs the service control command elevated and off the UI thread, then calls onDone on the UI thread.
        /// </summary>
        internal async Task RunServiceControlAsync(string serviceCmd, Action? onDone)
        {
            // The runner carries the command and callback from the background task to the
            // UI-thread callback.
            var runner = new ElevatedCommandRunner
            {
                serviceCmd = serviceCmd,
                onDone = onDone
            };
            // RunElevated swallows every exception, so this await finishes normally even when
            // elevation is refused or the start fails.
            await Task.Run(runner.RunElevated);

            // Back on UI thread
            if (Window.IsHandleCreated && !Window.IsDisposed)
            {
                // Queues onDone on the UI thread. If the window handle is gone or the window is
                // disposed, onDone is never called.
                Window.BeginInvoke(new Action(runner.InvokeDone));
            }
        }
    }

    /// <summary>
    /// message and owner must be set before UpdateStatus runs, and it writes to controls, so it has
    /// to run on the UI thread.
    /// </summary>
    private sealed class StatusUpdater
    {
        public string message = string.Empty;
        public ConnectionWorkflows owner = null!;

        internal void UpdateStatus()
        {
            owner.statusValue.Text = message;
            owner.appendStatusLog(message);

            // Either phrase marks a server security setup problem. Retrying cannot help, so
            // auto-reconnect is turned off and its timer stopped. The dialog shows once until the
            // flag is cleared by a green status or by a new connect click.
            if (message.IndexOf("does not expose SecurityMode=None endpoint", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("Secure channel verification failed", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                owner.Window._autoReconnectEnabled = false;
                owner.Window._autoRetryTimer.Stop();

                if (!owner.Window._securityFixDialogShown)
                {
                    owner.Window._securityFixDialogShown = true;
                    owner.Window.ShowSecurityFixStepsDialog();
                }
            }

            // Color follows keyword order: any text containing "Connected" turns green, including
            // longer messages that also hold an error, so status wording must keep that word out
            // of failure messages. "Disconnected" and "not connected" do not count as connected.
            if (message.Contains("[OK]") ||
                (message.IndexOf("Connected", StringComparison.OrdinalIgnoreCase) >= 0 &&
                 message.IndexOf("Disconnected", StringComparison.OrdinalIgnoreCase) < 0 &&
                 message.IndexOf("not connected", StringComparison.OrdinalIgnoreCase) < 0))
            {
                owner.statusValue.ForeColor = Color.Green;
                owner.Window.UpdateOPCStatus(true, DateTime.Now);
                // A green status clears the flag so a later security error can show the dialog
                // again.
                owner.Window._securityFixDialogShown = false;
            }
            else if (message.IndexOf("Connecting", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     message.IndexOf("Attempting", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Checked only after the connected test fails. Example: "Attempting reconnect"
                // turns orange, while any other text, including an empty message, falls through to
                // red.
                owner.statusValue.ForeColor = Color.Orange;
            }
            else
            {
                owner.statusValue.ForeColor = Color.Red;
            }
        }
    }

    /// <summary>
    /// Runs a command through PowerShell with the "runas" verb, which needs UseShellExecute, so
    /// Windows shows a UAC prompt.
    /// </summary>
    private sealed class ElevatedCommandRunner
    {
        public string serviceCmd = string.Empty;
        public Action? onDone;

        internal void RunElevated()
        {
            // A declined UAC prompt surfaces as Win32Exception 1223. That and every other failure
            // are swallowed, so callers cannot tell whether the command ran.
            try
            {
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-NoProfile -ExecutionPolicy Bypass -Command \"{serviceCmd}\"",
                    Verb = "runas",
                    UseShellExecute = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                };

                using var process = System.Diagnostics.Process.Start(startInfo);
                // Waits up to 35 seconds and then returns whether or not the process has exited.
                // Disposing the Process object does not stop it.
                process?.WaitForExit(35000);
            }
            catch (System.ComponentModel.Win32Exception win32Ex) when (win32Ex.NativeErrorCode == 1223)
            {
                // Elevation denied
            }
            catch
            {
            }
        }

        internal void InvokeDone()
        {
            // Called through BeginInvoke from RunServiceControlAsync, so onDone runs on the UI
            // thread; a null callback does nothing.
            onDone?.Invoke();
        }
    }

    /// <summary>
    /// Fields are wired by the owner before any handler runs. The handlers go through the
    /// refreshState and runCheckAsync delegates rather than calling RefreshView and RunUpdateCheck
    /// directly, so whatever the owner supplies is what runs.
    /// </summary>
    private sealed class UpdatePanel
    {
        public Label currentVersionValue = null!;
        public Label latestVersionValue = null!;
        public Label lastCheckValue = null!;
        public Label statusValue = null!;
        public TextBox notesBox = null!;
        public AlvaTix.CloudClient.Services.ClientUpdateCheckInfo? lastResult;
        public Button downloadBtn = null!;
        public Button installBtn = null!;
        public Button checkBtn = null!;
        public ComboBox channelCombo = null!;
        public MainWindow owner = null!;
        public Action refreshState = null!;
        public Func<bool, Task<AlvaTix.CloudClient.Services.ClientUpdateCheckInfo>> runCheckAsync = null!;

        internal void RefreshView()
        {
            // Most labels come from the stored settings snapshot, but a result from this session
            // in lastResult takes precedence for the notes and the download button.
            var settings = AlvaTix.CloudClient.Services.UpdateService.GetSettingsSnapshot();

            currentVersionValue.Text = AlvaTix.CloudClient.Services.UpdateService.GetAppVersion();
            latestVersionValue.Text = string.IsNullOrWhiteSpace(settings.LastKnownVersion)
                ? "No release information yet"
                : settings.LastKnownVersion;
            lastCheckValue.Text = settings.LastCheckUtc.HasValue
                ? settings.LastCheckUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")
                : "Never";
            statusValue.Text = settings.LastStatus ?? "Idle";
            notesBox.Text = lastResult?.ReleaseNotes ?? settings.LastCheckResult?.ReleaseNotes ?? "No release notes available.";
            // Enabled when the chosen result is available or mandatory. Example: with no
            // lastResult and a stored result of UpdateAvailable=false and Mandatory=true, Download
            // is enabled.
            downloadBtn.Enabled = (lastResult != null ? lastResult.UpdateAvailable : settings.LastCheckResult?.UpdateAvailable == true)
                || (lastResult != null ? lastResult.Mandatory : settings.LastCheckResult?.Mandatory == true);
            // Install is enabled only when a recorded installer path exists on disk, so a deleted
            // file disables it.
            installBtn.Enabled = !string.IsNullOrWhiteSpace(settings.DownloadedInstallerPath) && File.Exists(settings.DownloadedInstallerPath);
        }

        internal async Task<AlvaTix.CloudClient.Services.ClientUpdateCheckInfo> RunUpdateCheck(bool force)
        {
            // The label tells a forced check from a refresh. The finally block restores the button
            // even when the check throws, and the exception still reaches the caller.
            checkBtn.Enabled = false;
            checkBtn.Text = force ? "Checking..." : "Refreshing...";

            try
            {
                // The combo's channel is applied before every check; with no selection, null is
                // passed.
                AlvaTix.CloudClient.Services.UpdateService.SetReleaseChannel(channelCombo.SelectedItem?.ToString());
                var result = await AlvaTix.CloudClient.Services.UpdateService.CheckForUpdatesAsync(
                    owner._cloudService?.CloudBaseUrl,
                    owner._cloudService?.ClientId,
                    owner._cloudService?.AgentId,
                    force);

                // lastResult changes only when the check succeeds; a failed check keeps the
                // previous result.
                lastResult = result;
                refreshState();
                return result;
            }
            finally
            {
                checkBtn.Enabled = true;
                checkBtn.Text = "Check for Updates";
            }
        }

        internal void OnChannelChanged(object? s, EventArgs e)
        {
            // Saves the channel and redraws without checking. lastResult stays from the previous
            // channel until the next check.
            AlvaTix.CloudClient.Services.UpdateService.SetReleaseChannel(channelCombo.SelectedItem?.ToString());
            refreshState();
        }

        /// <summary>
        /// async void handler: a failed check refreshes the view and shows a warning instead of
        /// throwing. Mandatory is tested first, so a mandatory result always shows the mandatory
        /// message even if UpdateAvailable is also set.
        /// </summary>
        internal async void OnCheckClicked(object? s, EventArgs e)
        {
            AlvaTix.CloudClient.Services.ClientUpdateCheckInfo result;
            try
            {
                result = await runCheckAsync(true);
            }
            catch (Exception ex)
            {
                refreshState();
                MessageBox.Show("Update check failed: " + ex.Message, "Update Check Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (result.Mandatory)
            {
                MessageBox.Show($"Mandatory update {result.LatestVersion} is required.", "Mandatory Update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else if (result.UpdateAvailable)
            {
                MessageBox.Show($"Update {result.LatestVersion} is available on the {result.Channel} channel.", "Update Available", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("This client is already on the latest approved version.", "Up To Date", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        internal async void OnDownloadClicked(object? s, EventArgs e)
        {
            // Disabled for the duration. The finally block calls refreshState to work out Enabled
            // again rather than simply turning it back on.
            downloadBtn.Enabled = false;
            downloadBtn.Text = "Downloading...";

            try
            {
                // Reuses the session's last result without rechecking. A forced check runs only
                // when no check has succeeded yet.
                var result = lastResult ?? await runCheckAsync(true);
                if (!result.UpdateAvailable && !result.Mandatory)
                {
                    MessageBox.Show("No newer approved update is available right now.", "No Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Returning from inside try still runs the finally block, which restores the
                    // button.
                    return;
                }

                var installerPath = await AlvaTix.CloudClient.Services.UpdateService.DownloadUpdateAsync(result);
                lastResult = result;
                refreshState();
                MessageBox.Show("Update downloaded and verified successfully." + Environment.NewLine + Environment.NewLine + installerPath, "Download Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to download update: " + ex.Message, "Download Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                downloadBtn.Text = "Download Update";
                refreshState();
            }
        }

        internal async void OnInstallClicked(object? s, EventArgs e)
        {
            try
            {
                var snapshot = AlvaTix.CloudClient.Services.UpdateService.GetSettingsSnapshot();
                // Falls back from the session result to the stored result, and finally to a forced
                // check.
                var result = lastResult ?? snapshot.LastCheckResult ?? await runCheckAsync(true);
                if (result == null)
                {
                    MessageBox.Show("No update details are available to install.", "Install Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var installerPath = snapshot.DownloadedInstallerPath;
                // With no usable installer on disk, it downloads first. This happens before the
                // confirmation, so answering No still leaves the download done.
                if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
                {
                    installerPath = await AlvaTix.CloudClient.Services.UpdateService.DownloadUpdateAsync(result);
                }

                var confirm = MessageBox.Show(
                    result.Mandatory
                        ? $"Mandatory update {result.LatestVersion} will now close the client and start Windows Installer silently. Continue?"
                        : $"This will close the client and start installer {result.LatestVersion}. Continue?",
                    "Install Update",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                if (confirm != DialogResult.Yes)
                {
                    return;
                }

                // Reached only after Yes. Any exception from the download or the upgrade call
                // lands in the error box below.
                AlvaTix.CloudClient.Services.UpdateService.ExecuteSafeUpgradeSequence(result, installerPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to install update: " + ex.Message, "Install Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    private sealed partial class NavigationHandlers
    {
        /// <summary>
        /// Set by the owner before the handlers are attached; the status labels are the strip items
        /// these handlers can update.
        /// </summary>
        public MainWindow owner = null!;
        public ToolStripStatusLabel opcStatusLabel = null!;
        public ToolStripStatusLabel internetStatusLabel = null!;
        public ToolStripStatusLabel backendStatusLabel = null!;
        public ToolStripStatusLabel lastCheckLabel = null!;
        public Func<bool> internetCheck = null!;

        /// <summary>
        /// Ignores its arguments. It hides the advanced config panel, shows the operator dashboard
        /// and brings it to the front.
        /// </summary>
        internal void ShowDashboard(object? s, EventArgs e)
        {
            owner._advancedConfigPanel.Visible = false;
            owner._operatorDashboardPanel.Visible = true;
            owner._operatorDashboardPanel.BringToFront();
        }

        internal bool HasInternet()
        {
            // Returns whatever the owner's connection check reports.
            return owner.CheckInternetConnection();
        }
    }
}
