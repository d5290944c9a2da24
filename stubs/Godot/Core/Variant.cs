// Stand-in for the Godot engine (GodotSharp 4.4.1): Variant and Godot.Collections, held as plain C# objects.
// Integers are held as long and floats as double, as the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Godot
{
    public partial struct Variant : IDisposable, IEquatable<Variant>
    {
        readonly object _o;
        Variant(object o) { _o = o; }
        public object Obj => _o;
        /// <summary>
        /// Does nothing here; in GodotSharp, Dispose frees the native engine value the Variant
        /// holds.
        /// </summary>
        public void Dispose() { }

        /// <summary>
        /// A held value of a type not listed reports Object here, whereas the engine gives built-in
        /// types such as Basis or Quaternion their own Variant type.
        /// </summary>
        public Type VariantType => _o switch
        {
            null => Type.Nil, bool => Type.Bool, long => Type.Int, double => Type.Float, string => Type.String,
            Vector2 => Type.Vector2, Vector2I => Type.Vector2I, Rect2 => Type.Rect2, Rect2I => Type.Rect2I, Vector3 => Type.Vector3, Transform2D => Type.Transform2D,
            Vector4 => Type.Vector4, Color => Type.Color, StringName => Type.StringName, NodePath => Type.NodePath, GodotObject => Type.Object,
            Callable => Type.Callable, Collections.Dictionary => Type.Dictionary, Collections.Array => Type.Array, byte[] => Type.PackedByteArray,
            int[] => Type.PackedInt32Array, long[] => Type.PackedInt64Array, float[] => Type.PackedFloat32Array, double[] => Type.PackedFloat64Array,
            string[] => Type.PackedStringArray, Vector2[] => Type.PackedVector2Array, Color[] => Type.PackedColorArray, _ => Type.Object,
        };

        /// <summary>Wraps any C# value the way the engine would store it.</summary>
        public static Variant From<[MustBeVariant] T>(in T from) => Wrap(from);
        internal static Variant Wrap(object o) => o switch
        {
            null => default, Variant v => v, int i => new Variant((long)i), uint u => new Variant((long)u), short s => new Variant((long)s),
            ushort us => new Variant((long)us), byte b => new Variant((long)b), sbyte sb => new Variant((long)sb), ulong ul => new Variant((long)ul),
            float f => new Variant((double)f), char c => new Variant((long)c), Enum e => new Variant(Convert.ToInt64(e)),
            Collections.IGenericGodotArray ga => new Variant(ga.Untyped), Collections.IGenericGodotDictionary gd => new Variant(gd.Untyped),
            StringName[] sna => new Variant(new Collections.Array(sna.Select(x => (Variant)x))),
            NodePath[] npa => new Variant(new Collections.Array(npa.Select(x => (Variant)x))),
            GodotObject[] goa => new Variant(new Collections.Array(goa.Select(x => (Variant)x))),
            _ => new Variant(o),
        };

        public T As<[MustBeVariant] T>() => (T)ConvertTo(typeof(T));

        /// <summary>Stand-in: converts the held value to a C# type, as the engine's marshalling does.</summary>
        internal object ConvertTo(System.Type t)
        {
            if (t == typeof(Variant)) return this;
            if (t.IsByRef) t = t.GetElementType();
            var u = Nullable.GetUnderlyingType(t);
            if (u != null) return _o == null ? null : ConvertTo(u);
            if (_o == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t.IsInstanceOfType(_o)) return _o;
            if (t == typeof(string)) return AsString();
            if (t == typeof(StringName)) return new StringName(AsString());
            if (t == typeof(NodePath)) return new NodePath(AsString());
            if (t.IsEnum) return Enum.ToObject(t, AsInt64());
            if (t == typeof(bool)) return AsBool();
            if (t.IsPrimitive)
            {
                if (_o is string str) return Convert.ChangeType(double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0, t, CultureInfo.InvariantCulture);
                if (_o is bool bb) return Convert.ChangeType(bb ? 1 : 0, t);
                if (_o is double dd && (t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte) || t == typeof(uint) || t == typeof(ulong)))
                    return Convert.ChangeType(Math.Truncate(dd), t, CultureInfo.InvariantCulture);
                return Convert.ChangeType(_o, t, CultureInfo.InvariantCulture);
            }
            if (t == typeof(Vector2) && _o is Vector2I vi) return (Vector2)vi;
            if (t == typeof(Vector2I) && _o is Vector2 vf) return (Vector2I)vf;
            if (t.IsArray && _o is IEnumerable en && _o is not string)
            {
                var et = t.GetElementType();
                var items = en.Cast<object>().Select(x => Wrap(x).ConvertTo(et)).ToArray();
                var arr = System.Array.CreateInstance(et, items.Length);
                for (int i = 0; i < items.Length; i++) arr.SetValue(items[i], i);
                return arr;
            }
            if (t == typeof(Collections.Array) && _o is IEnumerable en2 && _o is not string) return new Collections.Array(en2.Cast<object>().Select(Wrap));
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Collections.Array<>))
                return Activator.CreateInstance(t, ConvertTo(typeof(Collections.Array)));
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Collections.Dictionary<,>) && _o is Collections.Dictionary dict)
                return Activator.CreateInstance(t, dict);
            if (t.IsValueType) return Activator.CreateInstance(t);
            return null;
        }

        public bool AsBool() => _o switch { bool b => b, long l => l != 0, double d => d != 0, string s => s.Length > 0, null => false, _ => true };
        public long AsInt64() => _o switch
        {
            long l => l, double d => (long)d, bool b => b ? 1 : 0,
            string s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var r) ? r : (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var rd) ? (long)rd : 0),
            _ => 0,
        };
        public double AsDouble() => _o switch
        {
            double d => d, long l => l, bool b => b ? 1 : 0,
            string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? r : 0, _ => 0,
        };
        public int AsInt32() => (int)AsInt64();
        public uint AsUInt32() => (uint)AsInt64();
        public ulong AsUInt64() => (ulong)AsInt64();
        public short AsInt16() => (short)AsInt64();
        public byte AsByte() => (byte)AsInt64();
        public float AsSingle() => (float)AsDouble();
        public string AsString() => Stringify(_o);
        public StringName AsStringName() => new StringName(AsString());
        public NodePath AsNodePath() => new NodePath(AsString());
        public Vector2 AsVector2() => (Vector2)ConvertTo(typeof(Vector2));
        public Vector2I AsVector2I() => (Vector2I)ConvertTo(typeof(Vector2I));
        public Color AsColor() => (Color)ConvertTo(typeof(Color));
        public Rect2 AsRect2() => (Rect2)ConvertTo(typeof(Rect2));
        public Callable AsCallable() => (Callable)ConvertTo(typeof(Callable));
        public GodotObject AsGodotObject() => _o as GodotObject;
        public byte[] AsByteArray() => (byte[])ConvertTo(typeof(byte[]));
        public int[] AsInt32Array() => (int[])ConvertTo(typeof(int[]));
        public long[] AsInt64Array() => (long[])ConvertTo(typeof(long[]));
        public float[] AsFloat32Array() => (float[])ConvertTo(typeof(float[]));
        public string[] AsStringArray() => (string[])ConvertTo(typeof(string[]));
        public Vector2[] AsVector2Array() => (Vector2[])ConvertTo(typeof(Vector2[]));
        public Collections.Array AsGodotArray() => (Collections.Array)ConvertTo(typeof(Collections.Array));
        public Collections.Dictionary AsGodotDictionary() => _o as Collections.Dictionary;
        public Collections.Array<T> AsGodotArray<[MustBeVariant] T>() => (Collections.Array<T>)ConvertTo(typeof(Collections.Array<T>));
        public Collections.Dictionary<TKey, TValue> AsGodotDictionary<[MustBeVariant] TKey, [MustBeVariant] TValue>() => (Collections.Dictionary<TKey, TValue>)ConvertTo(typeof(Collections.Dictionary<TKey, TValue>));

        public override string ToString() => AsString();
        public bool Equals(Variant other)
        {
            if (_o == null || other._o == null) return _o == null && other._o == null;
            if ((_o is string || _o is StringName) && (other._o is string || other._o is StringName)) return _o.ToString() == other._o.ToString();
            return _o.Equals(other._o);
        }
        public override bool Equals(object obj) => obj is Variant v && Equals(v);
        public override int GetHashCode() => _o is StringName sn ? sn.ToString().GetHashCode() : _o?.GetHashCode() ?? 0;
        public static bool operator ==(Variant left, Variant right) => left.Equals(right);
        public static bool operator !=(Variant left, Variant right) => !left.Equals(right);

        /// <summary>The engine's str(): how a value prints.</summary>
        internal static string Stringify(object o, bool quoted = false) => o switch
        {
            null => quoted ? "null" : "<null>",
            string s => quoted ? "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" : s,
            StringName sn => quoted ? "&\"" + sn + "\"" : sn.ToString(),
            bool b => b ? "true" : "false",
            long l => l.ToString(CultureInfo.InvariantCulture),
            double d => Num(d),
            float f => Num(f),
            int i => i.ToString(CultureInfo.InvariantCulture),
            Collections.Array a => "[" + string.Join(", ", a.Select(x => Stringify(x._o, true))) + "]",
            Collections.Dictionary dct => dct.Count == 0 ? "{  }" : "{ " + string.Join(", ", dct.Select(kv => Stringify(kv.Key._o, true) + ": " + Stringify(kv.Value._o, true))) + " }",
            Variant v => Stringify(v._o, quoted),
            IEnumerable e => "[" + string.Join(", ", e.Cast<object>().Select(x => Stringify(x, true))) + "]",
            IFormattable fm => fm.ToString(null, CultureInfo.InvariantCulture),
            _ => o.ToString(),
        };
        internal static string Num(double d)
        {
            if (double.IsNaN(d)) return "nan";
            if (double.IsInfinity(d)) return d > 0 ? "inf" : "-inf";
            if (d == Math.Floor(d) && Math.Abs(d) < 1e15) return d.ToString("0", CultureInfo.InvariantCulture) + ".0";
            return d.ToString("0.##############", CultureInfo.InvariantCulture);
        }

        public static implicit operator Variant(bool from) => new(from);
        public static implicit operator Variant(char from) => new((long)from);
        public static implicit operator Variant(sbyte from) => new((long)from);
        public static implicit operator Variant(short from) => new((long)from);
        public static implicit operator Variant(int from) => new((long)from);
        public static implicit operator Variant(long from) => new(from);
        public static implicit operator Variant(byte from) => new((long)from);
        public static implicit operator Variant(ushort from) => new((long)from);
        public static implicit operator Variant(uint from) => new((long)from);
        public static implicit operator Variant(ulong from) => new((long)from);
        public static implicit operator Variant(float from) => new((double)from);
        public static implicit operator Variant(double from) => new(from);
        public static implicit operator Variant(string from) => new(from);
        public static implicit operator Variant(Vector2 from) => new(from);
        public static implicit operator Variant(Vector2I from) => new(from);
        public static implicit operator Variant(Vector3 from) => new(from);
        public static implicit operator Variant(Vector4 from) => new(from);
        public static implicit operator Variant(Rect2 from) => new(from);
        public static implicit operator Variant(Rect2I from) => new(from);
        public static implicit operator Variant(Transform2D from) => new(from);
        public static implicit operator Variant(Color from) => new(from);
        public static implicit operator Variant(Callable from) => new(from);
        public static implicit operator Variant(byte[] from) => new(from);
        public static implicit operator Variant(int[] from) => new(from);
        public static implicit operator Variant(long[] from) => new(from);
        public static implicit operator Variant(float[] from) => new(from);
        public static implicit operator Variant(double[] from) => new(from);
        public static implicit operator Variant(string[] from) => new(from);
        public static implicit operator Variant(Vector2[] from) => new(from);
        public static implicit operator Variant(Color[] from) => new(from);
        public static implicit operator Variant(GodotObject[] from) => Wrap(from);
        public static implicit operator Variant(StringName[] from) => Wrap(from);
        public static implicit operator Variant(NodePath[] from) => Wrap(from);
        public static implicit operator Variant(GodotObject from) => new(from);
        public static implicit operator Variant(StringName from) => new(from);
        public static implicit operator Variant(NodePath from) => new(from);
        public static implicit operator Variant(Collections.Dictionary from) => new(from);
        public static implicit operator Variant(Collections.Array from) => new(from);

        public static explicit operator bool(Variant from) => from.AsBool();
        public static explicit operator char(Variant from) => (char)from.AsInt64();
        public static explicit operator sbyte(Variant from) => (sbyte)from.AsInt64();
        public static explicit operator short(Variant from) => (short)from.AsInt64();
        public static explicit operator int(Variant from) => from.AsInt32();
        public static explicit operator long(Variant from) => from.AsInt64();
        public static explicit operator byte(Variant from) => (byte)from.AsInt64();
        public static explicit operator ushort(Variant from) => (ushort)from.AsInt64();
        public static explicit operator uint(Variant from) => (uint)from.AsInt64();
        public static explicit operator ulong(Variant from) => (ulong)from.AsInt64();
        public static explicit operator float(Variant from) => from.AsSingle();
        public static explicit operator double(Variant from) => from.AsDouble();
        public static explicit operator string(Variant from) => from.AsString();
        public static explicit operator Vector2(Variant from) => from.AsVector2();
        public static explicit operator Vector2I(Variant from) => from.AsVector2I();
        public static explicit operator Vector3(Variant from) => (Vector3)from.ConvertTo(typeof(Vector3));
        public static explicit operator Vector4(Variant from) => (Vector4)from.ConvertTo(typeof(Vector4));
        public static explicit operator Rect2(Variant from) => from.AsRect2();
        public static explicit operator Rect2I(Variant from) => (Rect2I)from.ConvertTo(typeof(Rect2I));
        public static explicit operator Transform2D(Variant from) => (Transform2D)from.ConvertTo(typeof(Transform2D));
        public static explicit operator Color(Variant from) => from.AsColor();
        public static explicit operator Callable(Variant from) => from.AsCallable();
        public static explicit operator byte[](Variant from) => from.AsByteArray();
        public static explicit operator int[](Variant from) => from.AsInt32Array();
        public static explicit operator long[](Variant from) => from.AsInt64Array();
        public static explicit operator float[](Variant from) => from.AsFloat32Array();
        public static explicit operator double[](Variant from) => (double[])from.ConvertTo(typeof(double[]));
        public static explicit operator string[](Variant from) => from.AsStringArray();
        public static explicit operator Vector2[](Variant from) => from.AsVector2Array();
        public static explicit operator Color[](Variant from) => (Color[])from.ConvertTo(typeof(Color[]));
        public static explicit operator GodotObject(Variant from) => from.AsGodotObject();
        public static explicit operator StringName(Variant from) => from.AsStringName();
        public static explicit operator NodePath(Variant from) => from.AsNodePath();
        public static explicit operator Collections.Dictionary(Variant from) => from.AsGodotDictionary();
        public static explicit operator Collections.Array(Variant from) => from.AsGodotArray();

        public static Variant CreateFrom(bool from) => from;
        public static Variant CreateFrom(long from) => from;
        public static Variant CreateFrom(double from) => from;
        public static Variant CreateFrom(string from) => from;
    }

    /// <summary>Marks generic parameters that must be Variant-compatible (no effect in the stand-in).</summary>
    [AttributeUsage(AttributeTargets.GenericParameter)]
    public sealed class MustBeVariantAttribute : Attribute { }
}

