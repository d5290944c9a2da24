// Stand-in for the Godot engine (GodotSharp 4.4.1): Tween and its tweeners, stepped by the main loop's simulated clock.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public partial class Tween : RefCounted
    {
        public event Action Finished;
        public event LoopFinishedEventHandler LoopFinished;
        public event StepFinishedEventHandler StepFinished;

        readonly List<List<Tweener>> _steps = new();
        bool _parallel, _nextParallel, _valid = true, _running = true, _started;
        int _current, _loops = 1, _loopsDone;
        Node _bound;
        double _speed = 1;
        TweenPauseMode _pauseMode = TweenPauseMode.Bound;
        internal TransitionType _trans = TransitionType.Linear;
        internal EaseType _ease = EaseType.InOut;

        /// <summary>
        /// Unlike Godot, where a Tween made with new() is invalid and only CreateTween gives a
        /// usable one, a Tween built here starts out valid and running.
        /// </summary>
        public Tween() { }
        T Append<T>(T t) where T : Tweener
        {
            t._tween = this;
            if (_steps.Count == 0 || !(_parallel || _nextParallel)) _steps.Add(new List<Tweener>());
            _steps[^1].Add(t);
            _nextParallel = false;
            return t;
        }
        public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) =>
            Append(new PropertyTweener(@object, property, finalVal, duration));
        public IntervalTweener TweenInterval(double time) => Append(new IntervalTweener { _duration = time });
        public CallbackTweener TweenCallback(Callable callback) => Append(new CallbackTweener { _callback = callback });
        public MethodTweener TweenMethod(Callable method, Variant from, Variant to, double duration) => Append(new MethodTweener(method, from, to, duration));
        public Tween SetParallel(bool parallel = true) { _parallel = parallel; return this; }
        public Tween Parallel() { _nextParallel = true; return this; }
        public Tween Chain() { _nextParallel = false; if (_steps.Count > 0 && _steps[^1].Count > 0) _steps.Add(new List<Tweener>()); return this; }
        public Tween SetLoops(int loops = 0) { _loops = loops; return this; }
        public Tween SetEase(EaseType ease) { _ease = ease; return this; }
        public Tween SetTrans(TransitionType trans) { _trans = trans; return this; }
        public Tween SetPauseMode(TweenPauseMode mode) { _pauseMode = mode; return this; }
        /// <summary>
        /// The mode is ignored here. In Godot it chooses whether the tween steps in idle or physics
        /// frames, so in this stub both modes step the same way.
        /// </summary>
        public Tween SetProcessMode(TweenProcessMode mode) => this;
        public Tween SetSpeedScale(float speed) { _speed = speed; return this; }
        public Tween BindNode(Node node) { _bound = node; return this; }
        public void Kill() { _valid = false; _running = false; }
        public void Stop() { _running = false; _current = 0; foreach (var s in _steps) foreach (var t in s) t.Reset(); }
        public void Pause() => _running = false;
        public void Play() => _running = true;
        public bool IsRunning() => _valid && _running;
        public bool IsValid() => _valid;
        public bool CustomStep(double delta) { Advance(delta, false); return _valid; }

        internal void Advance(double delta, bool treePaused)
        {
            if (!_valid || !_running) return;
            if (_bound != null)
            {
                if (!GodotObject.IsInstanceValid(_bound)) { Kill(); return; }
                if (_pauseMode == TweenPauseMode.Bound && (!_bound.IsInsideTree() || !_bound.CanProcess())) return;
            }
            if (treePaused && _pauseMode != TweenPauseMode.Process && _bound == null) return;
            if (_pauseMode == TweenPauseMode.Stop && treePaused) return;
            if (!_started)
            {
                _started = true;
                if (_steps.Count == 0) { GD.PrintErr("ERROR: Tween without commands, aborting."); Kill(); return; }
            }
            double rem = delta * _speed;
            int guard = 0;
            while (rem >= 0 && _valid && guard++ < 1000)
            {
                var step = _steps[_current];
                double used = 0; bool done = true;
                foreach (var t in step) { var u = t.Step(rem); used = Math.Max(used, u); done &= t._done; }
                if (!done) break;
                rem -= used;
                EmitSignal("step_finished", _current);
                _current++;
                if (_current >= _steps.Count)
                {
                    _loopsDone++;
                    EmitSignal("loop_finished", _loopsDone);
                    if (_loops > 0 && _loopsDone >= _loops)
                    {
                        _valid = false; _running = false;
                        EmitSignal(SignalName.Finished);
                        return;
                    }
                    _current = 0;
                    foreach (var s in _steps) foreach (var t in s) t.Reset();
                    if (used <= 0 && rem <= 0) break;
                }
                if (rem <= 0 && used > 0) break;
            }
        }

        internal static double Ease(double t, TransitionType trans, EaseType ease)
        {
            double In(double x) => trans switch
            {
                TransitionType.Linear => x,
                TransitionType.Sine => 1 - Math.Cos(x * Math.PI / 2),
                TransitionType.Quad => x * x,
                TransitionType.Cubic => x * x * x,
                TransitionType.Quart => x * x * x * x,
                TransitionType.Quint => x * x * x * x * x,
                TransitionType.Expo => x == 0 ? 0 : Math.Pow(2, 10 * (x - 1)),
                TransitionType.Circ => 1 - Math.Sqrt(1 - x * x),
                TransitionType.Back => x * x * (2.70158 * x - 1.70158),
                TransitionType.Elastic => x == 0 || x == 1 ? x : -Math.Pow(2, 10 * (x - 1)) * Math.Sin((x - 1.075) * (2 * Math.PI) / 0.3),
                TransitionType.Bounce => 1 - Bounce(1 - x),
                TransitionType.Spring => x,
                _ => x,
            };
            static double Bounce(double x)
            {
                if (x < 1 / 2.75) return 7.5625 * x * x;
                if (x < 2 / 2.75) { x -= 1.5 / 2.75; return 7.5625 * x * x + 0.75; }
                if (x < 2.5 / 2.75) { x -= 2.25 / 2.75; return 7.5625 * x * x + 0.9375; }
                x -= 2.625 / 2.75; return 7.5625 * x * x + 0.984375;
            }
            double Out(double x) => 1 - In(1 - x);
            return ease switch
            {
                EaseType.In => In(t),
                EaseType.Out => Out(t),
                EaseType.InOut => t < 0.5 ? In(t * 2) / 2 : 0.5 + Out(t * 2 - 1) / 2,
                _ => t < 0.5 ? Out(t * 2) / 2 : 0.5 + In(t * 2 - 1) / 2,
            };
        }

        internal static Variant Interpolate(Variant a, Variant b, double w)
        {
            float f = (float)w;
            return (a.Obj, b.Obj) switch
            {
                (double x, _) => x + (b.AsDouble() - x) * w,
                (long x, double y) => x + (y - x) * w,
                (long x, long y) => (long)Math.Round(x + (y - x) * w),
                (Vector2 x, Vector2 y) => x.Lerp(y, f),
                (Vector2I x, Vector2I y) => new Vector2I((int)Math.Round(x.X + (y.X - x.X) * w), (int)Math.Round(x.Y + (y.Y - x.Y) * w)),
                (Color x, Color y) => x.Lerp(y, f),
                (Vector4 x, Vector4 y) => x + (y - x) * f,
                (Vector3 x, Vector3 y) => x + (y - x) * f,
                (Rect2 x, Rect2 y) => new Rect2(x.Position.Lerp(y.Position, f), x.Size.Lerp(y.Size, f)),
                _ => w >= 1 ? b : a,
            };
        }
        /// <summary>
        /// Only these pairs are added. For any other types, Vector3 among them, the sum is just b,
        /// so AsRelative on them tweens to the offset itself rather than to the start plus the
        /// offset, as Godot does.
        /// </summary>
        internal static Variant Add(Variant a, Variant b) => (a.Obj, b.Obj) switch
        {
            (double x, _) => x + b.AsDouble(), (long x, long y) => x + y, (long x, double y) => x + y,
            (Vector2 x, Vector2 y) => x + y, (Color x, Color y) => x + y, (Vector2I x, Vector2I y) => x + y, _ => b,
        };
    }

    public partial class Tweener : RefCounted
    {
        public event Action Finished;
        internal Tween _tween;
        internal double _delay, _elapsed, _duration;
        internal bool _done, _begun;
        internal virtual void Reset() { _elapsed = 0; _done = false; _begun = false; }
        /// <summary>Advances by <paramref name="delta"/>; returns the time used.</summary>
        internal double Step(double delta)
        {
            if (_done) return 0;
            double before = _elapsed;
            _elapsed += delta;
            if (_elapsed < _delay) return delta;
            if (!_begun) { _begun = true; Begin(); }
            double t = _duration <= 0 ? 1 : Math.Min(1, (_elapsed - _delay) / _duration);
            Apply(t);
            if (t >= 1)
            {
                _done = true;
                EmitSignal(SignalName.Finished);
                return Math.Max(0, _delay + Math.Max(0, _duration) - before);
            }
            return delta;
        }
        internal virtual void Begin() { }
        internal virtual void Apply(double t) { }
    }

    public partial class PropertyTweener : Tweener
    {
        readonly GodotObject _target;
        readonly string _prop, _sub;
        readonly Variant _final;
        Variant _from, _start;
        bool _hasFrom, _relative;
        Tween.TransitionType? _trans;
        Tween.EaseType? _ease;
        public PropertyTweener() { }
        internal PropertyTweener(GodotObject target, NodePath property, Variant finalVal, double duration)
        {
            _target = target; _prop = property.PathPart; _sub = property.SubName; _final = finalVal; _duration = duration;
        }
        public PropertyTweener From(Variant value) { _from = value; _hasFrom = true; return this; }
        public PropertyTweener FromCurrent() { _hasFrom = false; return this; }
        public PropertyTweener AsRelative() { _relative = true; return this; }
        public PropertyTweener SetDelay(double delay) { _delay = delay; return this; }
        public PropertyTweener SetEase(Tween.EaseType ease) { _ease = ease; return this; }
        public PropertyTweener SetTrans(Tween.TransitionType trans) { _trans = trans; return this; }
        Variant Read() { var v = _target.Get(_prop); return _sub == "" ? v : Sub(v, _sub); }
        void Write(Variant v)
        {
            if (!GodotObject.IsInstanceValid(_target)) return;
            if (_sub == "") { _target.Set(_prop, v); return; }
            // Only the Color r, g, b, a and Vector2 x, y sub-properties are handled. Writes to
            // other sub-paths, such as a Vector3 component, are dropped in this stub, while Godot
            // tweens any indexed component.
            var whole = _target.Get(_prop); float f = v.AsSingle();
            object o = whole.Obj switch
            {
                Color c => _sub switch { "r" => new Color(f, c.G, c.B, c.A), "g" => new Color(c.R, f, c.B, c.A), "b" => new Color(c.R, c.G, f, c.A), _ => new Color(c.R, c.G, c.B, f) },
                Vector2 p => _sub == "x" ? new Vector2(f, p.Y) : new Vector2(p.X, f),
                _ => null,
            };
            if (o != null) _target.Set(_prop, Variant.Wrap(o));
        }
        static Variant Sub(Variant v, string s) => v.Obj switch
        {
            Color c => s switch { "r" => c.R, "g" => c.G, "b" => c.B, _ => c.A },
            Vector2 p => s == "x" ? p.X : p.Y,
            _ => v,
        };
        internal override void Begin() { _start = _hasFrom ? _from : Read(); }
        internal override void Apply(double t)
        {
            var end = _relative ? Tween.Add(_start, _final) : _final;
            var w = Tween.Ease(t, _trans ?? _tween?._trans ?? Tween.TransitionType.Linear, _ease ?? _tween?._ease ?? Tween.EaseType.InOut);
            Write(t >= 1 ? end : Tween.Interpolate(_start, end, w));
        }
    }

    public partial class IntervalTweener : Tweener { public IntervalTweener() { } }

    public partial class CallbackTweener : Tweener
    {
        internal Callable _callback;
        public CallbackTweener() { }
        public CallbackTweener SetDelay(double delay) { _delay = delay; return this; }
        internal override void Apply(double t) { if (t >= 1) _callback.Call(); }
    }

    public partial class MethodTweener : Tweener
    {
        readonly Callable _method;
        readonly Variant _from, _to;
        Tween.TransitionType? _trans;
        Tween.EaseType? _ease;
        public MethodTweener() { }
        internal MethodTweener(Callable method, Variant from, Variant to, double duration) { _method = method; _from = from; _to = to; _duration = duration; }
        public MethodTweener SetDelay(double delay) { _delay = delay; return this; }
        public MethodTweener SetEase(Tween.EaseType ease) { _ease = ease; return this; }
        public MethodTweener SetTrans(Tween.TransitionType trans) { _trans = trans; return this; }
        internal override void Apply(double t)
        {
            var w = Tween.Ease(t, _trans ?? _tween?._trans ?? Tween.TransitionType.Linear, _ease ?? _tween?._ease ?? Tween.EaseType.InOut);
            _method.Call(t >= 1 ? _to : Tween.Interpolate(_from, _to, w));
        }
    }
}
