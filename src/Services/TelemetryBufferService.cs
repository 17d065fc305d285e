using Newtonsoft.Json;

namespace AlvaTix.CloudClient.Services;

/// <summary>
/// Data gaps of the buffered tags, kept in telemetry-gaps.json in app-data: a gap opens when the
/// connection is lost and closes when it is back.
/// </summary>
public class TelemetryBufferService
{
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlvaTix", "telemetry-gaps.json");

    public sealed class DataGap
    {
        public string NodeId = null!;
        public string DisplayName = null!;
        public DateTime GapStart;
        public DateTime? GapEnd;
    }

    public List<DataGap> GetGaps()
    {
        return File.Exists(_path) ? JsonConvert.DeserializeObject<List<DataGap>>(File.ReadAllText(_path)) ?? new() : new();
    }

    /// <summary>Opens a gap for the tag unless one is open already.</summary>
    public Task RecordGapStartAsync(string nodeId, string displayName, DateTime gapStart)
    {
        return UpdateAsync(gaps =>
        {
            if (!gaps.Any(g => g.NodeId == nodeId && g.GapEnd == null))
                gaps.Add(new DataGap { NodeId = nodeId, DisplayName = displayName, GapStart = gapStart });
        });
    }

    public Task CloseAllOpenGapsAsync(DateTime gapEnd)
    {
        return UpdateAsync(gaps =>
        {
            foreach (var gap in gaps.Where(g => g.GapEnd == null))
                gap.GapEnd = gapEnd;
        });
    }

    private async Task UpdateAsync(Action<List<DataGap>> change)
    {
        await _lock.WaitAsync();
        try
        {
            var gaps = GetGaps();
            change(gaps);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonConvert.SerializeObject(gaps, Formatting.Indented));
        }
        finally
        {
            _lock.Release();
        }
    }
}
