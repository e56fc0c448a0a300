namespace PelroNo.Core.Ipc;

/// <summary>
/// The kinds of frame of the UI↔service IPC protocol — the value
/// of a frame's type field.
/// </summary>
public static class IpcFrameTypes
{
    /// <summary>
    /// These values go on the wire; renaming one breaks the other side of the pipe.
    /// </summary>
    public const string Hello = "hello";
    public const string Status = "status";
    public const string Command = "command";
    public const string Reply = "reply";
    public const string Log = "log";
    public const string Job = "job";
}
