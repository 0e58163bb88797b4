/*
 * Status list tokens through the start: issued and read back, refused when read wrongly or issued
 * with bad parameters, and used to check a token's status while it is validated.
 */
using System.Formats.Cbor;
using Microsoft.Extensions.DependencyInjection;
using WellaVia.Cose;
using WellaVia.Cwt.StatusLists;
using WellaVia.Cwt.Validation;
using WellaVia.Jose.StatusLists;

namespace WellaVia.Cwt.Tests;

public class StatusListTests
{
    private const string Uri = "https://issuer.example/statuslists/1";

    /// <summary>
    /// Shared by every read and by the nested status check; it requires the token type
    /// application/statuslist+cwt, so the list tokens these tests issue must carry it to be read.
    /// </summary>
    private static readonly CwtValidationParameters ListRules = new()
    {
        ValidAlgorithms = TestHost.Rules().ValidAlgorithms,
        ValidIssuers = [TestHost.Issuer],
        ValidationKeys = [TestHost.SigningKey],
        TokenType = "application/statuslist+cwt",
    };

    [Fact]
    public async Task A_status_list_token_round_trips_with_every_status()
    {
        using var provider = TestHost.Start();
        var service = provider.GetRequiredService<ICwtStatusListTokenService>();
        // Two bits a status over 16 statuses pack into 4 bytes; index % 4 cycles 0, 1, 2, 3, so
        // every 2-bit value appears four times.
        var list = new TokenStatusList(2, 16);
        for (var index = 0; index < 16; index++)
        {
            list[index] = (byte)(index % 4);
        }

        // One hour is 3600 whole seconds, a valid time to live, and must come back unchanged from
        // the read.
        var token = await service.IssueAsync(List(list, TimeSpan.FromHours(1)), CancellationToken.None);
        var read = await service.ReadAsync(token, Uri, ListRules, 1024, CancellationToken.None);

        Assert.Equal(TimeSpan.FromHours(1), read.TimeToLive);
        Assert.Equal(2, read.StatusList.Bits);
        Assert.All(Enumerable.Range(0, 16), index => Assert.Equal(index % 4, read.StatusList[index]));
    }

    [Theory]
    [InlineData("https://issuer.example/statuslists/2", 1024, "invalid_subject")]
    [InlineData(Uri, 2, "status_list_too_large")]
    public async Task Reading_a_status_list_token_wrongly_fails_with_its_code(string uri, int cap, string failureCode)
    {
        using var provider = TestHost.Start();
        var service = provider.GetRequiredService<ICwtStatusListTokenService>();
        // These 16 two-bit statuses decompress to 4 bytes: with cap 2 the first chunk already
        // exceeds it (0 + 4 > 2), giving status_list_too_large, while a URI other than the token's
        // subject gives invalid_subject.
        var token = await service.IssueAsync(List(new TokenStatusList(2, 16)), CancellationToken.None);

        // ReadAsync returns a ValueTask, so AsTask turns it into the Task that ThrowsAsync takes.
        var exception = await Assert.ThrowsAsync<StatusListException>(
            () => service.ReadAsync(token, uri, ListRules, cap, CancellationToken.None).AsTask());

        Assert.Equal(failureCode, exception.FailureCode);
    }

    [Theory]
    [InlineData("", Uri, 60)]
    [InlineData(TestHost.Issuer, "", 60)]
    [InlineData(TestHost.Issuer, Uri, 1.5)]
    public async Task Issuing_a_status_list_token_refuses_bad_parameters(string issuer, string uri, double ttlSeconds)
    {
        using var provider = TestHost.Start();
        var parameters = new CwtStatusListTokenParameters
        {
            Credentials = TestHost.Signing,
            Issuer = issuer,
            Uri = uri,
            StatusList = new TokenStatusList(1, 8),
            TimeToLive = TimeSpan.FromSeconds(ttlSeconds),
        };

        // 1.5 seconds fails because a time to live must be whole seconds (15,000,000 ticks leave
        // 5,000,000 over a second's 10,000,000); ThrowsAnyAsync also accepts types derived from
        // ArgumentException.
        await Assert.ThrowsAnyAsync<ArgumentException>(() => provider
            .GetRequiredService<ICwtStatusListTokenService>().IssueAsync(parameters, CancellationToken.None).AsTask());
    }

    [Theory]
    [InlineData(3, null)]
    [InlineData(5, "invalid_token_status")]
    [InlineData(null, "missing_claim")]
    public async Task Validation_checks_the_status_of_the_token_in_its_list(int? index, string? failureCode)
    {
        using var provider = TestHost.Start();
        // One bit a status over 8 entries, all 0 except index 5, which is 1.
        var list = new TokenStatusList(1, 8) { [5] = 1 };
        var listToken = await provider.GetRequiredService<ICwtStatusListTokenService>()
            .IssueAsync(List(list), CancellationToken.None);
        var claims = new Dictionary<CoseLabel, CoseValue>();
        // Index 3 reads 0 and the token stays valid; index 5 reads 1 and fails with
        // invalid_token_status; with no index no status claim is written and the check fails with
        // missing_claim.
        if (index is { } idx)
        {
            // The claim value is the CBOR map {"status_list": {"idx": idx, "uri": Uri}}, stored
            // already encoded under label 65535.
            var writer = new CborWriter();
            writer.WriteStartMap(1);
            writer.WriteTextString("status_list");
            writer.WriteStartMap(2);
            writer.WriteTextString("idx");
            writer.WriteInt32(idx);
            writer.WriteTextString("uri");
            writer.WriteTextString(Uri);
            writer.WriteEndMap();
            writer.WriteEndMap();
            claims[new CoseLabel(65535)] = CoseValue.FromEncodedValue(writer.Encode());
        }

        var token = await provider.IssueAsync(TestHost.Signed(additionalClaims: claims));
        var rules = TestHost.Rules(TestHost.SigningKey);
        // The resolver returns the issued list token only for Uri and an empty buffer for any
        // other URI.
        var result = await provider.ValidateAsync(token, new()
        {
            ValidAlgorithms = rules.ValidAlgorithms,
            ValidIssuers = rules.ValidIssuers,
            ValidationKeys = rules.ValidationKeys,
            TokenStatusCheck = new()
            {
                StatusListTokenParameters = ListRules,
                ResolveStatusListTokenAsync = (uri, _) =>
                    ValueTask.FromResult<ReadOnlyMemory<byte>>(uri == Uri ? listToken : Array.Empty<byte>()),
                MaxDecompressedSizeBytes = 1024,
            },
        });

        Assert.Equal(failureCode, result.FailureCode);
        // A null code must go with a valid result and any code with a failed one.
        Assert.Equal(failureCode is null, result.IsValid);
    }

    private static CwtStatusListTokenParameters List(TokenStatusList list, TimeSpan? timeToLive = null) => new()
    {
        Credentials = TestHost.Signing,
        Issuer = TestHost.Issuer,
        Uri = Uri,
        StatusList = list,
        TimeToLive = timeToLive,
    };
}
