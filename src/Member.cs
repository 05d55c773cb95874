/*
 * Wraps a reflected field or property so callers can read its name and declared type, look up its
 * attributes, and ask whether it can be read or written. Any other member kind makes Type,
 * CanWrite and CanRead throw NotSupportedException.
 */
using System.Diagnostics;
using System.Reflection;

namespace ElviLor.Enc.Net;

[DebuggerDisplay("{Name}")]
public sealed class Member
{
    /// <summary>
    /// Nothing checks the kind here, so an unsupported member fails only when one of the switches
    /// below reaches it.
    /// </summary>
    private readonly MemberInfo _member;

    internal Member(MemberInfo member)
    {
        _member = member;
    }

    public string Name => _member.Name;

    public Type Type => _member switch
    {
        FieldInfo fieldInfo => fieldInfo.FieldType,
        PropertyInfo propertyInfo => propertyInfo.PropertyType,
        _ => throw new NotSupportedException(_member.GetType().Name),
    };


    /// <summary>
    /// Member has a attribute or not.
    /// </summary>
    public bool IsDefined(Type attributeType)
    {
        if (attributeType == null)
            throw new ArgumentNullException(nameof(attributeType));

        // This overload also searches inherited attributes.
        return Attribute.IsDefined(_member, attributeType);
    }

    /// <summary>
    /// Gets Attribute of member
    /// </summary>
    public Attribute? GetAttribute(Type attributeType, bool inherit)
    {
        // Returns null when no matching attribute exists, and throws AmbiguousMatchException when
        // more than one does.
        return Attribute.GetCustomAttribute(_member, attributeType, inherit);
    }

    /// <summary>
    /// A field is writable unless it is readonly.
    /// </summary>
    public bool CanWrite => _member.MemberType switch
    {
        MemberTypes.Property => ((PropertyInfo)_member).CanWrite,
        MemberTypes.Field => !((FieldInfo)_member).IsInitOnly,
        _ => throw new NotSupportedException(_member.MemberType.ToString())
    };

    /// <summary>
    /// A field is always readable.
    /// </summary>
    public bool CanRead => _member.MemberType switch
    {
        MemberTypes.Property => ((PropertyInfo)_member).CanRead,
        MemberTypes.Field => true,
        _ => throw new NotSupportedException(_member.MemberType.ToString())
    };
}
