/*
 * Builds the main window in code: grouped settings controls inside a scrolling advanced page, a
 * tag dashboard, navigation buttons and a status strip. The controls are then handed to
 * ConnectionWorkflows, UpdatePanel and NavigationHandlers, which reach back into the window
 * through their owner fields. OpcUaService events can arrive off the UI thread, so the loss and
 * reconnect events are marshalled with RunOnWindow. Three timers drive the page: the tag refresh
 * redraws the dashboard each second, the connection check runs every ten seconds, and the
 * auto-retry timer reconnects after a lost session. Connection settings and the client certificate
 * are files under the roaming application-data folder.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using AlvaTix.CloudClient.Models;
using AlvaTix.CloudClient.Services;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace AlvaTix.CloudClient.Forms;

/// <summary>
/// The window's main part: its fields, layout and wiring, the saved connection settings, the status
/// strip and the client certificate.
/// </summary>
public partial class MainWindow : Form
{
    /// <summary>
    /// Protects the private key in the pfx. Every load and the save here use this value, and
    /// OpcUaService.OpenSession opens the same file with an equal literal. Changing it in one place
    /// alone leaves a pfx written with the other unreadable.
    /// </summary>
    private const string CertificatePassword = "CERTIFICATE_PASSWORD_PLACEHOLDER";

    private readonly OpcUaService _opcuaService = new();
    private readonly CloudService? _cloudService = new();
    private readonly TelemetryBufferService _telemetryBufferService = new();
    /// <summary>
    /// These three helpers are assigned once in the constructor and hold references to controls
    /// created there.
    /// </summary>
    private readonly ConnectionWorkflows _workflows;
    private readonly UpdatePanel _updatePanel;
    private readonly NavigationHandlers _navigation;
    private string _lastServerUrl;
    private bool _lastUseCertificate;
    private bool _autoReconnectEnabled;
    private readonly System.Windows.Forms.Timer _autoRetryTimer = new();
    private int _autoRetryAttempts;
    /// <summary>
    /// Milliseconds between auto-retry ticks, taken from the saved settings (default 10000). It is
    /// applied to _autoRetryTimer in the constructor and written back by Save.
    /// </summary>
    private int _autoRetryIntervalMs;
    private bool _securityFixDialogShown;
    private bool _autoStartupConnectAttempted;
    private List<OpcUaTagConfigRecord> _managedTagConfigs = new();
    private readonly FlowLayoutPanel _advancedConfigPanel;
    private readonly Panel _operatorDashboardPanel;
    private readonly ListView _tagListView;
    private readonly Label _bufferStatusValue;
    /// <summary>
    /// Its ticks call CheckConnectionsAsync. It is started only once the window has been shown.
    /// </summary>
    private readonly System.Windows.Forms.Timer _connectionCheckTimer = new() { Interval = 10000 };
    /// <summary>
    /// The status-strip labels are fields so that NavigationHandlers and UpdateOPCStatus can
    /// rewrite them after layout.
    /// </summary>
    private readonly ToolStripStatusLabel opcStatusLabel = new("OPC UA: Disconnected");
    private readonly ToolStripStatusLabel internetStatusLabel = new("Internet: -");
    private readonly ToolStripStatusLabel backendStatusLabel = new("Backend: -");
    private readonly ToolStripStatusLabel lastCheckLabel = new("Last Check: -");

    /// <summary>
    /// Roaming application-data folder shared by the settings, certificates, tag lists and
    /// collector log. The collector service builds the same path, so it sees the window's files
    /// only if it resolves to the same folder.
    /// </summary>
    private static string AppDataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlvaTix");

    /// <summary>
    /// The exported .der sits beside this file under the same name, through Path.ChangeExtension.
    /// </summary>
    private static string CertificateFile => Path.Combine(AppDataFolder, "Certificates", "AlvaTixClient.pfx");

    public MainWindow()
    {
        Text = "AlvaTix Cloud Client";
        Size = new Size(1120, 860);

        // Settings are read before any control exists, because the server, auth and retry values
        // seed both the fields and the controls below.
        var settings = LoadConnectionSettings();
        _lastServerUrl = settings.ServerText.Contains(" [")
            ? settings.ServerText.Substring(0, settings.ServerText.IndexOf(" [")).Trim()
            : settings.ServerText.Trim();
        _lastUseCertificate = settings.UseCertificate;
        _autoRetryIntervalMs = settings.AutoRetryIntervalMs;

        // Created before _workflows because appendStatusLog writes into it. Each line gets a local
        // HH:mm:ss prefix.
        var statusLog = new TextBox { Name = "statusLogBox", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Size = new Size(1020, 110) };
        // Built first so the layout code below can fill its control fields as each control is
        // created.
        _workflows = new ConnectionWorkflows
        {
            Window = this,
            certPath = CertificateFile,
            tagRefreshTimer = new System.Windows.Forms.Timer { Interval = 1000 },
            appendStatusLog = line => statusLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {line}{Environment.NewLine}")
        };

        // Must exist before the first AddGroup call, which adds every group box into this panel.
        _advancedConfigPanel = new FlowLayoutPanel { Name = "advancedConfigPanel", Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };

        var connection = AddGroup("connectionGroup", "Connection");
        _workflows.serverCombo = Add(connection, new ComboBox { Width = 340 }, "serverCombo", "Server:");
        _workflows.serverCombo.Items.Add("opc.tcp://localhost:49320 [Kepware]");
        // Empty or whitespace saved text falls back to the default entry. Otherwise the saved text
        // is shown as stored, label included.
        _workflows.serverCombo.Text = string.IsNullOrWhiteSpace(settings.ServerText) ? "opc.tcp://localhost:49320 [Kepware]" : settings.ServerText;
        _workflows.authCombo = Add(connection, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 }, "authCombo", "Auth:");
        _workflows.authCombo.Items.AddRange(new object[] { "Anonymous", "Certificate" });
        // Index 1 is Certificate, and Save maps it back with SelectedIndex == 1, so the item order
        // must stay Anonymous, Certificate.
        _workflows.authCombo.SelectedIndex = _lastUseCertificate ? 1 : 0;
        // A flow break ends the row, so the buttons start on a new line.
        connection.SetFlowBreak(_workflows.authCombo, true);
        _workflows.connectBtn = AddButton(connection, "connectBtn", "Connect", _workflows.OnConnectClick);
        _workflows.disconnectBtn = AddButton(connection, "disconnectBtn", "Disconnect", _workflows.OnDisconnectClicked);
        // Disconnect starts disabled. OnConnectionLost returns the buttons to this same state.
        _workflows.disconnectBtn.Enabled = false;
        _workflows.refreshBtn = AddButton(connection, "refreshBtn", "Refresh Status", _workflows.OnRefreshStatusClicked);
        _workflows.browseBtn = AddButton(connection, "browseBtn", "Browse Nodes", _workflows.OnBrowseNodesClicked);
        _workflows.saveBtn = AddButton(connection, "saveBtn", "Save", (s, e) =>
        {
            // Stores the combo text as shown, bracket label included, because both readers strip
            // the label themselves.
            SaveConnectionSettings(_workflows.serverCombo.Text, _workflows.authCombo.SelectedIndex == 1, _autoRetryIntervalMs);
            _workflows.appendStatusLog("[OK] Connection settings saved");
        });
        connection.SetFlowBreak(_workflows.saveBtn, true);
        // Each AddValue row ends its own line, so the status log added after them spans below.
        _workflows.statusValue = AddValue(connection, "statusValue", "Status:", "⚪ Disconnected");
        _workflows.lastCheckValue = AddValue(connection, "lastCheckValue", "Last check:");
        connection.Controls.Add(statusLog);

        var certificate = AddGroup("certificateGroup", "Certificate");
        _workflows.certStatusValue = AddValue(certificate, "certStatusValue", "Status:");
        _workflows.certThumbprintValue = AddValue(certificate, "certThumbprintValue", "Thumbprint:");
        _workflows.certExpiryValue = AddValue(certificate, "certExpiryValue", "Expires:");
        AddButton(certificate, "genCertBtn", "Generate Certificate", _workflows.GenCert_Click);
        AddButton(certificate, "exportCertBtn", "Export Certificate", _workflows.OnExportCertificateClicked);
        AddButton(certificate, "viewCertBtn", "View Details", _workflows.OnViewCertificateClicked);
        AddButton(certificate, "deleteCertBtn", "Delete", _workflows.OnDeleteCertificateClicked);
        _workflows.autoTrustBtn = AddButton(certificate, "autoTrustBtn", "Auto-Trust in Kepware (Admin)", _workflows.AutoTrustClick);

        // A single & in a GroupBox caption marks a mnemonic, so && is needed to display one &.
        var services = AddGroup("servicesGroup", "Services && Permissions");
        _workflows.collectorSvcVal = AddValue(services, "collectorSvcVal", "Collector service:");
        _workflows.updaterSvcVal = AddValue(services, "updaterSvcVal", "Updater service:");
        _workflows.permProcessVal = AddValue(services, "permProcessVal", "Process:");
        _workflows.permStoreVal = AddValue(services, "permStoreVal", "Data store:");
        _workflows.permOpcAuthVal = AddValue(services, "permOpcAuthVal", "OPC UA security:");
        _workflows.btnRestartCollector = AddButton(services, "btnRestartCollector", "🔄 Restart Collector", _workflows.RestartCollectorClick);
        _workflows.btnStopCollector = AddButton(services, "btnStopCollector", "Stop Collector", _workflows.StopCollectorClick);
        _workflows.btnStartCollector = AddButton(services, "btnStartCollector", "Start Collector", _workflows.StartCollectorClick);
        services.SetFlowBreak(_workflows.btnStartCollector, true);
        _workflows.btnRestartUpdater = AddButton(services, "btnRestartUpdater", "🔄 Restart Updater", _workflows.RestartUpdaterClick);
        _workflows.btnStopUpdater = AddButton(services, "btnStopUpdater", "Stop Updater", _workflows.StopUpdaterClick);
        _workflows.btnStartUpdater = AddButton(services, "btnStartUpdater", "Start Updater", _workflows.StartUpdaterClick);
        services.SetFlowBreak(_workflows.btnStartUpdater, true);
        _workflows.btnRestartBoth = AddButton(services, "btnRestartBoth", "⚡ Restart Both Services", _workflows.RestartBothClick);
        _workflows.btnFixPerms = AddButton(services, "btnFixPerms", "🛡\uFE0F Grant Full DB Permissions", _workflows.FixPermissionsClick);

        var buffer = AddGroup("bufferGroup", "Data Buffer");
        _bufferStatusValue = AddValue(buffer, "bufferStatusValue", "Gaps:");

        var updates = AddGroup("updatesGroup", "Updates");
        // The value labels and the channel combo are created inside the initializer, so they join
        // the updates group in this order, before the notes box and buttons.
        _updatePanel = new UpdatePanel
        {
            owner = this,
            currentVersionValue = AddValue(updates, "currentVersionValue", "Current version:"),
            latestVersionValue = AddValue(updates, "latestVersionValue", "Latest version:"),
            lastCheckValue = AddValue(updates, "updateLastCheckValue", "Last check:"),
            statusValue = AddValue(updates, "updateStatusValue", "Status:"),
            channelCombo = Add(updates, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 }, "channelCombo", "Channel:"),
            notesBox = new TextBox { Name = "notesBox", Multiline = true, ReadOnly = true, Size = new Size(1020, 60) }
        };
        // Both delegates point back at the panel's own methods.
        _updatePanel.refreshState = _updatePanel.RefreshView;
        _updatePanel.runCheckAsync = _updatePanel.RunUpdateCheck;
        _updatePanel.channelCombo.Items.AddRange(new object[] { "stable", "beta" });
        _updatePanel.channelCombo.SelectedItem = UpdateService.GetSettingsSnapshot().ReleaseChannel;
        // Attached after the saved channel is selected, so loading it does not fire
        // OnChannelChanged.
        _updatePanel.channelCombo.SelectedIndexChanged += _updatePanel.OnChannelChanged;
        updates.SetFlowBreak(_updatePanel.channelCombo, true);
        updates.Controls.Add(_updatePanel.notesBox);
        _updatePanel.checkBtn = AddButton(updates, "checkUpdateBtn", "Check for Updates", _updatePanel.OnCheckClicked);
        _updatePanel.downloadBtn = AddButton(updates, "downloadUpdateBtn", "Download Update", _updatePanel.OnDownloadClicked);
        _updatePanel.installBtn = AddButton(updates, "installUpdateBtn", "Install Update", _updatePanel.OnInstallClicked);

        _tagListView = new ListView { Name = "tagListView", Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
        // RefreshDashboard fills subitems in this same column order.
        foreach (var (column, width) in new[] { ("Name", 260), ("Value", 200), ("Quality", 160), ("Time", 120), ("Updates", 90) })
            _tagListView.Columns.Add(column, width);
        // Starts hidden, so the advanced page is what shows at first.
        _operatorDashboardPanel = new Panel { Name = "operatorDashboardPanel", Dock = DockStyle.Fill, Visible = false };
        _operatorDashboardPanel.Controls.Add(_tagListView);

        // internetCheck hands CheckInternetConnection to the navigation code as a delegate.
        _navigation = new NavigationHandlers
        {
            owner = this,
            opcStatusLabel = opcStatusLabel,
            internetStatusLabel = internetStatusLabel,
            backendStatusLabel = backendStatusLabel,
            lastCheckLabel = lastCheckLabel,
            internetCheck = CheckInternetConnection
        };
        var navigation = new FlowLayoutPanel { Name = "navigationPanel", Dock = DockStyle.Top, AutoSize = true };
        AddButton(navigation, "dashboardNavBtn", "Dashboard", _navigation.ShowDashboard);
        AddButton(navigation, "advancedNavBtn", "Advanced Configuration", _navigation.ShowAdvancedConfig);

        var statusStrip = new StatusStrip { Name = "statusStrip" };
        statusStrip.Items.AddRange(new ToolStripItem[] { opcStatusLabel, internetStatusLabel, backendStatusLabel, lastCheckLabel });

        // WinForms docks in reverse order of the collection. Adding the fill panels before the
        // navigation bar and status strip lets the bars claim their edges first, and the panels
        // fill what remains.
        Controls.Add(_advancedConfigPanel);
        Controls.Add(_operatorDashboardPanel);
        Controls.Add(navigation);
        Controls.Add(statusStrip);

        // ConnectionLost is raised from the polling task, so the loss and reconnect handlers go
        // through RunOnWindow before touching controls.
        _opcuaService.StatusMessage += _workflows.OnStatusMessage;
        _opcuaService.ConnectionLost += (s, lostAt) => RunOnWindow(() => OnConnectionLost(lostAt));
        _opcuaService.Reconnected += (s, reconnectedAt) => RunOnWindow(() => _workflows.ReconnectGapFillAsync(reconnectedAt));
        _autoRetryTimer.Interval = _autoRetryIntervalMs;
        _autoRetryTimer.Tick += OnAutoRetryTick;
        _workflows.tagRefreshTimer.Tick += (s, e) => RefreshDashboard();
        _connectionCheckTimer.Tick += (s, e) => CheckConnectionsAsync();
        // Shown handlers run in the order they are attached: the auto-startup connect first, then
        // the connection checks and buffer status.
        Shown += _workflows.OnAutoStartupConnect;
        Shown += async (s, e) =>
        {
            // Not awaited, so the periodic timer and the buffer status load begin without waiting
            // for the first check.
            CheckConnectionsAsync();
            _connectionCheckTimer.Start();
            await RefreshBufferSyncStatusAsync();
        };
        // Timers stop first so that no later tick touches closing controls. Disconnect cancels
        // polling before closing the session, so no ConnectionLost follows.
        FormClosed += (s, e) =>
        {
            _autoRetryTimer.Stop();
            _workflows.tagRefreshTimer.Stop();
            _connectionCheckTimer.Stop();
            _opcuaService.Disconnect();
        };

        // Fills the initial labels once every control exists.
        RefreshCertificateLabels();
        _workflows.RefreshPermissionStatus();
        _updatePanel.RefreshView();
    }

    private FlowLayoutPanel AddGroup(string name, string title)
    {
        var group = new GroupBox { Name = name, Text = title, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        // The (6, 18) offset clears the group caption. A maximum width of 1040 with height 0 (no
        // limit) makes rows wrap at that width while the height grows freely.
        var flow = new FlowLayoutPanel { Location = new Point(6, 18), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MaximumSize = new Size(1040, 0) };
        group.Controls.Add(flow);
        _advancedConfigPanel.Controls.Add(group);
        return flow;
    }

    private static T Add<T>(FlowLayoutPanel parent, T control, string name, string caption) where T : Control
    {
        // The caption label goes first. Its top margin of 7 lines its text up with the control
        // beside it.
        parent.Controls.Add(new Label { Text = caption, AutoSize = true, Margin = new Padding(3, 7, 3, 3) });
        control.Name = name;
        parent.Controls.Add(control);
        return control;
    }

    private static Label AddValue(FlowLayoutPanel parent, string name, string caption, string text = "-")
    {
        // Value labels default to "-" until something fills them.
        var value = Add(parent, new Label { Text = text, AutoSize = true, Margin = new Padding(3, 7, 3, 3) }, name, caption);
        // Ends the row after the value, so each caption-value pair sits on its own line.
        parent.SetFlowBreak(value, true);
        return value;
    }

    private static Button AddButton(FlowLayoutPanel parent, string name, string text, EventHandler onClick)
    {
        var button = new Button { Name = name, Text = text, AutoSize = true };
        button.Click += onClick;
        parent.Controls.Add(button);
        return button;
    }

    private void RunOnWindow(Action action)
    {
        // BeginInvoke queues the action on the UI thread without waiting. Before the handle
        // exists, or after disposal, the action is dropped silently.
        if (IsHandleCreated && !IsDisposed)
            BeginInvoke(action);
    }

    private void OnConnectionLost(DateTime lostAt)
    {
        // Gaps are recorded first, using the loss time taken by the polling task rather than the
        // time this handler runs.
        _workflows.RecordGapsOnDisconnect(this, lostAt);
        _workflows.tagRefreshTimer.Stop();
        _workflows.connectBtn.Enabled = true;
        _workflows.disconnectBtn.Enabled = false;
        _workflows.serverCombo.Enabled = true;
        _workflows.authCombo.Enabled = true;
        _workflows.saveBtn.Enabled = true;
        UpdateOPCStatus(false);
        // The retry timer starts only when auto-reconnect is on. OnAutoRetryTick stops it once
        // connected.
        if (_autoReconnectEnabled)
            _autoRetryTimer.Start();
    }

    /// <summary>
    /// While auto-reconnect is on and the session is down, each tick reconnects with the saved
    /// server (the Refresh Status path); a reconnect still under way keeps Refresh disabled.
    /// </summary>
    private void OnAutoRetryTick(object? sender, EventArgs e)
    {
        if (!_autoReconnectEnabled || _opcuaService.IsConnected)
        {
            _autoRetryTimer.Stop();
            return;
        }

        // A skipped tick does not count as an attempt.
        if (!_workflows.refreshBtn.Enabled)
            return;

        _autoRetryAttempts++;
        _workflows.appendStatusLog($"[INFO] Auto-retry attempt {_autoRetryAttempts}");
        _workflows.OnRefreshStatusClicked(this, EventArgs.Empty);
    }

    private void RefreshDashboard()
    {
        // BeginUpdate and EndUpdate suppress redraws while the whole list is cleared and rebuilt
        // on every one-second tick.
        _tagListView.BeginUpdate();
        _tagListView.Items.Clear();
        foreach (var point in _opcuaService.MonitoredValues)
        {
            // Null value or quality shows as empty text. The node id becomes the item's Name, so
            // rows can be looked up by key.
            _tagListView.Items.Add(new ListViewItem(new[]
            {
                point.DisplayName, point.Value ?? string.Empty, point.Quality ?? string.Empty,
                point.Timestamp.ToString("HH:mm:ss"), point.UpdateCount.ToString()
            }) { Name = point.NodeID });
        }
        _tagListView.EndUpdate();
    }

    private void OnTagDiscoveryCompleted(string serverUrl)
    {
        // Replaces the cached configs with the saved list for that server, including the IsActive
        // flags.
        _managedTagConfigs = _opcuaService.LoadTagEnvelope(serverUrl).Tags;
    }

    private async Task RefreshBufferSyncStatusAsync()
    {
        // The gap store is read on a pool thread. The rest continues on the UI thread when called
        // from the Shown handler.
        var gaps = await Task.Run(_telemetryBufferService.GetGaps);
        // A gap with no GapEnd is still open.
        var open = gaps.Where(g => g.GapEnd == null).ToList();
        var closed = gaps.Where(g => g.GapEnd != null).ToList();
        // Every open gap is listed, but only the newest closed ones. With 7 closed, Skip(2) keeps
        // the last five; with 3, Skip(-2) keeps all three.
        _bufferStatusValue.Text = $"{open.Count} open, {closed.Count} closed"
            + string.Concat(open.Select(g => $"{Environment.NewLine}Open: {g.DisplayName} since {g.GapStart:HH:mm:ss}"))
            + string.Concat(closed.Skip(closed.Count - 5).Select(g => $"{Environment.NewLine}Closed: {g.DisplayName} {g.GapStart:HH:mm:ss} - {g.GapEnd:HH:mm:ss}"));
    }

    private void UpdateOPCStatus(bool connected, DateTime? checkedAt = null)
    {
        opcStatusLabel.Text = connected ? "OPC UA: Connected" : "OPC UA: Disconnected";
        opcStatusLabel.ForeColor = connected ? Color.Green : Color.Gray;
        // The last-check label changes only when a check time is passed.
        if (checkedAt.HasValue)
            lastCheckLabel.Text = $"Last Check: {checkedAt.Value:HH:mm:ss}";
    }

    private bool CheckInternetConnection()
    {
        // Only local adapter state is checked and no host is contacted. Any non-loopback interface
        // that is Up counts, even one with no route out.
        return NetworkInterface.GetIsNetworkAvailable() && NetworkInterface.GetAllNetworkInterfaces()
            .Any(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
    }

    private void ShowSecurityFixStepsDialog()
    {
        MessageBox.Show(
            "The OPC UA server refused this connection's security settings.\n\n" +
            "Either:\n" +
            "1. Trust this client's certificate on the server: use 'Export Certificate' and import the .der file " +
            "as a trusted client, or click 'Auto-Trust in Kepware (Admin)'; then connect with Certificate authentication.\n" +
            "2. Or enable an endpoint with SecurityMode None on the server and connect anonymously.",
            "Secure Connection Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Field initializers are the defaults. Newtonsoft builds the object with them and overwrites
    /// only the keys present, so a file without AutoRetryIntervalMs still yields 10000.
    /// </summary>
    internal sealed class ConnectionSettings
    {
        public string ServerText = string.Empty;
        public bool UseCertificate;
        public int AutoRetryIntervalMs = 10000;
    }

    private static string ConnectionSettingsFile => Path.Combine(AppDataFolder, "connection-settings.json");

    internal static ConnectionSettings LoadConnectionSettings()
    {
        // A missing file, or JSON that is the literal null, gives the defaults. Malformed JSON is
        // not caught here, so DeserializeObject's exception reaches the caller.
        return File.Exists(ConnectionSettingsFile)
            ? JsonConvert.DeserializeObject<ConnectionSettings>(File.ReadAllText(ConnectionSettingsFile)) ?? new ConnectionSettings()
            : new ConnectionSettings();
    }

    private void SaveConnectionSettings(string serverText, bool useCertificate, int retryMs)
    {
        // Creates the app-data folder on first save. The whole file is then overwritten.
        Directory.CreateDirectory(AppDataFolder);
        var settings = new ConnectionSettings { ServerText = serverText, UseCertificate = useCertificate, AutoRetryIntervalMs = retryMs };
        File.WriteAllText(ConnectionSettingsFile, JsonConvert.SerializeObject(settings, Formatting.Indented));
    }

    private void RefreshCertificateLabels()
    {
        // With no pfx, the thumbprint and expiry labels keep whatever they showed before.
        if (!File.Exists(CertificateFile))
        {
            _workflows.certStatusValue.Text = "Not Generated";
            _workflows.certStatusValue.ForeColor = Color.Orange;
            return;
        }

        // Opening the pfx needs the same password it was saved with. A mismatch throws from the
        // X509Certificate2 constructor.
        using var cert = new X509Certificate2(CertificateFile, CertificatePassword);
        _workflows.certStatusValue.Text = "[OK] Certificate installed";
        _workflows.certStatusValue.ForeColor = Color.Green;
        _workflows.certThumbprintValue.Text = cert.Thumbprint;
        // NotAfter is in local time and shown as a date only.
        _workflows.certExpiryValue.Text = cert.NotAfter.ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// A self-signed RSA 2048 / SHA-256 certificate valid for five years, written as the pfx and as
    /// the .der beside it. Runs on a pool thread, so it touches no control.
    /// </summary>
    private void GenerateClientCertificate()
    {
        var random = new SecureRandom();
        var keyGenerator = new RsaKeyPairGenerator();
        keyGenerator.Init(new KeyGenerationParameters(random, 2048));
        var keys = keyGenerator.GenerateKeyPair();

        var subject = new X509Name("CN=LanviDex Cloud Client");
        var generator = new X509V3CertificateGenerator();
        // The serial is drawn at random between 1 and long.MaxValue, so regenerated certificates
        // are unlikely to repeat one.
        generator.SetSerialNumber(BigIntegers.CreateRandomInRange(BigInteger.One, BigInteger.ValueOf(long.MaxValue), random));
        generator.SetIssuerDN(subject);
        generator.SetSubjectDN(subject);
        // Backdating by a day keeps the certificate valid for a server whose clock is slightly
        // behind.
        generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        generator.SetNotAfter(DateTime.UtcNow.AddYears(5));
        generator.SetPublicKey(keys.Public);
        var cert = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random));

        var store = new Pkcs12StoreBuilder().Build();
        // The key is stored under one alias, with a chain holding just this self-signed
        // certificate.
        store.SetKeyEntry("AlvaTixClient", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(cert) });
        Directory.CreateDirectory(Path.GetDirectoryName(CertificateFile)!);
        // File.Create replaces any earlier pfx. Regenerating changes the key and thumbprint, so a
        // server that trusted the old certificate must trust the new one.
        using (var pfx = File.Create(CertificateFile))
        {
            store.Save(pfx, CertificatePassword.ToCharArray(), random);
        }
        // The .der holds only the public certificate, for importing on the server.
        File.WriteAllBytes(Path.ChangeExtension(CertificateFile, ".der"), cert.GetEncoded());
    }

    private void EnsureDefaultDerCertificate()
    {
        // With a pfx present, only the .der is rewritten from it. Otherwise generation writes both
        // files.
        if (File.Exists(CertificateFile))
            ExportClientCertificate(Path.ChangeExtension(CertificateFile, ".der"));
        else
            GenerateClientCertificate();
    }

    private void ExportClientCertificate(string derPath)
    {
        if (!File.Exists(CertificateFile))
            throw new FileNotFoundException("No client certificate has been generated yet.", CertificateFile);
        using var cert = new X509Certificate2(CertificateFile, CertificatePassword);
        // RawData is the certificate's DER encoding, without the private key.
        File.WriteAllBytes(derPath, cert.RawData);
    }

    private void ViewCertificateDetails()
    {
        if (!File.Exists(CertificateFile))
        {
            MessageBox.Show("No client certificate has been generated yet.", "Certificate Details", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var cert = new X509Certificate2(CertificateFile, CertificatePassword);
        MessageBox.Show(
            $"Subject: {cert.Subject}\nIssuer: {cert.Issuer}\nThumbprint: {cert.Thumbprint}\n" +
            $"Valid from: {cert.NotBefore:yyyy-MM-dd}\nValid to: {cert.NotAfter:yyyy-MM-dd}\nFile: {CertificateFile}",
            "Certificate Details", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private sealed partial class ConnectionWorkflows
    {
        /// <summary>
        /// Every field is assigned by the MainWindow constructor, in its initializer or while
        /// laying out the groups, and must not be read before that.
        /// </summary>
        public MainWindow Window = null!;
        public ComboBox serverCombo = null!;
        public ComboBox authCombo = null!;
        public Button connectBtn = null!;
        public Button disconnectBtn = null!;
        public Button refreshBtn = null!;
        public Button browseBtn = null!;
        public Button saveBtn = null!;
        public Button autoTrustBtn = null!;
        public Label statusValue = null!;
        public Label lastCheckValue = null!;
        public System.Windows.Forms.Timer tagRefreshTimer = null!;
        public string certPath = null!;
        public Label certStatusValue = null!;
        public Label certThumbprintValue = null!;
        public Label certExpiryValue = null!;
        public Label collectorSvcVal = null!;
        public Label updaterSvcVal = null!;
        public Label permProcessVal = null!;
        public Label permStoreVal = null!;
        public Label permOpcAuthVal = null!;
        public Button btnRestartCollector = null!;
        public Button btnStopCollector = null!;
        public Button btnStartCollector = null!;
        public Button btnRestartUpdater = null!;
        public Button btnStopUpdater = null!;
        public Button btnStartUpdater = null!;
        public Button btnRestartBoth = null!;
        public Button btnFixPerms = null!;
        public Action<string> appendStatusLog = null!;

        /// <summary>
        /// A service that is not there, or any failure to ask (Mono implements no service
        /// controller), reads as Not Installed.
        /// </summary>
        internal (string text, Color color, bool running, bool installed) GetWinServiceStatus(string serviceName)
        {
            try
            {
                using var controller = new ServiceController(serviceName);
                // Running and Stopped get their own colors. Any pending state shows its enum name
                // in orange and counts as installed but not running.
                return controller.Status switch
                {
                    ServiceControllerStatus.Running => ("Running", Color.DarkGreen, true, true),
                    ServiceControllerStatus.Stopped => ("Stopped", Color.Red, false, true),
                    var pending => (pending.ToString(), Color.Orange, false, true)
                };
            }
            catch
            {
                return ("Not Installed", Color.Gray, false, false);
            }
        }
    }

    private sealed partial class NavigationHandlers
    {
        internal void ShowAdvancedConfig(object? s, EventArgs e)
        {
            owner._operatorDashboardPanel.Visible = false;
            owner._advancedConfigPanel.Visible = true;
            // Both panels fill the same parent. Hiding the dashboard and bringing this panel to
            // the front makes it the one that lays out and draws on top.
            owner._advancedConfigPanel.BringToFront();
        }
    }
}
