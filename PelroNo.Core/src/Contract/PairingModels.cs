namespace PelroNo.Core.Contract;

/// <summary><c>POST</c> <see cref="ApiPaths.Pairing"/>.</summary>
/// <param name="MachineName">The machine's (COMPUTERNAME) network name.</param>
/// <param name="WindowsVersion">The Windows version string.</param>
/// <param name="AgentVersion">The agent's version.</param>
/// <param name="InstallId">Client-generated id of this install.</param>
public sealed record PairingRequest(
    string MachineName,
    string WindowsVersion,
    string AgentVersion,
    Guid InstallId);

/// <summary>Response to <see cref="ApiPaths.Pairing"/>. <see cref="ExpiresAt"/> is when the pairing code expires
/// on the server's clock. <see cref="ServerTime"/> lets clients compute the expiry on the local clock,
/// <c>LocalExpiry(localNow) = localNow + (ExpiresAt - ServerTime)</c>, which cancels clock skew.
/// <see cref="ServerTime"/> is not on the wire body and is never serialized; the client sets it.</summary>
/// <param name="PollSecret">Per-attempt secret for polling the pairing status.</param>
public sealed record PairingResponse(
    string PairingId,
    string Code,
    DateTimeOffset ExpiresAt,
    string PollSecret)
{
    /// <summary>The pairing expiry on the same clock as <paramref name="localNow"/>: localNow plus the
    /// server-reported validity (<see cref="ExpiresAt"/> − <see cref="ServerTime"/>). Without a
    /// <see cref="ServerTime"/>, or when that validity is not within (zero, 24h], the raw
    /// <see cref="ExpiresAt"/> is returned.</summary>
    public DateTimeOffset LocalExpiry(DateTimeOffset localNow)
    {
        // Without a server time, the skew cannot be cancelled, and ExpiresAt is returned on the
        // server's clock.
        if (ServerTime is not { } serverNow)
        {
            return ExpiresAt;
        }

        // For example, ExpiresAt 12:10 and ServerTime 12:00 give 10 minutes, so a local now of
        // 09:03 yields 09:13 whatever the skew between the clocks.
        var validity = ExpiresAt - serverNow;
        // A validity of zero or less, or more than a day, is taken as unreliable, and the raw
        // server ExpiresAt is returned instead.
        return validity > TimeSpan.Zero && validity <= TimeSpan.FromDays(1)
            ? localNow + validity
            : ExpiresAt;
    }

    /// <summary>Not a wire property: the server's time for this response, set by the client after
    /// deserialization. Without it <see cref="LocalExpiry"/> degrades to the raw ExpiresAt.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DateTimeOffset? ServerTime { get; init; }
}

/// <summary><c>GET</c> <see cref="ApiPaths.PairingStatus"/>, the poll secret in
/// <see cref="ApiPaths.PollSecretHeader"/>. The device id and token are present once pairing
/// completes.</summary>
/// <param name="Status">The state of the pairing attempt.</param>
/// <param name="DeviceToken">Token the device authenticates with, when pairing is complete.</param>
/// <param name="DeviceId">Server-assigned. Arrives as a JSON string or a number; the converter
/// normalizes it to a string.</param>
/// <param name="CompanyName">The store's company name for display, when the server has one.</param>
public sealed record PairingStatusResponse(
    PairingState Status,
    [property: System.Text.Json.Serialization.JsonConverter(typeof(StringOrNumberConverter))]
    string? DeviceId = null,
    string? DeviceToken = null,
    string? CompanyName = null);

/// <summary>Response to <see cref="ApiPaths.Claim"/>: the target printer, the document format and
/// copy count, and where to download the document together with its SHA-256.</summary>
public sealed record ClaimResponse
{
    public required string Printer { get; init; }
    public required DocumentFormat Format { get; init; }
    /// <summary>
    /// When the claim omits copies, one copy is assumed.
    /// </summary>
    public int Copies { get; init; } = 1;
    public required string DownloadUrl { get; init; }
    /// <summary>
    /// The hash is meant for checking the downloaded document before it is printed.
    /// </summary>
    public required string Sha256 { get; init; }
    /// <remarks>Expected document size in bytes, when known.</remarks>
    public long? Size { get; init; }

    public string? DocumentName { get; init; }
}