namespace Godot.Collections
{
    internal interface IGenericGodotArray { Array Untyped { get; } }
    internal interface IGenericGodotDictionary { Dictionary Untyped { get; } }

    public partial class Array : IList<Variant>, IReadOnlyList<Variant>, ICollection, IDisposable
    {
        internal readonly List<Variant> _list;
        public Array() { _list = new(); }
        public Array(IEnumerable<Variant> collection) { _list = new(collection); }
        public Array(Variant[] array) { _list = new(array ?? System.Array.Empty<Variant>()); }
        public Array(Span<StringName> array) { _list = new(); foreach (var x in array) _list.Add(x); }
        public Array(Span<NodePath> array) { _list = new(); foreach (var x in array) _list.Add(x); }
        public Array(ReadOnlySpan<GodotObject> array) { _list = new(); foreach (var x in array) _list.Add(x); }
        /// <summary>
        /// Empty in this stub; in GodotSharp it releases the native array.
        /// </summary>
        public void Dispose() { }

        /// <summary>
        /// Negative indices count from the end here, so -1 gives the last item. GodotSharp's
        /// indexer throws ArgumentOutOfRangeException for any index below zero.
        /// </summary>
        public Variant this[int index] { get => _list[index < 0 ? index + _list.Count : index]; set => _list[index < 0 ? index + _list.Count : index] = value; }
        public int Count => _list.Count;
        public bool IsReadOnly => false;
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => _list;
        public void Add(Variant item) => _list.Add(item);
        public void AddRange<[MustBeVariant] T>(IEnumerable<T> collection) { foreach (var x in collection) _list.Add(Variant.From(x)); }
        public void Clear() => _list.Clear();
        public bool Contains(Variant item) => _list.Contains(item);
        public int IndexOf(Variant item) => _list.IndexOf(item);
        public int IndexOf(Variant item, int index) => _list.IndexOf(item, index);
        public void Insert(int index, Variant item) => _list.Insert(index, item);
        public bool Remove(Variant item) => _list.Remove(item);
        public void RemoveAt(int index) => _list.RemoveAt(index);
        public void CopyTo(Variant[] array, int arrayIndex) => _list.CopyTo(array, arrayIndex);
        void ICollection.CopyTo(System.Array array, int index) { foreach (var x in _list) array.SetValue(x, index++); }
        public IEnumerator<Variant> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _list.GetEnumerator();

