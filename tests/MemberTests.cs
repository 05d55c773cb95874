/*
 * Tests for CollectionHandler and the MemberInfo extensions. They cover adding, removing and
 * copying through a handler over a list and over a set, and reading and writing fields and
 * properties with value conversion. They also check interface property discovery, and
 * GetMemberSet's ordering, types, readability, writability and attribute lookups.
 */
using System.Globalization;
using System.Reflection;

namespace ElviLor.Enc.Net.Tests;

public class MemberTests
{
    [Fact]
    public void CollectionHandlerWrapsListAndSet()
    {
        var list = new List<int> { 1 };
        var handler = CollectionHandler.Create(list, typeof(int))!;
        handler.Add(2);
        Assert.Equal(new[] { 1, 2 }, list);
        Assert.True(handler.Contains(2));
        Assert.True(handler.Remove(1));
        var copy = new int[2];
        // After Remove(1) the list holds only 2, which lands at copy index 1.
        handler.CopyTo(copy, 1);
        Assert.Equal(new[] { 0, 2 }, copy);
        Assert.False(handler.IsReadOnly);

        var set = new HashSet<string>();
        var setHandler = CollectionHandler.Create(set, typeof(string))!;
        setHandler.Add("a");
        // The set keeps one entry for the repeated add, so Count is 1.
        setHandler.Add("a");
        Assert.Equal(1, setHandler.Count);
        setHandler.Clear();
        Assert.Empty(set);
    }

    public interface IBase { int Id { get; } }
    public interface IChild : IBase { string Name { get; } }

    public class Target
    {
        public int Count { get; set; }
        public string Text = "x";
        public int? Maybe { get; set; }
        public DayOfWeek Day;
    }

    [Fact]
    public void MemberExtensionsReadAndWrite()
    {
        var names = typeof(IChild).GetPropertyMembers(BindingFlags.Instance | BindingFlags.Public).Select(m => m.Name);
        // The interface's own property comes before the one inherited from IBase.
        Assert.Equal(new[] { "Name", "Id" }, names);

        var target = new Target();
        MemberInfo count = typeof(Target).GetProperty("Count")!;
        MemberInfo text = typeof(Target).GetField("Text")!;
        // SetValue converts the value to the member's type: "5" to int, 7 to string, "3" to int?,
        // and 2 to DayOfWeek.Tuesday.
        count.SetValue(target, "5");
        text.SetValue(target, 7);
        ((MemberInfo)typeof(Target).GetProperty("Maybe")!).SetValue(target, "3");
        ((MemberInfo)typeof(Target).GetField("Day")!).SetValue(target, 2);
        Assert.Equal(5, target.Count);
        Assert.Equal(5, count.GetValue(target));
        Assert.Equal("7", text.GetValue(target));
        Assert.Equal(3, target.Maybe);
        Assert.Equal(DayOfWeek.Tuesday, target.Day);
        // GetActualType gives the declared type of the property or field.
        Assert.Equal(typeof(int), count.GetActualType());
        Assert.Equal(typeof(string), text.GetActualType());
    }

    public class Record
    {
        public int Field;
        public readonly long Fixed = 1;
        public string Name { get; } = "";
        [Obsolete("old")]
        public double Value { get; set; }
    }

    [Fact]
    public void MemberSetListsMembersByName()
    {
        var members = typeof(Record).GetMemberSet();

        // Members are ordered by name, with fields and properties together.
        Assert.Equal(new[] { "Field", "Fixed", "Name", "Value" }, members.Select(m => m.Name));
        Assert.Equal(new[] { typeof(int), typeof(long), typeof(string), typeof(double) }, members.Select(m => m.Type));
        Assert.Equal(new[] { true, true, true, true }, members.Select(m => m.CanRead));
        // The readonly field and the getter-only property are not writable.
        Assert.Equal(new[] { true, false, false, true }, members.Select(m => m.CanWrite));
        Assert.True(members[3].IsDefined(typeof(ObsoleteAttribute)));
        Assert.False(members[2].IsDefined(typeof(ObsoleteAttribute)));
        // GetAttribute returns the attribute instance with its message, or null when the member
        // lacks it.
        Assert.Equal("old", ((ObsoleteAttribute)members[3].GetAttribute(typeof(ObsoleteAttribute), false)!).Message);
        Assert.Null(members[0].GetAttribute(typeof(ObsoleteAttribute), false));

        // Danish collation sorts "Aa" after "Z"; the member order must not follow the culture.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("da-DK");
        // The finally block restores the culture so later tests on the same thread run under the
        // original one.
        try
        {
            Assert.Equal(new[] { "Aaron", "Zed" }, typeof(Names).GetMemberSet().Select(m => m.Name));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    public class Names { public int Zed; public int Aaron; }
}
