// Stand-in for the Godot engine (GodotSharp 4.4.1): GodotObject, signals, Callable, StringName, NodePath.
// Signals, Call and CallDeferred work by reflection over the C# members; there is no native engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Godot
{
    public partial class GodotObject : IDisposable
    {
        public enum ConnectFlags : long { Deferred = 1, Persist = 2, OneShot = 4, ReferenceCounted = 8 }

        static ulong s_nextId = 1;
        readonly ulong _instanceId = s_nextId++;
        internal bool _freed;
        Dictionary<string, Variant> _meta;
        internal List<(string Signal, Callable Callable, uint Flags)> _connections;
        Dictionary<string, GodotObject> _stubs;
        static readonly Dictionary<string, GodotObject> s_stubs = new();

        public GodotObject() { }
        public ulong GetInstanceId() => _instanceId;
        public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance._freed;
        public void Free() { if (this is Node n) n.FreeNow(); else _freed = true; }
        public bool IsQueuedForDeletion() => this is Node n && n._queuedFree;
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }
        public virtual void _Notification(int what) { }
        /// <summary>
        /// The reversed argument is ignored in this stub, and only this object's _Notification
        /// override runs; in Godot, reversed sets whether the notification travels the class
        /// hierarchy from base to derived or the other way round.
        /// </summary>
        public void Notification(int what, bool reversed = false) => _Notification(what);
        public StringName GetClass() { var t = GetType(); while (t.Assembly != typeof(GodotObject).Assembly) t = t.BaseType; return t.Name; }
        /// <summary>
        /// Any C# type name in the inheritance chain matches here, including user script classes;
        /// Godot's IsClass knows only engine class names, so it gives false for a script class
        /// name.
        /// </summary>
        public bool IsClass(string @class) { for (var t = GetType(); t != null; t = t.BaseType) if (t.Name == @class) return true; return false; }
        public string Tr(StringName message, StringName context = null) => TranslationServer.Translate(message, context);
        public override string ToString() => $"<{GetClass()}#{_instanceId}>";

        // --- meta ---
        public void SetMeta(StringName name, Variant value) { (_meta ??= new())[name] = value; }
        public void RemoveMeta(StringName name) => _meta?.Remove(name);
        public Variant GetMeta(StringName name, Variant @default = default) => _meta != null && _meta.TryGetValue(name, out var v) ? v : @default;
        public bool HasMeta(StringName name) => _meta != null && _meta.ContainsKey(name);

        // --- properties and methods by name ---
        public Variant Get(StringName property)
        {
            var p = Reflect.FindProperty(GetType(), property);
            if (p != null) return Variant.From(p is PropertyInfo pi ? pi.GetValue(this) : ((FieldInfo)p).GetValue(this));
            return default;
        }
        public void Set(StringName property, Variant value)
        {
            var p = Reflect.FindProperty(GetType(), property);
            if (p is PropertyInfo pi && pi.CanWrite) pi.SetValue(this, value.ConvertTo(pi.PropertyType));
            else if (p is FieldInfo fi) fi.SetValue(this, value.ConvertTo(fi.FieldType));
        }
        public void SetDeferred(StringName property, Variant value) => StandIn.Defer(() => Set(property, value));
        public bool HasMethod(StringName method) => Reflect.FindMethods(GetType(), method).Any();
        public Variant Call(StringName method, params Variant[] args) => Reflect.CallMethod(this, method, args);
        public Variant Callv(StringName method, Collections.Array argArray) => Call(method, argArray.ToArray());
        public Variant CallDeferred(StringName method, params Variant[] args)
        {
            var a = args?.ToArray() ?? System.Array.Empty<Variant>();
            StandIn.Defer(() => { if (IsInstanceValid(this)) Call(method, a); });
            return default;
        }
        public Variant CallDeferred(StringName method, ReadOnlySpan<Variant> args) => CallDeferred(method, args.ToArray());

        // --- signals ---
        public bool HasSignal(StringName signal) => Reflect.FindSignal(GetType(), signal) != null || (_connections?.Any(c => c.Signal == signal) ?? false);
        public Error EmitSignal(StringName signal, ReadOnlySpan<Variant> args) => EmitSignal(signal, args.ToArray());
        public Error EmitSignal(StringName signal, params Variant[] args)
        {
            if (_freed) return Error.Unavailable;
            string name = signal;
            // Emitting a name that is neither a declared signal nor connected still returns
            // Error.Ok here; Godot returns Error.Unavailable for a signal that does not exist.
            var field = Reflect.FindSignal(GetType(), name);
            if (field != null && field.GetValue(this) is Delegate d) Reflect.InvokeDelegate(d, args);
            if (_connections != null)
            {
                foreach (var c in _connections.Where(c => c.Signal == name).ToList())
                {
                    if ((c.Flags & (uint)ConnectFlags.OneShot) != 0) _connections.Remove(c);
                    if ((c.Flags & (uint)ConnectFlags.Deferred) != 0) c.Callable.CallDeferred(args);
                    else c.Callable.Call(args);
                }
            }
            return Error.Ok;
        }
        public Error Connect(StringName signal, Callable callable, uint flags = 0)
        {
            // This stub accepts any signal name, and a repeat connection returns InvalidParameter
            // even when the ReferenceCounted flag is set; Godot rejects signals that do not exist,
            // and with ReferenceCounted it counts the repeat and returns Ok.
            if (IsConnected(signal, callable)) return Error.InvalidParameter;
            (_connections ??= new()).Add((signal, callable, flags));
            return Error.Ok;
        }
        public void Disconnect(StringName signal, Callable callable)
        {
            // Disconnecting a pair that was never connected does nothing here; Godot prints an
            // error. The first match is removed outright, with no count kept for reference-counted
            // connections.
            var i = _connections?.FindIndex(c => c.Signal == signal && c.Callable.Equals(callable)) ?? -1;
            if (i >= 0) _connections.RemoveAt(i);
        }
        public bool IsConnected(StringName signal, Callable callable) => _connections?.Any(c => c.Signal == signal && c.Callable.Equals(callable)) ?? false;
        public Collections.Array<Collections.Dictionary> GetSignalConnectionList(StringName signal)
        {
            var list = new Collections.Array<Collections.Dictionary>();
            if (_connections != null)
                foreach (var c in _connections.Where(c => c.Signal == signal))
                    list.Add(new Collections.Dictionary { ["signal"] = (string)signal, ["callable"] = c.Callable, ["flags"] = c.Flags });
            var field = Reflect.FindSignal(GetType(), signal);
            if (field != null && field.GetValue(this) is Delegate d)
                foreach (var h in d.GetInvocationList())
                    list.Add(new Collections.Dictionary { ["signal"] = (string)signal, ["callable"] = new Callable(h), ["flags"] = 0 });
            return list;
        }
        public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new SignalAwaiter(source, signal, this);

        // --- stand-in helpers for generated members returning objects: one instance per member, kept ---
        protected internal T Stub<T>(string key) where T : GodotObject, new()
        {
            _stubs ??= new();
            if (!_stubs.TryGetValue(key, out var o) || o._freed) _stubs[key] = o = new T();
            return (T)o;
        }
        internal static T StaticStub<T>(string key) where T : GodotObject, new()
        {
            if (!s_stubs.TryGetValue(key, out var o) || o._freed) s_stubs[key] = o = new T();
            return (T)o;
        }
    }

    /// <summary>Awaiter of <see cref="GodotObject.ToSignal"/>: resumes when the signal is emitted.</summary>
    public partial class SignalAwaiter : IAwaiter<Variant[]>, IAwaitable<Variant[]>
    {
        bool _completed;
        Variant[] _result = System.Array.Empty<Variant>();
        Action _continuation;
        public SignalAwaiter(GodotObject source, StringName signal, GodotObject target)
        {
            Callable cb = default;
            cb = Callable.FromArgs(args =>
            {
                _result = args; _completed = true;
                var c = _continuation; _continuation = null; c?.Invoke();
            });
            // The target argument is never used, so the awaiter resumes even after the target has
            // been freed; in Godot the one-shot connection belongs to the target and is dropped
            // when the target is freed.
            source.Connect(signal, cb, (uint)GodotObject.ConnectFlags.OneShot);
        }
        public bool IsCompleted => _completed;
        public void OnCompleted(Action continuation) => _continuation = continuation;
        public Variant[] GetResult() => _result;
        public IAwaiter<Variant[]> GetAwaiter() => this;
    }
    public interface IAwaiter<out TResult> : INotifyCompletion { bool IsCompleted { get; } TResult GetResult(); }
    public interface IAwaitable<out TResult> { IAwaiter<TResult> GetAwaiter(); }

    public readonly partial struct Callable : IEquatable<Callable>
    {
        readonly GodotObject _target;
        readonly StringName _method;
        readonly Delegate _delegate;
        readonly Func<Variant[], Variant> _raw;
        readonly Variant[] _bound;

        public Callable(GodotObject target, StringName method) { _target = target; _method = method; _delegate = null; _raw = null; _bound = null; }
        internal Callable(Delegate d) { _target = d.Target as GodotObject; _method = d.Method.Name; _delegate = d; _raw = null; _bound = null; }
        Callable(Callable c, Variant[] bound) { this = c; _bound = (c._bound ?? System.Array.Empty<Variant>()).Concat(bound).ToArray(); }
        Callable(Func<Variant[], Variant> raw) { _target = null; _method = null; _delegate = null; _raw = raw; _bound = null; }
        /// <summary>Stand-in: a callable that receives the raw arguments.</summary>
        internal static Callable FromArgs(Action<Variant[]> a) => new Callable(args => { a(args); return default; });

        public GodotObject Target => _target;
        public StringName Method => _method;
        public Delegate Delegate => _delegate;
        public bool IsValid() => _raw != null || _delegate != null || (_target != null && GodotObject.IsInstanceValid(_target));

        public Variant Call(params Variant[] args)
        {
            if (_bound != null) args = (args ?? System.Array.Empty<Variant>()).Concat(_bound).ToArray();
            if (_raw != null) return _raw(args);
            if (_delegate != null) return Reflect.InvokeDelegate(_delegate, args);
            if (_target != null && GodotObject.IsInstanceValid(_target)) return _target.Call(_method, args);
            return default;
        }
        public void CallDeferred(params Variant[] args) { var self = this; var a = args?.ToArray(); StandIn.Defer(() => self.Call(a)); }
        public Variant Callv(Collections.Array args) => Call(args.ToArray());
        public Callable Bind(params Variant[] args) => new Callable(this, args);

        public static Callable From(Action action) => new Callable(action);
        public static Callable From<T0>(Action<T0> action) => new Callable(action);
        public static Callable From<T0, T1>(Action<T0, T1> action) => new Callable(action);
        public static Callable From<T0, T1, T2>(Action<T0, T1, T2> action) => new Callable(action);
        public static Callable From<T0, T1, T2, T3>(Action<T0, T1, T2, T3> action) => new Callable(action);
        public static Callable From<T0, T1, T2, T3, T4>(Action<T0, T1, T2, T3, T4> action) => new Callable(action);
        public static Callable From<T0, T1, T2, T3, T4, T5>(Action<T0, T1, T2, T3, T4, T5> action) => new Callable(action);
        public static Callable From<T0, T1, T2, T3, T4, T5, T6>(Action<T0, T1, T2, T3, T4, T5, T6> action) => new Callable(action);
        public static Callable From<T0, T1, T2, T3, T4, T5, T6, T7>(Action<T0, T1, T2, T3, T4, T5, T6, T7> action) => new Callable(action);
        public static Callable From<T0, T1, T2, T3, T4, T5, T6, T7, T8>(Action<T0, T1, T2, T3, T4, T5, T6, T7, T8> action) => new Callable(action);
        public static Callable From<TResult>(Func<TResult> func) => new Callable(func);
        public static Callable From<T0, TResult>(Func<T0, TResult> func) => new Callable(func);
        public static Callable From<T0, T1, TResult>(Func<T0, T1, TResult> func) => new Callable(func);
        public static Callable From<T0, T1, T2, TResult>(Func<T0, T1, T2, TResult> func) => new Callable(func);
        public static Callable From<T0, T1, T2, T3, TResult>(Func<T0, T1, T2, T3, TResult> func) => new Callable(func);
        public static Callable From<T0, T1, T2, T3, T4, TResult>(Func<T0, T1, T2, T3, T4, TResult> func) => new Callable(func);
        public static Callable From<T0, T1, T2, T3, T4, T5, TResult>(Func<T0, T1, T2, T3, T4, T5, TResult> func) => new Callable(func);
        public static Callable From<T0, T1, T2, T3, T4, T5, T6, TResult>(Func<T0, T1, T2, T3, T4, T5, T6, TResult> func) => new Callable(func);
        public static Callable From<T0, T1, T2, T3, T4, T5, T6, T7, TResult>(Func<T0, T1, T2, T3, T4, T5, T6, T7, TResult> func) => new Callable(func);
        public static Callable From<T0, T1, T2, T3, T4, T5, T6, T7, T8, TResult>(Func<T0, T1, T2, T3, T4, T5, T6, T7, T8, TResult> func) => new Callable(func);

        public bool Equals(Callable other) => _raw == other._raw && Equals(_delegate, other._delegate) && ReferenceEquals(_target, other._target) && _method == other._method;
        public override bool Equals(object obj) => obj is Callable c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(_target, (string)_method, _delegate, _raw);
        public static bool operator ==(Callable a, Callable b) => a.Equals(b);
        public static bool operator !=(Callable a, Callable b) => !a.Equals(b);
    }

    public sealed partial class StringName : IEquatable<StringName>
    {
        readonly string _s;
        public StringName() { _s = ""; }
        public StringName(string name) { _s = name ?? ""; }
        public static implicit operator StringName(string from) => from == null ? null : new StringName(from);
        public static implicit operator string(StringName from) => from?._s;
        public bool IsEmpty => _s.Length == 0;
        public override string ToString() => _s;
        public bool Equals(StringName other) => other is not null && other._s == _s;
        public override bool Equals(object obj) => obj is StringName s ? Equals(s) : obj is string str && str == _s;
        public override int GetHashCode() => _s.GetHashCode();
        public static bool operator ==(StringName left, StringName right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(StringName left, StringName right) => !(left == right);
        public static bool operator ==(StringName left, string right) => left?._s == right;
        public static bool operator !=(StringName left, string right) => left?._s != right;
        public static bool operator ==(string left, StringName right) => left == right?._s;
        public static bool operator !=(string left, StringName right) => left != right?._s;
    }

    public sealed partial class NodePath : IEquatable<NodePath>
    {
        readonly string _p;
        public NodePath() { _p = ""; }
        public NodePath(string path) { _p = path ?? ""; }
        public static implicit operator NodePath(string from) => from == null ? null : new NodePath(from);
        public static implicit operator string(NodePath from) => from?._p;
        public bool IsEmpty => _p.Length == 0;
        public bool IsAbsolute() => _p.StartsWith("/");
        internal string PathPart => _p.Split(':')[0];
        internal string SubName => _p.Contains(':') ? _p.Substring(_p.IndexOf(':') + 1) : "";
        public int GetNameCount() => PathPart.Split('/', StringSplitOptions.RemoveEmptyEntries).Length;
        public StringName GetName(int idx) => PathPart.Split('/', StringSplitOptions.RemoveEmptyEntries)[idx];
        public StringName GetConcatenatedSubNames() => SubName;
        public override string ToString() => _p;
        public bool Equals(NodePath other) => other is not null && other._p == _p;
        public override bool Equals(object obj) => obj is NodePath p && Equals(p);
        public override int GetHashCode() => _p.GetHashCode();
    }

    /// <summary>Stand-in helper: the reflection that replaces the engine's method and signal tables.</summary>
    internal static class Reflect
    {
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<(Type, string), FieldInfo> s_signals = new();

        internal static string Pascal(string snake) => string.Concat(snake.Split('_').Select(p => p.Length == 0 ? "" : char.ToUpperInvariant(p[0]) + p.Substring(1)));
        static bool NameMatches(string member, string wanted) =>
            member == wanted || string.Equals(member.Replace("_", ""), wanted.Replace("_", ""), StringComparison.OrdinalIgnoreCase);

        /// <summary>The backing field of the event that stands for the signal (by C# name or snake_case name).</summary>
        internal static FieldInfo FindSignal(Type type, string signal)
        {
            lock (s_signals)
            {
                if (s_signals.TryGetValue((type, signal), out var f)) return f;
                string evName = null;
                for (var t = type; t != null && evName == null; t = t.BaseType)
                {
                    if (t.GetEvent(signal, All) != null) { evName = signal; break; }
                    var sn = t.GetNestedType("SignalName", BindingFlags.Public | BindingFlags.NonPublic);
                    if (sn == null) continue;
                    foreach (var sf in sn.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy))
                        if (sf.FieldType == typeof(StringName) && (string)(StringName)sf.GetValue(null) == signal) { evName = sf.Name; break; }
                }
                if (evName == null && signal.Contains('_') || evName == null && signal.Length > 0 && char.IsLower(signal[0])) evName = Pascal(signal);
                if (evName != null)
                    for (var t = type; t != null && f == null; t = t.BaseType)
                        f = t.GetField(evName, All) ?? t.GetField("backing_" + evName, All);
                if (f != null && !typeof(Delegate).IsAssignableFrom(f.FieldType)) f = null;
                s_signals[(type, signal)] = f;
                return f;
            }
        }

        internal static MemberInfo FindProperty(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var p = t.GetProperties(All).FirstOrDefault(x => x.GetIndexParameters().Length == 0 && NameMatches(x.Name, name));
                if (p != null) return p;
                var f = t.GetFields(All).FirstOrDefault(x => !x.Name.Contains('<') && NameMatches(x.Name, name));
                if (f != null) return f;
            }
            return null;
        }

        internal static IEnumerable<MethodInfo> FindMethods(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
                foreach (var m in t.GetMethods(All))
                    if (!m.IsSpecialName && !m.IsGenericMethodDefinition && (m.Name == name || NameMatches(m.Name, name) || (name.StartsWith("_") && NameMatches(m.Name, "_" + Pascal(name.Substring(1))))))
                        yield return m;
        }

        internal static Variant CallMethod(object target, string name, Variant[] args)
        {
            args ??= System.Array.Empty<Variant>();
            foreach (var m in FindMethods(target.GetType(), name))
            {
                var ps = m.GetParameters();
                if (args.Length > ps.Length || args.Length < ps.Count(p => !p.IsOptional)) continue;
                object r = null;
                StandIn.Guard(() => { try { r = m.Invoke(target, ConvertArgs(ps, args)); } catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); } });
                return m.ReturnType == typeof(void) ? default : Variant.From(r);
            }
            GD.PrintErr($"ERROR: Invalid call. Nonexistent function '{name}' in base '{target.GetType().Name}'.");
            return default;
        }

        internal static object[] ConvertArgs(ParameterInfo[] ps, Variant[] args)
        {
            var o = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                if (ps[i].GetCustomAttribute<ParamArrayAttribute>() != null)
                {
                    var et = ps[i].ParameterType.GetElementType();
                    var rest = args.Skip(i).ToArray();
                    var arr = System.Array.CreateInstance(et, rest.Length);
                    for (int k = 0; k < rest.Length; k++) arr.SetValue(rest[k].ConvertTo(et), k);
                    o[i] = arr;
                    break;
                }
                o[i] = i < args.Length ? args[i].ConvertTo(ps[i].ParameterType) : (ps[i].HasDefaultValue ? ps[i].DefaultValue : Type.Missing);
            }
            return o;
        }

        internal static Variant InvokeDelegate(Delegate d, Variant[] args)
        {
            args ??= System.Array.Empty<Variant>();
            Variant result = default;
            foreach (var h in d.GetInvocationList())
            {
                var ps = h.Method.GetParameters();
                var a = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++) a[i] = i < args.Length ? args[i].ConvertTo(ps[i].ParameterType) : (ps[i].HasDefaultValue ? ps[i].DefaultValue : null);
                StandIn.Guard(() => { try { result = Variant.From(h.DynamicInvoke(a)); } catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); } });
            }
            return result;
        }
    }
}
