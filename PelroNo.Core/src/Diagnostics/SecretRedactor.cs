using System.Text.RegularExpressions;

namespace PelroNo.Core.Diagnostics;

/// <summary>Masks secret-looking tokens before diagnostics leave the device.</summary>
public static partial class SecretRedactor
{
    private const string Masked = "[redacted]";
    private const int DiagnosticTokenLength = 32;

    /// <summary>Replaces token, poll-secret, signature and password fragments with a mask.</summary>
    public static string Redact(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }

        var result = LabelledSecret.Replace(text, static match =>
            match.Groups["key"].Value + match.Groups["sep"].Value + Masked);

        return XPollSecret.Replace(result, static match => match.Groups["key"].Value + match.Groups["sep"].Value + Masked);
    }

    /// <summary>Builds the deterministic hashed token form used by diagnostics endpoints.</summary>
    public static string HashAuthorization(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.Length == 0)
        {
            throw new ArgumentException("Authorization token cannot be empty.", nameof(value));
        }

        return $"hashed_{Hash64Hex(value)[..DiagnosticTokenLength]}";
    }

    /// <summary>The SHA-256 of the value's UTF-8 bytes, as 64 lowercase hex digits.</summary>
    private static string Hash64Hex(string value) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));

    [GeneratedRegex(@"(?<key>(device_)?token|poll_secret|secret|sig|signature|password)(?<sep>[""']?\s*[=:]\s*[""']?)[^\s""'&,;]+", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex LabelledSecret { get; }

    [GeneratedRegex(@"(?<key>X-Poll-Secret)(?<sep>\s*:\s*)\S+", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex XPollSecret { get; }
}