        public Array Duplicate(bool deep = false) => new(deep ? _list.Select(DeepCopy) : _list);
        internal static Variant DeepCopy(Variant v) => v.Obj switch { Array a => a.Duplicate(true), Dictionary d => d.Duplicate(true), _ => v };
        public bool IsEmpty() => _list.Count == 0;
        public int Size() => _list.Count;
        public Error Resize(int newSize) { while (_list.Count > newSize) _list.RemoveAt(_list.Count - 1); while (_list.Count < newSize) _list.Add(default); return Error.Ok; }
        public void Shuffle() { for (int i = _list.Count - 1; i > 0; i--) { int j = (int)(GD.Randi() % (uint)(i + 1)); (_list[i], _list[j]) = (_list[j], _list[i]); } }
        public Variant PickRandom() => _list.Count == 0 ? default : _list[(int)(GD.Randi() % (uint)_list.Count)];
        public void Reverse() => _list.Reverse();
        public void Sort() => _list.Sort((a, b) => Compare(a, b));
        internal static int Compare(Variant a, Variant b) =>
            (a.Obj is long || a.Obj is double) && (b.Obj is long || b.Obj is double) ? a.AsDouble().CompareTo(b.AsDouble()) : string.CompareOrdinal(a.AsString(), b.AsString());
        public Variant Max() => _list.Count == 0 ? default : _list.Aggregate((x, y) => Compare(x, y) >= 0 ? x : y);
        public Variant Min() => _list.Count == 0 ? default : _list.Aggregate((x, y) => Compare(x, y) <= 0 ? x : y);
        public Array Slice(int begin, int end = int.MaxValue, int step = 1, bool deep = false)
        {
            if (begin < 0) begin += _list.Count; if (end < 0) end += _list.Count; end = Math.Min(end, _list.Count);
            var r = new Array(); for (int i = begin; i < end; i += step) r.Add(deep ? DeepCopy(_list[i]) : _list[i]); return r;
        }
        public void Fill(Variant value) { for (int i = 0; i < _list.Count; i++) _list[i] = value; }
        public void PushBack(Variant value) => _list.Add(value);
        public void PushFront(Variant value) => _list.Insert(0, value);
        public Variant PopBack() { if (_list.Count == 0) return default; var v = _list[^1]; _list.RemoveAt(_list.Count - 1); return v; }
        public Variant PopFront() { if (_list.Count == 0) return default; var v = _list[0]; _list.RemoveAt(0); return v; }
        public static Array operator +(Array left, Array right) => new(left._list.Concat(right._list));
        public override string ToString() => Variant.Stringify(this);
    }

