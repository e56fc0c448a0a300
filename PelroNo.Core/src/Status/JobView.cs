/*
 * Describes one print job's document, printer, outcome, error code and parameters as an immutable
 * record; ReceivedAt is required, while SpooledAt may be null.
 */
using PelroNo.Core.Jobs;

namespace PelroNo.Core.Status;

public sealed record JobView(string JobId, string DocumentName, string PrinterId, string PrinterName, JobOutcome Outcome, string ErrorCode, IReadOnlyDictionary<string,string> Parameters, DateTimeOffset ReceivedAt, DateTimeOffset? SpooledAt);
