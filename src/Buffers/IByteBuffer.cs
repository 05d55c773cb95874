namespace ElviLor.Enc.Net.Buffers;

/// <summary>
/// Array-backed byte buffer with a writer position. The library's caller supplies the
/// implementation; BinaryUtil writes into Array from WriterIndex on and then moves WriterIndex.
/// </summary>
public interface IByteBuffer
{
    byte[] Array { get; }
    int WriterIndex { get; }
    void SetWriterIndex(int writerIndex);
    void WriteBytes(byte[] src, int srcIndex, int length);
}