    public sealed partial class Array<[MustBeVariant] T> : IList<T>, IReadOnlyList<T>, ICollection<T>, IEnumerable<T>, IGenericGodotArray
    {
        readonly Array _a;
        public Array() { _a = new Array(); }
        public Array(IEnumerable<T> collection) { _a = new Array(); foreach (var x in collection) _a.Add(Variant.From(x)); }
        public Array(T[] array) : this((IEnumerable<T>)array) { }
        public Array(Array array) { _a = array ?? new Array(); }
        Array IGenericGodotArray.Untyped => _a;
        public static explicit operator Array(Array<T> from) => from?._a;
        public static implicit operator Variant(Array<T> from) => Variant.Wrap(from);
        public static explicit operator Array<T>(Variant from) => from.AsGodotArray<T>();

        public T this[int index] { get => _a[index].As<T>(); set => _a[index] = Variant.From(value); }
        public int Count => _a.Count;
        public bool IsReadOnly => false;
        public void Add(T item) => _a.Add(Variant.From(item));
        public void AddRange(IEnumerable<T> collection) { foreach (var x in collection) Add(x); }
        public void Clear() => _a.Clear();
        public bool Contains(T item) => _a.Contains(Variant.From(item));
        public int IndexOf(T item) => _a.IndexOf(Variant.From(item));
        public void Insert(int index, T item) => _a.Insert(index, Variant.From(item));
        public bool Remove(T item) => _a.Remove(Variant.From(item));
        public void RemoveAt(int index) => _a.RemoveAt(index);
        public void CopyTo(T[] array, int arrayIndex) { foreach (var x in this) array[arrayIndex++] = x; }
        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < _a.Count; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public Array<T> Duplicate(bool deep = false) => new(_a.Duplicate(deep));
        public bool IsEmpty() => _a.Count == 0;
        public int Size() => _a.Count;
        public void Shuffle() => _a.Shuffle();
        public T PickRandom() => _a.PickRandom().As<T>();
        public void Reverse() => _a.Reverse();
        public void Sort() => _a.Sort();
        public Array<T> Slice(int begin, int end = int.MaxValue, int step = 1, bool deep = false) => new(_a.Slice(begin, end, step, deep));
        public Error Resize(int newSize) => _a.Resize(newSize);
        public override string ToString() => _a.ToString();
    }

