/*
 * Wraps any ICollection<T> as an untyped ICollectionHandler. It builds the generic wrapper type by
 * reflection once per container and element type pair, then caches a factory that later calls
 * reuse.
 */
using System.Collections.Concurrent;

namespace ElviLor.Enc.Net;

public static class CollectionHandler
{
    /// <summary>
    /// Maps a container and element type pair to a factory that wraps a source object; entries are
    /// only added, never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type ContainerType, Type ElementType), Func<object, ICollectionHandler>> HandlerCache = new();

    public static ICollectionHandler? Create(object source, Type elementType)
    {
        var containerType = source.GetType();
        var cacheKey = (containerType, elementType);

        var factory = HandlerCache.GetOrAdd(cacheKey, key =>
        {
            var (_, eType) = key;

            // For eType int this builds CollectionHandler<int>; the source must implement
            // ICollection<int>, or construction fails.
            var handlerType = typeof(CollectionHandler<>).MakeGenericType(eType);

            return value => (ICollectionHandler)Activator.CreateInstance(handlerType, value)!;
        });

        if (factory == null)
        {
            return null;
        }

        return factory(source);
    }
}

/// <summary>
/// Hands each member on to the source collection, casting items to T.
/// </summary>
internal sealed class CollectionHandler<T> : ICollectionHandler
{
    private readonly ICollection<T> _source;

    public CollectionHandler(ICollection<T> source)
    {
        _source = source;
    }

    public int Count => _source.Count;
    public bool IsReadOnly => _source.IsReadOnly;
    public void Clear() => _source.Clear();
    /// <summary>
    /// Casts throw for items that are not T.
    /// </summary>
    public void Add(object item) => _source.Add((T)item);
    public bool Remove(object item) => _source.Remove((T)item);
    public bool Contains(object item) => _source.Contains((T)item);
    public void CopyTo(Array array, int index) => _source.CopyTo((T[])array, index);
}
