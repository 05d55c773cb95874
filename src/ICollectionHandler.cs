/*
 * Untyped collection operations on object items, usable without knowing the element type.
 */
namespace ElviLor.Enc.Net;

public interface ICollectionHandler
{
    int Count { get; }
    bool IsReadOnly { get; }
    void Clear();
    void Add(object item);
    bool Remove(object item);
    bool Contains(object item);
    void CopyTo(Array array, int index);
}
