/*
 * Issues and reads status list tokens on top of a general CWT issuer and validator. Issuing checks
 * the parameters and encodes the list as a CBOR map holding the compressed bits. It adds that map,
 * and an optional time to live, as extra claims, then passes them to the issuer with the URI as
 * subject and the status list token type. Reading checks its arguments and the expected token
 * type, then hands the work to CwtStatusListTokenReader.
 */
using System.Buffers;
using System.Formats.Cbor;
using WellaVia.Buffers;
using WellaVia.Cose;
using WellaVia.Cwt.Issuance;
using WellaVia.Cwt.Validation;
using WellaVia.Jose.StatusLists;

namespace WellaVia.Cwt.StatusLists;

internal class DefaultCwtStatusListTokenService(ICwtIssuer issuer, ICwtValidator validator)
    : ICwtStatusListTokenService
{
    private ICwtIssuer Issuer { get; } = issuer;

    private ICwtValidator Validator { get; } = validator;

    public async ValueTask<byte[]> IssueAsync(
        CwtStatusListTokenParameters parameters,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(parameters);

        if (string.IsNullOrEmpty(parameters.Issuer))
        {
            throw new ArgumentException("The issuer is null or empty.", nameof(parameters));
        }

        if (string.IsNullOrEmpty(parameters.Uri))
        {
            throw new ArgumentException("The URI is null or empty.", nameof(parameters));
        }

        ArgumentNullException.ThrowIfNull(parameters.StatusList);

        // The time to live is validated here, before any encoding, so a bad value never reaches
        // the issuer.
        if (parameters.TimeToLive is { } timeToLive &&
            !StatusListToken.IsValidTimeToLive(timeToLive))
        {
            throw new ArgumentOutOfRangeException(
                nameof(parameters),
                timeToLive,
                "The time to live must be a positive, whole number of seconds.");
        }

        var encodedStatusList = EncodeStatusList(parameters.StatusList);

        // The capacity matches the claims added: one, or two with a time to live.
        var additionalClaims = new Dictionary<CoseLabel, CoseValue>(
            capacity: parameters.TimeToLive is null ? 1 : 2)
        {
            // The 'status_list' claim.
            [(CoseLabel)65533L] = CoseValue.FromEncodedValue(encodedStatusList),
        };

        if (parameters.TimeToLive is { } value)
        {
            // The cast drops fractions, but the value was already checked to be whole seconds; for
            // example, 3600 seconds is written as 3600.
            var seconds = (long)value.TotalSeconds;
            // The 'ttl' claim.
            additionalClaims[(CoseLabel)65534L] = CoseValue.FromInt64(seconds);
        }

        var issuanceParameters = new CwtIssuanceParameters
        {
            Credentials = parameters.Credentials,
            Issuer = parameters.Issuer,
            Subject = parameters.Uri,
            IssuedAt = parameters.IssuedAt,
            ExpiresAt = parameters.ExpiresAt,
            TokenType = "application/statuslist+cwt",
            AdditionalClaims = additionalClaims,
        };

        return await Issuer.IssueAsync(issuanceParameters, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<StatusListToken> ReadAsync(
        ReadOnlyMemory<byte> token,
        string uri,
        CwtValidationParameters parameters,
        int maxDecompressedSizeBytes,
        CancellationToken cancellationToken)
    {
        if (token.IsEmpty)
        {
            throw new ArgumentException("The token is empty.", nameof(token));
        }

        ArgumentException.ThrowIfNullOrEmpty(uri);
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxDecompressedSizeBytes, 1);

        // The type must equal, ordinally, the type that IssueAsync writes into its tokens; any
        // other value is refused before validation.
        if (!string.Equals(parameters.TokenType, "application/statuslist+cwt", StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The TokenType of the parameters of a status list token must be 'application/statuslist+cwt'.",
                nameof(parameters));
        }

        return await CwtStatusListTokenReader.ReadAsync(
            Validator, token, uri, parameters, maxDecompressedSizeBytes, cancellationToken).ConfigureAwait(false);
    }

    private static byte[] EncodeStatusList(TokenStatusList statusList)
    {
        // The writer is disposed when the method returns, which is after WriteByteString has
        // copied its bytes.
        using var lst = BufferFactory.CreateContiguousBufferWriter<byte>();
        statusList.Compress(lst);

        var writer = new CborWriter(CborConformanceMode.Strict);
        // The map has exactly two members; the reader accepts them in either order and skips any
        // others.
        writer.WriteStartMap(2);
        writer.WriteTextString("lst");
        writer.WriteByteString(lst.WrittenSpan);
        writer.WriteTextString("bits");
        writer.WriteUInt32((uint)statusList.Bits);
        writer.WriteEndMap();

        return writer.Encode();
    }
}
