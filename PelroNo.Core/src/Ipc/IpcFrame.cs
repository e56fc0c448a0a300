using PelroNo.Core.Logs;
using PelroNo.Core.Status;

namespace PelroNo.Core.Ipc;

/// <summary>
/// One frame of the tray-service pipe, of every type (<see cref="IpcFrameTypes"/>); the fields a
/// type does not use stay null.
/// </summary>
public sealed record IpcFrame
{
    public string Type { get; init; } = IpcFrameTypes.Command;
    /// <summary>Pairs a reply with its command.</summary>
    public long? RequestId { get; init; }
    public string? Command { get; init; }
    public string? PrinterId { get; init; }
    public bool? Ok { get; init; }
    /// <summary>One of <see cref="IpcErrors"/>.</summary>
    public string? Error { get; init; }
    public AgentStatus? Status { get; init; }
    public AgentLogEvent? Log { get; init; }
    public JobView? Job { get; init; }
    public IReadOnlyList<AgentLogEvent>? Logs { get; init; }
    public IReadOnlyList<JobView>? Jobs { get; init; }
}

/// <summary>Who sent a command, as the transport established it.</summary>
public sealed record IpcCaller(bool IsAdministrator);

/// <summary>How a command went; <see cref="Error"/> is one of <see cref="IpcErrors"/>.</summary>
public sealed record IpcCommandResult(bool Ok, string? Error = null)
{
    public static IpcCommandResult Success { get; } = new(true);

    public static IpcCommandResult Fail(string error) => new(false, error);
}
