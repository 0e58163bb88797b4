/*
 * Stand-in for the maker's WellaVia.Jose.StatusLists library, which no registry serves: a Token
 * Status List with 1, 2, 4 or 8 bits a status, packed least significant bits first, compressed and
 * decompressed with zlib (System.IO.Compression's ZLibStream).
 */
using System.Buffers;
using System.IO.Compression;

namespace WellaVia.Jose.StatusLists;

/// <summary>A list of token statuses.</summary>
public sealed class TokenStatusList
{
    private readonly byte[] bytes;

    /// <summary>Creates a list of <paramref name="count"/> statuses, all 0 (VALID).</summary>
    public TokenStatusList(int bits, int count)
        : this(ValidBits(bits) ? bits : throw new ArgumentOutOfRangeException(nameof(bits), "The bits must be 1, 2, 4 or 8."),
            new byte[(checked(count * bits) + 7) / 8])
    {
    }

    private TokenStatusList(int bits, byte[] bytes)
    {
        Bits = bits;
        this.bytes = bytes;
    }

    /// <summary>The bits of each status.</summary>
    public int Bits { get; }

    /// <summary>How many statuses the list holds, including the padding of its last byte.</summary>
    public int Count => bytes.Length * 8 / Bits;

    /// <summary>The status at the index.</summary>
    public byte this[int index]
    {
        get
        {
            var (offset, shift) = Locate(index);
            return (byte)((bytes[offset] >> shift) & Mask);
        }
        set
        {
            ArgumentOutOfRangeException.ThrowIfGreaterThan(value, Mask);
            var (offset, shift) = Locate(index);
            bytes[offset] = (byte)((bytes[offset] & ~(Mask << shift)) | (value << shift));
        }
    }

    private int Mask => (1 << Bits) - 1;

    /// <summary>Writes the zlib-compressed list.</summary>
    public void Compress(IBufferWriter<byte> destination)
    {
        using var output = new MemoryStream();
        using (var zlib = new ZLibStream(output, CompressionLevel.SmallestSize))
        {
            zlib.Write(bytes);
        }

        destination.Write(output.ToArray());
    }

    /// <summary>Reads a zlib-compressed list that decompresses to at most the given size.</summary>
    public static TokenStatusList Decompress(int bits, ReadOnlySpan<byte> compressed, int maxDecompressedSizeBytes)
    {
        if (!ValidBits(bits))
        {
            throw new StatusListException("The bits of the status list must be 1, 2, 4 or 8.");
        }

        try
        {
            using var zlib = new ZLibStream(new MemoryStream(compressed.ToArray()), CompressionMode.Decompress);
            using var output = new MemoryStream();
            var buffer = new byte[4096];
            int read;
            while ((read = zlib.Read(buffer)) > 0)
            {
                if (output.Length + read > maxDecompressedSizeBytes)
                {
                    throw new StatusListException("The status list is larger than allowed.")
                    {
                        FailureCode = "status_list_too_large",
                    };
                }

                output.Write(buffer, 0, read);
            }

            return new TokenStatusList(bits, output.ToArray());
        }
        catch (InvalidDataException exception)
        {
            throw new StatusListException("The status list is not valid zlib data.", exception);
        }
    }

    private static bool ValidBits(int bits) => bits is 1 or 2 or 4 or 8;

    private (int Offset, int Shift) Locate(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Count);
        return (index * Bits / 8, index * Bits % 8);
    }
}
