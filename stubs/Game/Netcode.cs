/*
 * Stand-in of the game's synced-field library (Netcode), for building and running the mods
 * outside the game: plain fields and collections that remember whether they changed since the last
 * MarkClean. Only the members the two mods use are here.
 */
using System.Collections;
using Microsoft.Xna.Framework;

namespace Netcode;

public interface INetObject<T> { T NetFields { get; } }

public abstract class NetAbstract
{
    public bool Dirty { get; protected set; }
    /// <summary>A field whose remote value has not been applied yet; the stand-in applies at once.</summary>
    public bool NeedsTick { get; set; }
    public virtual void MarkClean() => Dirty = false;
}

public sealed class NetFields(string name)
{
    private readonly List<NetAbstract> fields = [];
    public string Name => name;
    public object? Owner { get; private set; }
    public NetFields SetOwner(object owner) { Owner = owner; return this; }
    /// <summary>
    /// fieldName is not kept in this stub and only the field joins the list, unlike the game, which
    /// gives the field that name.
    /// </summary>
    public NetFields AddField(NetAbstract field, string fieldName) { fields.Add(field); return this; }
    public void MarkClean() => fields.ForEach(field => field.MarkClean());
}

public abstract class NetFieldBase<T, TSelf> : NetAbstract where TSelf : NetFieldBase<T, TSelf>
{
    protected T current;
    protected NetFieldBase(T initial) => current = initial;
    public T Value
    {
        get => current;
        set { if (!EqualityComparer<T>.Default.Equals(current, value)) Dirty = true; current = value; }
    }
    /// <summary>
    /// This stub has no interpolation, so TargetValue always equals Value, while in the game a
    /// field's Value can trail its TargetValue until interpolation ends.
    /// </summary>
    public T TargetValue => current;
    public static implicit operator T(NetFieldBase<T, TSelf> field) => field.current;
    public override string? ToString() => current?.ToString();
}

public sealed class NetBool(bool value = false) : NetFieldBase<bool, NetBool>(value);
public sealed class NetInt(int value = 0) : NetFieldBase<int, NetInt>(value);
public sealed class NetLong(long value = 0) : NetFieldBase<long, NetLong>(value);
public sealed class NetFloat(float value = 0) : NetFieldBase<float, NetFloat>(value);
public sealed class NetString(string? value = null) : NetFieldBase<string?, NetString>(value);
public sealed class NetIntDelta(int value = 0) : NetFieldBase<int, NetIntDelta>(value);
public sealed class NetVector2(Vector2 value = default) : NetFieldBase<Vector2, NetVector2>(value);
public sealed class NetRef<T>(T? value = null) : NetFieldBase<T?, NetRef<T>>(value) where T : class;

public sealed class NetPoint(Point value = default) : NetFieldBase<Point, NetPoint>(value)
{
    public int X => current.X;
    public int Y => current.Y;
}

/// <summary>The root of a synced object tree, such as one location sent over the network.</summary>
public sealed class NetRoot<T>(T value) where T : class
{
    public T Value { get; } = value;
}

/// <summary>
/// Declares its own Contains and GetEnumerator, as the game's set does; the mods' transpilers look
/// for these two methods.
/// </summary>
public class NetHashSet<T> : NetAbstract, IEnumerable<T>
{
    private readonly HashSet<T> items = [];
    public int Count => items.Count;
    public bool Contains(T item) => items.Contains(item);
    public bool Add(T item) { bool added = items.Add(item); Dirty |= added; return added; }
    public bool Remove(T item) { bool removed = items.Remove(item); Dirty |= removed; return removed; }
    public void Clear() { Dirty |= items.Count > 0; items.Clear(); }
    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class NetStringHashSet : NetHashSet<string>;

public class NetDictionary<TKey, TValue, TField> : NetAbstract, IEnumerable<KeyValuePair<TKey, TValue>> where TKey : notnull
{
    private readonly Dictionary<TKey, TValue> items = [];
    public int Count => items.Count;
    public IEnumerable<KeyValuePair<TKey, TValue>> Pairs => items;
    public IEnumerable<TKey> Keys => items.Keys;
    public TValue this[TKey key] { get => items[key]; set { items[key] = value; Dirty = true; } }
    public void Add(TKey key, TValue value) { items.Add(key, value); Dirty = true; }
    public bool Remove(TKey key) { bool removed = items.Remove(key); Dirty |= removed; return removed; }
    public bool ContainsKey(TKey key) => items.ContainsKey(key);
    public bool TryGetValue(TKey key, out TValue value) => items.TryGetValue(key, out value!);
    public void Clear() { Dirty |= items.Count > 0; items.Clear(); }
    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class NetLongDictionary<TValue, TField> : NetDictionary<long, TValue, TField>;
public sealed class NetVector2Dictionary<TValue, TField> : NetDictionary<Vector2, TValue, TField>;
public class NetStringDictionary<TValue, TField> : NetDictionary<string, TValue, TField>;

public sealed class NetArray<T, TField>(int size) : NetAbstract, IEnumerable<T>
{
    private readonly T[] items = new T[size];
    public int Length => items.Length;
    public T this[int index] { get => items[index]; set { items[index] = value; Dirty = true; } }
    public void Set(IEnumerable<T> values)
    {
        int index = 0;
        foreach (T value in values.Take(items.Length)) items[index++] = value;
        Dirty = true;
    }
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class NetCollection<T> : NetAbstract, IList<T>
{
    private readonly List<T> items = [];
    public T this[int index] { get => items[index]; set { items[index] = value; Dirty = true; } }
    public int Count => items.Count;
    public bool IsReadOnly => false;
    public void Add(T item) { items.Add(item); Dirty = true; }
    public void Clear() { items.Clear(); Dirty = true; }
    public bool Contains(T item) => items.Contains(item);
    public void CopyTo(T[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
    public int IndexOf(T item) => items.IndexOf(item);
    public void Insert(int index, T item) { items.Insert(index, item); Dirty = true; }
    public bool Remove(T item) { bool removed = items.Remove(item); Dirty |= removed; return removed; }
    public void RemoveAt(int index) { items.RemoveAt(index); Dirty = true; }
    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
