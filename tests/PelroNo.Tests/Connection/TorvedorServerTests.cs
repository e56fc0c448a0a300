/*
 * Checks TorvedorServer.Create's address rules: trimmed, query-stripped HTTPS addresses and
 * loopback HTTP become a base URI ending in a slash. Plain HTTP to any other host throws
 * InsecureConnectionException, and blank input or an address without a scheme throws
 * ArgumentException.
 */
using PelroNo.Core.Connection;

namespace PelroNo.Tests.Connection;

public sealed class TorvedorServerTests
{
    [Theory]
    [InlineData(" https://torvedor.example.com/api?x=1 ", "https://torvedor.example.com/api/")]
    [InlineData("http://localhost:5080/", "http://localhost:5080/")]
    public void Create_accepts_https_and_loopback_http(string address, string baseUri) =>
        Assert.Equal(new Uri(baseUri), TorvedorServer.Create(address).BaseUri);

    [Theory]
    [InlineData("http://torvedor.example.com", typeof(InsecureConnectionException))]
    [InlineData("  ", typeof(ArgumentException))]
    [InlineData("torvedor.example.com", typeof(ArgumentException))]
    public void Create_refuses_plain_http_elsewhere_and_empty_input(string? address, Type error) =>
        Assert.Throws(error, () => TorvedorServer.Create(address));
}
