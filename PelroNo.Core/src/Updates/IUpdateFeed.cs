using PelroNo.Core.Contract;

namespace PelroNo.Core.Updates;

/// <summary>
/// Where the builds come from, namespaced by channel — <c>GET /api/devices/updates/latest/</c>.
/// </summary>
public interface IUpdateFeed
{
    /// <summary>
    /// The channel's newest release for this device.
    /// </summary>
    Task<UpdateFeedEntry> GetLatestAsync(UpdateChannel channel, CancellationToken cancellationToken);
}
