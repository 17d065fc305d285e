using System.Net.Http;
using System.Text;
using AlvaTix.CloudClient.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlvaTix.CloudClient.Services;

/// <summary>
/// The cloud backend: registration from cloud-settings.json in app-data, and the two-way sync of
/// the tag list (the local inventory goes up, the cloud's managed records come down).
/// </summary>
public class CloudService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public CloudService()
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlvaTix", "cloud-settings.json");
        if (File.Exists(path))
            JsonConvert.PopulateObject(File.ReadAllText(path), this);
    }

    public string? CloudBaseUrl { get; set; }
    public string? ClientId { get; set; }
    public string? AgentId { get; set; }

    [JsonIgnore]
    public bool IsRegistered => !string.IsNullOrWhiteSpace(CloudBaseUrl) && !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(AgentId);

    /// <summary>True after a backend call succeeded, false after one failed.</summary>
    [JsonIgnore]
    public bool IsConnected { get; private set; }

    /// <summary>
    /// Publishes the server's saved inventory and stores the cloud's managed records in the saved
    /// tag list. An unreachable backend changes nothing locally and gives (0, 0).
    /// </summary>
    public async Task<(int published, int applied)> SyncManagedTagsBidirectionalAsync(OpcUaService opcua, string serverUrl)
    {
        var envelope = opcua.LoadTagEnvelope(serverUrl);
        string baseUrl = $"{CloudBaseUrl!.TrimEnd('/')}/api/agents/{Uri.EscapeDataString(AgentId!)}/tags";
        try
        {
            var inventory = new JObject
            {
                ["clientId"] = ClientId,
                ["serverUrl"] = serverUrl,
                ["tags"] = new JArray(envelope.Tags.Select(t => new JObject { ["nodeId"] = t.NodeId, ["displayName"] = t.DisplayName }))
            };
            var published = await Http.PostAsync($"{baseUrl}/inventory", new StringContent(inventory.ToString(), Encoding.UTF8, "application/json"));
            published.EnsureSuccessStatusCode();
            int publishedCount = (int)JObject.Parse(await published.Content.ReadAsStringAsync())["published"]!;

            string managedJson = await Http.GetStringAsync($"{baseUrl}/managed?serverUrl={Uri.EscapeDataString(serverUrl)}");
            var managed = JsonConvert.DeserializeObject<List<OpcUaTagConfigRecord>>(managedJson) ?? new();
            IsConnected = true;

            foreach (var record in managed.Where(r => !string.IsNullOrWhiteSpace(r.NodeId)))
            {
                envelope.Tags.RemoveAll(t => string.Equals(t.NodeId, record.NodeId, StringComparison.OrdinalIgnoreCase));
                envelope.Tags.Add(record);
            }
            opcua.SaveTagEnvelope(envelope);
            return (publishedCount, managed.Count);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is JsonException)
        {
            IsConnected = false;
            return (0, 0);
        }
    }
}
