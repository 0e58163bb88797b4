/*
 * Stand-in for the maker's WellaVia.Secrets.Keys library, which no registry serves: a key with an
 * optional key id, holding either symmetric bytes (HMAC, AES) or an ECDSA key.
 */
using System.Security.Cryptography;

namespace WellaVia.Secrets.Keys;

/// <summary>
/// A symmetric key or an elliptic-curve key, with an optional key id.
/// </summary>
public sealed class SecretKey
{
    /// <summary>Creates a symmetric key.</summary>
    public SecretKey(string? keyId, byte[] symmetricKey) => (KeyId, SymmetricKey) = (keyId, symmetricKey);

    /// <summary>Creates an elliptic-curve key; a public key only verifies.</summary>
    public SecretKey(string? keyId, ECDsa ecdsa) => (KeyId, ECDsa) = (keyId, ecdsa);

    /// <summary>The key id, written as the COSE 'kid' header.</summary>
    public string? KeyId { get; }

    /// <summary>The symmetric key bytes, or null.</summary>
    public byte[]? SymmetricKey { get; }

    /// <summary>The elliptic-curve key, or null.</summary>
    public ECDsa? ECDsa { get; }
}
