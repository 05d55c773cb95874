/*
 * Gathers a type's fields and properties for MemberSet, caching them per type, and reads or writes
 * member values by reflection. Incoming values are converted to the member's declared type first.
 * GetMemberSet builds a MemberSet, whose constructor calls GetPropertyMembers, which uses
 * GetTypeAndInterfaceProperties.
 */
using System.Collections.Concurrent;
using System.Reflection;

namespace ElviLor.Enc.Net;

public static class MemberExtensions
{
    private static readonly ConcurrentDictionary<Type, MemberInfo[]> propertyMemberCache = new();

    public static IEnumerable<PropertyInfo> GetTypeAndInterfaceProperties(
        this Type type, BindingFlags flags)
    {
        if (type.IsInterface)
        {
            // An interface's GetProperties lists only what it declares itself, so all inherited
            // interfaces are added. For IB : IA, IB's properties come first, then IA's.
            return new[] { type }.Concat(type.GetInterfaces())
                .SelectMany(i => i.GetProperties(flags));
        }
        return type.GetProperties(flags);
    }

    /// <summary>
    /// Gets a member of the type.
    /// </summary>
    public static MemberInfo[] GetPropertyMembers(
        this Type type, BindingFlags flags, bool useCache = true)
    {
        if (useCache == false)
            return type.GetFields(flags).Concat(type.GetTypeAndInterfaceProperties(flags).Cast<MemberInfo>()).ToArray();

        // Two threads that miss at once may both build an array; the later assignment replaces the
        // earlier one.
        if (propertyMemberCache.TryGetValue(type, out var members) == false)
        {
            members = type.GetFields(flags).Concat(type.GetTypeAndInterfaceProperties(flags).Cast<MemberInfo>()).ToArray();
            propertyMemberCache[type] = members;
        }
        return members;
    }

    /// <summary>
    /// Gets the public instance fields and properties of the type, sorted by name.
    /// </summary>
    public static MemberSet GetMemberSet(this Type type)
    {
        return new MemberSet(type);
    }

    public static void SetValue(this MemberInfo member, object obj, object value)
    {
        // A member that is neither property nor field falls through, and nothing is set.
        switch (member)
        {
            case PropertyInfo propertyInfo:
                // A long 5 written to an int? property is converted to an int 5 first.
                propertyInfo.SetValue(obj, ChangeType(value, propertyInfo.PropertyType));
                break;
            case FieldInfo fieldInfo:
                fieldInfo.SetValue(obj, ChangeType(value, fieldInfo.FieldType));
                break;
        }
    }

    private static object? ChangeType(object value, Type type)
    {
        // Convert.ChangeType converts to neither a nullable type nor an enum, so a nullable type
        // takes its underlying type and an enum is made from its underlying integral value.
        type = Nullable.GetUnderlyingType(type) ?? type;
        // For an enum with an int underlying type, a long 2 becomes an int 2 and then the enum
        // value 2.
        return type.IsEnum
            ? Enum.ToObject(type, Convert.ChangeType(value, Enum.GetUnderlyingType(type)))
            : Convert.ChangeType(value, type);
    }

    public static object? GetValue(this MemberInfo member, object source)
    {
        return member switch
        {
            PropertyInfo propertyInfo => GetPropertyValue(propertyInfo, source),
            FieldInfo fieldInfo => fieldInfo.GetValue(source),
            _ => throw new Exception("Property must be of type FieldInfo or PropertyInfo"),
        };
    }

    private static object? GetPropertyValue(PropertyInfo propertyInfo, object source)
    {
        // No index values are available, so an indexed property yields the source object itself
        // instead of calling its getter.
        if (0 < propertyInfo.GetIndexParameters().Length)
        {
            return source;
        }
        else
        {
            return propertyInfo.GetValue(source, null);
        }
    }

    public static Type GetActualType(this MemberInfo member)
    {
        return member.MemberType switch
        {
            MemberTypes.Field => ((FieldInfo)member).FieldType,
            MemberTypes.Property => ((PropertyInfo)member).PropertyType,
            _ => throw new ArgumentException($"{nameof(member)} must be of type FieldInfo or PropertyInfo"),
        };
    }
}
