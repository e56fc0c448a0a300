using System.Text.Json.Serialization;

namespace PelroNo.Core.Contract;

/// <summary>
/// Result of one print job. JobId is read as a string or a number through
/// StringOrNumberConverter and always written as a string.
/// </summary>
public sealed record JobResultMessage : DeviceMessage
{
    public override string Type => "job.result";

    /// <summary>
    /// The converter applies only to JobId, so a numeric job_id such as 1001 becomes the string
    /// "1001" and is written back quoted.
    /// </summary>
    [JsonConverter(typeof(StringOrNumberConverter))]
    public required string JobId { get; init; }

    /// <summary>
    /// Status is read and written as a snake_case string; integer enum values are rejected on read.
    /// </summary>
    public required JobResultStatus Status { get; init; }

    public string? ErrorCode { get; init; }

    public string? Message { get; init; }

    public required JobTimings Timings { get; init; }
}
