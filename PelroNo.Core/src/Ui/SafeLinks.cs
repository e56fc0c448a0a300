namespace PelroNo.Core.Ui;

/// <summary>
/// Filtrowanie URL-i, które mogą trafić pod przyciski w oknie diagnostycznym.
///
/// Wartości pochodzą z sieci, więc agent sprawdza je samodzielnie. Dozwolony jest
/// wyłącznie host serwera Torvedor ustawionego w agencie. Inny host i adresy
/// z userinfo odrzucamy; zwykłe http tylko dla lokalnego serwera http na tym
/// samym porcie.
///
/// Login wbudowany w URL łatwo pomylić z właściwym adresem hosta, a logujący się
/// na podstawionej stronie zdradziłby swoje hasło.
/// </summary>
public static class SafeLinks
{
    /// <param name="link">Adres wyświetlany w oknie.</param>
    /// <param name="server">Adres serwera Torvedor ustawiony w agencie.</param>
    public static bool IsAllowed(string? link, string? server)
    {
        // Missing link or missing server means no button target is allowed.
        if (string.IsNullOrWhiteSpace(link) || string.IsNullOrWhiteSpace(server)) return false;
        if (!Uri.TryCreate(link.Trim(), UriKind.Absolute, out Uri? target)) return false;
        if (!Uri.TryCreate(server.Trim(), UriKind.Absolute, out Uri? site)) return false;

        // Dane logowania w samym URL-u potrafią udawać adres usługi Torvedor.
        if (target.UserInfo.Length > 0) return false;
        // IdnHost compares the punycode form, so Unicode look-alike hosts are not equal to the
        // ASCII server host.
        if (!string.Equals(target.IdnHost, site.IdnHost, StringComparison.OrdinalIgnoreCase)) return false;

        // https is accepted on any port once the host matches.
        if (target.Scheme == Uri.UriSchemeHttps) return true;
        // Dev lub obsługa na localhost. `Port` to efektywny port, więc
        // http bez portu i z :80 wskazują oba 80. Zwykłe http przechodzi tylko
        // wtedy, gdy sam serwer jest lokalny i działa po http na tym samym porcie.
        return target.Scheme == Uri.UriSchemeHttp && site.Scheme == Uri.UriSchemeHttp &&
               target.Port == site.Port && site.IsLoopback;
    }
}
