/*
 * Wraps one OPC UA session at a time. ConnectAsync opens it on a pool thread and starts a
 * background loop that reads every monitored node once a second into shared OPCUADataPoint
 * objects, which callers read through MonitoredValues. A failed read drops the session and raises
 * ConnectionLost, and the next successful ConnectAsync then raises Reconnected. Tag lists are kept
 * per server as JSON files in app data: discovery adds to them, and IsActive filters them for
 * monitoring.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using AlvaTix.CloudClient.Models;
using Newtonsoft.Json;
using Opc.Ua;
using Opc.Ua.Client;

namespace AlvaTix.CloudClient.Services;

/// <summary>
/// The OPC UA session: connects, browses, keeps the saved tag list per server and polls the
/// monitored tags into OPCUADataPoints about once a second while connected.
/// </summary>
public class OpcUaService
{
    /// <summary>
    /// These are standard namespace-0 node ids: 85 is the Objects folder and 2258 is the server's
    /// current time.
    /// </summary>
    public const string ObjectsFolder = "i=85";
    private const string ServerCurrentTime = "i=2258";

    /// <summary>
    /// Guards _monitoredTags. The poll loop copies the list under it, and SetMonitoredTags swaps
    /// the list and the points together.
    /// </summary>
    private readonly object _sync = new();
    private Session? _session;
    private CancellationTokenSource? _pollCts;
    private bool _connectionLost;
    private string _serverUrl = string.Empty;
    private List<(string fullPath, string displayName)> _monitoredTags = new();
    /// <summary>
    /// Points are keyed by node id, ignoring case. The poll loop updates these same objects in
    /// place.
    /// </summary>
    private readonly ConcurrentDictionary<string, OPCUADataPoint> _values = new(StringComparer.OrdinalIgnoreCase);

    public event EventHandler<string>? StatusMessage;
    public event EventHandler<DateTime>? ConnectionLost;
    public event EventHandler<DateTime>? Reconnected;

    /// <summary>
    /// Non-null only from a successful connect until Disconnect or a failed read clears it.
    /// </summary>
    public bool IsConnected => _session != null;

    /// <summary>The latest value of each monitored tag, in the order the tags were set.</summary>
    public List<OPCUADataPoint> MonitoredValues
    {
        get
        {
            lock (_sync)
            {
                // SetMonitoredTags adds a point for every tag under this same lock, so each lookup
                // finds one. The list is new, but its items are the live points.
                return _monitoredTags.Select(t => _values[t.fullPath]).ToList();
            }
        }
    }

    public async Task<bool> ConnectAsync(string serverUrl, bool useCertificate)
    {
        // Closing any earlier session first stops its poll loop quietly, so reconnecting never
        // raises ConnectionLost for the old session.
        Disconnect();
        Report($"Connecting to {serverUrl}...");
        try
        {
            // Opening the session blocks, so it runs on a pool thread.
            _session = await Task.Run(() => OpenSession(serverUrl, useCertificate));
        }
        catch (ServiceResultException ex) when (ex.StatusCode.Code == StatusCodes.BadCertificateUntrusted ||
                                                ex.StatusCode.Code == StatusCodes.BadSecurityChecksFailed)
        {
            // Untrusted certificates and failed security checks get their own message. Any other
            // failure, including OpenSession's missing-endpoint error, is reported as a plain
            // connection failure.
            Report($"[OFF] Secure channel verification failed: {ex.Message} ({ex.StatusCode})");
            return false;
        }
        catch (Exception ex)
        {
            Report($"[OFF] Connection failed: {ex.Message}");
            return false;
        }

        _serverUrl = serverUrl;
        Report($"[OK] Connected to {serverUrl}");
        // The session and token are captured in locals, so the loop keeps polling its own session
        // even after a later connect reassigns the fields. The task is not awaited.
        _pollCts = new CancellationTokenSource();
        var session = _session;
        var token = _pollCts.Token;
        _ = Task.Run(() => PollAsync(session, token));

        // Only a failed poll sets _connectionLost, so Reconnected follows a lost session and never
        // a Disconnect.
        if (_connectionLost)
        {
            _connectionLost = false;
            Reconnected?.Invoke(this, DateTime.Now);
        }
        return true;
    }

    private static Session OpenSession(string serverUrl, bool useCertificate)
    {
        var endpoints = Session.GetEndpoints(serverUrl);
        if (!useCertificate)
        {
            // Anonymous mode needs an endpoint with SecurityMode None. The check runs before any
            // session is created.
            if (!endpoints.Any(e => e.SecurityMode == MessageSecurityMode.None))
                throw new InvalidOperationException($"Server {serverUrl} does not expose SecurityMode=None endpoint - use Certificate authentication or enable that endpoint on the server");
            return Session.Create(serverUrl, MessageSecurityMode.None, null);
        }

        // This is the same pfx and password the window generates, so Certificate mode throws here
        // until a certificate exists.
        string pfxPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                      "AlvaTix", "Certificates", "AlvaTixClient.pfx");
        using var certificate = new X509Certificate2(pfxPath, "CERTIFICATE_PASSWORD_PLACEHOLDER");
        return Session.Create(serverUrl, MessageSecurityMode.SignAndEncrypt, certificate.RawData);
    }

    /// <summary>Closes the session quietly: no lost-connection event follows.</summary>
    public void Disconnect()
    {
        // Cancelling before clearing _session means a poll that fails during Close sees the
        // cancellation and returns without raising ConnectionLost.
        _pollCts?.Cancel();
        _pollCts = null;
        var session = _session;
        _session = null;
        session?.Close();
    }

    private async Task PollAsync(Session session, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            List<(string fullPath, string displayName)> tags;
            lock (_sync)
            {
                tags = _monitoredTags.ToList();
            }

            try
            {
                // With no tags, the server's current time is still read each second so that a dead
                // connection is noticed. Its result is ignored, because the loop below runs over
                // tags.
                var nodeIds = tags.Count == 0 ? new List<string> { ServerCurrentTime } : tags.Select(t => t.fullPath).ToList();
                var results = session.Read(nodeIds);
                // Results follow the request order, so result i belongs to tag i. A point removed
                // meanwhile by SetMonitoredTags is skipped.
                for (int i = 0; i < tags.Count && i < results.Count; i++)
                {
                    if (_values.TryGetValue(tags[i].fullPath, out var point))
                        Apply(point, results[i]);
                }
            }
            catch (Exception ex)
            {
                if (token.IsCancellationRequested)
                    return;
                // Only the loop whose session is still current clears _session and reports the
                // loss. If Disconnect or a new connect already replaced it, the loop exits
                // silently.
                if (Interlocked.CompareExchange(ref _session, null, session) != session)
                    return;
                _connectionLost = true;
                session.Dispose();
                Report($"[OFF] Connection to {_serverUrl} lost: {ex.Message}");
                ConnectionLost?.Invoke(this, DateTime.Now);
                return;
            }

            try
            {
                await Task.Delay(1000, token);
            }
            catch (TaskCanceledException)
            {
                return;
            }
        }
    }

    private static void Apply(OPCUADataPoint point, DataValue result)
    {
        // Values are compared and stored as invariant-culture strings. A null value becomes empty
        // text.
        string value = Convert.ToString(result.Value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        // The first read always counts; later reads count only when the text changes. Reads of
        // "5", "5", "6" give UpdateCount 1, 1, 2.
        if (point.UpdateCount == 0 || value != point.Value)
            point.UpdateCount++;
        point.Value = value;
        point.StatusCode = result.StatusCode;
        point.Quality = result.StatusCode.ToString();
        point.SourceTimestampUtc = result.SourceTimestamp;
        point.ServerTimestampUtc = result.ServerTimestamp;
        // Timestamp is the source time converted to local time. The UTC values are kept as read.
        point.Timestamp = result.SourceTimestamp.ToLocalTime();
    }

    public Task<List<string>> BrowseNodesAsync(string nodeId)
    {
        var session = _session ?? throw new InvalidOperationException("Not connected");
        // Each reference becomes "nodeId|displayName".
        return Task.Run(() => session.Browse(nodeId).Select(r => $"{r.NodeId}|{r.DisplayName}").ToList());
    }

    /// <summary>Every variable under the Objects folder, saved to the server's tag list.</summary>
    public async Task<List<(string fullPath, string displayName)>> AutoDiscoverAndSaveTagsAsync(string serverUrl)
    {
        var found = new List<(string fullPath, string displayName)>();
        var session = _session;
        if (session == null)
            return found;

        await Task.Run(() => Collect(session, ObjectsFolder, found));
        SaveDiscoveredTags(found, serverUrl);
        return found;
    }

    private static void Collect(Session session, string nodeId, List<(string fullPath, string displayName)> found)
    {
        // The walk is depth-first: variables are collected, and any other node class is browsed
        // further. Nodes below a variable are not visited.
        foreach (var reference in session.Browse(nodeId))
        {
            if (reference.NodeClass == "Variable")
                found.Add((reference.NodeId, reference.DisplayName));
            else
                Collect(session, reference.NodeId, found);
        }
    }

    public void SetMonitoredTags(IReadOnlyList<(string fullPath, string displayName)> tags)
    {
        lock (_sync)
        {
            _monitoredTags = tags.ToList();
            // Points for tags no longer listed are removed. Kept tags keep their point and
            // UpdateCount, and new ones start at 0.
            foreach (var stale in _values.Keys.Where(k => !tags.Any(t => string.Equals(t.fullPath, k, StringComparison.OrdinalIgnoreCase))).ToList())
                _values.TryRemove(stale, out _);
            foreach (var tag in tags)
                _values.GetOrAdd(tag.fullPath, _ => new OPCUADataPoint { NodeID = tag.fullPath, DisplayName = tag.displayName });
        }
    }

    public List<(string fullPath, string displayName)> LoadSavedTags(string serverUrl)
    {
        return LoadTagEnvelope(serverUrl).Tags.Select(t => (t.NodeId, t.DisplayName)).ToList();
    }

    public List<(string fullPath, string displayName)> LoadConfiguredMonitoredTags(string serverUrl)
    {
        return LoadTagEnvelope(serverUrl).Tags.Where(t => t.IsActive).Select(t => (t.NodeId, t.DisplayName)).ToList();
    }

    /// <summary>Adds a default record for each new node; known nodes keep their settings.</summary>
    public void SaveDiscoveredTags(List<(string fullPath, string displayName)> tags, string serverUrl)
    {
        var envelope = LoadTagEnvelope(serverUrl);
        foreach (var tag in tags)
        {
            // Matching ignores case, so a node whose id differs only in case is not added again.
            if (!envelope.Tags.Any(t => string.Equals(t.NodeId, tag.fullPath, StringComparison.OrdinalIgnoreCase)))
                envelope.Tags.Add(new OpcUaTagConfigRecord { NodeId = tag.fullPath, DisplayName = tag.displayName });
        }
        SaveTagEnvelope(envelope);
    }

    public OpcUaTagConfigEnvelope LoadTagEnvelope(string serverUrl)
    {
        string path = TagFilePath(serverUrl);
        var envelope = File.Exists(path)
            ? JsonConvert.DeserializeObject<OpcUaTagConfigEnvelope>(File.ReadAllText(path)) ?? new OpcUaTagConfigEnvelope()
            : new OpcUaTagConfigEnvelope();
        // ServerUrl is set to the requested URL, so SaveTagEnvelope writes to the same file it was
        // read from.
        envelope.ServerUrl = serverUrl;
        return envelope;
    }

    public void SaveTagEnvelope(OpcUaTagConfigEnvelope envelope)
    {
        string path = TagFilePath(envelope.ServerUrl);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // SavedTime is local time, set on every save.
        envelope.SavedTime = DateTime.Now;
        File.WriteAllText(path, JsonConvert.SerializeObject(envelope, Formatting.Indented));
    }

    private static string TagFilePath(string serverUrl)
    {
        string name = new string(serverUrl.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlvaTix", "Tags", name + ".json");
    }

    private void Report(string message)
    {
        StatusMessage?.Invoke(this, message);
    }
}
