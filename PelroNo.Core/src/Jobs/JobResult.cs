/*
 * Records one finished job attempt and turns it into the message for the hub. A Printed outcome
 * becomes a Printed status with its timings, and a Duplicate gives no message at all. Any other
 * outcome becomes Failed, with its error code and a text formatted from the log catalogue in
 * invariant culture using the stored parameters, or no text when there is no code.
 */
using System.Globalization;
using PelroNo.Core.Contract;
using PelroNo.Core.Logs;

namespace PelroNo.Core.Jobs;

/// <summary>
/// What a finished attempt is.
/// </summary>
public sealed record JobResult(
    string JobId,
    string PrinterId,
    string DocumentName,
    JobOutcome Outcome,
    string? ErrorCode,
    IReadOnlyDictionary<string, string>? Parameters,
    string? Detail,
    DateTimeOffset ReceivedAt,
    DateTimeOffset? SpooledAt)
{
    /// <summary>
    /// Init-only and false unless an initializer sets it.
    /// </summary>
    public bool Unauthorized { get; init; }

    /// <summary>The hub-facing message. <see langword="null"/> for a duplicate.</summary>
    public JobResultMessage? ToMessage() => Outcome switch
    {
        JobOutcome.Printed => new JobResultMessage
        {
            JobId = JobId,
            Status = JobResultStatus.Printed,
            Timings = new JobTimings(ReceivedAt, SpooledAt),
        },

        JobOutcome.Duplicate => null,

        _ => new JobResultMessage
        {
            JobId = JobId,
            Status = JobResultStatus.Failed,
            ErrorCode = ErrorCode,
            Message = ErrorCode is null
                ? null
                : LogCatalogue.Format(ErrorCode, CultureInfo.InvariantCulture, Parameters).Message,
            Timings = new JobTimings(ReceivedAt, SpooledAt),
        },
    };
}
