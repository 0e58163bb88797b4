/*
 * The validator's rejections, each a failed result with its failure code, and its parameter
 * checks, each an ArgumentException.
 */
using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Security.Cryptography.Cose;
using WellaVia.Cose;
using WellaVia.Cose.Algorithms;
using WellaVia.Cwt.Validation;
using WellaVia.Secrets.Keys;

namespace WellaVia.Cwt.Tests;

public class ValidationTests
{
    [Theory]
    [InlineData("wrong key", "invalid_signature")]
    [InlineData("changed signature", "invalid_signature")]
    [InlineData("algorithm not accepted", "invalid_algorithm")]
    [InlineData("unknown critical header", "unsupported_critical_header")]
    [InlineData("wrong typ", "invalid_token_type")]
    [InlineData("wrong iss", "invalid_issuer")]
    [InlineData("wrong aud", "invalid_audience")]
    [InlineData("expired", "expired")]
    [InlineData("not yet valid", "not_yet_valid")]
    [InlineData("lifetime above the maximum", "invalid_lifetime")]
    [InlineData("missing nbf", "invalid_lifetime")]
    [InlineData("missing required claim", "missing_claim")]
    [InlineData("encrypted without decryption keys", "invalid_token")]
    [InlineData("untrusted certificate chain", "untrusted_certificate")]
    [InlineData("not CBOR", "invalid_message")]
    public async Task A_rejected_token_is_a_failed_result_with_its_code(string fault, string failureCode)
    {
        using var provider = TestHost.Start();
        var now = DateTimeOffset.UtcNow;
        // Only the untrusted-chain case builds a chain; in every other case chain stays default
        // and its members are never read.
        var chain = fault == "untrusted certificate chain" ? TestHost.CertificateChain() : default;
        // This key has the same key id as SigningKey, so the two differ only in key material and a
        // token checked with it fails at the signature.
        var otherKey = new SecretKey("signing", ECDsa.Create(ECCurve.NamedCurves.nistP256));
        // Times follow from now: expired has a two-hour-old issue time and an expiry ten minutes
        // ago; not yet valid puts not-before ten minutes ahead; a two-hour expiry meets a one-hour
        // maximum below.
        var issued = fault switch
        {
            "wrong typ" => TestHost.Signed(tokenType: "application/other"),
            "expired" => TestHost.Signed(issuedAt: now.AddHours(-2), expiresAt: now.AddMinutes(-10)),
            "not yet valid" => TestHost.Signed(notBefore: now.AddMinutes(10), expiresAt: now.AddHours(1)),
            "lifetime above the maximum" => TestHost.Signed(expiresAt: now.AddHours(2)),
            _ => TestHost.Signed(),
        };
        // Cases TestHost.Signed cannot express build the token another way; the encrypted one
        // offers no decryption keys, so the signed content is never reached, and the two bytes of
        // not CBOR are not a well-formed CBOR item.
        var token = fault switch
        {
            "unknown critical header" => SignWithCriticalHeader(),
            "encrypted without decryption keys" => await provider.IssueAsync(new()
            {
                Credentials = TestHost.Signing,
                Issuer = TestHost.Issuer,
                EncryptionCredentials = new CoseCredentials(new SecretKey(null, new byte[16]), CoseAlgorithm.A128GCM),
            }),
            "untrusted certificate chain" => await provider.IssueAsync(new()
            {
                Credentials = new CoseCredentials(new SecretKey(null, chain.LeafKey), CoseAlgorithm.ES256),
                Issuer = TestHost.Issuer,
                CertificateHeaders = [chain.Leaf],
            }),
            "not CBOR" => [0xFF, 0x00],
            _ => await provider.IssueAsync(issued),
        };
        if (fault == "changed signature")
        {
            // Flipping the low bit of the last byte changes the signature, which COSE_Sign1
            // encodes as the last element of its array, and leaves every other byte intact.
            token[^1] ^= 1;
        }

        // Each case below copies these base rules and changes only the field tied to its fault, so
        // the expected code can come from that field alone.
        var rules = TestHost.Rules(fault == "wrong key" ? otherKey : TestHost.SigningKey);
        // The untrusted-chain rules drop ValidationKeys, so the key must come from the certificate
        // header, and trust a root from a second CertificateChain call, which did not issue the
        // token's leaf; for missing nbf, TestHost.Signed sets no not-before time.
        rules = fault switch
        {
            "algorithm not accepted" => new() { ValidAlgorithms = [CoseAlgorithm.HMAC256], ValidIssuers = rules.ValidIssuers, ValidationKeys = rules.ValidationKeys },
            "wrong typ" => new() { ValidAlgorithms = rules.ValidAlgorithms, ValidIssuers = rules.ValidIssuers, ValidationKeys = rules.ValidationKeys, TokenType = "application/cwt" },
            "wrong iss" => new() { ValidAlgorithms = rules.ValidAlgorithms, ValidIssuers = ["https://other.example"], ValidationKeys = rules.ValidationKeys },
            "wrong aud" => new() { ValidAlgorithms = rules.ValidAlgorithms, ValidIssuers = rules.ValidIssuers, ValidationKeys = rules.ValidationKeys, ValidAudiences = ["api"] },
            // Five minutes of skew do not cover a not-before time ten minutes ahead.
            "not yet valid" => new() { ValidAlgorithms = rules.ValidAlgorithms, ValidIssuers = rules.ValidIssuers, ValidationKeys = rules.ValidationKeys, ClockSkew = TimeSpan.FromMinutes(5) },
            "lifetime above the maximum" => new() { ValidAlgorithms = rules.ValidAlgorithms, ValidIssuers = rules.ValidIssuers, ValidationKeys = rules.ValidationKeys, MaxLifetime = TimeSpan.FromHours(1) },
            "missing nbf" => new() { ValidAlgorithms = rules.ValidAlgorithms, ValidIssuers = rules.ValidIssuers, ValidationKeys = rules.ValidationKeys, RequireNotBefore = true },
            "missing required claim" => new() { ValidAlgorithms = rules.ValidAlgorithms, ValidIssuers = rules.ValidIssuers, ValidationKeys = rules.ValidationKeys, RequiredClaims = [new CoseLabel(7)] },
            "untrusted certificate chain" => new() { ValidAlgorithms = rules.ValidAlgorithms, ValidIssuers = rules.ValidIssuers, CertificateChainPolicy = new() { TrustAnchors = [TestHost.CertificateChain().Root] } },
            _ => rules,
        };

        var result = await provider.ValidateAsync(token, rules);

        Assert.False(result.IsValid);
        Assert.Equal(failureCode, result.FailureCode);
    }