    public partial class Dictionary : IDictionary<Variant, Variant>, IReadOnlyDictionary<Variant, Variant>, IDisposable
    {
        internal readonly OrderedDictionary<Variant, Variant> _d = new();
        public Dictionary() { }
        public Dictionary(IDictionary<Variant, Variant> dictionary) { foreach (var kv in dictionary) _d[kv.Key] = kv.Value; }
        /// <summary>
        /// Empty in this stub; in GodotSharp it releases the native dictionary.
        /// </summary>
        public void Dispose() { }
        public Variant this[Variant key]
        {
            get => _d.TryGetValue(key, out var v) ? v : throw new KeyNotFoundException($"The given key '{key}' was not present in the dictionary.");
            set => _d[key] = value;
        }
        public ICollection<Variant> Keys => _d.Keys;
        public ICollection<Variant> Values => _d.Values;
        IEnumerable<Variant> IReadOnlyDictionary<Variant, Variant>.Keys => _d.Keys;
        IEnumerable<Variant> IReadOnlyDictionary<Variant, Variant>.Values => _d.Values;
        public int Count => _d.Count;
        public bool IsReadOnly => false;
        public void Add(Variant key, Variant value) => _d.Add(key, value);
        void ICollection<KeyValuePair<Variant, Variant>>.Add(KeyValuePair<Variant, Variant> item) => _d.Add(item.Key, item.Value);
        public void Clear() => _d.Clear();
        bool ICollection<KeyValuePair<Variant, Variant>>.Contains(KeyValuePair<Variant, Variant> item) => _d.TryGetValue(item.Key, out var v) && v.Equals(item.Value);
        public bool ContainsKey(Variant key) => _d.ContainsKey(key);
        public bool Remove(Variant key) => _d.Remove(key);
        bool ICollection<KeyValuePair<Variant, Variant>>.Remove(KeyValuePair<Variant, Variant> item) => _d.Remove(item.Key);
        public bool TryGetValue(Variant key, out Variant value) => _d.TryGetValue(key, out value);
        public void CopyTo(KeyValuePair<Variant, Variant>[] array, int arrayIndex) { foreach (var kv in _d) array[arrayIndex++] = kv; }
        public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _d.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _d.GetEnumerator();
        public Dictionary Duplicate(bool deep = false) { var r = new Dictionary(); foreach (var kv in _d) r[kv.Key] = deep ? Array.DeepCopy(kv.Value) : kv.Value; return r; }
        public void Merge(Dictionary dictionary, bool overwrite = false) { foreach (var kv in dictionary) if (overwrite || !_d.ContainsKey(kv.Key)) _d[kv.Key] = kv.Value; }
        public bool IsEmpty() => _d.Count == 0;
        public int Size() => _d.Count;
        public Variant Get(Variant key, Variant @default = default) => _d.TryGetValue(key, out var v) ? v : @default;
        public bool Has(Variant key) => _d.ContainsKey(key);
        public bool HasAll(Array keys) => keys.All(_d.ContainsKey);
        public override string ToString() => Variant.Stringify(this);
    }

