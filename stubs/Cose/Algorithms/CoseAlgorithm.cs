/*
 * Stand-in for the maker's WellaVia.Cose.Algorithms library, which no registry serves: the COSE
 * algorithms that this project uses, each with its IANA identifier, name and kind, and the catalog
 * that finds one by its identifier.
 */
using System.Diagnostics.CodeAnalysis;

namespace WellaVia.Cose.Algorithms;

/// <summary>What an algorithm does.</summary>
public enum CoseAlgorithmKind
{
    /// <summary>A digital signature, for COSE_Sign1.</summary>
    Signature,

    /// <summary>A message authentication code, for COSE_Mac0.</summary>
    Mac,

    /// <summary>A content encryption, for COSE_Encrypt0 and COSE_Encrypt.</summary>
    ContentEncryption,

    /// <summary>A way to hand the content key to a recipient of COSE_Encrypt.</summary>
    KeyDistribution,
}

/// <summary>
/// A COSE algorithm.
/// </summary>
public sealed record CoseAlgorithm(int Identifier, string Name, CoseAlgorithmKind Kind)
{
    /// <summary>ECDSA with P-256 and SHA-256.</summary>
    public static CoseAlgorithm ES256 { get; } = new(-7, "ES256", CoseAlgorithmKind.Signature);

    /// <summary>HMAC with SHA-256, not truncated.</summary>
    public static CoseAlgorithm HMAC256 { get; } = new(5, "HMAC 256/256", CoseAlgorithmKind.Mac);

    /// <summary>AES-GCM with a 128-bit key.</summary>
    public static CoseAlgorithm A128GCM { get; } = new(1, "A128GCM", CoseAlgorithmKind.ContentEncryption);

    /// <summary>AES-GCM with a 256-bit key.</summary>
    public static CoseAlgorithm A256GCM { get; } = new(3, "A256GCM", CoseAlgorithmKind.ContentEncryption);

    /// <summary>The shared key is the content key.</summary>
    public static CoseAlgorithm Direct { get; } = new(-6, "direct", CoseAlgorithmKind.KeyDistribution);
}

/// <summary>An algorithm that the catalog knows.</summary>
public sealed record CoseAlgorithmBinding(CoseAlgorithm Algorithm);

/// <summary>Finds an algorithm by its identifier.</summary>
public interface ICoseAlgorithmCatalog
{
    /// <summary>Finds the algorithm with the identifier.</summary>
    bool TryGet(int identifier, [NotNullWhen(true)] out CoseAlgorithmBinding? binding);
}

/// <summary>The catalog of the algorithms that <see cref="CoseAlgorithm"/> names.</summary>
public sealed class DefaultCoseAlgorithmCatalog : ICoseAlgorithmCatalog
{
    private static readonly Dictionary<int, CoseAlgorithmBinding> Bindings = new[]
    {
        CoseAlgorithm.ES256, CoseAlgorithm.HMAC256, CoseAlgorithm.A128GCM, CoseAlgorithm.A256GCM, CoseAlgorithm.Direct,
    }.ToDictionary(algorithm => algorithm.Identifier, algorithm => new CoseAlgorithmBinding(algorithm));

    /// <inheritdoc />
    public bool TryGet(int identifier, [NotNullWhen(true)] out CoseAlgorithmBinding? binding)
        => Bindings.TryGetValue(identifier, out binding);
}
