/*
 * Computes how many bytes an object or type takes when its serializable members are laid out with
 * alignment padding, and writes primitives, enums, strings and primitive arrays into an
 * IBufferWriter or IByteBuffer. SizeOf(Type) sizes a cached default instance, or walks the type
 * alone when none can be built; both walks take alignment from CalculateAlign and GetAlign and
 * fixed counts from MarshalAs SizeConst or a Bound attribute. Writes size a value with GetSize,
 * copy its in-memory bytes into a span and, for big-endian output, reverse them with the Span
 * Ordering helper. Every cache is a static concurrent dictionary shared by all callers.
 */
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

using ElviLor.Enc.Common;
using ElviLor.Enc.Net.Buffers;

namespace ElviLor.Enc.Net;

/// <summary>
/// バイナリシリアライゼーションユーティリティクラス
/// アライメントを考慮したメモリ配置計算とバイナリデータの読み書き機能を提供
/// </summary>
public static class BinaryUtil
{
    #region Constants and Fields

    /// <summary>
    /// 型別アライメント情報のキャッシュ
    /// 型のアライメント計算結果を保存して再計算を防止
    /// </summary>
    private static readonly ConcurrentDictionary<Type, int> TypeAlignments = new();

    /// <summary>
    /// MarshalAs属性情報のキャッシュ
    /// リフレクションベースの属性情報を高速化
    /// </summary>
    private static readonly ConcurrentDictionary<object, MarshalAsInfo> MarshalAsCache = new();

    /// <summary>
    /// フィールドサイズのキャッシュ
    /// MarshalAsフィールドサイズの計算結果を保存
    /// </summary>
    private static readonly ConcurrentDictionary<(Type Type, int Align, bool IsDefaultAlign), int> FieldSizeCache = new();

    /// <summary>
    /// パディング用のゼロ配列
    /// 境界合わせ操作で使用される定数配列
    /// </summary>
    public static readonly byte[] PADDING = new byte[8];

    /// <summary>
    /// 型とアライメント別サイズキャッシュ
    /// SizeOf計算結果を保存して重複計算を防止
    /// </summary>
    private static readonly ConcurrentDictionary<(Type Type, int Align), int> SIZES = new();

    /// <summary>
    /// インスタンス生成キャッシュ
    /// 型情報ベースのインスタンス生成を高速化
    /// </summary>
    private static readonly ConcurrentDictionary<Type, object?> InstanceCache = new();

    /// <summary>
    /// MarshalAs情報を格納する構造体
    /// </summary>
    private readonly struct MarshalAsInfo
    {
        /// <summary>
        /// Element count from the MarshalAs SizeConst; CheckMarshalAs only builds an entry when
        /// this is greater than zero, so a cached entry always has a positive count.
        /// </summary>
        public readonly int SizeConst;
        /// <summary>
        /// Declared type of the type or field carrying the attribute (for a FieldInfo its
        /// FieldType); it forms part of the FieldSizeCache key that gives the size of one element.
        /// </summary>
        public readonly Type FieldType;

        public MarshalAsInfo(int sizeConst, Type fieldType)
        {
            SizeConst = sizeConst;
            FieldType = fieldType;
        }
    }

    #endregion Constants and Fields

    #region Array and Index Utilities

    /// <summary>
    /// 配列のすべてのインデックスを生成
    /// </summary>
    /// <param name="array">インデックスを生成する配列</param>
    /// <returns>配列の全インデックスを表す列挙子</returns>
    public static IEnumerable<int[]> Indices(Array array)
    {
        // Elements are visited in row-major order with the last index changing fastest. Arrays of
        // rank above four yield no indices, so SizeOf adds nothing for their elements unless the
        // element type is primitive.
        return array.Rank switch
        {
            1 => Indices(array.GetLength(0)),
            2 => Indices(array.GetLength(0), array.GetLength(1)),
            3 => Indices(array.GetLength(0), array.GetLength(1), array.GetLength(2)),
            4 => Indices(array.GetLength(0), array.GetLength(1), array.GetLength(2), array.GetLength(3)),
            _ => Enumerable.Empty<int[]>(),
        };
    }

    /// <summary>
    /// 1次元配列のインデックスを生成
    /// </summary>
    /// <param name="s1">第1次元のサイズ</param>
    /// <returns>インデックス配列の列挙子</returns>
    public static IEnumerable<int[]> Indices(int s1)
    {
        // Each step yields a fresh int[], so a caller may keep or change one index without
        // affecting later ones; a size of zero or less yields nothing.
        for (int i1 = 0; i1 < s1; i1++)
            yield return new[] { i1 };
    }

    /// <summary>
    /// 2次元配列のインデックスを生成
    /// </summary>
    /// <param name="s1">第1次元のサイズ</param>
    /// <param name="s2">第2次元のサイズ</param>
    /// <returns>インデックス配列の列挙子</returns>
    public static IEnumerable<int[]> Indices(int s1, int s2)
    {
        // Example: sizes 2 and 3 yield {0,0}, {0,1}, {0,2}, {1,0}, {1,1}, {1,2}.
        for (int i1 = 0; i1 < s1; i1++)
            for (int i2 = 0; i2 < s2; i2++)
                yield return new[] { i1, i2 };
    }

    /// <summary>
    /// 3次元配列のインデックスを生成
    /// </summary>
    /// <param name="s1">第1次元のサイズ</param>
    /// <param name="s2">第2次元のサイズ</param>
    /// <param name="s3">第3次元のサイズ</param>
    /// <returns>インデックス配列の列挙子</returns>
    public static IEnumerable<int[]> Indices(int s1, int s2, int s3)
    {
        // The number of indices yielded is s1 × s2 × s3; if any size is zero, nothing is yielded.
        for (int i1 = 0; i1 < s1; i1++)
            for (int i2 = 0; i2 < s2; i2++)
                for (int i3 = 0; i3 < s3; i3++)
                    yield return new[] { i1, i2, i3 };
    }

    /// <summary>
    /// 4次元配列のインデックスを生成
    /// </summary>
    /// <param name="s1">第1次元のサイズ</param>
    /// <param name="s2">第2次元のサイズ</param>
    /// <param name="s3">第3次元のサイズ</param>
    /// <param name="s4">第4次元のサイズ</param>
    /// <returns>インデックス配列の列挙子</returns>
    public static IEnumerable<int[]> Indices(int s1, int s2, int s3, int s4)
    {
        // Same pattern with four nested loops; a 2×1×1×2 array yields {0,0,0,0}, {0,0,0,1},
        // {1,0,0,0}, {1,0,0,1}.
        for (int i1 = 0; i1 < s1; i1++)
            for (int i2 = 0; i2 < s2; i2++)
                for (int i3 = 0; i3 < s3; i3++)
                    for (int i4 = 0; i4 < s4; i4++)
                        yield return new[] { i1, i2, i3, i4 };
    }

    #endregion Array and Index Utilities

    #region Instance Creation

    /// <summary>
    /// 指定された型のインスタンスを作成
    /// パフォーマンス向上のためキャッシュされたコンストラクタ情報を使用
    /// </summary>
    /// <param name="type">インスタンスを作成する型</param>
    /// <returns>作成されたインスタンス</returns>
    public static object CreateInstance(Type type)
    {
        // Unlike InstanceOf, the result is neither cached nor guarded by a catch, so each call
        // builds a new object with public instance binding and an empty argument list, and any
        // exception reaches the caller.
        return ConstructorBuilderFactory
            .Create(type)
            .BindingFlags(BindingFlags.Instance | BindingFlags.Public)
            .Create(Array.Empty<object>());
    }

    /// <summary>
    /// 指定された型のデフォルトインスタンスを取得
    /// 例外処理付きで安全にインスタンスを作成し、失敗時はnullを返す
    /// </summary>
    /// <param name="type">インスタンスを取得する型</param>
    /// <returns>作成されたインスタンスまたはnull</returns>
    public static object? InstanceOf(Type type)
    {
        // The result, null included, is stored once per type, so every later caller receives the
        // same object; changing that object changes what later sizing sees. For a value type
        // Activator returns a boxed default value.
        return InstanceCache.GetOrAdd(type, t =>
        {
            try
            {
                // Only the listed exception kinds become null; any other exception escapes
                // GetOrAdd and nothing is cached for that type, so the next call tries again.
                return Activator.CreateInstance(t);
            }
            catch (Exception e) when (e is MissingMethodException or MemberAccessException or TypeLoadException or TargetInvocationException)
            {
                // Configクラスのように適切なコンストラクタを持たないクラスの場合
                return null;
            }
        });
    }

    #endregion Instance Creation

    #region Type Analysis and Alignment

