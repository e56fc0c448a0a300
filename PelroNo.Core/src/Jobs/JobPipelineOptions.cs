namespace PelroNo.Core.Jobs;

/// <summary>
/// Tuning of the job pipeline. Defaults match the design: a queue-free body
/// timeout plus an allowance per megabyte, a 1000-deep memory of finished jobs,
/// and the contract's 50 MiB file cap with room for 20 copies.
/// </summary>
public sealed record JobPipelineOptions
{
    /// <summary>
    /// A 10 MB body gets 60 s plus 10 × 10 s, so 160 s.
    /// </summary>
    public TimeSpan BaseTimeout { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan TimeoutPerMegabyte { get; init; } = TimeSpan.FromSeconds(10);
    public int SeenJobCapacity { get; init; } = 1000;
    /// <summary>
    /// 50 * 1024 * 1024 is 52,428,800 bytes; the literal is computed as int, which fits, then
    /// widens to long.
    /// </summary>
    public long MaxFileBytes { get; init; } = 50 * 1024 * 1024;
    public int MaxCopies { get; init; } = 20;
}
