/*
 * Adapts a Memory<byte> to IByteSequence; copying and slicing work on the same underlying memory.
 */
using System;

namespace ElviLor.Enc.Net;

/// <summary>
/// Memory&lt;byte&gt;
/// </summary>
public readonly struct MemoryByteSequence : IByteSequence
{
    private readonly Memory<byte> _memory;
    public MemoryByteSequence(Memory<byte> memory)
    {
        _memory = memory;
    }

    public long Length => _memory.Length;

    public void CopyTo(Span<byte> destination)
    {
        // Throws ArgumentException when destination is shorter than Length.
        _memory.Span.CopyTo(destination);
    }

    public IByteSequence Slice(long start, long length)
    {
        // Memory<byte> indexes by int, so start and length are narrowed with casts.
        return new MemoryByteSequence(_memory.Slice((int)start, (int)length));
    }
}
