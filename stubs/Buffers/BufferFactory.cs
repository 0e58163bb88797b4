/*
 * Stand-in for the maker's WellaVia.Buffers library, which no registry serves: a growing buffer
 * writer whose written data lies in one span, and which clears that data when it is disposed.
 */
using System.Buffers;

namespace WellaVia.Buffers;

/// <summary>Creates buffer writers.</summary>
public static class BufferFactory
{
    /// <summary>Creates a writer whose written data is contiguous.</summary>
    public static ContiguousBufferWriter<T> CreateContiguousBufferWriter<T>() => new();
}

/// <summary>A buffer writer that keeps its data in one array and clears it on disposal.</summary>
public sealed class ContiguousBufferWriter<T> : IBufferWriter<T>, IDisposable
{
    private readonly ArrayBufferWriter<T> inner = new();

    /// <summary>The data written so far.</summary>
    public ReadOnlySpan<T> WrittenSpan => inner.WrittenSpan;

    /// <inheritdoc />
    public void Advance(int count) => inner.Advance(count);

    /// <inheritdoc />
    public Memory<T> GetMemory(int sizeHint = 0) => inner.GetMemory(sizeHint);

    /// <inheritdoc />
    public Span<T> GetSpan(int sizeHint = 0) => inner.GetSpan(sizeHint);

    /// <inheritdoc />
    public void Dispose() => inner.Clear();
}
