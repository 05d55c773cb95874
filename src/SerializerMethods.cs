using System.Reflection;

namespace ElviLor.Enc.Net;

internal static class SerializerMethods
{
    /// <summary>
    /// Public instance fields, then properties, less indexed properties: GetValue returns the
    /// source itself for an indexer, so sizing through one would never end.
    /// </summary>
    public static MemberInfo[] GetSerializableMembers(Type type)
    {
        return type.GetPropertyMembers(BindingFlags.Instance | BindingFlags.Public)
            .Where(member => member is not PropertyInfo property || property.GetIndexParameters().Length == 0)
            .ToArray();
    }
}
