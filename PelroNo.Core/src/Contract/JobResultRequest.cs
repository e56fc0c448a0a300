/*
 * Carries a job's result status and timings, plus an optional error code and message.
 */
namespace PelroNo.Core.Contract;

public sealed record JobResultRequest(
    JobResultStatus Status,
    JobTimings Timings,
    string? ErrorCode = null,
    string? Message = null);
