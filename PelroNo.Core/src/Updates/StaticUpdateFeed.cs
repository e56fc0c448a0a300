using System.Net;
using System.Net.Http.Json;
using PelroNo.Core.Connection;
using PelroNo.Core.Contract;

namespace PelroNo.Core.Updates;

/// <summary>
/// Reads update hints from a simple JSON feed whose URL template may contain a "{channel}" placeholder.
/// Example feed URLs: ".../{channel}.json" or ".../{channel}/latest.json".
/// </summary>
public sealed class StaticUpdateFeed : IUpdateFeed
{
    private readonly HttpClient _http;
    private readonly string _template;

    /// <summary>Creates a feed reader around the supplied template.</summary>
    /// <param name="http">HTTP client.</param>
    /// <param name="urlTemplate">Template containing a channel placeholder.</param>
    public StaticUpdateFeed(HttpClient http, string urlTemplate)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        ArgumentException.ThrowIfNullOrWhiteSpace(urlTemplate);
        var uri = new Uri(urlTemplate.Replace("{channel}", "stable", StringComparison.Ordinal), UriKind.Absolute);
        if (uri.Scheme != Uri.UriSchemeHttps && !TorvedorServer.IsLoopback(uri))
        {
            throw new InsecureConnectionException("The update feed must use HTTPS.");
        }

        _template = urlTemplate;
    }

    /// <summary>Downloads the latest entry for the selected channel.</summary>
    /// <param name="channel">Update channel to query.</param>
    /// <param name="cancellationToken">Cancellation signal.</param>
    public async Task<UpdateFeedEntry?> GetLatestAsync(UpdateChannel channel, CancellationToken cancellationToken)
    {
        var url = _template.Replace("{channel}", channel == UpdateChannel.Pilot ? "pilot" : "stable", StringComparison.Ordinal);
        using var response = await _http.GetAsync(new Uri(url), cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<UpdateFeedEntry>(TorvedorJson.Options, cancellationToken).ConfigureAwait(false);
    }
}
