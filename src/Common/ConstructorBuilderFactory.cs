using System.Collections.Concurrent;
using System.Reflection;

namespace ElviLor.Enc.Common;

/// <summary>
/// Creates instances through constructors found once per type, binding flags and argument types.
/// </summary>
public static class ConstructorBuilderFactory
{
    private static readonly ConcurrentDictionary<(Type Type, BindingFlags Flags, string ArgumentTypes), ConstructorInfo?> ConstructorCache = new();

    public static ConstructorBuilder Create(Type type)
    {
        return new ConstructorBuilder(type);
    }

    internal static ConstructorInfo? GetConstructor(Type type, BindingFlags flags, Type[] argumentTypes)
    {
        var key = (type, flags, string.Join(",", argumentTypes.Select(t => t.AssemblyQualifiedName)));
        return ConstructorCache.GetOrAdd(key, _ => type.GetConstructor(flags, null, argumentTypes, null));
    }
}

public sealed class ConstructorBuilder
{
    private readonly Type _type;
    private BindingFlags _flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public;

    internal ConstructorBuilder(Type type)
    {
        _type = type;
    }

    public ConstructorBuilder BindingFlags(BindingFlags flags)
    {
        _flags = flags;
        return this;
    }

    /// <summary>
    /// Invokes the constructor whose parameters take the argument types; a value type given no
    /// arguments gets its default instance. Throws MissingMethodException when none fits.
    /// </summary>
    public object Create(object[] args)
    {
        var argumentTypes = args.Select(arg => arg?.GetType() ?? typeof(object)).ToArray();
        var constructor = ConstructorBuilderFactory.GetConstructor(_type, _flags, argumentTypes);
        if (constructor != null)
            return constructor.Invoke(args);
        if (_type.IsValueType && args.Length == 0)
            return Activator.CreateInstance(_type)!;

        throw new MissingMethodException(_type.FullName, ".ctor");
    }
}
