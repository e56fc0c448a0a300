using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace PelroNo.Core.Updates;

/// <summary>
/// Weryfikacja podpisu wydawcy aktualizacji (Ed25519).
///
/// Sam SHA-256 instalatora nie wystarcza: kto podmieni feed, podmieni też skrót.
/// Dlatego każdy wpis feedu musi nieść podpis złożony KLUCZEM PRYWATNYM
/// wydawcy, a agent zna wyłącznie klucz PUBLICZNY. Przejęcie hostingu z feedem
/// nie pozwala więc wdrożyć kodu.
///
/// Klucza prywatnego ani jego próbki nie przechowujemy w kodzie. Zgubienie go
/// = trzeba wydać nową wersję agenta z nowym kluczem publicznym.
///
/// Format tekstowy: jeden klucz publiczny na wartość, base64 surowego Ed25519
/// (RFC 8032); wartości puste lub niebędące poprawnym base64 są pomijane.
/// Wymagane dokładnie 32 bajty - dłuższe formaty (OpenSSH/PKCS8) są odrzucane.
///
/// Co jest podpisywane (kanoniczny tekst, UTF-8, dokładnie ta kolejność pól):
/// <code>
///   pelrono-update/v1|&lt;wersja&gt;|&lt;adres pobrania&gt;|&lt;SHA-256 pliku w hex, małe litery&gt;|&lt;flaga przymusu, "true"/"false"&gt;
/// </code>
/// Separator to znak <c>|</c>.
/// </summary>
public sealed class UpdateSignature
{
    /// <summary>Identyfikator schematu, pierwsze pole podpisywanego tekstu.</summary>
    public const string Domain = "pelrono-update/v1";

    /// <summary>Klucz publiczny wydawcy wbudowany w agenta.</summary>
    public const string ReleaseKey1 = "HSqzOZbDa9mVFUQOZrDdZx0G7IfZoIC0w1lX3sMCyHo=";

    // ------------------------------------------------------------- wartości
    private const int KeySize = 32;
    /// <summary>
    /// Parsed trusted keys; filled only in the constructor, so the set is fixed for the object's
    /// lifetime.
    /// </summary>
    private readonly List<Ed25519PublicKeyParameters> _keys = new();

    /// <param name="publicKeys">
    /// Wartości base64, po jednej na element (reszta formatu jak w
    /// <see cref="UpdateSignature"/>). Niepoprawne wartości są pomijane, a puste
    /// wejście daje obiekt bez żadnego klucza (<see cref="HasKeys"/> = false).
    /// </param>
    public UpdateSignature(IEnumerable<string> publicKeys)
    {
        // Invalid elements are skipped rather than thrown, so one bad key never blocks the others;
        // only a null sequence throws.
        ArgumentNullException.ThrowIfNull(publicKeys);
        foreach (string line in publicKeys)
        {
            Ed25519PublicKeyParameters? k = TryParseKey(line);
            if (k is not null) _keys.Add(k);
        }
    }

    /// <summary>Czy jest choć jeden ufany klucz. Fałsz = każda weryfikacja kończy się odrzuceniem.</summary>
    public bool HasKeys => _keys.Count > 0;

    /// <summary>"Czy dany klucz zaufany" - porównanie po bajtach surowego klucza.</summary>
    public bool Trusts(string publicKey)
    {
        var key = TryParseKey(publicKey);
        // Both sides go through TryParseKey, so differently padded or whitespace-wrapped base64 of
        // the same 32 bytes still matches.
        return key is not null && _keys.Exists(k => k.GetEncoded().AsSpan().SequenceEqual(key.GetEncoded()));
    }

    /// <summary>Dokładnie ten tekst jest podpisywany. Musi być identyczny w agencie i w narzędziu wydającym feed.</summary>
    public static byte[] CanonicalBytes(string version, string downloadUrl, string sha256, bool mandatory)
    {
        ArgumentNullException.ThrowIfNull(version);
        ArgumentNullException.ThrowIfNull(downloadUrl);
        ArgumentNullException.ThrowIfNull(sha256);
        const char separator = '|';
        // The hash is trimmed and lower-cased before signing, so "AB12 " and "ab12" sign
        // identically; version and URL are taken verbatim, so any change to them breaks the
        // signature.
        string text = string.Join(separator, new[] { Domain, version, downloadUrl, sha256.Trim().ToLowerInvariant(), mandatory ? "true" : "false" });
        return Encoding.UTF8.GetBytes(text);
    }

    /// <summary>Weryfikuje wpis (pola wpisu + <c>signature</c>).</summary>
    public bool Verify(UpdateFeedEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return Verify(entry.Version, entry.DownloadUrl, entry.Sha256, entry.Mandatory, entry.Signature);
    }

