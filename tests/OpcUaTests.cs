/*
 * Drives the main window against a Stub OPC UA server run by node, with one scenario per test,
 * through the Ui helpers. Each test first saves any settings or tag files, then opens the window,
 * clicks its buttons and waits on the status label, the log box or the status strip. Ui.Run gives
 * each test a fresh app-data folder, so the files written by Ui.SaveTags or Ui.SaveConnection are
 * exactly what the window reads at start. Some tests change what the server serves mid-test with
 * Stub.Edit, and Dialogs answers and records the modal boxes the window raises.
 */
namespace CloudClient.Tests;

public class OpcUaTests
{
    /// <summary>
    /// Node id of the Stub's counter variable; SaveTags takes its display name "Counter" from the
    /// text after the last '=' or '.'.
    /// </summary>
    private const string Counter = "ns=2;s=Counter";

    [Fact]
    public void ConnectAnonymousDiscoversAndSavesTheInventoryAndLocksTheSettings()
    {
        Ui.Run(() =>
        {
            using var server = Stub.OpcUa();
            Ui.SaveTags(server.Url, (Counter, "\"IsActive\":true"));
            var window = Ui.Open();
            Ui.Connect(window, server.Url);

            // 5 counts the tags the Stub exposes; 1 is the Counter record saved as active above.
            Assert.Equal("[OK] Connected: 5 Total Discovered Tags (1 Active in Tag Manager)", Ui.Text(window, "statusValue"));
            Assert.Equal("OPC UA: Connected", Ui.Find<StatusStrip>(window, "statusStrip").Items[0].Text);
            // Single() also checks that discovery kept one tag file for this server rather than
            // writing a second.
            string saved = File.ReadAllText(Directory.GetFiles(Path.Combine(Ui.AppData, "Tags")).Single());
            Assert.Contains("ns=2;s=Channel1.Device1.Temperature", saved);
            // The tag was saved as "IsActive":true without a space, so finding "IsActive": true
            // with a space shows the window rewrote the file during discovery.
            Assert.Contains("\"IsActive\": true", saved);
            // While a session is open, the server box and the connect and save buttons are locked,
            // and only disconnect is enabled.
            Assert.False(Ui.Find<ComboBox>(window, "serverCombo").Enabled);
            Assert.False(Ui.Find<Button>(window, "connectBtn").Enabled);
            Assert.False(Ui.Find<Button>(window, "saveBtn").Enabled);
            Assert.True(Ui.Find<Button>(window, "disconnectBtn").Enabled);
        });
    }

    [Fact]
    public void ADiscoveryThatFailsAfterTheConnectKeepsTheSessionAndSaysSo()
    {
        Ui.Run(() =>
        {
            using var server = Stub.OpcUa();
            Ui.SaveTags(server.Url, (Counter, "\"IsActive\":true"));
            // Truncating the saved tag file to an unterminated array makes the tag work after the
            // session opens fail, while the connect itself still succeeds.
            File.WriteAllText(Directory.GetFiles(Path.Combine(Ui.AppData, "Tags")).Single(), "{\"Tags\":[");
            var window = Ui.Open();
            // Connects by hand instead of through Ui.Connect, because that helper waits for a
            // "Total Discovered Tags" status this test never reaches.
            Ui.Find<ComboBox>(window, "serverCombo").Text = server.Url;
            Ui.Click(window, "connectBtn");
            Ui.WaitFor(() => Ui.Text(window, "statusValue").StartsWith("[WARN] Tag discovery failed: "), "the discovery failure");
            Assert.False(Ui.Find<Button>(window, "connectBtn").Enabled);
            Assert.True(Ui.Find<Button>(window, "disconnectBtn").Enabled);
        });
    }

    [Fact]
    public void AFailedConnectArmsAutoRetryWhichConnectsOnceTheServerIsUp()
    {
        Ui.Run(() =>
        {
            // Nothing listens on this port yet, so the first connect fails; the Stub is started on
            // the same port further down.
            int port = Ui.FreePort();
            Ui.SaveConnection("", retryMs: 1000);
            var window = Ui.Open();
            Ui.Find<ComboBox>(window, "serverCombo").Text = $"opc.tcp://127.0.0.1:{port}";
            Ui.Click(window, "connectBtn");
            Ui.WaitFor(() => Ui.Text(window, "statusValue") == "[OFF] Connection failed - Auto-retry enabled", "the failure");
            Assert.Equal(System.Drawing.Color.Red, Ui.Find<Label>(window, "statusValue").ForeColor);

            // The server starts only after the failure was shown, so the later connect can only
            // come from an auto-retry tick.
            using var server = Stub.OpcUa(port);
            Ui.WaitFor(() => Ui.Text(window, "statusValue").StartsWith("[OK] Reconnected - 5 tags loaded"), "the retry");
            Assert.Contains("[INFO] Auto-retry attempt", Ui.Text(window, "statusLogBox"));
            Assert.False(Ui.Find<Button>(window, "connectBtn").Enabled);
        });
    }

