using System.Text.Json.Serialization;

namespace PelroNo.Core.Contract;

/// <summary>
/// The server asks the agent to rescan and report its printers.
/// </summary>
public sealed record PrintersRefreshMessage : DeviceMessage
{
    /// <summary>
    /// Type is the wire discriminator; each message kind needs its own distinct value, so renaming
    /// one breaks the other side.
    /// </summary>
    public override string Type => "printers.refresh";
}

/// <summary>
/// Signals that the device configuration was updated.
/// </summary>
public sealed record ConfigUpdatedMessage : DeviceMessage
{
    public override string Type => "config.updated";
}

/// <summary>
/// Signal that a newer agent version is available.
/// </summary>
public sealed record UpdateAvailableMessage(string Version, bool Mandatory) : DeviceMessage
{
    /// <summary>
    /// Version and Mandatory travel as version and mandatory under the shared snake_case key
    /// policy.
    /// </summary>
    public override string Type => "update.available";
}

/// <summary>
/// Request to print a test page on the printer identified by PrinterId.
/// </summary>
public sealed record TestPrintMessage(string PrinterId) : DeviceMessage
{
    public override string Type => "test.print";
}
