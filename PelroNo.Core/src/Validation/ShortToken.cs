using System.Text.RegularExpressions;

namespace PelroNo.Core.Validation;

/// <summary>Pattern for short identifiers made of letters, digits, dots and hyphens.</summary>
internal static partial class ShortToken
{
    [GeneratedRegex(@"^[0-9A-Za-z.\-]{1,32}$")]
    internal static partial Regex Pattern { get; }
}
