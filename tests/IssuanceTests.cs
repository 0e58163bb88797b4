/*
 * Issuing signed, MACed and encrypted CWTs through the start, each validated as a caller would: by
 * keys, by a key resolver or by a certificate chain. Also the issuer's parameter checks.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using WellaVia.Cose;
using WellaVia.Cose.Algorithms;
using WellaVia.Cose.Keys;
using WellaVia.Cwt.Issuance;
using WellaVia.Secrets.Keys;

namespace WellaVia.Cwt.Tests;

/// <summary>
/// Each test starts its own provider through TestHost.Start and validates what it issued with that
/// same provider, so issuer and validator share one container's configuration.
/// </summary>
public class IssuanceTests
{
    /// <summary>
    /// A random 32-byte HMAC key with key id "mac", created once for the type; the MAC test issues
    /// with it and its resolver hands the same instance back, so both sides use the same bytes.
    /// </summary>
    private static readonly SecretKey MacKey = new("mac", RandomNumberGenerator.GetBytes(32));

    [Fact]
    public async Task A_signed_token_carries_its_claims_and_headers_and_validates_by_its_certificate_chain()
    {
        using var provider = TestHost.Start();
        // The leaf key signs with no key id and the validation below gives no ValidationKeys, so
        // the key has to come from the leaf carried in CertificateHeaders, chained to root.
        var (root, leaf, leafKey) = TestHost.CertificateChain();
        // Only the public form of this key is compared below, against the key converter's
        // WritePublicKey output.
        var confirmation = new SecretKey("holder", ECDsa.Create(ECCurve.NamedCurves.nistP256));
        // NotBefore one minute back and ExpiresAt five minutes ahead keep the token inside its
        // lifetime when it is validated.
        var token = await provider.IssueAsync(new CwtIssuanceParameters
        {
            Credentials = new CoseCredentials(new SecretKey(null, leafKey), CoseAlgorithm.ES256),
            Issuer = TestHost.Issuer,
            Subject = "alice",
            Audiences = ["a", "b"],
            NotBefore = DateTimeOffset.UtcNow.AddMinutes(-1),
            ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5),
            CwtId = new byte[] { 1, 2, 3 },
            ConfirmationKey = confirmation,
            AdditionalClaims = new Dictionary<CoseLabel, CoseValue> { [new CoseLabel("role")] = CoseValue.FromTextString("admin") },
            TokenType = "application/cwt",
            CertificateHeaders = [leaf],
            WriteCwtTag = true,
        });

        // ValidAudiences names only "b", which is enough because the token carries both "a" and
        // "b".
        var result = await provider.ValidateAsync(token, new()
        {
            ValidAlgorithms = [CoseAlgorithm.ES256],
            ValidIssuers = [TestHost.Issuer],
            ValidAudiences = ["b"],
            CertificateChainPolicy = new CoseCertificateChainPolicy { TrustAnchors = [root] },
            TokenType = "application/cwt",
            RequiredClaims = [new CoseLabel("role")],
        });

        // WriteCwtTag puts the CBOR head of tag 61 (0xD8, 61) first, followed by 0xD2, the head of
        // tag 18, COSE_Sign1; token[..3] copies the first three bytes.
        Assert.Equal([0xD8, 61, 0xD2], token[..3]);
        Assert.True(result.IsValid, result.FailureReason);
        Assert.Equal("alice", result.Claims.Subject);
        Assert.Equal(["a", "b"], result.Claims.Audiences);
        Assert.Equal([1, 2, 3], result.Claims.CwtId!.Value.ToArray());
        // The confirmation claim must equal, byte for byte, the converter's public encoding of the
        // same ECDsa key.
        Assert.Equal(provider.GetRequiredService<ICoseKeyConverter>().WritePublicKey(confirmation), result.Claims.ConfirmationKey!.Value.ToArray());
        Assert.True(result.Claims.Claims[new CoseLabel("role")].TryGetTextString(out var role) && role == "admin");
    }

    [Fact]
    public async Task A_maced_token_validates_by_the_key_that_a_resolver_finds()
    {
        using var provider = TestHost.Start();
        var token = await provider.IssueAsync(new CwtIssuanceParameters
        {
            Credentials = new CoseCredentials(MacKey, CoseAlgorithm.HMAC256),
            Issuer = TestHost.Issuer,
        });

        // No ValidationKeys are given, so the resolver is the only key source; it answers with
        // MacKey for key id "mac" and null for any other id.
        var result = await provider.ValidateAsync(token, new()
        {
            ValidAlgorithms = [CoseAlgorithm.HMAC256],
            ValidIssuers = [TestHost.Issuer],
            ResolveValidationKeysAsync = (info, _) =>
                ValueTask.FromResult<IReadOnlyCollection<SecretKey>?>(info.KeyId == "mac" ? [MacKey] : null),
        });

        // 0xD1 is the head of tag 17, COSE_Mac0, and it comes first because no CWT tag is written
        // in front.
        Assert.Equal(0xD1, token[0]);
        Assert.True(result.IsValid, result.FailureReason);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task An_encrypted_token_is_decrypted_and_validated(bool withRecipients)
    {
        using var provider = TestHost.Start();
        // A128GCM takes a 16-byte key and A256GCM a 32-byte key, so the length follows the case;
        // with Direct the recipient's key serves as the content key.
        var contentKey = new SecretKey("content", RandomNumberGenerator.GetBytes(withRecipients ? 32 : 16));
        var token = await provider.IssueAsync(withRecipients
            ? new CwtIssuanceParameters
            {
                Credentials = TestHost.Signing,
                Issuer = TestHost.Issuer,
                EncryptionRecipients = new CoseRecipients(
                    CoseAlgorithm.A256GCM, [new CoseCredentials(contentKey, CoseAlgorithm.Direct)]),
            }
            : new CwtIssuanceParameters
            {
                Credentials = TestHost.Signing,
                Issuer = TestHost.Issuer,
                EncryptionCredentials = new CoseCredentials(contentKey, CoseAlgorithm.A128GCM),
            });

        // One rule set serves both cases: it admits both content algorithms and Direct, and the
        // signing key checks the inner signature after decryption.
        var result = await provider.ValidateAsync(token, new()
        {
            ValidAlgorithms = [CoseAlgorithm.ES256],
            ValidIssuers = [TestHost.Issuer],
            ValidationKeys = [TestHost.SigningKey],
            DecryptionKeys = [contentKey],
            ValidContentEncryptionAlgorithms = [CoseAlgorithm.A128GCM, CoseAlgorithm.A256GCM],
            ValidKeyDistributionAlgorithms = [CoseAlgorithm.Direct],
        });

        // Without recipients the message is COSE_Encrypt0, tag 16 (0xD0); with recipients it is
        // COSE_Encrypt, tag 96, whose head takes two bytes (0xD8, 96).
        Assert.Equal(withRecipients ? [0xD8, 96] : [0xD0], token[..(withRecipients ? 2 : 1)]);
        Assert.True(result.IsValid, result.FailureReason);
        Assert.NotNull(result.Decryption);
        // The decrypted content starts with 0xD2, the COSE_Sign1 tag, so the token was signed
        // first and the signed message then encrypted.
        Assert.Equal(0xD2, result.Decryption.Content.Span[0]);
    }

    [Theory]
    [InlineData("encryption algorithm as credentials")]
    [InlineData("both encryption credentials and recipients")]
    [InlineData("registered label as an additional claim")]
    [InlineData("expiration at the issue time")]
    public async Task The_issuer_refuses_bad_parameters(string fault)
    {
        using var provider = TestHost.Start();
        var now = DateTimeOffset.UtcNow;
        var encryption = new CoseCredentials(new SecretKey(null, new byte[16]), CoseAlgorithm.A128GCM);
        // The last two cases start from TestHost.Signed, so the named fault is their only change
        // from a valid signed issuance; an expiry equal to the issue time is refused, not only one
        // before it.
        var parameters = fault switch
        {
            "encryption algorithm as credentials" => new CwtIssuanceParameters { Credentials = encryption },
            "both encryption credentials and recipients" => new CwtIssuanceParameters
            {
                Credentials = TestHost.Signing,
                EncryptionCredentials = encryption,
                EncryptionRecipients = new CoseRecipients(CoseAlgorithm.A128GCM, []),
            },
            "registered label as an additional claim" => TestHost.Signed(
                additionalClaims: new Dictionary<CoseLabel, CoseValue> { [new CoseLabel(2)] = CoseValue.FromTextString("x") }),
            _ => TestHost.Signed(issuedAt: now, expiresAt: now),
        };

        // ThrowsAsync demands exactly ArgumentException; a derived type such as
        // ArgumentNullException would fail the test.
        await Assert.ThrowsAsync<ArgumentException>(() => provider.IssueAsync(parameters));
    }
}
