/*
 * UI tests cover the cloud side of a connection. A registered client publishes its tag inventory
 * and monitors the tags the backend activated. When no backend listens, it falls back to locally
 * saved tags. While the OPC UA server is down, it records a data gap for buffered tags. The tests
 * read results from the status labels, the log box, the status strip and the gap file.
 */
using System.Net;
using AlvaTix.CloudClient.Services;

namespace CloudClient.Tests;

public class CloudTests
{
    /// <summary>
    /// This is the node the tests activate; it appears in the tag list as Counter.
    /// </summary>
    private const string Counter = "ns=2;s=Counter";

    [Fact]
    public void ARegisteredClientPublishesItsInventoryAndMonitorsTheTagsTheCloudActivated()
    {
        Ui.Run(() =>
        {
            using var server = Stub.OpcUa();
            using var cloud = Stub.Cloud();
            Ui.Register(cloud.Port);
            var window = Ui.Open();
            Ui.Connect(window, server.Url);
            // Before any tag is activated, the first sync applies 5 managed tags but finds no
            // business tags.
            Assert.Contains("cloud sync applied 5 managed tag(s). No business tags", Ui.Text(window, "statusLogBox"));

            // What the cloud's tag manager page does.
            using (var web = new WebClient())
                web.UploadString($"http://127.0.0.1:{cloud.Port}/api/agents/agent-1/tags/managed", $"{{\"serverUrl\":\"{server.Url}\",\"nodeId\":\"{Counter}\",\"IsActive\":true}}");
            // Reconnecting is what picks up the tag activated on the cloud side just above.
            Ui.Click(window, "disconnectBtn");
            Ui.Connect(window, server.Url);

            Assert.Contains("cloud published 5 tag(s) and applied 5 managed tag(s); monitoring 1 configured business tag(s).", Ui.Text(window, "statusLogBox"));
            var list = Ui.Find<ListView>(window, "tagListView");
            Ui.WaitFor(() => list.Items.Count == 1 && list.Items[0].Text == "Counter", "the monitored tag");
            var strip = Ui.Find<StatusStrip>(window, "statusStrip");
            // Strip item 0 holds the OPC UA state and item 2 the backend state, as these tests
            // read them.
            Ui.WaitFor(() => strip.Items[2].Text == "Backend: Connected", "the backend state");
        });
    }

    [Fact]
    public void WithTheBackendDownTheLocallySavedTagsAreMonitored()
    {
        Ui.Run(() =>
        {
            using var server = Stub.OpcUa();
            // A free port with nothing listening makes the backend unreachable, so the tag saved
            // locally as active is what gets monitored.
            Ui.Register(Ui.FreePort());
            Ui.SaveTags(server.Url, (Counter, "\"IsActive\":true"));
            var window = Ui.Open();
            Ui.Connect(window, server.Url);

            Assert.Equal("[OK] Connected: 5 Total Discovered Tags (1 Active in Tag Manager)", Ui.Text(window, "statusValue"));
            Assert.Contains("cloud published 0 tag(s) and applied 0 managed tag(s); monitoring 1", Ui.Text(window, "statusLogBox"));
            Assert.Equal("Backend: Disconnected", Ui.Find<StatusStrip>(window, "statusStrip").Items[2].Text);
        });
    }

    [Fact]
    public void ALostConnectionOpensAGapForBufferedTagsThatTheReconnectCloses()
    {
        Ui.Run(() =>
        {
            // The server is not under using, because the test disposes it to drop the connection
            // and later starts a new server on the same port.
            var server = Stub.OpcUa();
            // A 1000 ms retry interval lets the reconnect happen within the test's wait.
            Ui.SaveConnection("", retryMs: 1000);
            // Only Counter is CloudEnabled, which is why exactly one gap is expected although two
            // tags are active.
            Ui.SaveTags(server.Url, (Counter, "\"IsActive\":true,\"CloudEnabled\":true"), ("ns=2;s=Channel1.Device1.Mode", "\"IsActive\":true"));
            var window = Ui.Open();
            Ui.Connect(window, server.Url);
            // This reads the same telemetry-gaps.json the client writes, so the test sees gaps as
            // they are recorded.
            var buffer = new TelemetryBufferService();

            server.Dispose();
            Ui.WaitFor(() => buffer.GetGaps().Count == 1, "the gap");
            Assert.Contains("lost", Ui.Text(window, "statusValue"));
            Assert.Equal("OPC UA: Disconnected", Ui.Find<StatusStrip>(window, "statusStrip").Items[0].Text);
            Assert.True(Ui.Find<Button>(window, "connectBtn").Enabled);
            var gap = buffer.GetGaps().Single();
            Assert.Equal(Counter, gap.NodeId);
            Assert.Null(gap.GapEnd);

            using var restarted = Stub.OpcUa(server.Port);
            // The buffer label is expected to read 0 open, 1 closed once the restarted server is
            // reached.
            Ui.WaitFor(() => Ui.Text(window, "bufferStatusValue").StartsWith("0 open, 1 closed"), "the closed gap");
            Assert.Contains("Closed: Counter", Ui.Text(window, "bufferStatusValue"));
            // The gap's end is stamped at the reconnect, so it cannot be earlier than its start.
            Assert.True(buffer.GetGaps().Single().GapEnd >= gap.GapStart);
        });
    }
}
