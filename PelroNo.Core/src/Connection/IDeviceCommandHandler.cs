using PelroNo.Core.Contract;

namespace PelroNo.Core.Connection;

/// <summary>The server → device message bridge: a printing job, a configuration update.</summary>
public interface IDeviceCommandHandler
{
    /// <summary>
    /// Handles the server's message — the printing job claim and printing, or the configuration
    /// refresh.
    /// </summary>
    Task HandleAsync(DeviceMessage message, CancellationToken cancellationToken);
}
