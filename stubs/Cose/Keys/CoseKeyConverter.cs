/*
 * Stand-in for the maker's WellaVia.Cose.Keys library, which no registry serves: writes the public
 * part of an EC P-256 key as a COSE_Key map (RFC 9053 section 7.1.1).
 */
using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Text;
using WellaVia.Secrets.Keys;

namespace WellaVia.Cose.Keys;

/// <summary>Converts keys to COSE_Key maps.</summary>
public interface ICoseKeyConverter
{
    /// <summary>Writes the public part of the key as an encoded COSE_Key.</summary>
    byte[] WritePublicKey(SecretKey key);
}

/// <summary>The COSE_Key writer for EC2 keys on P-256.</summary>
public sealed class DefaultCoseKeyConverter : ICoseKeyConverter
{
    /// <inheritdoc />
    public byte[] WritePublicKey(SecretKey key)
    {
        var ecdsa = key.ECDsa ?? throw new ArgumentException("Only an elliptic-curve key has a public COSE_Key.", nameof(key));
        var point = ecdsa.ExportParameters(includePrivateParameters: false);
        if (point.Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
        {
            throw new ArgumentException("Only P-256 keys are written.", nameof(key));
        }

        var writer = new CborWriter(CborConformanceMode.Canonical);
        writer.WriteStartMap(key.KeyId is null ? 4 : 5);
        writer.WriteInt32(1); // kty: EC2
        writer.WriteInt32(2);
        if (key.KeyId is not null)
        {
            writer.WriteInt32(2); // kid
            writer.WriteByteString(Encoding.UTF8.GetBytes(key.KeyId));
        }

        writer.WriteInt32(-1); // crv: P-256
        writer.WriteInt32(1);
        writer.WriteInt32(-2);
        writer.WriteByteString(point.Q.X!);
        writer.WriteInt32(-3);
        writer.WriteByteString(point.Q.Y!);
        writer.WriteEndMap();
        return writer.Encode();
    }
}
