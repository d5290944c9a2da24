// Stand-in for the Godot engine (GodotSharp 4.4.1): Node, SceneTree and the main loop on a simulated clock.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace Godot
{
    /// <summary>
    /// NOT part of Godot's API: the stand-in's own settings and driver helpers for the host and the tests.
    /// </summary>
    public static class StandIn
    {
        /// <summary>Folder that <c>user://</c> maps to (default: env GODOT_USER_DIR, else a folder under the temp dir).</summary>
        public static string UserDir
        {
            get => _userDir ??= Environment.GetEnvironmentVariable("GODOT_USER_DIR") is { Length: > 0 } d ? d : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "godot-standin-user");
            set => _userDir = value;
        }
        static string _userDir;
        /// <summary>Folder that <c>res://</c> maps to (default: env GODOT_RES_DIR, else the folder holding Game.csproj above the current/app dir).</summary>
        public static string ResDir
        {
            get => _resDir ??= Environment.GetEnvironmentVariable("GODOT_RES_DIR") is { Length: > 0 } d ? d : FindRoot();
            set => _resDir = value;
        }
        static string _resDir;
        /// <summary>Base address every HttpRequest goes to (default: env GODOT_HTTP_HOST); null = offline.</summary>
        public static string HttpHost
        {
            get => _httpHostSet ? _httpHost : Environment.GetEnvironmentVariable("GODOT_HTTP_HOST") is { Length: > 0 } h ? h : null;
            set { _httpHost = value; _httpHostSet = true; }
        }
        static string _httpHost; static bool _httpHostSet;
        /// <summary>What OS.GetCmdlineArgs() returns.</summary>
        public static string[] CmdlineArgs { get; set; } = System.Array.Empty<string>();
        /// <summary>When true, exceptions from game callbacks propagate; when false (default) they are printed as the engine does.</summary>
        public static bool RethrowErrors { get; set; }
        /// <summary>Device ids of the joypads Input reports as connected (default: none); cleared by Reset.</summary>
        public static List<int> ConnectedJoypads { get; } = new();
        /// <summary>Stand-in driver: plugs in a joypad and raises Input.JoyConnectionChanged as the engine does.</summary>
        public static void ConnectJoypad(int device) { ConnectedJoypads.Add(device); Input.RaiseJoyConnectionChanged(device, true); }
        /// <summary>Simulated seconds since start; advanced by SceneTree.Step.</summary>
        public static double Clock { get; internal set; }
        /// <summary>Frames run so far.</summary>
        public static ulong Frames { get; internal set; }

        static string FindRoot()
        {
            foreach (var start in new[] { Environment.CurrentDirectory, AppContext.BaseDirectory })
                for (var d = new System.IO.DirectoryInfo(start); d != null; d = d.Parent)
                    if (System.IO.File.Exists(System.IO.Path.Combine(d.FullName, "Game.csproj"))) return d.FullName;
            return Environment.CurrentDirectory;
        }

        /// <summary>Stand-in driver: forgets queued deferred calls, input state and the clock (between tests that make a new SceneTree).</summary>
        public static void Reset()
        {
            lock (Lock) { Deferred.Clear(); MainThreadPosts.Clear(); }
            Input.ResetState();
            ConnectedJoypads.Clear();
            Clock = 0; Frames = 0;
            SceneTree.Current = null;
        }

        internal static readonly Queue<Action> Deferred = new();
        internal static readonly object Lock = new();
        internal static readonly List<Action> MainThreadPosts = new();
        internal static void Defer(Action a) { lock (Lock) Deferred.Enqueue(a); }
        internal static void Post(Action a) { lock (Lock) MainThreadPosts.Add(a); }

        /// <summary>Runs engine-called game code; errors are printed (as Godot does) unless RethrowErrors.</summary>
        internal static void Guard(Action a)
        {
            if (RethrowErrors) { a(); return; }
            try { a(); }
            catch (Exception e) { GD.PrintErr($"ERROR: {e.GetType().FullName}: {e.Message}\n{e.StackTrace}"); }
        }

        /// <summary>Runs all deferred calls (including ones queued while running), then main-thread posts.</summary>
        public static void FlushDeferred()
        {
            for (int guard = 0; guard < 100000; guard++)
            {
                Action a = null;
                lock (Lock)
                {
                    if (Deferred.Count > 0) a = Deferred.Dequeue();
                    else if (MainThreadPosts.Count > 0) { a = MainThreadPosts[0]; MainThreadPosts.RemoveAt(0); }
                }
                if (a == null) break;
                Guard(a);
            }
        }
    }

    /// <summary>Stand-in: continuations of awaits run on the main loop, as under Godot's synchronization context.</summary>
    internal sealed class MainLoopSyncContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => StandIn.Post(() => d(state));
        public override void Send(SendOrPostCallback d, object state) => d(state);
    }

    public partial class MainLoop : GodotObject { }

    public partial class SceneTree : MainLoop
    {
        public event Action ProcessFrame;
        public event Action PhysicsFrame;
        public event Action TreeChanged;
        public event NodeAddedEventHandler NodeAdded;

        internal static SceneTree Current;
        internal readonly List<SceneTreeTimer> _timers = new();
        internal readonly List<Tween> _tweens = new();
        internal readonly List<Node> _deleteQueue = new();
        internal readonly Dictionary<string, List<Node>> _groups = new();
        bool _paused;
        MultiplayerApi _multiplayer;

        /// <summary>Creates the tree with its root window "/root" (stand-in driver: then call Step / RunFrames).</summary>
        public SceneTree()
        {
            Current = this;
            Root = new Window { Name = "root" };
            Root.Visible = true;
            Root.Exclusive = false;
            // The root window size is fixed at 1280×720 in this stub; Godot takes it from the
            // project's display settings.
            Root.Size = new Vector2I(1280, 720);
            Root.EnterTreeAsRoot(this);
            if (SynchronizationContext.Current is not MainLoopSyncContext) SynchronizationContext.SetSynchronizationContext(new MainLoopSyncContext());
        }

        public Window Root { get; internal set; }
        public Node CurrentScene { get; set; }
        public bool Paused
        {
            get => _paused;
            set { if (_paused == value) return; _paused = value; Root?.PropagateNotification(value ? (int)Node.NotificationPaused : (int)Node.NotificationUnpaused); }
        }
        public MultiplayerApi GetMultiplayer(NodePath forPath = null) => _multiplayer ??= new MultiplayerApi();
        internal MultiplayerApi Multiplayer => GetMultiplayer();
        public long GetFrame() => (long)StandIn.Frames;

        /// <summary>Stand-in: set once Quit was called.</summary>
        public bool QuitRequested { get; private set; }
        /// <summary>Stand-in: the exit code given to Quit.</summary>
        public int ExitCode { get; private set; }
        /// <summary>Stand-in: raised when the game calls Quit (the host ends the process).</summary>
        public event Action<int> QuitCalled;
        public void Quit(int exitCode = 0) { QuitRequested = true; ExitCode = exitCode; QuitCalled?.Invoke(exitCode); }

        /// <summary>
        /// In this stub, processInPhysics and ignoreTimeScale are ignored: every timer counts down
        /// once per Step, after process callbacks, by the raw delta. Godot ticks such a timer in
        /// the physics step when asked and can skip Engine.TimeScale.
        /// </summary>
        public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
        {
            var t = new SceneTreeTimer { TimeLeft = timeSec, _processAlways = processAlways };
            _timers.Add(t);
            return t;
        }
        public Tween CreateTween() { var t = new Tween(); _tweens.Add(t); return t; }
        public Collections.Array<Tween> GetProcessedTweens() => new(_tweens.Where(t => t.IsValid()));

        public Collections.Array<Node> GetNodesInGroup(StringName group) => new(NodesInGroup(group));
        internal List<Node> NodesInGroup(string group) =>
            _groups.TryGetValue(group, out var l) ? Root.Walk().Where(l.Contains).ToList() : new List<Node>();
        public Node GetFirstNodeInGroup(StringName group) => NodesInGroup(group).FirstOrDefault();
        public bool HasGroup(StringName name) => _groups.TryGetValue(name, out var l) && l.Count > 0;
        public int GetNodeCountInGroup(StringName group) => NodesInGroup(group).Count;
        public void CallGroup(StringName group, StringName method, params Variant[] args) { foreach (var n in NodesInGroup(group)) if (n.HasMethod(method)) n.Call(method, args); } // as in Godot, a node without the method is passed over
        public void CallGroup(StringName group, StringName method, ReadOnlySpan<Variant> args) => CallGroup(group, method, args.ToArray());
        public void SetGroup(StringName group, string property, Variant value) { foreach (var n in NodesInGroup(group)) n.Set(property, value); }

        public Error ChangeSceneToFile(string path) => ChangeSceneToPacked(GD.Load<PackedScene>(path));
        public Error ChangeSceneToPacked(PackedScene packedScene)
        {
            if (packedScene == null) return Error.CantOpen;
            var old = CurrentScene;
            StandIn.Defer(() =>
            {
                if (old != null && GodotObject.IsInstanceValid(old)) { old.GetParent()?.RemoveChild(old); old.FreeNow(); }
                var n = packedScene.Instantiate();
                Root.AddChild(n);
                CurrentScene = n;
            });
            return Error.Ok;
        }
        public Error ReloadCurrentScene() => CurrentScene?.SceneFilePath is { Length: > 0 } p ? ChangeSceneToFile(p) : Error.Unconfigured;

        internal void OnNodeAdded(Node n) { EmitSignal("node_added", n); EmitSignal("tree_changed"); }

        // ---------------- driver (stand-in, not Godot's API) ----------------

        /// <summary>Stand-in driver: runs one frame of <paramref name="delta"/> seconds (input, physics, process, timers, tweens, HTTP, deferred calls, frees).</summary>
        public void Step(double delta = 1.0 / 60.0)
        {
            Current = this;
            if (SynchronizationContext.Current is not MainLoopSyncContext) SynchronizationContext.SetSynchronizationContext(new MainLoopSyncContext());
            StandIn.Clock += delta;
            StandIn.Frames++;
            Input.BeginFrame();
            HttpRequest.WaitAndDeliver();
            Input.FlushEvents(this);
            StandIn.FlushDeferred();
            // One physics step runs per Step with the frame's own delta. Godot runs physics at its
            // fixed tick rate instead, which can be zero, one or several ticks per frame.
            foreach (var n in Root.Walk().ToList()) if (n.IsInsideTree() && n.CanProcess()) n.DoPhysicsProcess(delta);
            EmitSignal("physics_frame");
            StandIn.FlushDeferred();
            EmitSignal("process_frame");
            foreach (var n in Root.Walk().ToList()) if (n.IsInsideTree() && n.CanProcess()) n.DoProcess(delta);
            foreach (var t in _timers.ToList())
            {
                if (Paused && !t._processAlways) continue;
                t.TimeLeft -= delta;
                if (t.TimeLeft <= 0) { _timers.Remove(t); t.TimeLeft = 0; t.EmitSignal(SceneTreeTimer.SignalName.Timeout); }
            }
            foreach (var tw in _tweens.ToList())
            {
                if (!tw.IsValid()) { _tweens.Remove(tw); continue; }
                tw.Advance(delta, Paused);
                if (!tw.IsValid()) _tweens.Remove(tw);
            }
            StandIn.FlushDeferred();
            foreach (var n in _deleteQueue.ToList()) if (GodotObject.IsInstanceValid(n)) n.FreeNow();
            _deleteQueue.Clear();
            StandIn.FlushDeferred();
            Input.EndFrame();
        }

        /// <summary>Whether the game quits when the window is closed (the host's quit); when false the game decides on NotificationWMCloseRequest.</summary>
        public bool AutoAcceptQuit { get; set; } = true;
        public bool QuitOnGoBack { get; set; } = true;

        /// <summary>
        /// Stand-in driver: ends the tree as the engine does on exit: queued frees run, every node leaves the tree
        /// (_ExitTree, children first) and is freed.
        /// </summary>
        public void Finish()
        {
            foreach (var n in _deleteQueue.ToList()) if (GodotObject.IsInstanceValid(n)) n.FreeNow();
            _deleteQueue.Clear();
            if (Root == null || !GodotObject.IsInstanceValid(Root)) return;
            if (Root.IsInsideTree()) Root.PropagateExitTree();
            StandIn.FlushDeferred();
            Root.FreeNow();
        }

        /// <summary>Stand-in driver: the player closes the window (NotificationWMCloseRequest to every node; quits unless AutoAcceptQuit is off).</summary>
        public void CloseRequest()
        {
            Root.PropagateNotification((int)Node.NotificationWMCloseRequest);
            Root.EmitSignal(Window.SignalName.CloseRequested);
            if (AutoAcceptQuit) Quit();
        }

        /// <summary>Stand-in driver: runs <paramref name="frames"/> frames (stops early once Quit was called).</summary>
        public void RunFrames(int frames, double delta = 1.0 / 60.0) { for (int i = 0; i < frames && !QuitRequested; i++) Step(delta); }

        /// <summary>Stand-in driver: advances the simulated clock by <paramref name="seconds"/> at 60 frames a second.</summary>
        public void RunSeconds(double seconds) => RunFrames(Math.Max(1, (int)Math.Round(seconds * 60)));
    }

    public partial class Node : GodotObject
    {
        StringName _name = "";
        Node _parent;
        readonly List<Node> _children = new();
        internal InternalMode _internal;
        SceneTree _tree;
        bool _readyDone;
        internal bool _queuedFree;
        bool _process = true, _physics = true, _input = true, _unhandledInput = true;
        HashSet<string> _groups;
        static readonly Dictionary<(System.Type, string), bool> s_overrides = new();

        public Node() { }

        public StringName Name
        {
            get => _name;
            set
            {
                string n = value ?? "";
                n = Regex.Replace(n, "[.:@/\"%]", "_");
                if (_parent != null) n = _parent.UniqueChildName(n, this);
                if (_name == n) return;
                _name = n;
                if (_tree != null) EmitSignal("renamed");
            }
        }
        public event Action Renamed;
        public event Action Ready;
        public event Action TreeEntered;
        public event Action TreeExiting;
        public event Action TreeExited;
        public event ChildEnteredTreeEventHandler ChildEnteredTree;
        public delegate void ChildExitingTreeEventHandler(Node node);
        public event ChildExitingTreeEventHandler ChildExitingTree;

        public Node Owner { get; set; }
        public string SceneFilePath { get; set; } = "";
        public ProcessModeEnum ProcessMode { get; set; }
        /// <summary>
        /// Stored only: this stub runs process and physics callbacks in tree order. Godot sorts
        /// them by ProcessPriority (and PhysicsProcessPriority).
        /// </summary>
        public int ProcessPriority { get; set; }
        public AutoTranslateModeEnum AutoTranslateMode { get; set; }
        public bool UniqueNameInOwner { get; set; }
        public MultiplayerApi Multiplayer => (_tree ?? SceneTree.Current)?.Multiplayer ?? StaticStub<MultiplayerApi>("Multiplayer");

        // --- tree structure ---
        public SceneTree GetTree() => _tree;
        public bool IsInsideTree() => _tree != null;
        public bool IsNodeReady() => _readyDone;
        public Node GetParent() => _parent;
        public T GetParent<T>() where T : class => _parent as T;
        public Viewport GetViewport() { for (var n = _parent; n != null; n = n._parent) if (n is Viewport v) return v; return _tree?.Root; }
        public Window GetWindow() { for (var n = this is Window ? this : _parent; n != null; n = n._parent) if (n is Window w) return w; return _tree?.Root; }
        IEnumerable<Node> Kids(bool includeInternal) => includeInternal ? _children : _children.Where(c => c._internal == InternalMode.Disabled);
        public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(Kids(includeInternal));
        public int GetChildCount(bool includeInternal = false) => Kids(includeInternal).Count();
        public Node GetChild(int idx, bool includeInternal = false)
        {
            var l = Kids(includeInternal).ToList();
            if (idx < 0) idx += l.Count;
            if (idx < 0 || idx >= l.Count) { GD.PrintErr($"ERROR: Index p_index = {idx} is out of bounds (GetChildCount() = {l.Count})."); return null; }
            return l[idx];
        }
        public T GetChild<T>(int idx, bool includeInternal = false) where T : class => (T)(object)GetChild(idx, includeInternal);
        public T GetChildOrNull<T>(int idx, bool includeInternal = false) where T : class
        {
            var l = Kids(includeInternal).ToList(); if (idx < 0) idx += l.Count;
            return idx >= 0 && idx < l.Count ? l[idx] as T : null;
        }
        public int GetIndex(bool includeInternal = false) => _parent == null ? -1 : _parent.Kids(includeInternal).ToList().IndexOf(this);
        internal IEnumerable<Node> Walk()
        {
            yield return this;
            foreach (var c in _children.ToList()) foreach (var d in c.Walk()) yield return d;
        }

        string UniqueChildName(string n, Node self)
        {
            if (string.IsNullOrEmpty(n)) n = "@" + GetClass() + "@" + GetInstanceId();
            if (!_children.Any(c => c != self && c._name == n)) return n;
            var m = Regex.Match(n, @"^(.*?)(\d+)$");
            string stem = m.Success ? m.Groups[1].Value : n; int i = m.Success ? int.Parse(m.Groups[2].Value) : 1;
            string cand;
            do cand = stem + (++i); while (_children.Any(c => c != self && c._name == cand));
            return cand;
        }

        public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
        {
            if (node == null || node == this) { GD.PrintErr("ERROR: Can't add child: invalid node."); return; }
            if (node._parent != null) { GD.PrintErr($"ERROR: Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'."); return; }
            node._internal = @internal;
            string n = node._name;
            if (string.IsNullOrEmpty(n)) n = forceReadableName ? node.GetClass() : "@" + node.GetClass() + "@" + node.GetInstanceId();
            if (@internal == InternalMode.Front) _children.Insert(_children.Count(c => c._internal == InternalMode.Front), node);
            else _children.Add(node);
            node._parent = this;
            node._name = UniqueChildName(n, node);
            StandIn.Guard(() => node._Notification((int)NotificationParented));
            if (_tree != null)
            {
                node.PropagateEnterTree(_tree);
                if (_readyNotified && node._tree != null) node.PropagateReady();
            }
        }
        public void AddSibling(Node sibling, bool forceReadableName = false) => _parent?.AddChild(sibling, forceReadableName);
        public void RemoveChild(Node node)
        {
            if (node == null || node._parent != this) { GD.PrintErr("ERROR: Cannot remove child: not a child of this node."); return; }
            if (_tree != null) node.PropagateExitTree();
            _children.Remove(node);
            node._parent = null;
            StandIn.Guard(() => node._Notification((int)NotificationUnparented));
            if (node._exitedPending) { node._exitedPending = false; node.FireTreeExited(); }
        }
        public void MoveChild(Node childNode, int toIndex)
        {
            if (childNode?._parent != this) return;
            _children.Remove(childNode);
            if (toIndex < 0) toIndex += _children.Count + 1;
            _children.Insert(Math.Clamp(toIndex, 0, _children.Count), childNode);
        }
        /// <summary>
        /// keepGlobalTransform is ignored here. Godot restores the node's global transform under
        /// the new parent when it is true.
        /// </summary>
        public void Reparent(Node newParent, bool keepGlobalTransform = true) { _parent?.RemoveChild(this); newParent.AddChild(this); }
        /// <summary>
        /// keepGroups is ignored here, and the old node's children stay with it. Godot moves all
        /// children of the replaced node to the new one and copies groups when keepGroups is true.
        /// </summary>
        public void ReplaceBy(Node node, bool keepGroups = false)
        {
            var p = _parent; if (p == null) return; int i = GetIndex(true);
            p.RemoveChild(this); p.AddChild(node); p.MoveChild(node, i);
        }

        // --- lifecycle ---
        internal void EnterTreeAsRoot(SceneTree tree) { PropagateEnterTree(tree); PropagateReady(); }
        void PropagateEnterTree(SceneTree tree)
        {
            _tree = tree;
            if (_groups != null) foreach (var g in _groups) tree.AddToGroupList(g, this);
            StandIn.Guard(() => _Notification((int)NotificationEnterTree));
            StandIn.Guard(_EnterTree);
            EmitSignal("tree_entered");
            tree.OnNodeAdded(this);
            var p = _parent;
            p?.EmitSignal("child_entered_tree", this);
            foreach (var c in _children.ToList()) if (c._parent == this) c.PropagateEnterTree(tree);
        }
        bool _readyNotified;
        void PropagateReady()
        {
            _readyNotified = true;
            foreach (var c in _children.ToList()) if (c._parent == this && c._tree != null) c.PropagateReady();
            if (_tree == null) return;
            StandIn.Guard(() => _Notification((int)NotificationPostEnterTree));
            if (_readyDone) return;
            _readyDone = true;
            StandIn.Guard(() => _Notification((int)NotificationReady));
            StandIn.Guard(_Ready);
            EmitSignal("ready");
        }
        bool _exitedPending;
        internal void PropagateExitTree()
        {
            foreach (var c in _children.AsEnumerable().Reverse().ToList()) c.PropagateExitTree();
            StandIn.Guard(_ExitTree);
            EmitSignal("tree_exiting");
            StandIn.Guard(() => _Notification((int)NotificationExitTree));
            var p = _parent;
            p?.EmitSignal("child_exiting_tree", this);
            if (_groups != null) foreach (var g in _groups) _tree.RemoveFromGroupList(g, this);
            var vp = GetViewport();
            if (vp != null && vp._focus == this) vp._focus = null;
            _tree = null;
            _readyNotified = false;
            _exitedPending = true;
        }
        void FireTreeExited() { foreach (var c in _children) if (c._exitedPending) { c._exitedPending = false; c.FireTreeExited(); } EmitSignal("tree_exited"); }

        public void QueueFree()
        {
            if (_queuedFree || _freed) return;
            _queuedFree = true;
            var tree = _tree ?? SceneTree.Current;
            if (tree != null) tree._deleteQueue.Add(this); else FreeNow();
        }
        internal void FreeNow()
        {
            if (_freed) return;
            _parent?.RemoveChild(this);
            foreach (var c in _children.ToList()) { c._parent = null; c.FreeSubtree(); }
            _children.Clear();
            StandIn.Guard(() => _Notification((int)NotificationPredelete));
            _freed = true;
        }
        void FreeSubtree()
        {
            foreach (var c in _children.ToList()) c.FreeSubtree();
            _children.Clear();
            StandIn.Guard(() => _Notification((int)NotificationPredelete));
            _freed = true;
        }

        public virtual void _EnterTree() { }
        public virtual void _ExitTree() { }
        public virtual void _Ready() { }
        public virtual void _Process(double delta) { }
        public virtual void _PhysicsProcess(double delta) { }
        public virtual void _Input(InputEvent @event) { }
        public virtual void _ShortcutInput(InputEvent @event) { }
        public virtual void _UnhandledInput(InputEvent @event) { }
        public virtual void _UnhandledKeyInput(InputEvent @event) { }
        public virtual string[] _GetConfigurationWarnings() => null;

        bool Overrides(string method)
        {
            var key = (GetType(), method);
            lock (s_overrides)
            {
                if (!s_overrides.TryGetValue(key, out var r))
                {
                    var m = GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(x => x.Name == method && x.GetBaseDefinition().DeclaringType == typeof(Node));
                    s_overrides[key] = r = m != null && m.DeclaringType.Assembly != typeof(Node).Assembly;
                }
                return r;
            }
        }
        public void SetProcess(bool enable) => _process = enable;
        public bool IsProcessing() => _process && Overrides(nameof(_Process));
        public void SetPhysicsProcess(bool enable) => _physics = enable;
        public bool IsPhysicsProcessing() => _physics && Overrides(nameof(_PhysicsProcess));
        public void SetProcessInput(bool enable) => _input = enable;
        public bool IsProcessingInput() => _input;
        public void SetProcessUnhandledInput(bool enable) => _unhandledInput = enable;
        /// <summary>
        /// This stub shares one flag with SetProcessUnhandledInput, so turning off either one turns
        /// off both. Godot keeps separate flags for unhandled input and unhandled key input.
        /// </summary>
        public void SetProcessUnhandledKeyInput(bool enable) => _unhandledInput = enable;
        /// <summary>
        /// Fixed at 1/60 in this stub, whatever delta Step was given. Godot returns the delta of
        /// the current frame.
        /// </summary>
        public double GetProcessDeltaTime() => 1.0 / 60.0;
        public double GetPhysicsProcessDeltaTime() => 1.0 / 60.0;

        /// <summary>Whether the node runs under the tree's pause state (ProcessMode, inherited from the parent).</summary>
        public bool CanProcess()
        {
            var mode = ProcessModeEnum.Inherit;
            for (var n = this; n != null && mode == ProcessModeEnum.Inherit; n = n._parent) mode = n.ProcessMode;
            if (mode == ProcessModeEnum.Inherit) mode = ProcessModeEnum.Pausable;
            // A node outside the tree counts as unpaused here, so a Pausable node gives true.
            // Godot reports an error and returns false for a node that is not inside the tree.
            bool paused = _tree?.Paused ?? false;
            return mode switch { ProcessModeEnum.Always => true, ProcessModeEnum.Disabled => false, ProcessModeEnum.WhenPaused => paused, _ => !paused };
        }
        internal virtual void InternalProcess(double delta) { }
        internal void DoProcess(double delta)
        {
            InternalProcess(delta);
            if (_process && _readyDone && Overrides(nameof(_Process))) StandIn.Guard(() => _Process(delta));
        }
        internal void DoPhysicsProcess(double delta)
        {
            if (_physics && _readyDone && Overrides(nameof(_PhysicsProcess))) StandIn.Guard(() => _PhysicsProcess(delta));
        }
        internal void DoInput(InputEvent e, int phase)
        {
            if (phase == 0 && _input && Overrides(nameof(_Input))) StandIn.Guard(() => _Input(e));
            else if (phase == 1 && Overrides(nameof(_ShortcutInput))) StandIn.Guard(() => _ShortcutInput(e));
            else if (phase == 2 && _unhandledInput && e is InputEventKey && Overrides(nameof(_UnhandledKeyInput))) StandIn.Guard(() => _UnhandledKeyInput(e));
            else if (phase == 3 && _unhandledInput && Overrides(nameof(_UnhandledInput))) StandIn.Guard(() => _UnhandledInput(e));
        }

        public void PropagateNotification(int what)
        {
            StandIn.Guard(() => _Notification(what));
            foreach (var c in _children.ToList()) c.PropagateNotification(what);
        }
        public void PropagateCall(StringName method, Collections.Array args = null, bool parentFirst = false)
        {
            if (parentFirst && HasMethod(method)) Call(method, args?.ToArray() ?? System.Array.Empty<Variant>());
            foreach (var c in _children.ToList()) c.PropagateCall(method, args, parentFirst);
            if (!parentFirst && HasMethod(method)) Call(method, args?.ToArray() ?? System.Array.Empty<Variant>());
        }

        // --- groups ---
        public void AddToGroup(StringName group, bool persistent = false)
        {
            if (!(_groups ??= new()).Add(group)) return;
            _tree?.AddToGroupList(group, this);
        }
        public void RemoveFromGroup(StringName group) { if (_groups != null && _groups.Remove(group)) _tree?.RemoveFromGroupList(group, this); }
        public bool IsInGroup(StringName group) => _groups?.Contains(group) ?? false;
        public Collections.Array<StringName> GetGroups() => new((_groups ?? new()).Select(g => (StringName)g));

        // --- paths ---
        public NodePath GetPath()
        {
            if (_tree == null) return new NodePath("");
            var parts = new List<string>();
            for (var n = this; n != null; n = n._parent) parts.Add(n._name);
            parts.Reverse();
            return new NodePath("/" + string.Join("/", parts));
        }
        public NodePath GetPathTo(Node node, bool useUniquePath = false)
        {
            var mine = Ancestry(this); var theirs = Ancestry(node);
            int common = 0; while (common < mine.Count && common < theirs.Count && mine[common] == theirs[common]) common++;
            var parts = Enumerable.Repeat("..", mine.Count - common).Concat(theirs.Skip(common).Select(n => (string)n._name)).ToList();
            return new NodePath(parts.Count == 0 ? "." : string.Join("/", parts));
        }
        static List<Node> Ancestry(Node n) { var l = new List<Node>(); for (; n != null; n = n._parent) l.Insert(0, n); return l; }

        internal Node Resolve(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            path = path.Split(':')[0];
            Node cur = this;
            if (path.StartsWith("/"))
            {
                if (_tree == null) return null;
                cur = null;
                var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0 || parts[0] != _tree.Root._name) return null;
                cur = _tree.Root;
                return cur.Resolve(string.Join("/", parts.Skip(1))) ?? (parts.Length == 1 ? cur : null);
            }
            foreach (var p in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (cur == null) return null;
                if (p == ".") continue;
                if (p == "..") { cur = cur._parent; continue; }
                if (p.StartsWith("%")) { cur = cur.FindUnique(p.Substring(1)); continue; }
                cur = cur._children.FirstOrDefault(c => c._name == p);
            }
            return cur;
        }
        /// <summary>%Name: the node of that name under the owner of the scene this node belongs to.</summary>
        Node FindUnique(string name)
        {
            var scope = Owner ?? this;
            return scope.Walk().Skip(1).FirstOrDefault(n => n._name == name && (n.Owner == scope || n.UniqueNameInOwner || n.Owner == null))
                ?? Walk().Skip(1).FirstOrDefault(n => n._name == name);
        }
        public bool HasNode(NodePath path) => Resolve(path) != null;
        public Node GetNode(NodePath path)
        {
            var n = Resolve(path);
            if (n == null) GD.PrintErr($"ERROR: Node not found: \"{path}\" (relative to \"{GetPath()}\").");
            return n;
        }
        public T GetNode<T>(NodePath path) where T : class
        {
            string p = path;
            var n = Resolve(p);
            // When a "%Name" path is not found, Godot prints an error and GetNode<T> gives null.
            // This stub instead builds the node when T is a Node type with a parameterless
            // constructor, so such a lookup never fails here.
            if (n == null && p != null && p.StartsWith("%") && !p.Contains('/') && typeof(Node).IsAssignableFrom(typeof(T)) && !typeof(T).IsAbstract && typeof(T).GetConstructor(System.Type.EmptyTypes) != null)
            {
                // Stand-in for the scene file the project does not hold: the unique node is created where it is asked for.
                // An engine control sits in a plain container of its own (a scene's row), which the game may move as it
                // moves a scene's; a node of the game's own classes (a scene instanced in the scene) sits right under the asker.
                Node parent = this;
                if (typeof(Control).IsAssignableFrom(typeof(T)) && typeof(T).Assembly == typeof(Node).Assembly)
                {
                    parent = new HBoxContainer();
                    AddChild(parent);
                    parent.Owner = Owner ?? this;
                }
                var created = (Node)Activator.CreateInstance(typeof(T));
                created.Name = p.Substring(1);
                created.UniqueNameInOwner = true;
                parent.AddChild(created);
                created.Owner = Owner ?? this;
                return created as T;
            }
            if (n == null) GD.PrintErr($"ERROR: Node not found: \"{p}\" (relative to \"{GetPath()}\").");
            return (T)(object)n;
        }
        public Node GetNodeOrNull(NodePath path) => Resolve(path);
        public T GetNodeOrNull<T>(NodePath path) where T : class => Resolve(path) as T;

        static bool Match(string name, string pattern) => Regex.IsMatch(name, "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");
        public Node FindChild(string pattern, bool recursive = true, bool owned = true)
        {
            foreach (var c in _children) if (Match(c._name, pattern) && (!owned || c.Owner != null)) return c;
            if (recursive) foreach (var c in _children) { var r = c.FindChild(pattern, true, owned); if (r != null) return r; }
            return null;
        }
        public Collections.Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
        {
            var r = new Collections.Array<Node>();
            foreach (var n in (recursive ? Walk().Skip(1) : _children))
                if (Match(n._name, pattern) && (!owned || n.Owner != null) && (type == "" || n.IsClass(type))) r.Add(n);
            return r;
        }

        public Tween CreateTween()
        {
            var tree = _tree ?? SceneTree.Current;
            var t = tree?.CreateTween() ?? new Tween();
            t.BindNode(this);
            return t;
        }

        /// <summary>
        /// flags are ignored and only the name and non-internal children are copied. Godot's
        /// Duplicate also copies properties, groups, signals and scripts as the flags ask.
        /// </summary>
        public Node Duplicate(int flags = 15)
        {
            var copy = (Node)Activator.CreateInstance(GetType());
            copy.Name = Name;
            foreach (var c in _children.Where(c => c._internal == InternalMode.Disabled)) copy.AddChild(c.Duplicate(flags));
            return copy;
        }
        public override string ToString() => $"{_name}:<{GetClass()}#{GetInstanceId()}>";
    }

    public partial class SceneTree
    {
        internal void AddToGroupList(string g, Node n) { if (!_groups.TryGetValue(g, out var l)) _groups[g] = l = new(); if (!l.Contains(n)) l.Add(n); }
        internal void RemoveFromGroupList(string g, Node n) { if (_groups.TryGetValue(g, out var l)) l.Remove(n); }
    }

    public partial class Timer : Node
    {
        public event Action Timeout;
        public double WaitTime { get; set; } = 1.0;
        public bool OneShot { get; set; }
        public bool Autostart { get; set; }
        public bool Paused { get; set; }
        public bool IgnoreTimeScale { get; set; }
        public double TimeLeft { get; private set; }
        public TimerProcessCallback ProcessCallback { get; set; } = TimerProcessCallback.Idle;
        bool _running;

        public Timer() { }
        public void Start(double timeSec = -1)
        {
            if (timeSec > 0) WaitTime = timeSec;
            TimeLeft = WaitTime;
            _running = true;
        }
        public void Stop() { _running = false; TimeLeft = 0; }
        public bool IsStopped() => !_running;
        public override void _Notification(int what)
        {
            base._Notification(what);
            if (what == NotificationReady && Autostart) { Start(); Autostart = false; }
        }
        /// <summary>
        /// ProcessCallback is ignored: this stub always ticks in the idle step. Godot ticks a timer
        /// in the physics step when ProcessCallback is Physics.
        /// </summary>
        internal override void InternalProcess(double delta)
        {
            if (!_running || Paused) return;
            TimeLeft -= delta;
            if (TimeLeft > 0) return;
            if (OneShot) { _running = false; TimeLeft = 0; } else TimeLeft += WaitTime > 0 ? WaitTime : delta;
            EmitSignal(SignalName.Timeout);
        }
    }

    public partial class SceneTreeTimer : RefCounted
    {
        public event Action Timeout;
        internal bool _processAlways = true;
        public double TimeLeft { get; set; }
    }
}
