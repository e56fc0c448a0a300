namespace PelroNo.Core.Connection;

/// <summary>An address that would carry the device's traffic without TLS.</summary>
public sealed class InsecureConnectionException : Exception
{
    public InsecureConnectionException()
    { }

    public InsecureConnectionException(string message) : base(message)
    { }

    public InsecureConnectionException(string message, Exception innerException) : base(message, innerException)
    { }
}