    [Fact]
    public void RefreshStatusWhileConnectedThenDisconnect()
    {
        Ui.Run(() =>
        {
            using var server = Stub.OpcUa();
            var window = Ui.Open();
            Ui.Connect(window, server.Url);

            Ui.Click(window, "refreshBtn");
            Ui.WaitFor(() => Ui.Text(window, "statusValue") == "[OK] Data refreshed", "the refresh");
            Assert.Equal("Refresh Status", Ui.Text(window, "refreshBtn"));

            Ui.Click(window, "disconnectBtn");
            Assert.Equal("⚪ Disconnected", Ui.Text(window, "statusValue"));
            Assert.Equal("OPC UA: Disconnected", Ui.Find<StatusStrip>(window, "statusStrip").Items[0].Text);
            Assert.True(Ui.Find<Button>(window, "connectBtn").Enabled);
        });
    }

    [Fact]
    public void BrowseNodesListsTheObjectsFolderChildren()
    {
        Ui.Run(() =>
        {
            using var server = Stub.OpcUa();
            var window = Ui.Open();
            Ui.Connect(window, server.Url);
            // Created after connecting, so its timer answers only the browse list raised by the
            // click below, recording it as "NodeId|DisplayName" lines.
            using var dialogs = new Dialogs();

            Ui.Click(window, "browseBtn");
            Ui.WaitFor(() => Ui.Text(window, "statusValue") == "[OK] Node discovery complete", "the browse dialog");
            string list = dialogs.Seen.Single();
            Assert.StartsWith("Available OPC UA Nodes: ", list);
            Assert.Contains("ns=2;s=Channel1|Channel1", list);
            Assert.Contains("ns=2;s=Counter|Counter", list);
        });
    }

    [Fact]
    public void AutoConnectsAtStartFallingBackToAnonymousWithoutACertificate()
    {
        Ui.Run(() =>
        {
            using var server = Stub.OpcUa();
            Ui.SaveConnection(server.Url + " [Line 1]", certificate: true);
            var window = Ui.Open();
            Ui.WaitFor(() => Ui.Text(window, "statusValue").Contains("Total Discovered Tags"), "the auto-connect");

            Assert.Contains("[WARN] Saved auth was Certificate, but certificate not found", Ui.Text(window, "statusLogBox"));
            Assert.Equal(0, Ui.Find<ComboBox>(window, "authCombo").SelectedIndex);
            Assert.Equal(server.Url + " [Line 1]", Ui.Text(window, "serverCombo"));
        });
    }

    [Fact]
    public void AServerWithoutANoneEndpointShowsTheSecurityStepsAndStopsAutoRetry()
    {
        Ui.Run(() =>
        {
            using var server = Stub.OpcUa();
            // Removes the None entry from the Stub's data file, so the server offers no unsecured
            // endpoint.
            server.Edit("\"None\", ", "");
            Ui.SaveConnection("", retryMs: 1000);
            var window = Ui.Open();
            using var dialogs = new Dialogs();
            Ui.Find<ComboBox>(window, "serverCombo").Text = server.Url;
            Ui.Click(window, "connectBtn");
            Ui.WaitFor(() => dialogs.Seen.Count > 0, "the fix-steps dialog");
            Assert.StartsWith("Secure Connection Setup: ", dialogs.Seen[0]);
            Assert.Contains("does not expose SecurityMode=None endpoint", Ui.Text(window, "statusLogBox"));

            // 4 s spans several 1000 ms retry intervals; an unchanged log over the next 2.5 s,
            // together with a single dialog, shows that retry stopped after the security failure.
            Ui.Pump(4000);
            string log = Ui.Text(window, "statusLogBox");
            Ui.Pump(2500);
            Assert.Equal(log, Ui.Text(window, "statusLogBox"));
            Assert.Single(dialogs.Seen);
        });
    }

    [Fact]
    public void AnActiveTagShowsOnTheDashboardAndFollowsTheServersValue()
    {
        Ui.Run(() =>
        {
            using var server = Stub.OpcUa();
            Ui.SaveTags(server.Url, (Counter, "\"IsActive\":true"));
            var window = Ui.Open();
            Ui.Connect(window, server.Url);
            Ui.Click(window, "dashboardNavBtn");
            var list = Ui.Find<ListView>(window, "tagListView");
            // Subitem 1 holds the value, 2 the quality and 4 the update count, which is 1 after
            // the first read and 2 after the change.
            Ui.WaitFor(() => list.Items.Count == 1 && list.Items[0].SubItems[1].Text == "42", "the first value");
            Assert.Equal("Counter", list.Items[0].Text);
            Assert.Equal("Good", list.Items[0].SubItems[2].Text);
            Assert.Equal("1", list.Items[0].SubItems[4].Text);

            // Changes the served value; the wait relies on the server picking up its edited data
            // file.
            server.Edit("\"value\": 42", "\"value\": 43");
            Ui.WaitFor(() => list.Items[0].SubItems[1].Text == "43", "the changed value");
            Assert.Equal("2", list.Items[0].SubItems[4].Text);
        });
    }
}
