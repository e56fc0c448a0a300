/*
 * Signs an update feed entry with a freshly generated Ed25519 key through BouncyCastle. It then
 * checks that UpdateSignature accepts the entry under that key, rejects it once the version
 * changes, and rejects it under its built-in pinned keys.
 */
using System.Text;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using PelroNo.Core.Updates;

namespace PelroNo.Tests.Updates;

public sealed class UpdateSignatureTests
{
    [Fact]
    public void Verifies_a_signed_entry_and_refuses_a_changed_one()
    {
        // The test's own key pair, signing the canonical text UpdateSignature documents.
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        var entry = new UpdateFeedEntry("1.4.0", "https://updates.example.com/PelroNo-1.4.0.msi", new string('a', 64));
        // This text must match byte for byte what Verify rebuilds from the entry, or even a
        // genuine signature fails.
        byte[] text = Encoding.UTF8.GetBytes($"pelrono-update/v1|1.4.0|{entry.DownloadUrl}|{entry.Sha256}|false");
        var signer = new Ed25519Signer();
        signer.Init(true, pair.Private);
        signer.BlockUpdate(text, 0, text.Length);
        var signed = entry with { Signature = Convert.ToBase64String(signer.GenerateSignature()) };
        var signature = new UpdateSignature([Convert.ToBase64String(((Ed25519PublicKeyParameters)pair.Public).GetEncoded())]);

        Assert.True(signature.Verify(signed));
        // Changing only the version changes the signed text, so the same signature no longer
        // verifies.
        Assert.False(signature.Verify(signed with { Version = "1.4.1" }));
        // A key generated at random is not among the pinned keys.
        Assert.False(UpdateSignature.Pinned.Verify(signed));
    }
}