    /// <summary>
    /// 型がシリアライズ可能なプリミティブ型かどうかを判定
    /// </summary>
    /// <param name="type">判定対象の型</param>
    /// <returns>シリアライズ可能なプリミティブ型の場合true</returns>
    internal static bool IsSerializablePrimitive(Type? type)
    {
        // DateTime and decimal are not CLR primitives but are treated as fixed-size values here;
        // string and enums return false, so callers test IsEnum separately.
        return type != null && (type.IsPrimitive || type == typeof(DateTime) || type == typeof(decimal));
    }

    /// <summary>
    /// パディングサイズを計算
    /// バイト境界合わせのために必要なパディングバイト数を計算
    /// </summary>
    /// <param name="offset">現在のオフセット位置</param>
    /// <param name="align">アライメントサイズ（2のべき乗である必要がある）</param>
    /// <returns>必要なパディングサイズ</returns>
    public static int ComputePadding(int offset, int align)
    {
        // Rounds offset up to the next multiple of align using two's complement; align must be a
        // power of two or the mask is meaningless. Example: offset 5, align 4 gives -5 & 3 = 3, so
        // the next field starts at 8. Offset already aligned, or align 0 (none), gives 0.
        return align == 0 ? 0 : -offset & (align - 1);
    }


    /// <summary>
    /// 型のサイズを取得
    /// プリミティブ型とEnumの場合はネストした型情報を取得
    /// </summary>
    /// <param name="type">サイズを取得する型</param>
    /// <returns>型のサイズ（バイト単位）</returns>
    internal static int GetSize(Type type)
    {
        // An enum is sized by its underlying type, so an enum backed by long gives 8. Any type not
        // listed, such as string, a class or a struct, gives 0.
        return type.IsEnum
          ? GetSize(Enum.GetUnderlyingType(type))
          : type switch
          {
              Type t when t == typeof(byte) || t == typeof(sbyte) || t == typeof(bool) => 1,
              Type t when t == typeof(short) || t == typeof(ushort) || t == typeof(char) => 2,
              Type t when t == typeof(int) || t == typeof(uint) || t == typeof(float) => 4,
              Type t when t == typeof(long) || t == typeof(ulong) || t == typeof(double) || t == typeof(DateTime) => 8,
              Type t when t == typeof(decimal) => 16,
              _ => 0
          };
    }

    /// <summary>
    /// 型のアライメントを取得
    /// アライメント情報をキャッシュから取得し、未存在時は計算して返す
    /// </summary>
    /// <param name="type">アライメントを取得する型</param>
    /// <returns>型のアライメントサイズ（バイト単位）</returns>
    public static int GetAlign(Type type)
    {
        // Alignment is computed once per type by CalculateAlign seeded with 0 and kept in
        // TypeAlignments; a type with no sized members caches 0, which ComputePadding treats as no
        // alignment.
        return type == null
            ? 0
            : TypeAlignments.GetOrAdd(type, t => CalculateAlign(t, 0));
    }

    /// <summary>
    /// 型のパディングとサイズを取得
    /// 現在位置とアライメント指定から必要なパディングを計算して返す
    /// </summary>
    /// <param name="type">アライメントを取得する型</param>
    /// <param name="currentPosition">現在の書き込み位置</param>
    /// <param name="align">アライメントサイズ</param>
    /// <param name="isDefaultAlign">アライメント未指定時に型サイズを使用する場合true</param>
    /// <returns>パディングと型のサイズ（バイト単位）</returns>
    public static (int Padding, int Size) GetAlign(Type type, int currentPosition, int align = 0, bool isDefaultAlign = false)
    {
        if (type == null)
            throw new ArgumentNullException(nameof(type));
        if (currentPosition < 0)
            throw new ArgumentException("Position cannot be negative", nameof(currentPosition));

        var size = GetSize(type);
        var effectiveAlign = align;

        if (align < 0)
            throw new ArgumentException("Alignment cannot be negative", nameof(align));
        // With align 0 the caller either asks for natural alignment (isDefaultAlign, the type's
        // own size) or for none (1, which adds no padding).
        if (align == 0)
            effectiveAlign = isDefaultAlign ? size : 1;

        // Example: an int at position 5 with align 8 gives size 4, alignment min(4, 8) = 4 and
        // padding 3, so the int starts at 8. A type with size 0 gets alignment 0 and no padding.
        var actualAlign = Math.Min(size, effectiveAlign);
        var padding = actualAlign > 1 ? ComputePadding(currentPosition, actualAlign) : 0;

        return (padding, size);
    }

    /// <summary>
    /// 型のアライメント（境界）を計算
    /// メンバーを再帰的にたどって最大のアライメントを求める
    /// </summary>
    /// <param name="type">アライメントを計算する型</param>
    /// <param name="max">再帰計算での現在の最大値</param>
    /// <returns>計算されたアライメントサイズ（バイト単位）</returns>
    public static int CalculateAlign(Type type, int max)
    {
        if (type == null)
        {
            return max;
        }
        // Only entries stored through GetAlign are found here; CalculateAlign itself never writes
        // the cache, so calling it directly repeats the walk for types not yet cached.
        if (TypeAlignments.TryGetValue(type, out var cached))
        {
            return Math.Max(max, cached);
        }
        if (IsSerializablePrimitive(type))
        {
            // A scalar aligns to its own size, e.g. double to 8 and decimal to 16.
            return Math.Max(max, GetSize(type));
        }
        if (type.IsArray)
        {
            // An array aligns like its element type, read through the cached GetAlign; the array's
            // length plays no part.
            return Math.Max(max, GetAlign(type.GetElementType()));
        }

        // A composite aligns to its largest member alignment. Example: if the serializable members
        // are a byte, an int and a double[], the result is max(1, 4, 8) = 8.
        foreach (MemberInfo member in SerializerMethods.GetSerializableMembers(type))
        {
            Type? memberType = member.GetActualType();
            if (memberType == null)
            {
                continue;
            }
            // max is passed down and compared again on return, so the result can only grow;
            // members whose type cannot be resolved are skipped.
            max = Math.Max(max, CalculateAlign(memberType, max));
        }

        return max;
    }

    #endregion Type Analysis and Alignment

    #region SizeOf Implementation

    /// <summary>
    /// 要素のサイズを計算
    /// 計算に失敗した場合は1バイトとして扱う
    /// </summary>
    /// <param name="elementType">要素の型</param>
    /// <param name="align">アライメントサイズ</param>
    /// <param name="isDefaultAlign">デフォルトアライメントを使用する場合true</param>
    /// <returns>計算された要素サイズ</returns>
    private static int GetElementSize(Type elementType, int align, bool isDefaultAlign)
    {
        // Any exception during sizing is swallowed and the element counts as one byte, so an
        // element type that cannot be sized still advances the total.
        try
        {
            // プリミティブ型やEnumの場合
            if (IsSerializablePrimitive(elementType) || elementType.IsEnum)
            {
                return GetSize(elementType);
            }

            // 複合型の場合
            return SizeOf(elementType, align);
        }
        catch (Exception)
        {
        }

        return GetSize(typeof(byte));
    }

    /// <summary>
    /// 動的配列のサイズを計算
    /// Bound属性などで指定された要素数をもとに配列サイズを計算
    /// </summary>
    /// <param name="member">配列メンバー情報</param>
    /// <param name="source">ソースデータ</param>
    /// <param name="align">アライメントサイズ</param>
    /// <param name="isDefaultAlign">デフォルトアライメントを使用する場合true</param>
    /// <param name="size">計算結果格納用パラメータ</param>
    private static void CalculateDynamicSequenceSize(MemberInfo member, object? source, int align, bool isDefaultAlign, ref int size)
    {
        // Only the Bound count is used, never the runtime element count, and no padding is added
        // before or between elements. Example: Bound 10 over int elements adds 10 × 4 = 40.
        // Without a positive Bound the size is unchanged.
        if (TryGetBoundSize(member, out int boundSize))
        {
            Type? elementType = GetElementType(member);
            if (elementType != null)
            {
                int elementSize = GetElementSize(elementType, align, isDefaultAlign);
                size += boundSize * elementSize;
            }
        }
    }

