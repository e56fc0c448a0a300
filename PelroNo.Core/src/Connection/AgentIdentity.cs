namespace PelroNo.Core.Connection;

/// <summary>
/// Agent and Windows version of this device.
/// </summary>
public sealed record AgentIdentity(string AgentVersion, string WindowsVersion)
{
    public static string Clean(string? value)
    {
        // Keeps only printable ASCII, then trims, so null gives an empty string and "  v1\n" gives
        // "v1".
        var cleaned = new string((value ?? string.Empty).Where(c => c >= 0x20 && c <= 0x7e).ToArray()).Trim();
        // Caps at 128 characters; a 200-character input keeps its first 128.
        return cleaned.Length <= 128 ? cleaned : cleaned[..128];
    }
}
