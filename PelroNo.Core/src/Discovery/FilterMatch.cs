namespace PelroNo.Core.Discovery;

/// <summary>How a <see cref="FilterRule"/> compares the pattern against the field.</summary>
public enum FilterMatch
{
    /// <summary>The field must equal the pattern.</summary>
    Exact,
    /// <summary>The field must contain the pattern as a substring.</summary>
    Contains
}
