using System.Globalization;
using System.Net;
using PelroNo.Core.Contract;

namespace PelroNo.Core.Connection;

/// <summary>
/// The Torvedor server the device talks to. HTTPS only; plain HTTP is accepted for loopback
/// alone, and no setting undoes that.
/// </summary>
public sealed class TorvedorServer
{
    private TorvedorServer(Uri baseUri) => BaseUri = baseUri;

    /// <summary>The server's root, always ending in a slash.</summary>
    public Uri BaseUri { get; }

    /// <summary>Validates a configured server address.</summary>
    /// <exception cref="ArgumentException">Empty, or not an absolute http(s) URL.</exception>
    /// <exception cref="InsecureConnectionException">Plain http to anything but loopback.</exception>
    public static TorvedorServer Create(string? address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            throw new ArgumentException("The server address is empty.", nameof(address));
        }

        if (!Uri.TryCreate(address.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            throw new ArgumentException("The server address is not an absolute http(s) URL.", nameof(address));
        }

        if (uri.Scheme == Uri.UriSchemeHttp && !IsLoopback(uri))
        {
            throw new InsecureConnectionException("The server must use HTTPS.");
        }

        var builder = new UriBuilder(uri) { Query = string.Empty, Fragment = string.Empty };
        if (!builder.Path.EndsWith('/'))
        {
            builder.Path += "/";
        }

        return new TorvedorServer(builder.Uri);
    }

    /// <summary>Whether the address names this machine (localhost or a loopback IP).</summary>
    public static bool IsLoopback(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        return uri.IsLoopback ||
            (IPAddress.TryParse(uri.Host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip));
    }

    /// <summary>An API path of <see cref="ApiPaths"/>, filled with its arguments.</summary>
    public Uri Api(string path, params object[] args) =>
        new(BaseUri, (args.Length == 0 ? path : string.Format(CultureInfo.InvariantCulture, path,
            args.Select(a => Uri.EscapeDataString(Convert.ToString(a, CultureInfo.InvariantCulture)!)).ToArray())).TrimStart('/'));

    /// <summary>The device's WebSocket address: <see cref="ApiPaths.WebSocket"/> + device id, on ws/wss.</summary>
    public Uri WebSocketUri(string deviceId)
    {
        var builder = new UriBuilder(Api(ApiPaths.WebSocket + Uri.EscapeDataString(deviceId)))
        {
            Scheme = BaseUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
        };
        return builder.Uri;
    }
}
