/*
 * A measurable byte sequence that copies into spans and slices by range.
 */
namespace ElviLor.Enc.Net;

/// <summary>
/// バイト列を認識するためのインターフェース
/// </summary>
public interface IByteSequence
{
    long Length { get; }
    void CopyTo(Span<byte> destination);
    IByteSequence Slice(long start, long length);
}