    public sealed partial class Dictionary<[MustBeVariant] TKey, [MustBeVariant] TValue> : IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>, IGenericGodotDictionary
    {
        readonly Dictionary _d;
        public Dictionary() { _d = new Dictionary(); }
        public Dictionary(Dictionary dictionary) { _d = dictionary ?? new Dictionary(); }
        public Dictionary(IDictionary<TKey, TValue> dictionary) : this() { foreach (var kv in dictionary) this[kv.Key] = kv.Value; }
        Dictionary IGenericGodotDictionary.Untyped => _d;
        public static explicit operator Dictionary(Dictionary<TKey, TValue> from) => from?._d;
        public static implicit operator Variant(Dictionary<TKey, TValue> from) => Variant.Wrap(from);
        public static explicit operator Dictionary<TKey, TValue>(Variant from) => from.AsGodotDictionary<TKey, TValue>();

        public TValue this[TKey key] { get => _d[Variant.From(key)].As<TValue>(); set => _d[Variant.From(key)] = Variant.From(value); }
        public ICollection<TKey> Keys => _d.Keys.Select(k => k.As<TKey>()).ToList();
        public ICollection<TValue> Values => _d.Values.Select(v => v.As<TValue>()).ToList();
        IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => Keys;
        IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => Values;
        public int Count => _d.Count;
        public bool IsReadOnly => false;
        public void Add(TKey key, TValue value) => _d.Add(Variant.From(key), Variant.From(value));
        void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);
        public void Clear() => _d.Clear();
        bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item) => ContainsKey(item.Key);
        public bool ContainsKey(TKey key) => _d.ContainsKey(Variant.From(key));
        public bool Remove(TKey key) => _d.Remove(Variant.From(key));
        bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item) => Remove(item.Key);
        public bool TryGetValue(TKey key, out TValue value)
        {
            if (_d.TryGetValue(Variant.From(key), out var v)) { value = v.As<TValue>(); return true; }
            value = default; return false;
        }
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) { foreach (var kv in this) array[arrayIndex++] = kv; }
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() { foreach (var kv in _d) yield return new(kv.Key.As<TKey>(), kv.Value.As<TValue>()); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public Dictionary<TKey, TValue> Duplicate(bool deep = false) => new(_d.Duplicate(deep));
        public override string ToString() => _d.ToString();
    }
}
