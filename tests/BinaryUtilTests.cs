/*
 * Unit tests for BinaryUtil cover several areas. They check the layout size and alignment of
 * classes, and writes into an ArrayBufferWriter and into an IByteBuffer in both byte orders. They
 * also cover zero checks, byte reordering over a Memory and over a two-segment sequence,
 * multi-dimensional index enumeration, instance creation and argument errors. Each test builds its
 * own buffers and types, so none depends on state left by another.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Text;

namespace ElviLor.Enc.Net.Tests;

public class BinaryUtilTests
{
    [Fact]
    public void SizeAndAlignOfClass()
    {
        // byte 1, pad 3, int 4, string 6, short[3] 6, Bound(4) List<short> 8.
        Assert.Equal(28, BinaryUtil.SizeOf(typeof(Sample)));
        Assert.Equal(4, BinaryUtil.GetAlign(typeof(Sample)));
        // Sizing the instance counts the five shorts actually present instead of three: 28 - 6 +
        // 10 = 32.
        Assert.Equal(32, BinaryUtil.SizeOfForInstance(new Sample { A = new short[5] }, 0));
        // At offset 6 an int is 2 bytes short of a multiple of 4, and its alignment is 4.
        Assert.Equal((2, 4), BinaryUtil.GetAlign(typeof(int), 6, 8));
        // A byte needs no padding at any offset and aligns to 1.
        Assert.Equal((0, 1), BinaryUtil.GetAlign(typeof(byte), 3, 8, true));
        // No parameterless constructor: int 4, string 6, Bound(4) short 8, pad 2.
        Assert.Equal(20, BinaryUtil.SizeOf(typeof(WithoutDefault)));
        // A member with no alignment of its own adds no padding and keeps the size so far.
        Assert.Equal(4, BinaryUtil.SizeOf(typeof(WithEmpty)));
        // byte 1, pad 1 (a 3-byte field aligns to 2), string 3, byte 1, short 2.
        Assert.Equal(8, BinaryUtil.SizeOf(typeof(OddFixedString)));
    }

    private class OddFixedString
    {
        public byte B;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
        public string S = "";
        public byte C;
        public short D;
    }

    private class Empty { }
    private class WithEmpty { public int A; public Empty E = new(); }

    private class WithoutDefault
    {
        public WithoutDefault(int value) => I = value;
        public int I;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 6)]
        public string S = "";
        [Bound(4)]
        public List<short> L { get; set; } = new();
    }

    private class WithDate { public int A; public DateTime D; }
    private class WithDecimal { public decimal M; }

    [Fact]
    public void DateTimeAndDecimalAreFixedSizeScalars()
    {
        // 16 fits int 4, 4 bytes of padding and an 8-byte DateTime at offset 8; decimal alone
        // takes 16 bytes.
        Assert.Equal(16, BinaryUtil.SizeOf(typeof(WithDate)));
        Assert.Equal(16, BinaryUtil.SizeOf(typeof(WithDecimal)));
    }

    [Fact]
    public void WritesToBufferWriter()
    {
        var writer = new ArrayBufferWriter<byte>();
        // true writes the least significant byte first (4,3,2,1); false writes the most
        // significant first, as the short 0x0102 gives 1,2.
        BinaryUtil.WriteBytes(writer, 0x01020304, true);
        BinaryUtil.WriteBytes(writer, (short)0x0102, false);
        // UpdatePadding takes a byte count, here the two zeros that bring the total from 6 to 8.
        BinaryUtil.UpdatePadding(writer, 2);
        BinaryUtil.WriteBytes(writer, 0x01020304, false);
        // The string goes into a fixed 4-byte field, so "AB" is followed by two zeros.
        BinaryUtil.WriteString(writer, "AB", Encoding.ASCII, 4);
        BinaryUtil.WriteArray(writer, new short[] { 1, 2 }, typeof(short), false);
        BinaryUtil.WriteArray(writer, new short[] { 3 }, typeof(short), true);
        BinaryUtil.FillZeros(writer, 3);
        BinaryUtil.WriteBytes(writer, 'A', true);
        BinaryUtil.WriteBytes(writer, '\u0102', false);

        Assert.Equal(new byte[] { 4, 3, 2, 1, 1, 2, 0, 0, 1, 2, 3, 4, 0x41, 0x42, 0, 0, 0, 1, 0, 2, 3, 0, 0, 0, 0, 0x41, 0, 1, 2 },
            writer.WrittenSpan.ToArray());
    }

    [Fact]
    public void WritesToByteBuffer()
    {
        var buffer = new ArrayByteBuffer(32);
        // Filling with 0xFF shows which bytes each call overwrites; index 17 stays 0xFF because
        // WriterIndex stops there.
        buffer.Array.AsSpan().Fill(0xFF);
        // The literal is an int, so four bytes 0,0,1,2 are written.
        BinaryUtil.WriteBytes(buffer, 0x0102, false);
        BinaryUtil.UpdatePadding(buffer, 4);
        BinaryUtil.WriteString(buffer, "A", Encoding.ASCII, 3);
        BinaryUtil.WriteArray(buffer, new int[] { 1 }, typeof(int), false);
        BinaryUtil.FillZeros(buffer, 2);

        Assert.Equal(17, buffer.WriterIndex);
        Assert.Equal(new byte[] { 0, 0, 1, 2, 0, 0, 0, 0, 0x41, 0, 0, 0, 0, 0, 1, 0, 0, 0xFF },
            buffer.Array.Take(18).ToArray());
        // Bytes 4 to 7 hold the padding; extending the check to 5 bytes reaches the 0x41 at index
        // 8.
        Assert.True(BinaryUtil.IsAllZeros(buffer, 4, 4));
        Assert.False(BinaryUtil.IsAllZeros(buffer, 4, 5));
    }

    [Fact]
    public void IsAllZerosFindsTheLastByteAtEveryLength()
    {
        // Lengths cover the small, 8-byte chunk and vector paths.
        for (int length = 1; length <= 100; length++)
        {
            var buffer = new ArrayByteBuffer(length);
            Assert.True(BinaryUtil.IsAllZeros(buffer, 0, length));
            buffer.Array[length - 1] = 1;
            Assert.False(BinaryUtil.IsAllZeros(buffer, 0, length));
        }
    }

    [Fact]
    public void OrderingOfMemoryAndSequence()
    {
        Memory<byte> memory = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
        Assert.Equal(new byte[] { 2, 1, 4, 3, 6, 5, 8, 7 }, memory.Ordering(0, 2, false));
        Assert.Equal(new byte[] { 8, 7, 6, 5, 4, 3, 2, 1 }, memory.Ordering(0, 8, false));
        // With units of 3 the trailing two bytes form a short unit and are reversed on their own.
        Assert.Equal(new byte[] { 3, 2, 1, 6, 5, 4, 8, 7 }, memory.Ordering(0, 3, false));
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, memory.Ordering(0, 2, true));
        Memory<byte> six = new byte[] { 1, 2, 3, 4, 5, 6 };
        // The result starts at the given offset, so bytes before it are dropped.
        Assert.Equal(new byte[] { 4, 3, 6, 5 }, six.Ordering(2, 2, false));
        Assert.Equal(new byte[] { 3, 4, 5, 6 }, six.Ordering(2, 2, true));

        var sequence = Segment.Of(new byte[] { 1, 2 }, new byte[] { 3, 4, 5, 6, 7, 8 });
        // The first 4-byte unit spans both segments, split after its second byte.
        Assert.Equal(new byte[] { 4, 3, 2, 1, 8, 7, 6, 5 }, sequence.Ordering(0, 4, false));
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, sequence.Ordering(0, 4, true));
        Assert.Equal(new byte[] { 4, 3, 6, 5, 8, 7 }, sequence.Ordering(2, 2, false));
    }

    [Fact]
    public void IndicesOfEachRank()
    {
        // Indices yields every index tuple of the array, with the last dimension varying fastest.
        static string Joined(Array array) => string.Join(" ", BinaryUtil.Indices(array).Select(i => string.Join(",", i)));

        Assert.Equal("0 1", Joined(new int[2]));
        Assert.Equal("0,0 0,1 1,0 1,1", Joined(new int[2, 2]));
        Assert.Equal("0,0,0 0,0,1", Joined(new int[1, 1, 2]));
        Assert.Equal("0,0,0,0 0,0,0,1", Joined(new int[1, 1, 1, 2]));
    }

    private class NoDefault
    {
        public NoDefault(int value) { }
    }

    [Fact]
    public void CreatesInstances()
    {
        Assert.IsType<Sample>(BinaryUtil.CreateInstance(typeof(Sample)));
        Assert.Equal(0, BinaryUtil.CreateInstance(typeof(int)));
        // CreateInstance throws when there is no parameterless constructor, while InstanceOf
        // returns null for the same type.
        Assert.Throws<MissingMethodException>(() => BinaryUtil.CreateInstance(typeof(NoDefault)));
        Assert.IsType<Sample>(BinaryUtil.InstanceOf(typeof(Sample)));
        Assert.Null(BinaryUtil.InstanceOf(typeof(NoDefault)));
    }

    [Fact]
    public void ErrorPaths()
    {
        Assert.Throws<ArgumentNullException>(() => BinaryUtil.GetAlign(null!, 0));
        // A negative offset and a negative third argument are both rejected.
        Assert.Throws<ArgumentException>(() => BinaryUtil.GetAlign(typeof(int), -1));
        Assert.Throws<ArgumentException>(() => BinaryUtil.GetAlign(typeof(int), 0, -1));

        var buffer = new ArrayByteBuffer(8);
        buffer.Array[7] = 1;
        Assert.True(BinaryUtil.IsAllZeros(buffer, 4, 8));

        // The call returns 4 and writes only the first 4 bytes, "TOO ".
        Assert.Equal(4, BinaryUtil.WriteString(buffer, "TOO LONG", Encoding.ASCII, 4));
        Assert.Equal("TOO "u8.ToArray(), buffer.Array.Take(4));
    }
}
