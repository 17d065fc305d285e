/*
 * Checks the services panel and the headless service mode. The panel tests click buttons whose
 * commands go to programs in stubs/bin, which Ui.Run puts first on PATH, and then read back either
 * what those programs wrote to the STUB_LOG file or the message the window showed. The service
 * tests start CloudClient.exe under mono with --service and with native libraries loaded from the
 * stubs folder. They then read its collector log and the "SCM: SERVICE_" state lines it prints.
 */
using System.Diagnostics;
using Newtonsoft.Json.Linq;

namespace CloudClient.Tests;

public class ServiceTests
{
    [Fact]
    public void TheServicesPanelShowsTheStatesAndRestartBothHandsPowerShellTheScript()
    {
        Ui.Run(() =>
        {
            var window = Ui.Open();
            // No service is installed in the test environment, so both show Not Installed and
            // Start stays disabled.
            Assert.Equal("Not Installed", Ui.Text(window, "collectorSvcVal"));
            Assert.Equal("Not Installed", Ui.Text(window, "updaterSvcVal"));
            Assert.False(Ui.Find<Button>(window, "btnStartCollector").Enabled);
            Assert.EndsWith("Session)", Ui.Text(window, "permProcessVal"));
            Assert.Contains("Read", Ui.Text(window, "permStoreVal"));

            Ui.Click(window, "btnRestartBoth");
            var button = Ui.Find<Button>(window, "btnRestartBoth");
            // The button is disabled and relabelled while the restart runs; its return to the idle
            // label marks the end.
            Ui.WaitFor(() => button.Enabled && button.Text == "⚡ Restart Both Services", "the restart");
            string log = File.ReadAllText(Path.Combine(Ui.Home, "stub.log"));
            Assert.Contains("Stop-Service -Name LanviDexCollector,LanviDexUpdater -Force", log);
            Assert.Contains("Start-Service -Name LanviDexCollector,LanviDexUpdater", log);
        });
    }

    [Fact]
    public void GrantPermissionsSaysWhetherTheCommandSucceeded()
    {
        Ui.Run(() =>
        {
            var window = Ui.Open();
            using var dialogs = new Dialogs();
            Ui.Click(window, "btnFixPerms");
            Ui.WaitFor(() => dialogs.Seen.Count == 1, "the first message");
            // Ui.Run clears STUB_EXIT for each test; the test expects that setting it to 1 makes
            // the second grant report a failure.
            Environment.SetEnvironmentVariable("STUB_EXIT", "1");
            Ui.Click(window, "btnFixPerms");
            Ui.WaitFor(() => dialogs.Seen.Count == 2, "the second message");
            Assert.StartsWith("Permissions Granted: ", dialogs.Seen[0]);
            Assert.StartsWith("Permissions Not Granted: ", dialogs.Seen[1]);
            Assert.True(Ui.Find<Button>(window, "btnFixPerms").Enabled);
        });
    }

    [Fact]
    public void RunsAsTheCollectorServiceLoggingTheActiveTagUntilStopped()
    {
        Ui.Run(() =>
        {
            using var server = Stub.OpcUa();
            Ui.SaveConnection(server.Url);
            Ui.SaveTags(server.Url, ("ns=2;s=Counter", "\"IsActive\":true"));
            var output = new System.Text.StringBuilder();
            using var service = StartService(output);

            string log = Path.Combine(Ui.AppData, "collector-log.jsonl");
            Ui.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("ns=2;s=Counter"), "the collector log");
            // SIGTERM is the stop request; the service must answer it with the full stop sequence
            // and exit code 0.
            Process.Start("kill", $"-TERM {service.Id}")!.WaitForExit();
            Assert.True(service.WaitForExit(15000));
            Assert.Equal(0, service.ExitCode);

            var point = JObject.Parse(File.ReadLines(log).First());
            Assert.Equal("42", (string?)point["value"]);
            Assert.Equal(1, (int)point["updateCount"]!);
            // Substring(13) drops the 13 characters of "SCM: SERVICE_", leaving state names such
            // as RUNNING.
            string states = string.Join(" ", output.ToString().Split('\n').Where(l => l.StartsWith("SCM: SERVICE_")).Select(l => l.Trim().Substring(13)));
            Assert.Equal("START_PENDING RUNNING STOP_PENDING STOPPED", states);
        });
    }

    [Fact]
    public void AServiceWhoseWorkFailsStopsWithAnErrorCode()
    {
        Ui.Run(() =>
        {
            // An unparsable settings file makes the service's work fail at start.
            Ui.WriteAppData("connection-settings.json", "{");
            var output = new System.Text.StringBuilder();
            using var service = StartService(output);
            Assert.True(service.WaitForExit(15000));
            // The parameterless WaitForExit also waits until the redirected output has been read
            // to the end, which the timed overload does not, so the last SCM line is in output
            // before the assert.
            service.WaitForExit();
            Assert.Contains("SCM: SERVICE_STOPPED exit 1066/1", output.ToString());
        });
    }

    private static Process StartService(System.Text.StringBuilder output)
    {
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CloudClient.exe")}\" --service")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        start.EnvironmentVariables["LD_LIBRARY_PATH"] = Ui.Stubs;
        var service = Process.Start(start)!;
        // OutputDataReceived runs on another thread while the test reads output, hence the lock.
        service.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        service.BeginOutputReadLine();
        return service;
    }
}