    [Fact]
    public async Task The_clock_skew_accepts_a_token_that_expired_within_it()
    {
        using var provider = TestHost.Start();
        var now = DateTimeOffset.UtcNow;
        // The token expired four minutes ago, inside five minutes of skew, and was issued an hour
        // back with no MaxLifetime to limit it, so it passes.
        var token = await provider.IssueAsync(TestHost.Signed(issuedAt: now.AddHours(-1), expiresAt: now.AddMinutes(-4)));
        var rules = TestHost.Rules(TestHost.SigningKey);

        var result = await provider.ValidateAsync(token, new()
        {
            ValidAlgorithms = rules.ValidAlgorithms,
            ValidIssuers = rules.ValidIssuers,
            ValidationKeys = rules.ValidationKeys,
            ClockSkew = TimeSpan.FromMinutes(5),
        });

        Assert.True(result.IsValid, result.FailureReason);
    }

    [Theory]
    [InlineData("no algorithm")]
    [InlineData("empty issuer")]
    [InlineData("no key source")]
    [InlineData("chain policy without anchors")]
    [InlineData("negative skew")]
    [InlineData("zero maximum lifetime")]
    [InlineData("empty audiences")]
    [InlineData("decryption keys without algorithms")]
    [InlineData("bad status list token parameters")]
    public async Task The_validator_refuses_bad_parameters(string fault)
    {
        using var provider = TestHost.Start();
        // The token is valid, so only the parameter set can be refused; each case departs from
        // TestHost.Rules in one field.
        var token = await provider.IssueAsync(TestHost.Signed());
        var rules = TestHost.Rules(TestHost.SigningKey);
        // The decryption case gives an empty DecryptionKeys list with no content-encryption
        // algorithms; the last case nests status list rules with no issuers and no key source.
        CwtValidationParameters parameters = fault switch
        {
            "no algorithm" => new() { ValidAlgorithms = [], ValidIssuers = rules.ValidIssuers, ValidationKeys = rules.ValidationKeys },
            "empty issuer" => new() { ValidAlgorithms = rules.ValidAlgorithms, ValidIssuers = [""], ValidationKeys = rules.ValidationKeys },
            "no key source" => new() { ValidAlgorithms = rules.ValidAlgorithms, ValidIssuers = rules.ValidIssuers },
            "chain policy without anchors" => new() { ValidAlgorithms = rules.ValidAlgorithms, ValidIssuers = rules.ValidIssuers, CertificateChainPolicy = new() { TrustAnchors = [] } },
            "negative skew" => new() { ValidAlgorithms = rules.ValidAlgorithms, ValidIssuers = rules.ValidIssuers, ValidationKeys = rules.ValidationKeys, ClockSkew = TimeSpan.FromSeconds(-1) },
            "zero maximum lifetime" => new() { ValidAlgorithms = rules.ValidAlgorithms, ValidIssuers = rules.ValidIssuers, ValidationKeys = rules.ValidationKeys, MaxLifetime = TimeSpan.Zero },
            "empty audiences" => new() { ValidAlgorithms = rules.ValidAlgorithms, ValidIssuers = rules.ValidIssuers, ValidationKeys = rules.ValidationKeys, ValidAudiences = [] },
            "decryption keys without algorithms" => new() { ValidAlgorithms = rules.ValidAlgorithms, ValidIssuers = rules.ValidIssuers, ValidationKeys = rules.ValidationKeys, DecryptionKeys = [] },
            _ => new()
            {
                ValidAlgorithms = rules.ValidAlgorithms,
                ValidIssuers = rules.ValidIssuers,
                ValidationKeys = rules.ValidationKeys,
                TokenStatusCheck = new()
                {
                    StatusListTokenParameters = new() { ValidAlgorithms = rules.ValidAlgorithms, ValidIssuers = [] },
                    ResolveStatusListTokenAsync = (_, _) => ValueTask.FromResult<ReadOnlyMemory<byte>>(token),
                    MaxDecompressedSizeBytes = 1024,
                },
            },
        };

        // ThrowsAsync demands exactly ArgumentException, not a derived type.
        await Assert.ThrowsAsync<ArgumentException>(() => provider.ValidateAsync(token, parameters));
    }

