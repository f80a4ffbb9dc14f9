/*
 * Tests verification of signed key rotation and revocation documents against a ring that starts
 * with one root key. The helpers build a statement, sign its canonical statement text with the
 * chosen signer, and wrap both into a document. The tests feed these documents to the verifiers
 * and inspect the returned ring and issue codes. Every rotation here introduces the second key, so
 * a test can rotate first and then revoke with the new key.
 */
using Cyvaria.Launcher.Update.Manifests;

namespace Cyvaria.Launcher.Tests.Update;

/// <summary>Job 11: signed key rotation and revocation on a trusted key ring.</summary>
public sealed class KeyTrustTests : IDisposable
{
    private readonly TestSigner _root = new("root-1");
    private readonly TestSigner _next = new("root-2");
    private readonly TrustedKeyRing _ring = new();

    public KeyTrustTests()
    {
        // The ring starts with only the root key, so the second key is unknown until a rotation
        // adds it.
        _ring.Add(new TrustedManifestKey(_root.KeyId, ManifestAlgorithms.EcdsaP256Sha256, _root.PublicKey));
    }

    public void Dispose()
    {
        _root.Dispose();
        _next.Dispose();
    }

    private string Rotation(TestSigner signer, long sequence = 1)
    {
        KeyRotationStatement statement = new()
        {
            Sequence = sequence,
            IssuedAtUtc = TestManifests.Now.AddHours(-1),
            ExpiresAtUtc = TestManifests.Now.AddDays(30),
            AuthorizedByKeyId = signer.KeyId,
            NewKeyId = _next.KeyId,
            NewPublicKeyBase64 = _next.PublicKeyBase64
        };
        // Signs the same statement text the verifier rebuilds, so any later edit to the document
        // breaks the signature.
        return KeyRotationVerifier.WriteDocument(statement, signer.Sign(KeyRotationVerifier.WriteStatement(statement)));
    }

    private static string Revocation(TestSigner signer, string revokedKeyId)
    {
        KeyRevocationStatement statement = new()
        {
            IssuedAtUtc = TestManifests.Now.AddHours(-1),
            ExpiresAtUtc = TestManifests.Now.AddDays(30),
            AuthorizedByKeyId = signer.KeyId,
            RevokedKeyId = revokedKeyId
        };
        return KeyRevocationVerifier.WriteDocument(statement, signer.Sign(KeyRevocationVerifier.WriteStatement(statement)));
    }

    [Fact]
    public void Rotation_AddsTheNewKeyToACopyOfTheRing()
    {
        KeyRotationVerificationResult result = KeyRotationVerifier.VerifyAndApply(_ring, Rotation(_root), TestManifests.Now);

        Assert.True(result.Succeeded);
        Assert.True(result.KeyRing!.TryGet(_next.KeyId, out _));
        // The ring passed in still holds one key, so applying must return a new ring rather than
        // change this one.
        Assert.Equal(1, _ring.Count);
    }

    [Fact]
    public void Rotation_RefusesReplaysUnknownSignersAndBadSignatures()
    {
        // Passing 3 as the last applied sequence makes a statement with sequence 3 a replay,
        // because it is not newer.
        Assert.Equal(ManifestIssueCode.ReplayDetected,
            KeyRotationVerifier.VerifyAndApply(_ring, Rotation(_root, 3), TestManifests.Now, 3).Issues[0].Code);
        // Signed by the key being introduced, which the ring does not yet trust.
        Assert.Equal(ManifestIssueCode.RotationUnauthorized,
            KeyRotationVerifier.VerifyAndApply(_ring, Rotation(_next), TestManifests.Now).Issues[0].Code);

        // Editing the sequence after signing breaks the signature, and the test expects that under
        // the same unauthorized code as an unknown signer.
        string forged = Rotation(_root).Replace("\"sequence\":1", "\"sequence\":2");
        Assert.Equal(ManifestIssueCode.RotationUnauthorized,
            KeyRotationVerifier.VerifyAndApply(_ring, forged, TestManifests.Now).Issues[0].Code);
    }

    [Fact]
    public void Revocation_RemovesTheKeyButNeverBySelfRevocation()
    {
        TrustedKeyRing ring = KeyRotationVerifier.VerifyAndApply(_ring, Rotation(_root), TestManifests.Now).KeyRing!;

        KeyRevocationVerificationResult result = KeyRevocationVerifier.VerifyAndApply(ring, Revocation(_next, _root.KeyId), TestManifests.Now);

        Assert.True(result.Succeeded);
        Assert.False(result.KeyRing!.TryGet(_root.KeyId, out _));
        // A trusted key still may not revoke itself.
        Assert.False(KeyRevocationVerifier.VerifyAndApply(ring, Revocation(_root, _root.KeyId), TestManifests.Now).Succeeded);
        // Swapping the revoked id after signing must fail, because the signature covers the
        // original id.
        Assert.False(KeyRevocationVerifier.VerifyAndApply(ring, Revocation(_next, _root.KeyId).Replace(_root.KeyId, "root-3"), TestManifests.Now).Succeeded);
    }
}
