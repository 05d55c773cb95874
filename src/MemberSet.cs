using System.Diagnostics;
using System.Reflection;

namespace ElviLor.Enc.Net;

/// <summary>
/// Members are public instance fields and properties, sorted by name with case-insensitive
/// ordinal comparison, so indexes stay stable for a given type under any culture.
/// </summary>
[DebuggerDisplay("Count = {Count}")]
public sealed class MemberSet : IReadOnlyList<Member>
{
    private readonly Member[] _members;

    internal MemberSet(Type type)
    {
        // Uses the shared cache, so repeated sets for one type reuse the same reflected members.
        _members = type.GetPropertyMembers(BindingFlags.Instance | BindingFlags.Public)
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Select(member => new Member(member)).ToArray();
    }

    public IEnumerator<Member> GetEnumerator()
    {
        foreach (var member in _members)
        {
            yield return member;
        }
    }

    public int Count => _members.Length;

    public Member this[int index] => _members[index];

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