    /// <summary>
    /// Signs with the platform's CoseSign1Message directly, so the message can carry a header label
    /// the validator is not told about.
    /// </summary>
    private static byte[] SignWithCriticalHeader()
    {
        // The claims map holds claim 1 with TestHost.Issuer, so the issuer check passes and only
        // the critical header can fail.
        var writer = new CborWriter();
        writer.WriteStartMap(1);
        writer.WriteInt32(1);
        writer.WriteTextString(TestHost.Issuer);
        writer.WriteEndMap();
        // The critical-headers value is a one-element CBOR array holding the unsigned integer 99
        // (0x81 array of one, 0x18 one-byte integer), listing header 99 as critical.
        var headers = new CoseHeaderMap
        {
            [new CoseHeaderLabel(99)] = CoseHeaderValue.FromInt32(1),
            [CoseHeaderLabel.CriticalHeaders] = CoseHeaderValue.FromEncodedValue([0x81, 0x18, 99]),
        };
        // The third CoseSigner argument is the protected header map, where the critical list
        // belongs; SigningKey with SHA-256 signs as ES256, which the rules accept.
        return CoseSign1Message.SignEmbedded(writer.Encode(), new CoseSigner(TestHost.SigningKey.ECDsa!, HashAlgorithmName.SHA256, headers));
    }
}
