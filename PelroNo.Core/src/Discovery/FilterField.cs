namespace PelroNo.Core.Discovery;

/// <summary>Which printer field a <see cref="FilterRule"/> matches against.</summary>
public enum FilterField
{
    /// <summary>The printer's local port (e.g. <c>DOT4_001</c>).</summary>
    Port,
    /// <summary>The printer's name or driver name — whichever contains the pattern matches.</summary>
    NameOrDriver
}
