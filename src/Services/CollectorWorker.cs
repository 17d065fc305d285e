/*
 * Runs the collector loop until the token is cancelled. About once a second it connects if there
 * is no session, loading the server's active tags after each successful connect. It then appends
 * to collector-log.jsonl one JSON line for each tag whose UpdateCount has grown since that tag's
 * last write.
 */
using AlvaTix.CloudClient.Forms;
using Newtonsoft.Json;

namespace AlvaTix.CloudClient.Services;

/// <summary>
/// The collector service's work: connects with the window's saved connection settings, monitors
/// the active tags and appends each changed data point as one JSON line to collector-log.jsonl.
/// </summary>
internal static class CollectorWorker
{
    public static async Task RunAsync(CancellationToken token)
    {
        var settings = MainWindow.LoadConnectionSettings();
        string serverUrl = settings.ServerText;
        // Strips the bracketed label the same way the window does.
        if (serverUrl.Contains(" ["))
            serverUrl = serverUrl.Substring(0, serverUrl.IndexOf(" [")).Trim();

        string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlvaTix", "collector-log.jsonl");
        Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
        var opcua = new OpcUaService();
        opcua.StatusMessage += (s, message) => Console.WriteLine(message);
        // Maps each node id to the UpdateCount last written. It survives reconnects.
        var written = new Dictionary<string, int>();
        try
        {
            while (!token.IsCancellationRequested)
            {
                if (!opcua.IsConnected && await opcua.ConnectAsync(serverUrl, settings.UseCertificate))
                    opcua.SetMonitoredTags(opcua.LoadConfiguredMonitoredTags(serverUrl));

                foreach (var point in opcua.MonitoredValues)
                {
                    // With 3 written and UpdateCount now 5, one line with the latest value is
                    // written and 5 is stored. Changes between two passes are not logged
                    // separately.
                    if (point.UpdateCount > (written.TryGetValue(point.NodeID, out int count) ? count : 0))
                    {
                        written[point.NodeID] = point.UpdateCount;
                        File.AppendAllText(logPath, JsonConvert.SerializeObject(point) + Environment.NewLine);
                    }
                }
                await Task.Delay(1000, token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Reached after cancellation, which ends the delay with OperationCanceledException, or
            // after any other error, so the session is always closed.
            opcua.Disconnect();
        }
    }
}
