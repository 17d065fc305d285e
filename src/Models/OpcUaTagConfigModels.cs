/*
 * Defines one tag's stored settings and an envelope that groups a server URL, a save time and a
 * tag list. Defaults fill in a type of string, group Internal, priority Normal, mode
 * OnChangeAndInterval, a 30-second interval and 90-day retention for any record built without
 * them.
 */
using System;
using System.Collections.Generic;

namespace AlvaTix.CloudClient.Models;

public class OpcUaTagConfigRecord
{
    public string NodeId { get; set; }
    public string DisplayName { get; set; }
    public string DataType { get; set; } = "string";
    public string Group { get; set; } = "Internal";
    public string Priority { get; set; } = "Normal";
    /// <summary>
    /// All four enable flags and IsActive start false, so a new record sends nothing until they are
    /// set.
    /// </summary>
    public bool IsActive { get; set; }
    public bool LocalEnabled { get; set; }
    public bool CloudEnabled { get; set; }
    public bool ReportEnabled { get; set; }
    public bool AlarmEnabled { get; set; }
    public string SendMode { get; set; } = "OnChangeAndInterval";
    public int IntervalSeconds { get; set; } = 30;
    public double Deadband { get; set; }
    public int RetentionDays { get; set; } = 90;
    public string Unit { get; set; }
    public string LastKnownValue { get; set; }
    public DateTime? LastUpdateAt { get; set; }
}

public class OpcUaTagConfigEnvelope
{
    /// <summary>
    /// Each new envelope starts at version 2.
    /// </summary>
    public int Version { get; set; } = 2;
    public string ServerUrl { get; set; }
    public DateTime SavedTime { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<OpcUaTagConfigRecord> Tags { get; set; } = new();
}
