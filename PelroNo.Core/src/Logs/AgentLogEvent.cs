namespace PelroNo.Core.Logs;

/// <summary>One record of the device event log, with its texts in the log's culture.</summary>
public sealed record AgentLogEvent(
    DateTimeOffset Timestamp,
    EventLevel Level,
    string Code,
    string Message,
    string WhatToDo,
    string? Details = null,
    IReadOnlyDictionary<string, string>? Parameters = null);
