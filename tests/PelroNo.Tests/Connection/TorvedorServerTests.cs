using PelroNo.Core.Connection;

namespace PelroNo.Tests.Connection;

public sealed class TorvedorServerTests
{
    [Theory]
    [InlineData("https://torvedor.example.com", "https://torvedor.example.com/")]
    [InlineData(" https://torvedor.example.com/api?x=1 ", "https://torvedor.example.com/api/")]
    [InlineData("http://127.0.0.1:5080", "http://127.0.0.1:5080/")]
    [InlineData("http://localhost:5080/", "http://localhost:5080/")]
    [InlineData("http://[::1]:5080", "http://[::1]:5080/")]
    public void Create_accepts_https_and_loopback_http(string address, string baseUri) =>
        Assert.Equal(new Uri(baseUri), TorvedorServer.Create(address).BaseUri);

    [Theory]
    [InlineData("http://torvedor.example.com", typeof(InsecureConnectionException))]
    [InlineData("http://localhost.example.com", typeof(InsecureConnectionException))]
    [InlineData("http://printhub.lan:8080", typeof(InsecureConnectionException))]
    [InlineData(null, typeof(ArgumentException))]
    [InlineData("  ", typeof(ArgumentException))]
    [InlineData("torvedor.example.com", typeof(ArgumentException))]
    public void Create_refuses_plain_http_elsewhere_and_empty_input(string? address, Type error) =>
        Assert.Throws(error, () => TorvedorServer.Create(address));
}
