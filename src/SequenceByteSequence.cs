/*
 * Adapts a ReadOnlySequence<byte>, which may span several segments, to IByteSequence with long
 * lengths and offsets.
 */
using System;
using System.Collections.Generic;
using System.Buffers;

namespace ElviLor.Enc.Net;

/// <summary>
/// ReadOnlySequence&lt;byte&gt;
/// </summary>
public readonly struct SequenceByteSequence : IByteSequence
{
    private readonly ReadOnlySequence<byte> _sequence;

    public SequenceByteSequence(ReadOnlySequence<byte> sequence)
    {
        _sequence = sequence;
    }

    public long Length => _sequence.Length;

    public void CopyTo(Span<byte> destination)
    {
        // Copies the segments in order, and throws ArgumentException when destination is shorter
        // than Length.
        _sequence.CopyTo(destination);
    }

    public IByteSequence Slice(long start, long length)
    {
        return new SequenceByteSequence(_sequence.Slice(start, length));
    }
}