    /// <summary>
    /// Weryfikuje pola wpisu feedu. Podpis musi pasować do dowolnego
    /// ufanego klucza. Brak klucza, podpisu lub zmiana wartości
    /// oznacza odrzucenie wpisu.
    /// </summary>
    public bool Verify(string? version, string? downloadUrl, string? sha256, bool mandatory, string? signature)
    {
        // Empty version or URL and blank hash or signature fail early; with no keys nothing can
        // ever verify.
        if (_keys.Count == 0 || string.IsNullOrEmpty(version) || string.IsNullOrEmpty(downloadUrl) ||
            string.IsNullOrWhiteSpace(sha256) || string.IsNullOrWhiteSpace(signature))
        {
            return false;
        }

        byte[]? sig = FromBase64(signature);
        // Rejecting other lengths before the loop avoids running the verifier on input that cannot
        // be a signature.
        if (sig is null || sig.Length != 64) return false; // Podpis Ed25519 ma dokładnie 64 bajty.

        byte[] msg = CanonicalBytes(version, downloadUrl, sha256, mandatory);
        // Any one trusted key suffices, so a new key can be added beside the old one during
        // rotation.
        foreach (var key in _keys)
        {
            // A fresh signer per key, because the signer keeps message state between BlockUpdate
            // and VerifySignature.
            var verifier = new Ed25519Signer();
            verifier.Init(false, key);
            verifier.BlockUpdate(msg, 0, msg.Length);
            if (verifier.VerifySignature(sig)) return true;
        }

        return false;
    }

    /// <summary>
    /// Podpisuje wpis feedu. Używane przez narzędzie do wydań, nie przez agenta.
    /// Klucz prywatny musi mieć DOKŁADNIE 32 bajty surowego materiału w base64
    /// (RFC 8032), tu bez rozpakowywania PEM/PKCS8.
    /// </summary>
    public static string Sign(string version, string downloadUrl, string sha256, bool mandatory, string privateKey)
    {
        byte[]? raw = FromBase64(privateKey);
        // Only a raw 32-byte seed is accepted; a 64-byte expanded key or PEM text throws here.
        if (raw is null || raw.Length != KeySize) throw new ArgumentException("The private key must be 32 bytes in base64.", nameof(privateKey));

        try
        {
            byte[] msg = CanonicalBytes(version, downloadUrl, sha256, mandatory);
            var signer = new Ed25519Signer();
            signer.Init(true, new Ed25519PrivateKeyParameters(raw, 0));
            signer.BlockUpdate(msg, 0, msg.Length);
            return Convert.ToBase64String(signer.GenerateSignature());
        }
        finally
        {
            // The decoded seed is wiped even when signing throws; the caller's base64 string still
            // holds the key.
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    /// <summary>Wydobywa klucz publiczny z prywatnego (ziarno 32 bajty). Tylko narzędzie wydawcze.</summary>
    public static string PublicKeyOf(string privateKey)
    {
        byte[]? raw = FromBase64(privateKey);
        if (raw is null || raw.Length != KeySize) throw new ArgumentException("The private key must be 32 bytes in base64.", nameof(privateKey));

        try
        {
            // The public key is derived from the seed, so the result always matches what Sign
            // produces for that seed.
            return Convert.ToBase64String(new Ed25519PrivateKeyParameters(raw, 0).GeneratePublicKey().GetEncoded());
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    /// <summary>Generuje parę (prywatny, publiczny). Tylko narzędzie wydawcze, nie agent.</summary>
    public static (string privateKey, string publicKey) GenerateKeyPair()
    {
        // 32 bajty surowego seedu - format, którego oczekują Sign i PublicKeyOf.
        byte[] seed = RandomNumberGenerator.GetBytes(KeySize);
        try
        {
            string privateKey = Convert.ToBase64String(seed);
            // The private key string returned to the caller remains in memory; only the byte
            // buffer is wiped.
            return (privateKey, PublicKeyOf(privateKey));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(seed);
        }
    }

    private static Ed25519PublicKeyParameters? TryParseKey(string? text)
    {
        byte[]? raw = FromBase64(text);
        // Ed25519 public keys are exactly 32 bytes; longer encodings such as OpenSSH or PKCS8
        // return null here.
        if (raw is null || raw.Length != KeySize) return null;
        try { return new Ed25519PublicKeyParameters(raw, 0); }
        catch (ArgumentException) { return null; }
    }

    private static byte[]? FromBase64(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Surrounding whitespace is trimmed first, so a key copied with a trailing newline still
        // parses.
        try { return Convert.FromBase64String(text.Trim()); }
        catch (FormatException) { return null; }
    }

    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{_keys.Count} trusted key(s)");

    /// <summary>Klucze publiczne wbudowane w agenta.</summary>
    public static IReadOnlyList<string> PinnedPublicKeys { get; } =
    [
        ReleaseKey1
    ];

    /// <summary>Weryfikator z kluczami wbudowanymi w agenta.</summary>
    public static UpdateSignature Pinned { get; } = new(PinnedPublicKeys);
}
