/*
 * Validates a CBOR Web Token and turns each rejection into a failed result with a code and a
 * message. Only argument errors and exceptions other than CoseException are thrown. ValidateAsync
 * takes the measured path only when the validate recorder is enabled. That path reads the outer
 * algorithm for a tag, times the run and records one outcome. ValidateTokenAsync checks the
 * parameters first. ValidateCoreAsync then strips tag 61, decrypts one layer if needed, verifies
 * the message and checks type, issuer, audience, lifetime, required claims and, last, token
 * status. The first failing check ends the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Formats.Cbor;
using System.Threading;
using System.Threading.Tasks;
using WellaVia.Buffers;
using WellaVia.Cose;
using WellaVia.Cose.Algorithms;
using WellaVia.Cwt.Claims;
using WellaVia.Cwt.Telemetry;
using WellaVia.Jose.Time;
using WellaVia.Secrets.Keys;

namespace WellaVia.Cwt.Validation;

/// <summary>
///     The default <see cref="ICwtValidator" />.
/// </summary>
internal class DefaultCwtValidator : ICwtValidator
{
    /// <summary>
    /// The injected collaborators are the only state; nothing is kept per token between calls.
    /// </summary>
    public DefaultCwtValidator(
        ICoseSerializer serializer,
        TimeProvider timeProvider,
        ICoseAlgorithmCatalog algorithmCatalog,
        CwtMetrics metrics)
    {
        Serializer = serializer;
        TimeProvider = timeProvider;
        AlgorithmCatalog = algorithmCatalog;
        Metrics = metrics;
    }

    private ICoseSerializer Serializer { get; }

    private TimeProvider TimeProvider { get; }

    private ICoseAlgorithmCatalog AlgorithmCatalog { get; }

    private CwtMetrics Metrics { get; }

    /// <inheritdoc />
    public ValueTask<CwtValidationResult> ValidateAsync(
        ReadOnlyMemory<byte> token, CwtValidationParameters parameters, CancellationToken cancellationToken)
    {
        // With the recorder disabled, the extra parse that only serves the algorithm tag is
        // skipped.
        if (!Metrics.Validate.IsEnabled)
            return ValidateTokenAsync(token, parameters, cancellationToken);

        return ValidateMeasuredAsync(token, parameters, cancellationToken);
    }

    /// <summary>
    /// Exactly one outcome is recorded per call. An exception is recorded and rethrown, a valid
    /// result counts as success, and anything else is a failure with the result's code.
    /// </summary>
    private async ValueTask<CwtValidationResult> ValidateMeasuredAsync(
        ReadOnlyMemory<byte> token, CwtValidationParameters parameters, CancellationToken cancellationToken)
    {
        // The tag is read before CheckParameters has run, so parameters may still be null here;
        // the token is parsed again inside the validation.
        var algorithmTag = GetAlgorithmTag(token, parameters);
        var measurement = Metrics.Validate.Start(algorithmTag);

        CwtValidationResult result;
        try
        {
            result = await ValidateTokenAsync(token, parameters, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Only a CoseException yields a failure code. For an ArgumentException from
            // CheckParameters or a cancellation, the code is null.
            var failureCode = CwtMetrics.GetFailureCode(exception);
            measurement.RecordException(exception, failureCode, cancellationToken);
            throw;
        }

        if (result.IsValid)
            measurement.RecordSuccess();
        else
            measurement.RecordFailure(result.FailureCode);

        return result;
    }

    /// <summary>
    /// Any parse error yields Other, so a malformed token is still measured; the real error is
    /// reported by the validation itself.
    /// </summary>
    private string GetAlgorithmTag(ReadOnlyMemory<byte> token, CwtValidationParameters? parameters)
    {
        CoseMessageType? untaggedMessageType = parameters?.UntaggedMessageType;
        CoseMessageInfo messageInfo;

        try
        {
            var untaggedToken = RemoveCwtTag(token);
            messageInfo = Serializer.Inspect(untaggedToken, untaggedMessageType);
        }
        catch (Exception)
        {
            return CwtMetrics.Other;
        }

        // The tag comes from the outer protected headers, so for an encrypted token it names the
        // encryption layer's algorithm, not the signature's.
        return CwtMetrics.GetHeaderAlgorithmTag(AlgorithmCatalog, messageInfo.ProtectedHeaders);
    }

    /// <summary>
    /// Cancellation and parameter errors throw before any parsing. From then on, only a
    /// CoseException becomes a failed result carrying its FailureCode and message.
    /// </summary>
    private async ValueTask<CwtValidationResult> ValidateTokenAsync(
        ReadOnlyMemory<byte> token, CwtValidationParameters parameters, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        CheckParameters(parameters);

        try
        {
            return await ValidateCoreAsync(token, parameters, cancellationToken).ConfigureAwait(false);
        }
        catch (CoseException exception)
        {
            return CwtValidationResult.Fail(exception.FailureCode, exception.Message);
        }
    }

    private async ValueTask<CwtValidationResult> ValidateCoreAsync(
        ReadOnlyMemory<byte> token, CwtValidationParameters parameters, CancellationToken cancellationToken)
    {
        //
        // A CWT may carry the CBOR tag 61, which is removed first.
        //
        var untaggedToken = RemoveCwtTag(token);

        //
        // Inspect the message, because the keys are resolved from the key identifier and the message
        // type may have to be known before the signature and the algorithms are checked.
        //
        var messageInfo = Serializer.Inspect(untaggedToken, parameters.UntaggedMessageType);

        // Stays null unless a layer is decrypted; it is handed to Success so the caller can see
        // the outer layer.
        CoseVerifiedMessage? decryption = null;

        // Only these two types are decrypted; every other type goes straight to verification.
        var isEncrypted = messageInfo.MessageType is CoseMessageType.Encrypt0 or CoseMessageType.Encrypt;

        if (isEncrypted)
        {
            var decryptionKeys = parameters.DecryptionKeys;
            // Without decryption keys, an encrypted token is a failed result, not an exception. An
            // empty but non-null collection is passed on to Decrypt.
            if (decryptionKeys == null)
                return CwtValidationResult.Fail(
                    "invalid_token",
                    "An encrypted CWT is not accepted because no decryption keys were provided.");

            var decryptionParameters = new CoseDecryptionParameters
            {
                ValidAlgorithms = parameters.ValidContentEncryptionAlgorithms,
                Keys = decryptionKeys,
                ValidKeyDistributionAlgorithms = parameters.ValidKeyDistributionAlgorithms,
                UnderstoodCriticalHeaders = parameters.UnderstoodCriticalHeaders,
                UntaggedMessageType = parameters.UntaggedMessageType,
                ClockSkew = parameters.ClockSkew
            };

            // A CoseException from Decrypt ends the run through the catch in ValidateTokenAsync.
            decryption = Serializer.Decrypt(untaggedToken, decryptionParameters);

            //
            // The enclosed message becomes the one that is authenticated from now on.
            //
            untaggedToken = decryption.Content;
            try
            {
                // The untagged message type is not applied to the enclosed message: it is null
                // here and again in the verification parameters.
                messageInfo = Serializer.Inspect(untaggedToken, null);
            }
            catch (CoseException)
            {
                return CwtValidationResult.Fail(
                    "invalid_token",
                    "The encrypted CWT does not enclose a signed or authenticated message.");
            }

            // Nested encryption is refused, so at most one layer is removed and what follows is
            // always a verification.
            if (messageInfo.MessageType is CoseMessageType.Encrypt0 or CoseMessageType.Encrypt)
                return CwtValidationResult.Fail(
                    "invalid_token",
                    "The encrypted CWT does not enclose a signed or authenticated message.");
        }

        // Explicit keys take precedence, and the callback runs only when ValidationKeys is null.
        // If neither is set, the empty collection is used, which CheckParameters allows only
        // together with a certificate chain policy.
        var keys = parameters.ValidationKeys ?? [];
        // Keys are resolved after decryption, so the callback sees the info of the message that is
        // verified, not of the encryption layer.
        if (parameters.ValidationKeys == null && parameters.ResolveValidationKeysAsync != null)
            keys = await ResolveKeysAsync(parameters, messageInfo, cancellationToken).ConfigureAwait(false);

        var understoodCriticalHeaders = parameters.UnderstoodCriticalHeaders;
        // The spread builds a new collection that adds label 16 as understood; the caller's
        // collection is left unchanged.
        if (parameters.TokenType != null)
            understoodCriticalHeaders =
            [
                ..understoodCriticalHeaders,
                new CoseLabel(16)
            ];

        // The caller's untagged message type governs only the outermost token.
        var verificationParameters = new CoseVerificationParameters
        {
            ValidAlgorithms = parameters.ValidAlgorithms,
            Keys = keys,
            ValidKeyDistributionAlgorithms = parameters.ValidKeyDistributionAlgorithms,
            ExternalAad = parameters.ExternalAad,
            UnderstoodCriticalHeaders = understoodCriticalHeaders,
            UntaggedMessageType = isEncrypted ? null : parameters.UntaggedMessageType,
            CertificateChainPolicy = parameters.CertificateChainPolicy,
            ClockSkew = parameters.ClockSkew
        };

        // The verified message supplies the protected headers for the type check and the content
        // that holds the claims.
        var message = Serializer.Verify(untaggedToken, verificationParameters);

        //
        // When a token type is expected, the absence of the header is rejected.
        //
        var tokenType = parameters.TokenType;

        if (tokenType != null)
        {
            // The type must sit in the protected headers as a text string equal in every
            // character. A missing header, an integer value or "Foo" against "foo" all fail.
            if (!message.ProtectedHeaders.TryGetValue(new CoseLabel(16), out var value)
                || !value.TryGetTextString(out var actualTokenType)
                || !string.Equals(actualTokenType, tokenType, StringComparison.Ordinal))
                return CwtValidationResult.Fail(
                    "invalid_token_type", "The token does not declare the expected type.");
        }

        IReadOnlyDictionary<CoseLabel, CoseValue> claimsMap;

        try
        {
            // Content that does not decode as a CBOR map is reported as invalid_token, not as a
            // serializer failure.
            claimsMap = Serializer.DecodeMap(message.Content);
        }
        catch (CoseException)
        {
            return CwtValidationResult.Fail("invalid_token", "The CWT claims set is not a valid CBOR map.");
        }

        var claims = CwtClaimsReader.Read(claimsMap, Serializer);

        var issuer = claims.Issuer;
        // An issuer is mandatory even though ValidIssuers is always non-empty; the match is exact
        // and case-sensitive.
        if (issuer == null
            || !ContainsOrdinal(parameters.ValidIssuers, issuer))
            return CwtValidationResult.Fail("invalid_issuer", "The issuer of the token is not accepted.");

        // Audience, lifetime and required claims run in this order, and the first failure is
        // returned.
        var audienceFailure = CheckAudience(claims, parameters);
        if (audienceFailure != null)
            return audienceFailure;

        var lifetimeFailure = CheckLifetime(claims, parameters);
        if (lifetimeFailure != null)
            return lifetimeFailure;

        // Only the presence of each label in the raw claims is checked, not its value; the first
        // missing label is named in the failure.
        foreach (var requiredClaim in parameters.RequiredClaims)
        {
            if (!claims.Claims.ContainsKey(requiredClaim))
                return CwtValidationResult.Fail(
                    "missing_claim", $"The token does not carry the required claim '{requiredClaim}'.");
        }

        //
        // The token status is checked last, because it may need to fetch and validate a Status List Token.
        //
        var tokenStatusCheck = parameters.TokenStatusCheck;
        if (tokenStatusCheck != null)
        {
            // This validator is passed along so the status check can reuse it. Its parameters were
            // already checked by the recursive call in CheckParameters.
            var statusFailure = await CwtTokenStatusChecker
                .CheckAsync(this, claims, tokenStatusCheck, cancellationToken)
                .ConfigureAwait(false);

            if (statusFailure != null)
                return statusFailure;
        }

        // Decryption is null for a token that was not encrypted.
        return CwtValidationResult.Success(claims, message, decryption);
    }

    /// <summary>
    /// A null collection from the callback becomes an empty array, so verification never receives
    /// null keys from this path.
    /// </summary>
    private static async ValueTask<IReadOnlyCollection<SecretKey>> ResolveKeysAsync(
        CwtValidationParameters parameters, CoseMessageInfo info, CancellationToken cancellationToken)
    {
        if (parameters.ResolveValidationKeysAsync == null)
            throw new InvalidOperationException("No validation key source is available.");

        var keys = await parameters.ResolveValidationKeysAsync(info, cancellationToken).ConfigureAwait(false);
        return keys ?? Array.Empty<SecretKey>();
    }

    /// <summary>
    /// Returns null when accepted. With no audiences configured, a token carrying an audience claim
    /// fails and one without passes. Otherwise one match is enough: token audiences "a" and "b"
    /// against accepted "b" pass, while a token with no audiences fails because the loop never
    /// matches.
    /// </summary>
    private static CwtValidationResult? CheckAudience(
        CwtClaimsSet claims, CwtValidationParameters parameters)
    {
        var accepted = parameters.ValidAudiences;
        if (accepted == null)
        {
            return claims.Claims.ContainsKey(CwtClaimLabels.Audience)
                ? CwtValidationResult.Fail("invalid_audience",
                    "The token names an audience and the validator names none.")
                : null;
        }

        foreach (var audience in claims.Audiences)
        {
            if (ContainsOrdinal(accepted, audience))
                return null;
        }

        return CwtValidationResult.Fail("invalid_audience", "The audience of the token is not accepted.");
    }

    /// <summary>
    /// A linear, case-sensitive search; an empty collection never matches.
    /// </summary>
    private static bool ContainsOrdinal(IReadOnlyCollection<string> values, string value)
    {
        foreach (var candidate in values)
            if (string.Equals(candidate, value, StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>
    /// Returns null when accepted. Missing times are checked first, then their order, then the
    /// times against the clock, then the maximum lifetime. Setting MaxLifetime makes an expiration
    /// time mandatory.
    /// </summary>
    private CwtValidationResult? CheckLifetime(
        CwtClaimsSet claims, CwtValidationParameters parameters)
    {
        var notBefore = claims.NotBefore;
        var issuedAt = claims.IssuedAt;
        var expiresAt = claims.ExpiresAt;

        if (notBefore == null && parameters.RequireNotBefore)
            return CwtValidationResult.Fail("invalid_lifetime", "The token is missing a not-before time.");

        if (issuedAt == null && parameters.RequireIssuedAt)
            return CwtValidationResult.Fail("invalid_lifetime", "The token is missing an issued-at time.");

        if (expiresAt == null && (parameters.RequireExpirationTime || parameters.MaxLifetime != null))
            return CwtValidationResult.Fail("invalid_lifetime", "The token is missing an expiration time.");

        if (notBefore != null && expiresAt != null && notBefore.Value > expiresAt.Value)
            return CwtValidationResult.Fail(
                "invalid_lifetime", "The not-before time of the token is after its expiration time.");

        // Treated as a tick count on the UtcTicks scale, as the comparisons below require.
        var now = TimeProvider.GetTimestampWithPrecisionInSeconds();
        // Never negative, because CheckParameters rejects a negative skew.
        var clockSkew = parameters.ClockSkew.Ticks;

        //
        // May overflow so saturate.
        //
        var latestUse = clockSkew > DateTimeOffset.MaxValue.UtcTicks - now
            ? DateTimeOffset.MaxValue.UtcTicks
            : now + clockSkew;

        // A missing time makes the lifted comparison false and passes. With a five-minute skew, a
        // not-before time up to five minutes ahead of now is accepted.
        if (notBefore?.UtcTicks > latestUse)
            return CwtValidationResult.Fail("not_yet_valid", "The token is not valid yet.");

        if (issuedAt?.UtcTicks > latestUse)
            return CwtValidationResult.Fail("not_yet_valid", "The token was issued in the future.");

        // With a five-minute skew, a token that expired four minutes ago is still accepted.
        var earliestUse = now - clockSkew;

        if (expiresAt?.UtcTicks < earliestUse)
            return CwtValidationResult.Fail("expired", "The token has expired.");

        // The lifetime runs from the earlier of issued-at and not-before, and a missing one counts
        // as latestUse. Example: issued at T, not-before T+10min, expiry T+70min and a one-hour
        // maximum give earliest T; 70 minutes exceed 60, so the token fails.
        if (parameters.MaxLifetime is { } maxLifetime)
        {
            // Cannot be null here, because the missing-expiration check already failed whenever
            // MaxLifetime is set.
            var expiration = expiresAt!.Value;
            var earliest = Math.Min(issuedAt?.UtcTicks ?? latestUse, notBefore?.UtcTicks ?? latestUse);

            if (expiration.UtcTicks - earliest > maxLifetime.Ticks)
                return CwtValidationResult.Fail(
                    "invalid_lifetime", "The lifetime of the token exceeds the maximum.");
        }

        return null;
    }

    //
    // Removes the CWT tag 61 from the start of the token, if present.
    //
    private static ReadOnlyMemory<byte> RemoveCwtTag(ReadOnlyMemory<byte> token)
    {
        try
        {
            var reader = new CborReader(token, CborConformanceMode.Strict);
            // Only one tag 61 is removed; any other tag, or a second 61, is left for Inspect.
            if (reader.PeekState() == CborReaderState.Tag && reader.PeekTag() == (CborTag)61)
            {
                reader.ReadTag();
                // Only the tag head has been read, so the remaining bytes are the enclosed item
                // and anything after it.
                var bytesRemaining = reader.BytesRemaining;
                // Tag 61 is encoded in two bytes, so for a 100-byte token, 98 bytes remain and the
                // slice starts at offset 2.
                return token[^bytesRemaining..];
            }

            return token;
        }
        catch (Exception exception) when (exception is CborContentException or InvalidOperationException)
        {
            // CBOR errors become a CoseException, so validation returns invalid_message as a
            // result and GetAlgorithmTag falls back to Other.
            throw new CoseException(
                "invalid_message", "The token is not a well-formed CBOR data item.", exception);
        }
    }

    /// <summary>
    /// Every problem here throws an ArgumentException, which leaves ValidateAsync as an exception
    /// rather than a failed result.
    /// </summary>
    private static void CheckParameters(CwtValidationParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(parameters.ValidAlgorithms);
        ArgumentNullException.ThrowIfNull(parameters.ValidIssuers);

        if (parameters.ValidAlgorithms.Count == 0)
            throw new ArgumentException("At least one valid algorithm must be named.", nameof(parameters));

        if (parameters.ValidIssuers.Count == 0)
            throw new ArgumentException("At least one valid issuer must be named, and none may be empty.", nameof(parameters));
        
        foreach (var issuer in parameters.ValidIssuers)
        {
            if (string.IsNullOrEmpty(issuer))
                throw new ArgumentException("At least one valid issuer must be named, and none may be empty.", nameof(parameters));
        }

        if (parameters.ValidationKeys == null
            && parameters.ResolveValidationKeysAsync == null
            && parameters.CertificateChainPolicy == null)
            throw new ArgumentException(
                "The validation keys, a callback that resolves them, or a certificate chain policy must be given.",
                nameof(parameters));

        CoseCertificateChainPolicy.ThrowIfUnsafe(parameters.CertificateChainPolicy, nameof(parameters));

        // A non-negative skew keeps the latest allowed use at or after now and the earliest at or
        // before it.
        if (parameters.ClockSkew < TimeSpan.Zero)
            throw new ArgumentException("The clock skew must not be negative.", nameof(parameters));

        if (parameters.MaxLifetime is { } maxLifetime && maxLifetime <= TimeSpan.Zero)
            throw new ArgumentException("The maximum lifetime must be positive.", nameof(parameters));

        // Null means no audience is configured. An empty collection is refused, since it would
        // reject every token that carries an audience.
        if (parameters.ValidAudiences is { Count: 0 })
            throw new ArgumentException(
                "When valid audiences are given, at least one must be named.", nameof(parameters));

        if (parameters.DecryptionKeys != null && parameters.ValidContentEncryptionAlgorithms.Count == 0)
            throw new ArgumentException(
                "When decryption keys are given, at least one valid content encryption algorithm must be named.",
                nameof(parameters));
        
        var tokenStatusCheck =  parameters.TokenStatusCheck;
        if (tokenStatusCheck != null)
        {
            // The status list token parameters obey the same rules, recursively for any nested
            // status check.
            CheckParameters(tokenStatusCheck.StatusListTokenParameters);
        }
    }
}
