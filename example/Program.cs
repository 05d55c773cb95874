/*
 * Prints what BinaryUtil reports for the Header layout, pads and zero-fills a small buffer,
 * reorders bytes in 4-byte units, adds to a list through a collection handler, and lists Header's
 * members. The steps are independent; only the writer is shared between the padding and zero-fill
 * lines.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using ElviLor.Enc.Net;

// byte 1, padding 3, int 4, fixed string 6, short[3] 6, Bound(2) List<short> 4: 24 bytes, aligned to 4.
Console.WriteLine($"SizeOf(Header) = {BinaryUtil.SizeOf(typeof(Header))}");
Console.WriteLine($"GetAlign(Header) = {BinaryUtil.GetAlign(typeof(Header))}");

var writer = new ArrayBufferWriter<byte>();
writer.Write(new byte[] { 0xAA });
// One byte has been written so far; UpdatePadding takes a byte count, as the tests show, and here
// that count comes from the written count and a 4-byte alignment.
BinaryUtil.UpdatePadding(writer, BinaryUtil.ComputePadding(writer.WrittenCount, 4));
BinaryUtil.FillZeros(writer, 2);
Console.WriteLine($"Padded and zero-filled: {Convert.ToHexString(writer.WrittenSpan)}");

Memory<byte> words = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
// With false each 4-byte unit comes out reversed, as the tests show for 2-byte units.
Console.WriteLine($"Big-endian in 4-byte units: {Convert.ToHexString(words.Ordering(0, 4, false))}");

var numbers = new List<int> { 1, 2 };
CollectionHandler.Create(numbers, typeof(int))!.Add(3);
Console.WriteLine($"List after Add through the handler: {string.Join(", ", numbers)}");

// Values is a readonly field, so it reports as not writable, while Extra has a setter.
foreach (var member in typeof(Header).GetMemberSet())
    Console.WriteLine($"Member {member.Name}: {member.Type.Name}, writable {member.CanWrite}");

/// <summary>The caller's own Bound attribute; BinaryUtil matches it by name.</summary>
[AttributeUsage(AttributeTargets.Property)]
sealed class BoundAttribute(int size) : Attribute
{
    public int Size { get; } = size;
}

class Header
{
    public byte Kind = 1;
    public int Length = 24;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 6)]
    public string Name = "";
    public readonly short[] Values = new short[3];
    [Bound(2)]
    public List<short> Extra { get; set; } = new();
}
