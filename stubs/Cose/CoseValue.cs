/*
 * Stand-in for the maker's WellaVia.Cose library, which no registry serves: one encoded CBOR data
 * item. The factories encode a value with System.Formats.Cbor, and the readers decode the item only
 * when it has the asked-for form.
 */
using System.Diagnostics.CodeAnalysis;
using System.Formats.Cbor;

namespace WellaVia.Cose;

/// <summary>
/// One encoded CBOR data item, such as a claim or a header parameter value.
/// </summary>
public sealed class CoseValue(ReadOnlyMemory<byte> encodedValue)
{
    /// <summary>The encoded CBOR item.</summary>
    public ReadOnlyMemory<byte> EncodedValue { get; } = encodedValue;

    /// <summary>Whether the item is a CBOR map.</summary>
    public bool IsMap => Peek() == CborReaderState.StartMap;

    /// <summary>Wraps an encoded CBOR item.</summary>
    public static CoseValue FromEncodedValue(ReadOnlyMemory<byte> encodedValue) => new(encodedValue);

    /// <summary>Encodes a text string.</summary>
    public static CoseValue FromTextString(string value) => Encode(writer => writer.WriteTextString(value));

    /// <summary>Encodes an array of text strings.</summary>
    public static CoseValue FromTextStrings(IReadOnlyList<string> values) => Encode(writer =>
    {
        writer.WriteStartArray(values.Count);
        foreach (var value in values)
        {
            writer.WriteTextString(value);
        }

        writer.WriteEndArray();
    });

    /// <summary>Encodes an integer.</summary>
    public static CoseValue FromInt64(long value) => Encode(writer => writer.WriteInt64(value));

    /// <summary>Encodes a byte string.</summary>
    public static CoseValue FromByteString(ReadOnlySpan<byte> value)
    {
        var writer = new CborWriter();
        writer.WriteByteString(value);
        return new CoseValue(writer.Encode());
    }

    /// <summary>Reads a text string.</summary>
    public bool TryGetTextString([NotNullWhen(true)] out string? value)
    {
        value = Peek() == CborReaderState.TextString ? Reader().ReadTextString() : null;
        return value is not null;
    }

    /// <summary>Reads an integer that fits a long.</summary>
    public bool TryGetInt64(out long value)
    {
        value = 0;
        try
        {
            if (Peek() is CborReaderState.UnsignedInteger or CborReaderState.NegativeInteger)
            {
                value = Reader().ReadInt64();
                return true;
            }
        }
        catch (OverflowException)
        {
        }

        return false;
    }

    /// <summary>Reads a floating-point number of any precision.</summary>
    public bool TryGetDouble(out double value)
    {
        value = Peek() switch
        {
            CborReaderState.HalfPrecisionFloat => (double)Reader().ReadHalf(),
            CborReaderState.SinglePrecisionFloat => Reader().ReadSingle(),
            CborReaderState.DoublePrecisionFloat => Reader().ReadDouble(),
            _ => double.NaN,
        };
        return Peek() is CborReaderState.HalfPrecisionFloat or CborReaderState.SinglePrecisionFloat
            or CborReaderState.DoublePrecisionFloat;
    }

    /// <summary>Reads a definite-length byte string.</summary>
    public bool TryGetByteString(out ReadOnlyMemory<byte> value)
    {
        value = Peek() == CborReaderState.ByteString ? Reader().ReadByteString() : default;
        return Peek() == CborReaderState.ByteString;
    }

    /// <summary>Reads an array, each element as its own value.</summary>
    public bool TryGetArray([NotNullWhen(true)] out IReadOnlyList<CoseValue>? values)
    {
        values = null;
        if (Peek() != CborReaderState.StartArray)
        {
            return false;
        }

        var reader = Reader();
        var count = reader.ReadStartArray();
        var items = new List<CoseValue>(count ?? 4);
        while (reader.PeekState() != CborReaderState.EndArray)
        {
            items.Add(new CoseValue(reader.ReadEncodedValue()));
        }

        values = items;
        return true;
    }

    private CborReader Reader() => new(EncodedValue, CborConformanceMode.Lax);

    private CborReaderState Peek()
    {
        try
        {
            return Reader().PeekState();
        }
        catch (CborContentException)
        {
            return CborReaderState.Finished;
        }
    }

    private static CoseValue Encode(Action<CborWriter> write)
    {
        var writer = new CborWriter();
        write(writer);
        return new CoseValue(writer.Encode());
    }
}
