/*
 * Event handlers for the main window's OPC UA connection workflows: manual refresh and reconnect,
 * disconnect, node browsing, status-message display, recording telemetry gaps on disconnect, a
 * one-time auto-connect at startup, and client-certificate export, view and delete. Each handler
 * reads and updates state kept on the owning window: the OPC UA service, the last server URL and
 * auth choice, the auto-reconnect flag and retry timer, and the one-shot flags for the security
 * dialog and startup connect. Handlers that connect or disconnect enable and disable the same set
 * of connection controls. Connect leaves server, auth and save locked and disconnect unlocked, and
 * the tag refresh timer runs only between them.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AlvaTix.CloudClient.Services;

namespace AlvaTix.CloudClient.Forms
{
    public partial class MainWindow : Form
    {
        private sealed partial class ConnectionWorkflows
        {
            /// <summary>
            /// If the service is still connected, only refreshes the check time and shows a timed
            /// status. Otherwise it rebuilds the server URL and auth choice from the combos,
            /// falling back to the last saved pair, and reconnects. On success it loads tags and
            /// puts the controls into the connected state.
            /// </summary>
            internal async void OnRefreshStatusClicked(object sender, EventArgs e)
            {
                // The button is disabled while the handler runs so a second click cannot start an
                // overlapping reconnect during the awaits below.
                refreshBtn.Enabled = false;
                refreshBtn.Text = "Refreshing...";
                try
                {
                    // Check if still connected
                    if (Window._opcuaService.IsConnected)
                    {
                        lastCheckValue.Text = DateTime.Now.ToString("HH:mm:ss");
                        statusValue.Text = "[INFO] Refreshing live data...";
                        statusValue.ForeColor = Color.Blue;

                        // Simulate data refresh
                        await Task.Delay(2000);

                        statusValue.Text = "[OK] Data refreshed";
                        statusValue.ForeColor = Color.Green;
                    }
                    else
                    {
                        // Try to reconnect
                        statusValue.Text = "[WARN] Attempting to reconnect...";
                        statusValue.ForeColor = Color.Orange;
                        lastCheckValue.Text = DateTime.Now.ToString("HH:mm:ss");

                        string reconnectServerUrl = serverCombo.Text;
                        if (reconnectServerUrl.Contains(" ["))
                        {
                            reconnectServerUrl = reconnectServerUrl.Substring(0, reconnectServerUrl.IndexOf(" [")).Trim();
                        }

                        // Index 1 selects certificate auth; OnAutoStartupConnect uses the same
                        // mapping when it restores the saved choice.
                        bool reconnectAuth = authCombo.SelectedIndex == 1;
                        // An empty combo falls back to the last used URL and auth together, so a
                        // URL is never paired with a stale auth choice from the combo.
                        if (string.IsNullOrWhiteSpace(reconnectServerUrl))
                        {
                            reconnectServerUrl = Window._lastServerUrl;
                            reconnectAuth = Window._lastUseCertificate;
                        }

                        if (!string.IsNullOrWhiteSpace(reconnectServerUrl))
                        {
                            // The choice is saved before connecting, so later refreshes and the
                            // startup auto-connect reuse it even if this attempt fails.
                            Window._lastServerUrl = reconnectServerUrl;
                            Window._lastUseCertificate = reconnectAuth;

                            bool reconnected = await Window._opcuaService.ConnectAsync(reconnectServerUrl, reconnectAuth);
                            await Task.Delay(2000);

                            // Both the returned flag and IsConnected must be true after the
                            // two-second wait; a connection that drops in that window counts as a
                            // failed reconnect.
                            if (reconnected && Window._opcuaService.IsConnected)
                            {
                                int tagsLoaded = 0;
                                // A tag discovery failure only logs a warning; tagsLoaded stays 0,
                                // so the reconnect still reports success with the generic message.
                                try
                                {
                                    tagsLoaded = await DiscoverAndApplyTagsAsync(reconnectServerUrl, false);
                                }
                                catch (Exception ex)
                                {
                                    appendStatusLog($"[WARN] Tag discovery failed: {ex.Message}");
                                }
                                statusValue.Text = tagsLoaded > 0
                                    ? $"[OK] Reconnected - {tagsLoaded} tags loaded"
                                    : "[OK] Reconnected successfully!";
                                statusValue.ForeColor = Color.Green;
                                // Mirrors OnDisconnectClicked: while connected, server, auth and
                                // save are locked and only disconnect stays enabled.
                                connectBtn.Enabled = false;
                                disconnectBtn.Enabled = true;
                                serverCombo.Enabled = false;
                                authCombo.Enabled = false;
                                saveBtn.Enabled = false;
                                tagRefreshTimer.Start();
                            }
                            else
                            {
                                statusValue.Text = "[OFF] Reconnection failed (" + reconnectServerUrl + ")";
                                statusValue.ForeColor = Color.Red;
                            }
                        }
                        else
                        {
                            statusValue.Text = "[WARN] No server configured - click Connect first";
                            statusValue.ForeColor = Color.Orange;
                        }
                    }
                }
                finally
                {
                    // The finally block restores the button even if the connect throws. An
                    // exception from the connect still escapes this async void handler.
                    refreshBtn.Enabled = true;
                    refreshBtn.Text = "Refresh Status";
                }
            }

            /// <summary>
            /// Auto-reconnect is switched off and its timer stopped before disconnecting, so the
            /// retry loop does not reconnect right after a user-requested disconnect. The controls
            /// then return to the state OnRefreshStatusClicked locks after a reconnect.
            /// </summary>
            internal void OnDisconnectClicked(object sender, EventArgs e)
            {
                Window._autoReconnectEnabled = false;  // Stop auto-retry on manual disconnect
                Window._autoRetryTimer.Stop();
                tagRefreshTimer.Stop();
                Window._opcuaService.Disconnect();
                statusValue.Text = "⚪ Disconnected";
                statusValue.ForeColor = Color.Gray;
                connectBtn.Enabled = true;
                disconnectBtn.Enabled = false;
                serverCombo.Enabled = true;
                authCombo.Enabled = true;
                saveBtn.Enabled = true;
                Window.UpdateOPCStatus(false);
            }

            /// <summary>
            /// Browses the Objects folder and shows the results in a modal list from which a node
            /// ID can be copied. The Browse button is restored in the finally block on every path,
            /// including the empty-result return.
            /// </summary>
            internal async void OnBrowseNodesClicked(object sender, EventArgs e)
            {
                if (!Window._opcuaService.IsConnected)
                {
                    MessageBox.Show("Not connected - click Connect first", "Browse Nodes", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                browseBtn.Enabled = false;
                browseBtn.Text = "Browsing...";
                statusValue.Text = "[INFO] Discovering available nodes...";
                statusValue.ForeColor = Color.Blue;

                try
                {
                    var nodes = await Window._opcuaService.BrowseNodesAsync(OpcUaService.ObjectsFolder);

                    if (nodes.Count == 0)
                    {
                        MessageBox.Show("No nodes found on server", "Browse Nodes", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        statusValue.Text = "[OFF] No nodes discovered";
                        statusValue.ForeColor = Color.Red;
                        return;
                    }

                    // Show discovered nodes in a dialog
                    using Form dialogForm = new Form
                    {
                        Text = "Available OPC UA Nodes",
                        Width = 600,
                        Height = 400,
                        StartPosition = FormStartPosition.CenterParent,
                        ShowIcon = false
                    };

                    var listView = new ListView
                    {
                        Dock = DockStyle.Fill,
                        View = View.Details,
                        FullRowSelect = true,
                        MultiSelect = false
                    };

                    listView.Columns.Add("Node ID", 300);
                    listView.Columns.Add("Display Name", 250);

                    // Entries are expected as "NodeId|DisplayName". Sorting is by the whole
                    // string, so by node ID text first. For example "ns=2;s=Tank1|Tank 1" gives
                    // the columns "ns=2;s=Tank1" and "Tank 1". Entries without exactly one '|' are
                    // skipped.
                    foreach (var node in nodes.OrderBy(n => n))
                    {
                        var parts = node.Split('|');
                        if (parts.Length == 2)
                        {
                            var item = new ListViewItem(parts[0].Trim());
                            item.SubItems.Add(parts[1].Trim());
                            listView.Items.Add(item);
                        }
                    }

                    var copyBtn = new Button
                    {
                        Text = "Copy Selected Node ID",
                        Dock = DockStyle.Bottom,
                        Height = 40
                    };

                    // Does nothing when no row is selected; otherwise copies the first column, the
                    // node ID, to the clipboard.
                    copyBtn.Click += (s2, e2) =>
                    {
                        if (listView.SelectedItems.Count > 0)
                        {
                            string nodeId = listView.SelectedItems[0].Text;
                            Clipboard.SetText(nodeId);
                            MessageBox.Show($"Copied: {nodeId}", "Node ID Copied", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    };

                    // The list is added before the button. WinForms docks in reverse z-order, so
                    // the bottom-docked button is laid out first and the Fill list takes the
                    // remaining space.
                    dialogForm.Controls.Add(listView);
                    dialogForm.Controls.Add(copyBtn);
                    // ShowDialog blocks until the user closes the list, so the completion status
                    // below appears only afterward; the using declaration disposes the dialog when
                    // the try block ends.
                    dialogForm.ShowDialog();

                    statusValue.Text = "[OK] Node discovery complete";
                    statusValue.ForeColor = Color.Green;
                }
                catch (Exception ex)
                {
                    statusValue.Text = $"[OFF] Error: {ex.Message}";
                    statusValue.ForeColor = Color.Red;
                }
                finally
                {
                    browseBtn.Enabled = true;
                    browseBtn.Text = "Browse Nodes";
                }
            }

            /// <summary>
            /// Shows a service status message, logs it, picks a colour and may stop auto-reconnect.
            /// The work is marshalled to the UI thread because the message may arrive from another
            /// thread. The disposed check avoids touching a closed window.
            /// </summary>
            internal void OnStatusMessage(object sender, string message)
            {
                if (Window.IsDisposed || statusValue.IsDisposed)
                    return;

                Action update = () =>
                {
                    statusValue.Text = message;
                    appendStatusLog(message);

                    // Always stop reconnect loop for security-mode mismatches,
                    // even if the same message is repeated and not treated as "changed".
                    if (message.IndexOf("SecurityMode=None endpoint", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        message.IndexOf("Secure channel verification failed", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Window._autoReconnectEnabled = false;
                        Window._autoRetryTimer.Stop();

                        // The security-fix dialog is shown once per failure run; the flag is
                        // cleared only when a success message arrives below.
                        if (!Window._securityFixDialogShown)
                        {
                            Window._securityFixDialogShown = true;
                            Window.ShowSecurityFixStepsDialog();
                        }
                    }

                    // Because this check runs after the security check, the same message can stop
                    // auto-retry and still turn green if it also contains "Connected". The
                    // case-insensitive match also hits "Reconnected", which is treated as success
                    // too; "Disconnected" and "not connected" are not.
                    if (message.Contains("[OK]") ||
                        (message.IndexOf("Connected", StringComparison.OrdinalIgnoreCase) >= 0 &&
                         message.IndexOf("Disconnected", StringComparison.OrdinalIgnoreCase) < 0 &&
                         message.IndexOf("not connected", StringComparison.OrdinalIgnoreCase) < 0))
                    {
                        // A success message also marks OPC status as connected with the current
                        // time and re-arms the security-fix dialog.
                        statusValue.ForeColor = Color.Green;
                        Window.UpdateOPCStatus(true, DateTime.Now);
                        Window._securityFixDialogShown = false;
                    }
                    else if (message.IndexOf("Connecting", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             message.IndexOf("Attempting", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // "Reconnecting" and "Attempting to reconnect" land here because the match
                        // is case-insensitive and substring-based.
                        statusValue.ForeColor = Color.Orange;
                    }
                    else
                    {
                        // Everything else is treated as a failure, e.g. "[OFF] Reconnection
                        // failed" contains neither "Connected" nor "Connecting" and turns red.
                        statusValue.ForeColor = Color.Red;
                    }
                };

                // BeginInvoke posts the update without waiting, so the calling thread is not
                // blocked on the UI.
                if (statusValue.InvokeRequired)
                    statusValue.BeginInvoke(update);
                else
                    update();
            }

            /// <summary>
            /// Records a gap start at the disconnect time for each managed tag that has cloud,
            /// report or alarm output enabled; null entries are skipped. Tags are processed one at
            /// a time. Because the catch wraps the whole loop, one failing tag ends the loop and
            /// later tags get no gap record.
            /// </summary>
            internal async void RecordGapsOnDisconnect(object sender, DateTime disconnectTime)
            {
                try
                {
                    if (Window._managedTagConfigs != null)
                    {
                        var bufferableTags = Window._managedTagConfigs
                            .Where(t => t != null && (t.CloudEnabled || t.ReportEnabled || t.AlarmEnabled))
                            .ToList();

                        foreach (var tag in bufferableTags)
                        {
                            await Window._telemetryBufferService.RecordGapStartAsync(tag.NodeId, tag.DisplayName, disconnectTime);
                        }
                    }
                }
                catch
                {
                    // Silently ignore buffer errors
                }
            }

            /// <summary>
            /// Runs the startup auto-connect at most once. The flag is set before the first await,
            /// so a second trigger returns at the guard even while the first is still waiting.
            /// </summary>
            internal async void OnAutoStartupConnect(object sender, EventArgs e)
            {
                if (Window._autoStartupConnectAttempted)
                    return;

                Window._autoStartupConnectAttempted = true;

                if (string.IsNullOrWhiteSpace(Window._lastServerUrl))
                {
                    appendStatusLog("[INFO] No saved OPC UA server found for auto-connect.");
                    return;
                }

                // A combo already holding the URL plus a suffix is kept as is; the substring check
                // is case-insensitive.
                if (!serverCombo.Text.Contains(Window._lastServerUrl, StringComparison.OrdinalIgnoreCase))
                {
                    serverCombo.Text = Window._lastServerUrl;
                }

                // The certificate's presence is checked at the path under the roaming
                // ApplicationData folder, AlvaTix\Certificates\AlvaTixClient.pfx.
                bool certExists = File.Exists(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "AlvaTix",
                    "Certificates",
                    "AlvaTixClient.pfx"));

                // A saved certificate choice with no certificate file falls back to Anonymous
                // (index 0) rather than attempting a connection that needs the file.
                if (Window._lastUseCertificate && !certExists)
                {
                    authCombo.SelectedIndex = 0;
                    appendStatusLog("[WARN] Saved auth was Certificate, but certificate not found. Falling back to Anonymous for auto-connect.");
                }
                else
                {
                    authCombo.SelectedIndex = Window._lastUseCertificate ? 1 : 0;
                }

                statusValue.Text = "Auto-connecting to saved OPC UA server...";
                statusValue.ForeColor = Color.Orange;
                // After a short pause the Connect button is clicked in code, so the normal connect
                // handlers run with the combos set above.
                await Task.Delay(600);
                connectBtn.PerformClick();
            }

            internal void OnGenerateCertificate()
            {
                Window.GenerateClientCertificate();
            }

            /// <summary>
            /// Saves the client certificate as a .der file at a chosen path, shows server-side
            /// import steps, and can open Explorer with the file selected. Cancelling the dialog
            /// does nothing; any error is shown in a message box.
            /// </summary>
            internal void OnExportCertificateClicked(object sender, EventArgs e)
            {
                try
                {
                    SaveFileDialog saveDialog = new SaveFileDialog
                    {
                        Filter = "Certificate Files (*.der)|*.der|All Files (*.*)|*.*",
                        FileName = "AlvaTixClient.der",
                        Title = "Export Client Certificate"
                    };

                    if (saveDialog.ShowDialog() == DialogResult.OK)
                    {
                        Window.ExportClientCertificate(saveDialog.FileName);
                        MessageBox.Show(
                            $"Certificate exported successfully to:\n{saveDialog.FileName}\n\n" +
                            $"Now add this certificate to your OPC UA server:\n" +
                            $"1. Open 'OPC UA Configuration Manager'\n" +
                            $"2. Select 'Trusted Clients' tab\n" +
                            $"3. Click 'Import...'\n" +
                            $"4. Select the exported .der file\n" +
                            $"5. Restart OPC UA server",
                            "Certificate Exported",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information
                        );

                        if (MessageBox.Show("Open folder location?", "Export Complete", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            // Explorer's /select switch opens the containing folder with the
                            // exported file highlighted; the path is quoted so spaces survive.
                            Process.Start("explorer.exe", $"/select,\"{saveDialog.FileName}\"");
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error exporting certificate:\n\n{ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            internal void OnViewCertificateClicked(object sender, EventArgs e)
            {
                try
                {
                    Window.ViewCertificateDetails();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error viewing certificate:\n\n{ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            /// <summary>
            /// After confirmation deletes the certificate file and resets the certificate labels.
            /// If the file is already gone, nothing changes and no message appears.
            /// </summary>
            internal void OnDeleteCertificateClicked(object sender, EventArgs e)
            {
                if (MessageBox.Show(
                    "Are you sure you want to delete the client certificate?\n\n" +
                    "You will need to generate a new one for secure connections.",
                    "Delete Certificate",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    try
                    {
                        if (File.Exists(certPath))
                        {
                            File.Delete(certPath);
                            certStatusValue.Text = "Not Generated";
                            certStatusValue.ForeColor = Color.Orange;
                            certThumbprintValue.Text = "-";
                            certExpiryValue.Text = "-";
                            MessageBox.Show("Certificate deleted successfully.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error deleting certificate:\n\n{ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }
    }
}