    /// <summary>
    /// Bound属性からサイズ情報を取得
    /// リフレクションを使用してBound属性の値を取得
    /// </summary>
    /// <param name="member">属性を持つメンバー</param>
    /// <param name="size">取得されたサイズを格納するパラメータ</param>
    /// <returns>サイズが取得できた場合true</returns>
    public static bool TryGetBoundSize(MemberInfo member, out int size)
    {
        // size stays 0 whenever the method returns false.
        size = 0;

        try
        {
            // The attribute is recognised by its type name rather than its type, so any attribute
            // class named Bound or BoundAttribute qualifies; one that yields no positive count
            // lets the loop go on to the next attribute.
            foreach (var attr in member.GetCustomAttributes(false))
            {
                var attrType = attr.GetType();

                if (attrType.Name.Equals("BoundAttribute", StringComparison.OrdinalIgnoreCase) ||
                    attrType.Name.Equals("Bound", StringComparison.OrdinalIgnoreCase))
                {
                    // The first of these property names that exists is used whatever its type;
                    // only a boxed int greater than zero is accepted, otherwise the search falls
                    // through to the fields.
                    var sizeProperty = attrType.GetProperty("Size") ?? attrType.GetProperty("Count") ?? attrType.GetProperty("Length") ?? attrType.GetProperty("Value") ?? attrType.GetProperty("Max") ?? attrType.GetProperty("MaxSize");
                    if (sizeProperty?.GetValue(attr) is int value)
                    {
                        if (value > 0)
                        {
                            size = value;
                            return true;
                        }
                    }

                    // Every int instance field, public or not, is tried in the order reflection
                    // returns them, and the first positive value wins.
                    var fields = attrType.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    foreach (var field in fields)
                    {
                        if (field.FieldType == typeof(int) && field.GetValue(attr) is int fieldValue)
                        {
                            if (fieldValue > 0)
                            {
                                size = fieldValue;
                                return true;
                            }
                        }
                    }

                    // Last resort: the first parenthesised run of digits in the attribute's
                    // ToString text, so a text containing (16) gives 16.
                    var attrString = attr.ToString() ?? "";
                    if (attrString.Contains("(") && attrString.Contains(")"))
                    {
                        var match = Regex.Match(attrString, @"\((\d+)\)");
                        if (match.Success && int.TryParse(match.Groups[1].Value, out var extractedSize))
                        {
                            if (extractedSize > 0)
                            {
                                size = extractedSize;
                                return true;
                            }
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        // Reached when no Bound attribute is present, none yields a positive count, or a
        // reflection step or getter threw.
        return false;
    }

    /// <summary>
    /// 実際の要素数を取得
    /// </summary>
    /// <param name="enumerable">要素数を取得する列挙可能オブジェクト</param>
    /// <returns>要素数</returns>
    public static int GetRuntimeCollectionCount(IEnumerable enumerable)
    {
        // ICollection<object> matches only collections whose element type is exactly object, since
        // that interface is invariant; a List<int> is counted through the non-generic ICollection
        // it also implements, and anything else is enumerated in full.
        return enumerable switch
        {
            ICollection collection => collection.Count,
            ICollection<object> typedCollection => typedCollection.Count,
            _ => enumerable.Cast<object>().Count(),
        };
    }

    /// <summary>
    /// 要素型を取得
    /// </summary>
    /// <param name="member">要素型を取得するメンバー</param>
    /// <returns>要素型、取得できない場合はnull</returns>
    public static Type? GetElementType(MemberInfo member)
    {
        var memberType = member.GetActualType();

        if (memberType.IsGenericType)
        {
            // For any generic type the first type argument is taken, so Dictionary<TKey, TValue>
            // gives TKey and Nullable<int> gives int.
            return memberType.GetGenericArguments().FirstOrDefault();
        }

        if (memberType.IsArray)
        {
            return memberType.GetElementType();
        }

        // Non-generic, non-array types fall back to an implemented IEnumerable<T>; string, for
        // example, gives char. Types with none give null.
        var enumerableInterface = memberType.GetInterfaces().FirstOrDefault(i =>
            i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));

        return enumerableInterface?.GetGenericArguments().FirstOrDefault();
    }

    /// <summary>
    /// MarshalAs属性をチェックしてサイズを計算
    /// </summary>
    /// <param name="source">属性を持つメンバー</param>
    /// <param name="align">アライメントサイズ</param>
    /// <param name="isDefaultAlign">デフォルトアライメントを使用する場合true</param>
    /// <param name="typeSize">計算されたサイズを格納するパラメータ</param>
    /// <returns>MarshalAs属性からサイズが得られた場合true</returns>
    public static bool CheckMarshalAs(object? source, int align, bool isDefaultAlign, ref int typeSize)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        // Entries are cached per Type or FieldInfo object only after a positive SizeConst is
        // found, so members without the attribute repeat the reflection on every call.
        if (!MarshalAsCache.TryGetValue(source, out var marshalInfo))
        {
            (var marshalAs, var fieldType) = source switch
            {
                Type type => (type.GetCustomAttributes<MarshalAsAttribute>(true).FirstOrDefault(), type),
                FieldInfo field => (field.GetCustomAttributes<MarshalAsAttribute>(true).FirstOrDefault(), field.FieldType),
                _ => (null, source.GetType())
            };

            // A missing attribute or a SizeConst of 0 returns false and leaves typeSize untouched;
            // a PropertyInfo or any other object reaches here with no attribute and always returns
            // false.
            var sizeConst = marshalAs?.SizeConst ?? 0;
            if (sizeConst <= 0)
            {
                return false;
            }

            marshalInfo = new MarshalAsInfo(sizeConst, fieldType);
            MarshalAsCache.TryAdd(source, marshalInfo);
        }

        // The size of one element is cached apart from the attribute data, keyed by declared type
        // and alignment settings, so fields of the same type reuse one calculation.
        var cacheKey = (marshalInfo.FieldType, align, isDefaultAlign);
        if (!FieldSizeCache.TryGetValue(cacheKey, out var fieldSize))
        {
            fieldSize = CalculateFieldSize(marshalInfo.FieldType, align, isDefaultAlign);
            // A declared type that is neither string nor array has no element size, gives 0, and
            // the attribute is then ignored.
            if (fieldSize <= 0)
            {
                return false;
            }

            FieldSizeCache.TryAdd(cacheKey, fieldSize);
        }

        // Example: SizeConst 4 on an int[] field gives 4 × 4 = 16 bytes; SizeConst 32 on a string
        // field gives 32 × 1 = 32.
        typeSize = marshalInfo.SizeConst * fieldSize;

        return true;
    }

    /// <summary>
    /// フィールドサイズを計算
    /// </summary>
    /// <param name="fieldType">フィールドの型</param>
    /// <param name="align">アライメントサイズ</param>
    /// <param name="isDefaultAlign">デフォルトアライメントを使用する場合true</param>
    /// <returns>計算されたサイズ</returns>
    private static int CalculateFieldSize(Type fieldType, int align, bool isDefaultAlign)
    {
        // A string counts one byte per SizeConst unit whatever encoding is later used.
        if (fieldType == typeof(string))
        {
            return GetSize(typeof(byte));
        }

        // A non-array type has no element type and yields 0, which makes CheckMarshalAs return
        // false.
        var elementType = fieldType.GetElementType();
        if (elementType == null)
        {
            return 0;
        }

        if (IsSerializablePrimitive(elementType) || elementType.IsEnum)
        {
            return GetSize(elementType);
        }

        // Composite elements use the cached type size at the given alignment.
        return SizeOf(elementType, align);
    }

    /// <summary>
    /// プロパティがコレクションかどうかを判定
    /// </summary>
    /// <param name="member">判定対象のメンバー</param>
    /// <returns>コレクションの場合true</returns>
    public static bool IsCollectionProperty(MemberInfo member)
    {
        // Only properties qualify; a collection held in a field is sized through its value in
        // SizeOf instead.
        if (member is not PropertyInfo propertyInfo)
        {
            return false;
        }

        var propertyType = propertyInfo.PropertyType;

        // Arrays are excluded so they take the array path in SizeOf, which uses their real length.
        if (propertyType.IsArray)
        {
            return false;
        }

        if (propertyType.IsPrimitive || propertyType.IsEnum || propertyType == typeof(string))
        {
            return false;
        }

        // Only generic property types reach the checks below; a non-generic collection class is
        // not treated as a collection.
        if (!propertyType.IsGenericType)
        {
            return false;
        }

        // A Bound attribute alone marks the property as a collection, before any interface is
        // inspected.
        if (TryGetBoundSize(member, out var _))
        {
            return true;
        }

        // Otherwise implementing IEnumerable<>, ICollection<> or IList<> is enough, so List<int>
        // qualifies while Nullable<int> does not.
        var interfaces = propertyType.GetInterfaces();

        for (int i = 0; i < interfaces.Length; i++)
        {
            Type intf = interfaces[i];
            if (intf.IsGenericType)
            {
                var genericType = intf.GetGenericTypeDefinition();
                if (genericType == typeof(IEnumerable<>) ||
                    genericType == typeof(ICollection<>) ||
                    genericType == typeof(IList<>))
                {
                    return true;
                }
            }
        }

        return false;
    }


    /// <summary>
    /// インスタンスのサイズを計算
    /// ソースオブジェクトの実際インスタンスを使用して正確なサイズを計算
    /// </summary>
    /// <param name="source">サイズを計算するオブジェクト</param>
    /// <param name="align">アライメントサイズ</param>
    /// <returns>計算されたサイズ</returns>
    public static int SizeOfForInstance(object? source, int align)
    {
        // Null gives 0. isDefaultAlign is true, so a composite source aligns to its own computed
        // alignment and ends padded to it; no cache is used, so current member values such as real
        // array lengths decide the result.
        if (source == null) return 0;

        int size = 0;
        SizeOf(source, align, true, ref size);
        return size;
    }

    /// <summary>
    /// オブジェクトのサイズを再帰的に計算
    /// プリミティブ型、配列、構造体、MarshalAs属性を考慮したサイズ計算を実行
    /// </summary>
    /// <param name="source">サイズを計算するオブジェクト</param>
    /// <param name="align">アライメントサイズ</param>
    /// <param name="isDefaultAlign">デフォルトアライメントを使用する場合true</param>
    /// <param name="size">計算結果格納用パラメータ</param>
    public static void SizeOf(object? source, int align, bool isDefaultAlign, ref int size)
    {
        // A null value adds nothing, so unset members contribute no bytes.
        if (source == null)
        {
            return;
        }

        // size is a running offset shared by the whole recursion, so every padding is computed
        // against the absolute position, not the start of the nested object.
        var type = source.GetType();

        // プリミティブ型の処理
        if (IsSerializablePrimitive(type) || type.IsEnum)
        {
            (var Padding, var Size) = GetAlign(type, size, align);
            // GetAlign is called without isDefaultAlign, so with align 0 scalars are packed; a
            // positive align pads each scalar to min(its size, align).
            size += Padding + Size;
            return;
        }

        // 配列の処理
        if (source is Array array)
        {
            // Primitive arrays pad once for the element size and then add length × element size;
            // other element types, enums included, recurse element by element in index order.
            var elementType = type.GetElementType();
            if (IsSerializablePrimitive(elementType))
            {
                (var Padding, var Size) = GetAlign(elementType, size, align);
                // Example: an int[3] at offset 2 with align 4 pads 2 and adds 12, ending at 16.
                size += Padding + (Size * array.Length);
                return;
            }

            foreach (int[] ind in Indices(array))
            {
                SizeOf(array.GetValue(ind), align, isDefaultAlign, ref size);
            }
            return;
        }

        // デフォルトパディング使用時の補正
        if (isDefaultAlign)
        {
            // The type's own alignment replaces the incoming one and is passed to its members, so
            // nested members pad against this type's largest alignment rather than the caller's.
            align = GetAlign(type);
        }

        // 構造体パディング計算
        size += ComputePadding(size, align);

        // MarshalAs属性の確認
        int marshalTypeSize = 0;
        if (CheckMarshalAs(type, align, isDefaultAlign, ref marshalTypeSize))
        {
            size += marshalTypeSize;
        }

        // メンバーを反復処理
        var members = SerializerMethods.GetSerializableMembers(type);
        // Example with isDefaultAlign for a type whose serializable members are a byte then an
        // int: alignment 4, the byte takes size to 1, the int pads 3 and ends at 8, trailing
        // padding 0, total 8.
        foreach (var member in members)
        {
            // marshalTypeSize keeps its last value between iterations but is only read after
            // CheckMarshalAs succeeds, which overwrites it.
            if (CheckMarshalAs(member, align, isDefaultAlign, ref marshalTypeSize))
            {
                // A MarshalAs fixed-size member aligns to the largest power of two not above the
                // smaller of its total size and the struct alignment, matching the scalar rule in
                // GetAlign.
                var memberPadding = ComputePadding(size, 1 << BitOperations.Log2((uint)Math.Min(marshalTypeSize, align)));
                // Example: a 12-byte member with align 8 uses min(12, 8) = 8, so at offset 5 it
                // pads 3 and ends at 20; with align 0, Log2 of 0 is 0, the alignment is 1 and
                // nothing is padded.
                size += memberPadding + marshalTypeSize;
                continue;
            }
            else if (IsCollectionProperty(member))
            {
                // コレクションプロパティのサイズを再帰的に計算
                CalculateDynamicSequenceSize(member, source, align, isDefaultAlign, ref size);
            }
            else
            {
                // Other members are sized through their current value, recursing with the same
                // running offset and alignment settings.
                var memberValue = member.GetValue(source);
                SizeOf(memberValue, align, isDefaultAlign, ref size);
            }
        }

        // 構造体末尾パディング計算
        size += ComputePadding(size, align);
    }

    /// <summary>
    /// Bound属性で指定されたサイズで空のコレクションを作成
    /// インスタンス無しでBound属性のみを使用する場合の動的サイズ計算
    /// </summary>
    /// <param name="member">配列メンバー情報</param>
    /// <param name="align">アライメントサイズ</param>
    /// <param name="isDefaultAlign">デフォルトアライメントを使用する場合true</param>
    /// <param name="size">計算結果格納用パラメータ</param>
    private static void CalculateBoundBasedSize(MemberInfo member, int align, bool isDefaultAlign, ref int size)
    {
        // Each of the boundSize elements is sized from the same cached default instance; if the
        // element type cannot be constructed InstanceOf gives null and nothing is added. Example:
        // Bound 3 of a struct with two int members under align 4 adds 3 × 8 = 24.
        if (TryGetBoundSize(member, out int boundSize))
        {
            Type? elementType = GetElementType(member);
            if (elementType != null)
            {
                // Bound属性で指定されたサイズ分の空要素を作成してサイズ計算
                for (int i = 0; i < boundSize; i++)
                {
                    SizeOf(InstanceOf(elementType), align, isDefaultAlign, ref size);
                }
            }
        }
    }

    /// <summary>
    /// 型のサイズを計算
    /// </summary>
    /// <param name="type">インスタンスが無い場合にサイズを計算する型</param>
    /// <param name="source">サイズを計算するオブジェクト</param>
    /// <param name="align">アライメントサイズ</param>
    /// <param name="isDefaultAlign">デフォルトアライメントを使用する場合true</param>
    /// <param name="size">計算結果格納用パラメータ</param>
    private static void SizeOfForType(Type? type, object? source, int align, bool isDefaultAlign, ref int size)
    {
        // Without an instance the type is sized from its members; an array or string has no
        // size without one.
        type = source?.GetType() ?? type;
        if (type == null || (source == null && (type.IsArray || type == typeof(string))))
        {
            return;
        }

        // プリミティブ型の処理
        if (IsSerializablePrimitive(type) || type.IsEnum)
        {
            (var Padding, var Size) = GetAlign(type, size, align);
            // Same scalar rule as in SizeOf: padding only when align is positive.
            size += Padding + Size;
            return;
        }

        // 配列の処理
        if (source is Array array)
        {
            var elementType = type.GetElementType();
            if (IsSerializablePrimitive(elementType))
            {
                (var Padding, var Size) = GetAlign(elementType, size, align);
                size += Padding + (Size * array.Length);
                return;
            }

            foreach (int[] ind in Indices(array))
            {
                // Elements are passed with a null type, so each element's own runtime type decides
                // its path, and null elements add nothing.
                SizeOfForType(null, array.GetValue(ind), align, isDefaultAlign, ref size);
            }
            return;
        }

        // デフォルトパディング使用時の補正
        if (isDefaultAlign)
        {
            // As in SizeOf, the type's own alignment replaces the incoming one for all its
            // members.
            align = GetAlign(type);
        }

        // 構造体パディング計算
        size += ComputePadding(size, align);

        // MarshalAs属性の確認
        int marshalTypeSize = 0;
        if (CheckMarshalAs(type, align, isDefaultAlign, ref marshalTypeSize))
        {
            size += marshalTypeSize;
        }

        // メンバーを反復処理
        var members = SerializerMethods.GetSerializableMembers(type);
        foreach (var member in members)
        {
            // MarshalAs members are sized from the attribute alone, which works without an
            // instance.
            if (CheckMarshalAs(member, align, isDefaultAlign, ref marshalTypeSize))
            {
                var memberPadding = ComputePadding(size, 1 << BitOperations.Log2((uint)Math.Min(marshalTypeSize, align)));
                size += memberPadding + marshalTypeSize;
                continue;
            }
            else if (IsCollectionProperty(member))
            {
                // コレクションプロパティのサイズを再帰的に計算
                CalculateBoundBasedSize(member, align, isDefaultAlign, ref size);
            }
            else
            {
                // Without an instance a member is sized from a default instance of its type.
                var memberValue = source == null ? InstanceOf(member.GetActualType()) : member.GetValue(source);
                // The value goes to SizeOf, not back here, so a member type that cannot be
                // constructed yields null and adds nothing; collection properties, handled above,
                // count only their Bound elements whether or not an instance exists.
                SizeOf(memberValue, align, isDefaultAlign, ref size);
            }
        }

        // 構造体末尾パディング計算
        size += ComputePadding(size, align);
    }

    /// <summary>
    /// 配列の長さを安全に取得
    /// </summary>
    /// <param name="array">長さを取得する配列</param>
    /// <returns>配列の長さ、配列がnullの場合は0</returns>
    private static int GetArrayLength(Array? array)
    {
        // Null, or any exception while reading Length, gives 0.
        if (array == null)
        {
            return 0;
        }

        try
        {
            return array.Length;
        }
        catch
        {
        }

        return 0;
    }

    /// <summary>
    /// 型のサイズを計算（キャッシュ機能付き）
    /// 計算結果をキャッシュに保存して再計算を防止
    /// </summary>
    /// <param name="type">サイズを計算する型</param>
    /// <param name="align">アライメントサイズ</param>
    /// <returns>計算されたサイズ</returns>
    public static int SizeOf(Type type, int align = 0)
    {
        // Results are cached per (type, align) for the life of the process, so a size computed
        // once is returned for every later call even if the shared default instance is later
        // changed.
        if (type == null)
        {
            return 0;
        }

        var key = (type, align);
        if (!SIZES.ContainsKey(key))
        {
            // A constructible type is sized from its cached default instance, so array members
            // left null by the constructor add nothing.
            var instance = InstanceOf(type);
            int size = 0;
            if (instance != null)
            {
                SizeOf(instance, align, true, ref size);
            }
            else
            {
                // Types without a usable constructor are sized from the type alone through the
                // member walk.
                SizeOfForType(type, instance, align, true, ref size);
            }
            if (align == 0)
            {
                // With no explicit alignment the total is rounded up to the type's natural
                // alignment; e.g. a total of 13 with alignment 8 becomes 16.
                size += ComputePadding(size, GetAlign(type));
            }
            SIZES[key] = size;
        }

        return SIZES[key];
    }

    #endregion SizeOf Implementation

    #region Binary Read/Write Operations

    /// <summary>
    /// オブジェクトのサイズを取得
    /// オーバーロード：オブジェクトから直接サイズを取得
    /// </summary>
    /// <param name="source">サイズを取得するオブジェクト</param>
    /// <returns>オブジェクトのサイズ</returns>
    private static int GetSize(object source)
    {
        // Only scalars and enums have a size here; any other object gives 0.
        return GetSize(source.GetType());
    }

    #endregion Binary Read/Write Operations

    #region BufferWriter Support Methods

    /// <summary>
    /// BufferWriterを使用した単一オブジェクトの書き込み
    /// </summary>
    internal static int WriteBytes(IBufferWriter<byte> writer, object? source, bool isLittleEndian)
    {
        if (source == null)
        {
            return 0;
        }

        // The span is requested for the scalar size only; a value of any other type gets size 0,
        // writes nothing and returns 0.
        int size = GetSize(source);
        Span<byte> span = writer.GetSpan(size);
        
        // 既存のWriteBytes実装からSpanを使用する部分
        int bytesWritten = WriteBytes(span, source);
        
        // エンディアン調整
        if (!isLittleEndian)
        {
            // The written bytes are reversed as one unit of their own length, so a 4-byte int is
            // flipped end to end; single-byte and empty writes are left alone because Ordering
            // ignores units of 0 or 1.
            span.Ordering(0, bytesWritten);
        }
        
        // The writer advances by the bytes actually written, not by the span it handed out.
        writer.Advance(bytesWritten);
        return bytesWritten;
    }

    /// <summary>
    /// IByteBufferを使用した単一オブジェクトの書き込み
    /// </summary>
    internal static int WriteBytes(IByteBuffer buffer, object? source, bool isLittleEndian)
    {
        if (source == null)
        {
            return 0;
        }

        int size = GetSize(source);
        // The span is cut from the backing array at WriterIndex and is exactly the value's size;
        // nothing grows the buffer here, so the array must already have room.
        Span<byte> span = buffer.Array.AsSpan(buffer.WriterIndex, size);
        
        // 既存のWriteBytes実装からSpanを使用する部分
        int bytesWritten = WriteBytes(span, source);
        
        // エンディアン調整
        if (!isLittleEndian)
        {
            span.Ordering(0, bytesWritten);
        }
        
        // WriterIndex moves only after the bytes are in place.
        buffer.SetWriterIndex(buffer.WriterIndex + bytesWritten);
        return bytesWritten;
    }

    /// <summary>
    /// BufferWriterを使用した文字列の書き込み
    /// </summary>
    internal static int WriteString(IBufferWriter<byte> writer, string? str, Encoding encoding, int? sizeConst = null)
    {
        // A null string becomes an empty span through AsSpan, giving 0 bytes unless sizeConst asks
        // for more.
        int byteCount = encoding.GetByteCount(str.AsSpan());
        // With sizeConst the field takes exactly that many bytes, padded or cut in
        // WriteStringInternal; without it the full encoded length is written. Example: UTF-8 text
        // AB with sizeConst 5 writes 2 text bytes and 3 zeros.
        int bytesToWrite = sizeConst ?? byteCount;
        
        Span<byte> span = writer.GetSpan(bytesToWrite);
        WriteStringInternal(str, span, encoding, sizeConst);
        
        writer.Advance(bytesToWrite);
        return bytesToWrite;
    }

    /// <summary>
    /// IByteBufferを使用した文字列の書き込み
    /// </summary>
    internal static int WriteString(IByteBuffer buffer, string? str, Encoding encoding, int? sizeConst = null)
    {
        int byteCount = encoding.GetByteCount(str.AsSpan());
        int bytesToWrite = sizeConst ?? byteCount;
        
        // As with WriteBytes, the span comes from the backing array and must fit at WriterIndex.
        Span<byte> span = buffer.Array.AsSpan(buffer.WriterIndex, bytesToWrite);
        WriteStringInternal(str, span, encoding, sizeConst);
        
        buffer.SetWriterIndex(buffer.WriterIndex + bytesToWrite);
        return bytesToWrite;
    }

    /// <summary>
    /// BufferWriterを使用した配列の書き込み
    /// </summary>
    internal static int WriteArray(IBufferWriter<byte> writer, Array? array, Type elemType, bool isLittleEndian)
    {
        if (array == null || array.Length == 0)
        {
            return 0;
        }

        // The byte count is length × element size from GetSize, e.g. three ints take 12 bytes;
        // elemType, not the array's runtime type, selects the reinterpretation inside
        // WriteArrayInternal.
        int elemSize = GetSize(elemType);
        int totalSize = array.Length * elemSize;
        
        Span<byte> span = writer.GetSpan(totalSize);
        WriteArrayInternal(array, span, elemType, isLittleEndian);
        
        writer.Advance(totalSize);
        return totalSize;
    }

    /// <summary>
    /// IByteBufferを使用して指定サイズのゼロバイトを書き込み
    /// </summary>
    public static void FillZeros(IByteBuffer buffer, int size)
    {
        // Zero or negative sizes write nothing. The scratch array holds at most 1024 bytes and is
        // reused for each chunk. Example: 2500 bytes are written as 1024, 1024 and 452.
        if (size <= 0) return;

        // 最大1KB単位でゼロバイトを書き込む
        byte[] zeros = new byte[Math.Min(size, 1024)];

        int left = size;
        while (left > 0)
        {
            int count = Math.Min(left, zeros.Length);
            buffer.WriteBytes(zeros, 0, count);
            left -= count;
        }
    }

    /// <summary>
    /// BufferWriterを使用して指定サイズのゼロバイトを書き込み
    /// </summary>
    public static void FillZeros(IBufferWriter<byte> writer, int size)
    {
        if (size <= 0) return;
        
        // 一度に最大1KB分のゼロバイトを書き込んで効率化
        const int chunkSize = 1024;
        byte[] zeroChunk = new byte[Math.Min(size, chunkSize)];
        
        int remaining = size;
        while (remaining > 0)
        {
            // Same chunking as the IByteBuffer overload, but each chunk is copied into a span from
            // the writer and committed with Advance before the next GetSpan.
            int writeSize = Math.Min(remaining, zeroChunk.Length);
            Span<byte> span = writer.GetSpan(writeSize);
            zeroChunk.AsSpan(0, writeSize).CopyTo(span);
            writer.Advance(writeSize);
            remaining -= writeSize;
        }
    }

    /// <summary>
    /// IByteBufferを使用した配列の書き込み
    /// </summary>
    internal static int WriteArray(IByteBuffer buffer, Array? array, Type elemType, bool isLittleEndian)
    {
        if (array == null || array.Length == 0)
        {
            return 0;
        }

        int elemSize = GetSize(elemType);
        int totalSize = array.Length * elemSize;
        
        // The whole array is written as one span at WriterIndex, so the backing array must have
        // totalSize bytes of room there.
        Span<byte> span = buffer.Array.AsSpan(buffer.WriterIndex, totalSize);
        WriteArrayInternal(array, span, elemType, isLittleEndian);
        
        buffer.SetWriterIndex(buffer.WriterIndex + totalSize);
        return totalSize;
    }

    #endregion BufferWriter Support Methods

    #region Span-based Implementation Methods

    /// <summary>
    /// オブジェクトをバイト配列に書き込み
    /// 各プリミティブ型に対応した処理で、Spanを使用して高速書き込みを実行
    /// </summary>
    /// <param name="span">書き込み先のSpan</param>
    /// <param name="value">書き込むオブジェクト</param>
    /// <returns>書き込まれたバイト数</returns>
    private static int WriteBytes(Span<byte> span, object value)
    {
        // Enum is tested first so every enum value goes through WriteEnumBytes, which writes by
        // its underlying type; any unsupported value writes nothing and returns 0.
        return value switch
        {
            Enum => WriteEnumBytes(span, value),
            byte byteValue => WriteSimpleValue(span, byteValue),
            sbyte sbyteValue => WriteSimpleValue(span, unchecked((byte)sbyteValue)),
            char charValue => WritePrimitiveBytes(span, charValue),
            bool boolValue => WriteSimpleValue(span, (byte)(boolValue ? 1 : 0)),
            short shortValue => WritePrimitiveBytes(span, shortValue),
            ushort ushortValue => WritePrimitiveBytes(span, ushortValue),
            int intValue => WritePrimitiveBytes(span, intValue),
            uint uintValue => WritePrimitiveBytes(span, uintValue),
            long longValue => WritePrimitiveBytes(span, longValue),
            ulong ulongValue => WritePrimitiveBytes(span, ulongValue),
            float floatValue => WritePrimitiveBytes(span, floatValue),
            double doubleValue => WritePrimitiveBytes(span, doubleValue),
            DateTime dateTimeValue => WritePrimitiveBytes(span, dateTimeValue),
            decimal decimalValue => WritePrimitiveBytes(span, decimalValue),
            _ => 0
        };
    }

    /// <summary>
    /// 単純な1バイト値を書き込み（境界合わせ不要）
    /// 1バイトだけ書き込む単純な型用の最適化関数
    /// </summary>
    /// <param name="span">書き込み先のSpan</param>
    /// <param name="value">書き込みバイト値</param>
    /// <returns>書き込まれたバイト数（1）</returns>
    private static int WriteSimpleValue(Span<byte> span, byte value)
    {
        // An empty span writes nothing and returns 0 instead of throwing.
        if (span.Length < 1) return 0;
        span[0] = value;
        return 1;
    }

    /// <summary>
    /// プリミティブ型を書き込み
    /// Unsafe.WriteUnalignedを使用した境界無しの書き込みで最高のパフォーマンスを実現
    /// </summary>
    /// <typeparam name="T">書き込む型</typeparam>
    /// <param name="span">書き込み先のSpan</param>
    /// <param name="value">書き込む値</param>
    /// <returns>書き込まれたバイト数</returns>
    private static int WritePrimitiveBytes<T>(Span<byte> span, T value) where T : struct
    {
        // Writes the value's raw in-memory bytes at any offset, so the byte order is the machine's
        // own; DateTime takes 8 bytes and decimal 16. A span shorter than the value writes nothing
        // and returns 0.
        int size = Unsafe.SizeOf<T>();
        if (span.Length < size) return 0;
        
        Unsafe.WriteUnaligned(ref span[0], value);
        return size;
    }

    /// <summary>
    /// 列挙型を書き込み
    /// 列挙型の基底型に基づいた書き込み処理
    /// </summary>
    /// <param name="span">書き込み先のSpan</param>
    /// <param name="source">書き込む列挙型オブジェクト</param>
    /// <returns>書き込まれたバイト数</returns>
    private static int WriteEnumBytes(Span<byte> span, object source)
    {
        // Unboxing an enum to its underlying type is allowed, so each arm reads the raw value;
        // e.g. an enum based on ushort writes 2 bytes.
        return Type.GetTypeCode(Enum.GetUnderlyingType(source.GetType())) switch
        {
            TypeCode.Byte => WriteSimpleValue(span, (byte)source),
            TypeCode.SByte => WriteSimpleValue(span, unchecked((byte)(sbyte)source)),
            TypeCode.Char => WritePrimitiveBytes(span, (char)source),
            TypeCode.Boolean => WriteSimpleValue(span, (byte)((bool)source ? 1 : 0)),
            TypeCode.Int16 => WritePrimitiveBytes(span, (short)source),
            TypeCode.UInt16 => WritePrimitiveBytes(span, (ushort)source),
            TypeCode.Int32 => WritePrimitiveBytes(span, (int)source),
            TypeCode.UInt32 => WritePrimitiveBytes(span, (uint)source),
            TypeCode.Int64 => WritePrimitiveBytes(span, (long)source),
            TypeCode.UInt64 => WritePrimitiveBytes(span, (ulong)source),
            TypeCode.Single => WritePrimitiveBytes(span, (float)source),
            TypeCode.Double => WritePrimitiveBytes(span, (double)source),
            TypeCode.DateTime => WritePrimitiveBytes(span, (DateTime)source),
            TypeCode.Decimal => WritePrimitiveBytes(span, (decimal)source),
            _ => 0,
        };
    }

    #endregion Span-based Implementation Methods

    #region Helper Methods

    /// <summary>
    /// 文字列書き込みの内部実装
    /// </summary>
    private static void WriteStringInternal(string? str, Span<byte> destination, Encoding encoding, int? sizeConst = null)
    {
        // Null text is encoded as empty through AsSpan.
        int byteCount = encoding.GetByteCount(str.AsSpan());
        
        // With a fixed size that differs from the encoded length, the text is encoded and the rest
        // of the destination is zero-filled. Text longer than sizeConst is cut to the whole
        // characters that fit in it.
        if (sizeConst != null && byteCount != sizeConst)
        {
            // The encoder is limited to the first sizeConst bytes and flushed; the number of bytes
            // it produces decides where the zero fill starts.
            encoding.GetEncoder().Convert(str.AsSpan(), destination[..sizeConst.Value], true, out _, out int bytesWritten, out _);
            if (bytesWritten < sizeConst)
            {
                // The zero fill runs to the end of the whole destination, not only to sizeConst;
                // both callers pass a span at least sizeConst long.
                destination.Slice(bytesWritten, destination.Length - bytesWritten).Fill(0);
            }
        }
        else
        {
            // When no sizeConst is given, or it equals the encoded length, the text is encoded in
            // full and the destination must hold all of it.
            encoding.GetBytes(str.AsSpan(), destination);
        }
    }

    /// <summary>
    /// 配列要素の書き込み内部実装
    /// 総配列書き込み内の効率的な配列全体処理
    /// </summary>
    private static void WriteArrayInternal(Array? array, Span<byte> destination, Type elemType, bool isLittleEndian)
    {
        if (array == null || array.Length == 0)
        {
            return;
        }

        // The element size is also the reversal unit below.
        var elemSize = GetSize(elemType);

        // Each arm reinterprets the typed array as raw bytes without copying, so the element bytes
        // keep the machine's layout; bool takes one byte and char two, matching GetSize.
        ReadOnlySpan<byte> source = elemType switch
        {
            var t when t == typeof(byte) => ((byte[])array).AsSpan(),
            var t when t == typeof(sbyte) => MemoryMarshal.AsBytes(((sbyte[])array).AsSpan()),
            var t when t == typeof(char) => MemoryMarshal.AsBytes(((char[])array).AsSpan()),
            var t when t == typeof(bool) => MemoryMarshal.AsBytes(((bool[])array).AsSpan()),
            var t when t == typeof(short) => MemoryMarshal.AsBytes(((short[])array).AsSpan()),
            var t when t == typeof(ushort) => MemoryMarshal.AsBytes(((ushort[])array).AsSpan()),
            var t when t == typeof(int) => MemoryMarshal.AsBytes(((int[])array).AsSpan()),
            var t when t == typeof(uint) => MemoryMarshal.AsBytes(((uint[])array).AsSpan()),
            var t when t == typeof(float) => MemoryMarshal.AsBytes(((float[])array).AsSpan()),
            var t when t == typeof(long) => MemoryMarshal.AsBytes(((long[])array).AsSpan()),
            var t when t == typeof(ulong) => MemoryMarshal.AsBytes(((ulong[])array).AsSpan()),
            var t when t == typeof(double) => MemoryMarshal.AsBytes(((double[])array).AsSpan()),
            var t when t == typeof(DateTime) => MemoryMarshal.AsBytes(((DateTime[])array).AsSpan()),
            var t when t == typeof(decimal) => MemoryMarshal.AsBytes(((decimal[])array).AsSpan()),
            _ => throw new ArgumentException($"Unsupported element type: {elemType}")
        };

        // The destination is then reversed in elemSize units, swapping each element's bytes;
        // one-byte elements are left as they are.
        source.CopyTo(destination);
        if (!isLittleEndian)
        {
            destination.Ordering(0, elemSize);
        }
    }

    #endregion Helper Methods

    #region Endianness Processing

    /// <summary>
    /// 2バイト単位でバイトオーダーを反転（エンディアン変換用ヘルパー）
    /// ここで使用される最適化されたバイト反転実装
    /// </summary>
    /// <param name="span">反転対象のSpan</param>
    private static void ReverseBytes2(Span<byte> span)
    {
        // Expects an even length; Ordering slices to a multiple of 2 first. Example: 01 02 03 04
        // becomes 02 01 04 03.
        for (int i = 0; i < span.Length; i += 2)
        {
            (span[i], span[i + 1]) = (span[i + 1], span[i]);
        }
    }

    /// <summary>
    /// 4バイト単位でバイトオーダーを反転（エンディアン変換用ヘルパー）
    /// ここで使用される最適化されたバイト反転実装
    /// </summary>
    /// <param name="span">反転対象のSpan</param>
    private static void ReverseBytes4(Span<byte> span)
    {
        // Reverses each 4-byte group, so 01 02 03 04 becomes 04 03 02 01; the length must be a
        // multiple of 4.
        for (int i = 0; i < span.Length; i += 4)
        {
            (span[i], span[i + 3]) = (span[i + 3], span[i]);
            (span[i + 1], span[i + 2]) = (span[i + 2], span[i + 1]);
        }
    }

    /// <summary>
    /// 8バイト単位でバイトオーダーを反転（エンディアン変換用ヘルパー）
    /// Span.Reverseを使用したバイト反転実装
    /// </summary>
    /// <param name="span">反転対象のSpan</param>
    private static void ReverseBytes8(Span<byte> span)
    {
        // Each 8-byte group is reversed with Span.Reverse; the length must be a multiple of 8.
        for (int i = 0; i < span.Length; i += 8)
        {
            span.Slice(i, 8).Reverse();
        }
    }

    /// <summary>
    /// 指定サイズ単位でバイトオーダーを反転（エンディアン変換用ヘルパー）
    /// 汎用的なバイト反転実装
    /// </summary>
    /// <param name="buf">反転対象のSpan</param>
    /// <param name="offset">開始オフセット</param>
    /// <param name="totalUnits">総ユニット数</param>
    /// <param name="unit">反転単位</param>
    private static void ReverseBytes(Span<byte> buf, int offset, int totalUnits, int unit)
    {
        // For an odd unit the middle byte stays put; unit 3 turns 01 02 03 into 03 02 01 by
        // swapping only the outer pair.
        var halfUnit = unit / 2;

        for (int i = 0; i < totalUnits; i++)
        {
            var pos = offset + (i * unit);

            // Both branches give the same reversed bytes; the host byte order only selects the
            // Span.Reverse call for units of 8 or more.
            if (unit >= 8 && BitConverter.IsLittleEndian)
            {
                buf.Slice(pos, unit).Reverse();
            }
            else
            {
                for (int j = 0; j < halfUnit; j++)
                {
                    (buf[pos + j], buf[pos + unit - 1 - j]) = (buf[pos + unit - 1 - j], buf[pos + j]);
                }
            }
        }
    }

    /// <summary>
    /// 残りのデータのバイトオーダーを反転（エンディアン変換用ヘルパー）
    /// 完全ユニットサイズに合わない残りのデータ処理で効率性を確保
    /// </summary>
    /// <param name="buf">反転対象のSpan</param>
    /// <param name="startPos">残りデータの開始位置</param>
    /// <param name="remaining">残りバイト数</param>
    private static void ReverseRemaining(Span<byte> buf, int startPos, int remaining)
    {
        // A trailing group shorter than a unit is reversed as a whole; three leftover bytes 07 08
        // 09 become 09 08 07.
        for (int i = 0, half = remaining / 2; i < half; i++)
        {
            (buf[startPos + i], buf[startPos + remaining - 1 - i]) =
                (buf[startPos + remaining - 1 - i], buf[startPos + i]);
        }
    }

    #endregion Endianness Processing

    #region Byte Order and Memory Utilities

    /// <summary>
    /// IByteSequenceのバイトオーダーを指定の単位で調整
    /// ビッグエンディアンデータもリトルエンディアンデータも指定の単位に応じて調整
    /// </summary>
    /// <param name="sequence">対象のシーケンス</param>
    /// <param name="offset">調整開始オフセット</param>
    /// <param name="unit">調整単位（バイト）</param>
    /// <param name="isLittleEndian">リトルエンディアンの場合true（調整しない）</param>
    /// <returns>調整されたバイト配列</returns>
    public static byte[] Ordering(this IByteSequence sequence, int offset, int unit, bool isLittleEndian)
    {
        // Without a swap the bytes from offset onward are still copied into a fresh array.
        if (isLittleEndian || unit <= 1 || sequence.Length <= 1)
        {
            byte[] copy = new byte[sequence.Length - offset];
            sequence.Slice(offset, sequence.Length - offset).CopyTo(copy);
            return copy;
        }

        // Example: big-endian order with unit 2 and bytes 00 01 02 03 from offset 0 returns 01 00
        // 03 02, a new array each call.
        byte[] ordered = new byte[sequence.Length - offset];
        sequence.Slice(offset, sequence.Length - offset).CopyTo(ordered);
        // The copy starts where the value starts, so the span is ordered from 0.
        ordered.AsSpan().Ordering(0, unit);
        
        return ordered;
    }

    /// <summary>
    /// Memoryのバイトオーダーを指定の単位で調整
    /// </summary>
    /// <param name="memory">対象のメモリ</param>
    /// <param name="offset">調整開始オフセット</param>
    /// <param name="unit">調整単位（バイト）</param>
    /// <param name="isLittleEndian">リトルエンディアンの場合true（調整しない）</param>
    /// <returns>調整されたバイト配列</returns>
    public static byte[] Ordering(this Memory<byte> memory, int offset, int unit, bool isLittleEndian)
    {
        // Wraps the memory so it gets the same copy and reversal as the IByteSequence overload.
        return new MemoryByteSequence(memory).Ordering(offset, unit, isLittleEndian);
    }

    /// <summary>
    /// ReadOnlySequenceのバイトオーダーを指定の単位で調整
    /// </summary>
    /// <param name="sequence">対象のシーケンス</param>
    /// <param name="offset">調整開始オフセット</param>
    /// <param name="unit">調整単位（バイト）</param>
    /// <param name="isLittleEndian">リトルエンディアンの場合true（調整しない）</param>
    /// <returns>調整されたバイト配列</returns>
    public static byte[] Ordering(this ReadOnlySequence<byte> sequence, int offset, int unit, bool isLittleEndian)
    {
        // SequenceはSequenceByteSequenceから直接処理が可能
        return new SequenceByteSequence(sequence).Ordering(offset, unit, isLittleEndian);
    }

    /// <summary>
    /// Spanのバイトオーダーを指定の単位で調整（最適化バージョン）
    /// エンディアン変換が必要なデータに対して、指定の単位でバイトオーダーを反転
    /// シーケンスアクセスを最小限に抑えるよう最適化されている
    /// </summary>
    /// <param name="buf">対象のSpan</param>
    /// <param name="offset">調整開始オフセット</param>
    /// <param name="unit">調整単位（バイト）</param>
    internal static void Ordering(this Span<byte> buf, int offset, int unit)
    {
        // Units of 0 or 1 need no reordering; a unit of 0 would also divide by zero below.
        if (unit <= 1)
        {
            return;
        }

        // Full units are counted from the span's whole length, and the bytes left after them are
        // handled last.
        var totalUnits = buf.Length / unit;

        // 単位サイズ別に最適化された処理
        switch (unit)
        {
            case 2:
                ReverseBytes2(buf.Slice(offset, totalUnits * 2));
                break;
            case 4:
                ReverseBytes4(buf.Slice(offset, totalUnits * 4));
                break;
            case 8:
                ReverseBytes8(buf.Slice(offset, totalUnits * 8));
                break;
            default:
                ReverseBytes(buf, offset, totalUnits, unit);
                break;
        }

        // 残りのデータの処理（オーバーライド時の配列サイズ外処理を防止）
        var remaining = buf.Length % unit;
        // Example: 10 bytes with unit 4 reverse two full units, then swap the last 2 bytes as a
        // group; a single leftover byte stays.
        if (remaining > 1)
        {
            var startPos = offset + (totalUnits * unit);
            ReverseRemaining(buf, startPos, remaining);
        }
    }

    #endregion Byte Order and Memory Utilities

    #region Padding Management

    /// <summary>
    /// Spanを使用して指定サイズのゼロバイトで境界を合わせる（内部実装）
    /// </summary>
    /// <param name="span">パディング対象のSpan</param>
    /// <param name="padding">パディングバイト数</param>
    private static void UpdatePaddingInternal(Span<byte> span, int padding)
    {
        // Copies from the shared zero array, so padding can be at most its 8 bytes.
        PADDING.AsSpan(0, padding).CopyTo(span);
    }

    /// <summary>
    /// BufferWriterでゼロバイトのパディングを適用（境界合わせ用）
    /// BufferWriterのゼロバイトで境界合わせを行うパディング処理
    /// </summary>
    /// <param name="buffer">対象のバッファ</param>
    /// <param name="padding">パディングバイト数</param>
    /// <returns>実際にパディングを適用したバイト数</returns>
    public static int UpdatePadding(IBufferWriter<byte> buffer, int padding)
    {
        // ゼロバイトだけパディングする機能
        if (padding <= 0 || padding >= PADDING.Length) return 0;
        
        // Only paddings of 1 to 7 bytes are written; 0, negative and 8 or more return 0 and write
        // nothing. ComputePadding with alignments up to 8 never exceeds 7.
        UpdatePaddingInternal(buffer.GetSpan(padding), padding);
        buffer.Advance(padding);
        return padding;
    }

    /// <summary>
    /// IByteBufferでゼロバイトのパディングを適用（境界合わせ用）
    /// 境界合わせが必要な場合に適用されるゼロバイトパディング
    /// </summary>
    /// <param name="buffer">対象のバッファ</param>
    /// <param name="padding">パディングバイト数</param>
    /// <returns>実際にパディングを適用したバイト数</returns>
    public static int UpdatePadding(IByteBuffer buffer, int padding)
    {
        // ゼロバイトだけパディングする機能
        if (padding <= 0 || padding >= PADDING.Length) return 0;
        
        // Zeros are copied straight into the backing array at WriterIndex, which must have room,
        // and the index then moves past them.
        UpdatePaddingInternal(buffer.Array.AsSpan(buffer.WriterIndex, padding), padding);
        buffer.SetWriterIndex(buffer.WriterIndex + padding);
        return padding;
    }

    #endregion Padding Management

    #region Zero Detection (IsAllZeros)

    /// <summary>
    /// データがゼロフィリングされているか検証（統合最適化版）
    /// 境界合わせパディングのゼロ判定で、クラス間パディングは対象外（クラスが境界合わせが必要な場合のみゼロパディングが必要）
    /// サイズに応じて最適な実装を自動選択
    /// </summary>
    /// <param name="span">判定対象のSpan</param>
    /// <returns>全てのバイトがゼロの場合はtrue</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsAllZeros(ReadOnlySpan<byte> span)
    {
        if (span.IsEmpty)
        {
            return true;
        }

        // Lengths up to 8 use a few scalar reads, up to 64 use 8-byte words, and longer spans may
        // use vectors.
        return span.Length switch
        {
            <= 8 => IsAllZeros_Small(span),
            <= 64 => IsAllZeros_Medium(span),
            _ => IsAllZeros_Large(span)
        };
    }

    /// <summary>
    /// 小さなデータの高速ゼロチェック（0-8バイト）
    /// スカラーベースの効率的なゼロチェック処理
    /// </summary>
    /// <param name="span">判定対象のSpan</param>
    /// <returns>全てのバイトがゼロの場合はtrue</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsAllZeros_Small(ReadOnlySpan<byte> span)
    {
        // スカラー演算によるゼロビット比較（境界チェック無し最適化版）
        ref byte src = ref MemoryMarshal.GetReference(span);

        // Each length is covered by at most three unaligned reads whose widths add up to it, e.g.
        // 7 = 4 + 2 + 1. The default arm is not reached from IsAllZeros, which only passes 1 to 8
        // here.
        return span.Length switch
        {
            1 => src == 0,
            2 => Unsafe.ReadUnaligned<ushort>(ref src) == 0,
            3 => Unsafe.ReadUnaligned<ushort>(ref src) == 0 && Unsafe.Add(ref src, 2) == 0,
            4 => Unsafe.ReadUnaligned<uint>(ref src) == 0,
            5 => Unsafe.ReadUnaligned<uint>(ref src) == 0 && Unsafe.Add(ref src, 4) == 0,
            6 => Unsafe.ReadUnaligned<uint>(ref src) == 0 && Unsafe.ReadUnaligned<ushort>(ref Unsafe.Add(ref src, 4)) == 0,
            7 => Unsafe.ReadUnaligned<uint>(ref src) == 0 && Unsafe.ReadUnaligned<ushort>(ref Unsafe.Add(ref src, 4)) == 0 && Unsafe.Add(ref src, 6) == 0,
            8 => Unsafe.ReadUnaligned<ulong>(ref src) == 0,
            _ => false
        };
    }

    /// <summary>
    /// 中程度のデータの高速ゼロチェック（8-64バイト）
    /// byte→ulong変換で8バイトチャンク単位に効率化
    /// </summary>
    /// <param name="span">判定対象のSpan</param>
    /// <returns>全てのバイトがゼロの場合はtrue</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsAllZeros_Medium(ReadOnlySpan<byte> span)
    {
        ref byte src = ref MemoryMarshal.GetReference(span);
        int length = span.Length;

        // 8バイト単位のチャンク処理
        int chunks = length / 8;
        // Example: 21 bytes check two 8-byte words and pass the last 5 bytes to IsAllZeros_Small.
        int remainder = length % 8;

        for (int i = 0; i < chunks; i++)
        {
            if (Unsafe.ReadUnaligned<ulong>(ref Unsafe.Add(ref src, i * 8)) != 0)
            {
                return false;
            }
        }

        // Any remainder is 1 to 7 bytes, within the small checker's range.
        return remainder <= 0 || IsAllZeros_Small(span[(chunks * 8)..]);
    }

    /// <summary>
    /// 大きなデータの高速ゼロチェック（64バイト以上）
    /// SIMD対応環境ではベクトル演算、非対応環境ではメディアム版への委譲
    /// </summary>
    /// <param name="span">判定対象のSpan</param>
    /// <returns>全てのバイトがゼロの場合はtrue</returns>
    private static bool IsAllZeros_Large(ReadOnlySpan<byte> span)
    {
        // SIMD対応環境ではベクトル化された処理
        if (Vector.IsHardwareAccelerated && span.Length >= Vector<byte>.Count)
        {
            // Vectors are used only when the hardware accelerates them and the span holds at least
            // one full vector; otherwise the 8-byte word loop handles any length.
            return IsAllZeros_Simd(span);
        }

        // フォールバック：メディアム版に委譲
        return IsAllZeros_Medium(span);
    }

    /// <summary>
    /// SIMDベースのゼロチェック
    /// ベクトル演算を使用して複数バイトを同時に比較し、高速なゼロ判定を実現
    /// </summary>
    /// <param name="span">判定対象のSpan</param>
    /// <returns>全てのバイトがゼロの場合はtrue</returns>
    private static bool IsAllZeros_Simd(ReadOnlySpan<byte> span)
    {
        // ゼロベクトルを初期化
        Vector<byte> zeroVector = Vector<byte>.Zero;
        // Vector<byte>.Count depends on the machine, so the chunk count does too.
        int vectorSize = Vector<byte>.Count;
        int chunks = span.Length / vectorSize;

        // ベクトルサイズ単位で比較
        for (int i = 0; i < chunks; i++)
        {
            Vector<byte> chunk = new(span.Slice(i * vectorSize, vectorSize));
            
            // ベクトル単位で一度に比較
            if (Vector.EqualsAll(chunk, zeroVector) == false)
            {
                return false;
            }
        }

        // 残り部分はメディアム版で処理
        int remainder = span.Length % vectorSize;
        // The tail is shorter than one vector and goes to the word loop, which accepts any length.
        return remainder <= 0 || IsAllZeros_Medium(span[(chunks * vectorSize)..]);
    }

    /// <summary>
    /// IByteBufferの特定範囲がゼロバイトのみかチェック
    /// 指定されたオフセットと長さでバッファ内のデータが全てゼロかどうかを判定
    /// </summary>
    /// <param name="buffer">判定対象のバッファ</param>
    /// <param name="offset">判定開始オフセット</param>
    /// <param name="length">判定長</param>
    /// <returns>全てのバイトがゼロの場合はtrue</returns>
    public static bool IsAllZeros(IByteBuffer buffer, int offset, int length)
    {
        if (length <= 0) return true;
        
        try
        {
            // Any exception, such as an offset or length outside the backing array, is caught and
            // reported as true, the same answer as an empty range.
            var span = buffer.Array.AsSpan(offset, length);
            return IsAllZeros(span);
        }
        catch
        {
            return true;
        }
    }

    #endregion Zero Detection (IsAllZeros)
}
