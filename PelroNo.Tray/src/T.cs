using System.Globalization;
using System.Windows.Markup;
using PelroNo.Core.Ui;

namespace PelroNo.Tray;

/// <summary>Markup translation of a catalog key in the current UI culture; <see cref="Get"/>
/// and <see cref="Format"/> serve the same catalog to code.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class T : MarkupExtension
{
    /// <summary>Catalog key, e.g. "home.connect".</summary>
    [ConstructorArgument("key")]
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// XAML needs a parameterless constructor to use the property-setter form, Key="...".
    /// </summary>
    public T()
    {
    }

    public T(string key)
    {
        Key = key;
    }

    /// <summary>Translation by key.</summary>
    public static string Get(string key) => UiText.Get(key, CultureInfo.CurrentUICulture);

    /// <summary>Translation with placeholders (already-localized values).</summary>
    public static string Format(string key, params object[] args) =>
        UiText.Format(key, CultureInfo.CurrentUICulture, args);

    /// <inheritdoc />
    public override object ProvideValue(IServiceProvider serviceProvider) => Get(Key);
}
