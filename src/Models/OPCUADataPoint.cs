/*
 * Holds one OPC UA node reading. Only nodeID, value, quality, timestamp and updateCount go into
 * JSON; the display name, status code and both UTC timestamps stay local.
 */
using System;
using Newtonsoft.Json;
using Opc.Ua;

namespace AlvaTix.CloudClient.Models;

public class OPCUADataPoint
{
    [JsonProperty("nodeID")]
    public string NodeID { get; set; }

    [JsonIgnore]
    public string DisplayName { get; set; }

    [JsonProperty("value")]
    public string Value { get; set; }

    [JsonProperty("quality")]
    public string Quality { get; set; }

    [JsonProperty("timestamp")]
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Starts as Good, so a point built without a status counts as good.
    /// </summary>
    [JsonIgnore]
    public StatusCode StatusCode { get; set; } = StatusCodes.Good;

    /// <summary>
    /// Both UTC timestamps start at the moment the object is created, not at any time from the
    /// server.
    /// </summary>
    [JsonIgnore]
    public DateTime SourceTimestampUtc { get; set; } = DateTime.UtcNow;

    [JsonIgnore]
    public DateTime ServerTimestampUtc { get; set; } = DateTime.UtcNow;

    [JsonProperty("updateCount")]
    public int UpdateCount { get; set; }
}
