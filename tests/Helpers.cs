/*
 * These are test doubles. They provide a fixed-size IByteBuffer over an array, a builder for a
 * two-segment ReadOnlySequence, the Bound attribute the sizing code looks for, and the Sample
 * class whose layout the size tests check.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using ElviLor.Enc.Net.Buffers;

namespace ElviLor.Enc.Net.Tests;

/// <summary>Minimal array-backed IByteBuffer, as a caller would hand one in.</summary>
internal sealed class ArrayByteBuffer : IByteBuffer
{
    public ArrayByteBuffer(int capacity) => Array = new byte[capacity];
    public byte[] Array { get; }
    public int WriterIndex { get; private set; }
    public void SetWriterIndex(int writerIndex) => WriterIndex = writerIndex;
    /// <summary>
    /// Copies at the current WriterIndex and then advances it; the array never grows, so a write
    /// past capacity fails in Array.Copy.
    /// </summary>
    public void WriteBytes(byte[] src, int srcIndex, int length)
    {
        System.Array.Copy(src, srcIndex, Array, WriterIndex, length);
        WriterIndex += length;
    }
}

internal sealed class Segment : ReadOnlySequenceSegment<byte>
{
    public Segment(byte[] memory, Segment? previous = null)
    {
        Memory = memory;
        if (previous != null)
        {
            // RunningIndex is the total length of earlier segments, which ReadOnlySequence needs
            // to place positions across segments.
            RunningIndex = previous.RunningIndex + previous.Memory.Length;
            previous.Next = this;
        }
    }

    public static ReadOnlySequence<byte> Of(byte[] first, byte[] second)
    {
        var head = new Segment(first);
        var tail = new Segment(second, head);
        // Ending at second.Length makes the sequence cover both arrays whole.
        return new ReadOnlySequence<byte>(head, 0, tail, second.Length);
    }
}

/// <summary>The caller's Bound attribute, matched by name.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class BoundAttribute : Attribute
{
    public BoundAttribute(int size) => Size = size;
    public int Size { get; }
}

public class Sample
{
    public byte B;
    public int I;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 6)]
    public string S = "";
    public short[] A = new short[3];
    [Bound(4)]
    public List<short> L { get; set; } = new();
}
