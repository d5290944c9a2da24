// Stand-in for the Godot engine (GodotSharp 4.4.1): Input, InputMap and input events. Joypads are connected only by StandIn.ConnectJoypad (the host's `joy N`); GetJoyAxis answers the last motion event of that axis.
// Events given to Input.ParseInputEvent are delivered on the next frame: _Input, _ShortcutInput, _UnhandledKeyInput,
// _UnhandledInput, each in reverse tree order, and only inside the topmost visible exclusive window when one is shown.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public static partial class Input
    {
        static readonly HashSet<Key> s_keys = new();
        static readonly HashSet<MouseButton> s_mouse = new();
        static readonly HashSet<(int Device, JoyButton Button)> s_joyButtons = new();
        static readonly Dictionary<(int Device, JoyAxis Axis), float> s_joyAxes = new();
        static readonly Dictionary<string, (float Strength, ulong Frame, bool Pressed)> s_actions = new();
        static readonly Queue<InputEvent> s_events = new();
        public static event JoyConnectionChangedEventHandler JoyConnectionChanged;
        public static MouseModeEnum MouseMode { get; set; }

        public static bool IsKeyPressed(Key keycode) => s_keys.Contains(keycode);
        /// <summary>
        /// Physical-key and key-label checks look up the same set keyed by Keycode in this stub, so
        /// they always agree with IsKeyPressed; Godot tracks physical keys and labels separately.
        /// </summary>
        public static bool IsPhysicalKeyPressed(Key keycode) => s_keys.Contains(keycode);
        public static bool IsKeyLabelPressed(Key keycode) => s_keys.Contains(keycode);
        public static bool IsMouseButtonPressed(MouseButton button) => s_mouse.Contains(button);
        public static bool IsAnythingPressed() => s_keys.Count > 0 || s_mouse.Count > 0 || s_actions.Values.Any(a => a.Pressed);
        /// <summary>
        /// The exactMatch argument is ignored by these action queries here; Godot uses it to
        /// require the event's modifiers to match exactly.
        /// </summary>
        public static bool IsActionPressed(StringName action, bool exactMatch = false) => s_actions.TryGetValue(action, out var a) && a.Pressed;
        public static bool IsActionJustPressed(StringName action, bool exactMatch = false) => s_actions.TryGetValue(action, out var a) && a.Pressed && a.Frame == StandIn.Frames;
        public static bool IsActionJustReleased(StringName action, bool exactMatch = false) => s_actions.TryGetValue(action, out var a) && !a.Pressed && a.Frame == StandIn.Frames;
        public static float GetActionStrength(StringName action, bool exactMatch = false) => IsActionPressed(action) ? s_actions[action].Strength : 0;
        public static float GetActionRawStrength(StringName action, bool exactMatch = false) => GetActionStrength(action);
        public static float GetAxis(StringName negativeAction, StringName positiveAction) => GetActionStrength(positiveAction) - GetActionStrength(negativeAction);
        /// <summary>
        /// The deadzone argument is ignored in this stub; Godot applies it, or the average of the
        /// actions' deadzones when it is negative, before limiting the length.
        /// </summary>
        public static Vector2 GetVector(StringName negativeX, StringName positiveX, StringName negativeY, StringName positiveY, float deadzone = -1) =>
            new Vector2(GetAxis(negativeX, positiveX), GetAxis(negativeY, positiveY)).LimitLength(1);
        public static void ActionPress(StringName action, float strength = 1) => SetAction(action, true, strength);
        public static void ActionRelease(StringName action) => SetAction(action, false, 0);
        static void SetAction(string action, bool pressed, float strength)
        {
            var was = s_actions.TryGetValue(action, out var a) && a.Pressed;
            if (was == pressed && pressed) { s_actions[action] = (strength, a.Frame, true); return; }
            if (was == pressed) return;
            // Just-pressed/released counts for the frame that comes next (or the current one when inside a frame).
            s_actions[action] = (strength, s_inFrame ? StandIn.Frames : StandIn.Frames + 1, pressed);
        }
        static bool s_inFrame;

        public static void ParseInputEvent(InputEvent @event)
        {
            if (@event == null) return;
            switch (@event)
            {
                case InputEventKey k:
                    if (k.Pressed) s_keys.Add(k.Keycode); else s_keys.Remove(k.Keycode);
                    break;
                case InputEventMouseButton m:
                    if (m.Pressed) s_mouse.Add(m.ButtonIndex); else s_mouse.Remove(m.ButtonIndex);
                    break;
                case InputEventJoypadButton j:
                    if (j.Pressed) s_joyButtons.Add((j.Device, j.ButtonIndex)); else s_joyButtons.Remove((j.Device, j.ButtonIndex));
                    break;
                case InputEventJoypadMotion jm:
                    s_joyAxes[(jm.Device, jm.Axis)] = jm.AxisValue;
                    break;
                case InputEventAction act:
                    SetAction(act.Action, act.Pressed, act.Pressed ? Math.Max(act.Strength, 1f) : 0);
                    break;
            }
            if (@event is not InputEventAction && !(@event is InputEventKey { Echo: true }))
                foreach (var action in InputMap.ActionsFor(@event)) SetAction(action, @event.IsPressed(), @event.IsPressed() ? 1 : 0);
            lock (s_events) s_events.Enqueue(@event);
        }
        /// <summary>
        /// Empty in this stub, where queued events reach the tree only on the next frame; Godot
        /// sends the buffered events on at once when this is called.
        /// </summary>
        public static void FlushBufferedEvents() { }

        internal static void ResetState() { s_keys.Clear(); s_mouse.Clear(); s_joyButtons.Clear(); s_joyAxes.Clear(); s_actions.Clear(); lock (s_events) s_events.Clear(); s_inFrame = false; }
        internal static void BeginFrame() => s_inFrame = true;
        internal static void EndFrame() => s_inFrame = false;

        /// <summary>Delivers the queued events through the tree (stand-in of the viewport's input propagation).</summary>
        internal static void FlushEvents(SceneTree tree)
        {
            while (true)
            {
                InputEvent e;
                lock (s_events) { if (s_events.Count == 0) break; e = s_events.Dequeue(); }
                Deliver(tree, e);
            }
        }
        /// <summary>Stand-in: the window that holds input now (the root's exclusive child, and its own, ...), else the root.</summary>
        public static Node InputScope(SceneTree tree)
        {
            Window scope = tree.Root;
            for (int i = 0; i < 64 && scope.ExclusiveChild is Window child; i++) scope = child;
            return scope;
        }
        static void Deliver(SceneTree tree, InputEvent e)
        {
            var root = tree.Root;
            root._inputHandled = false;
            var scope = InputScope(tree);
            var nodes = scope.Walk().Where(n => n.CanProcess()).Reverse().ToList();
            if (scope != root)
            {
                // Nodes outside the exclusive window still get _Input in Godot only if they are in the same viewport; the dialog is its own.
            }
            for (int phase = 0; phase < 4 && !root._inputHandled; phase++)
            {
                foreach (var n in nodes)
                {
                    if (root._inputHandled) break;
                    if (!GodotObject.IsInstanceValid(n) || !n.IsInsideTree()) continue;
                    n.DoInput(e, phase);
                    if (n is Viewport vp && vp != root && vp._inputHandled) root._inputHandled = true;
                }
                if (phase == 0 && !root._inputHandled) GuiInput(tree, scope, e);
            }
        }
        /// <summary>The keyboard parts of the GUI the game relies on: ui_accept presses the focused button, ui_cancel closes a dialog.</summary>
        static void GuiInput(SceneTree tree, Node scope, InputEvent e)
        {
            if (!e.IsPressed()) return;
            if (scope is AcceptDialog dlg && dlg.DialogCloseOnEscape && e.IsActionPressed("ui_cancel")) { dlg.EmitSignal(Window.SignalName.CloseRequested); tree.Root._inputHandled = true; return; }
            var vp = scope as Viewport ?? tree.Root;
            var focus = vp.GuiGetFocusOwner();
            int dir = e.IsActionPressed("ui_down", true) || e.IsActionPressed("ui_right", true) || e.IsActionPressed("ui_focus_next", true, true) ? 1
                : e.IsActionPressed("ui_up", true) || e.IsActionPressed("ui_left", true) || e.IsActionPressed("ui_focus_prev", true, true) ? -1 : 0;
            if (dir != 0 && focus != null && focus is not LineEdit && focus is not Godot.Range && vp.MoveFocus(scope, dir)) { tree.Root._inputHandled = true; return; }
            if (focus is BaseButton b && !b.Disabled && b.IsVisibleInTree() && e.IsActionPressed("ui_accept"))
            {
                if (b.ToggleMode) b.ButtonPressed = !b.ButtonPressed;
                b.EmitSignal(BaseButton.SignalName.Pressed);
                tree.Root._inputHandled = true;
            }
        }

        public static Collections.Array<int> GetConnectedJoypads() => new(StandIn.ConnectedJoypads);
        internal static void RaiseJoyConnectionChanged(long device, bool connected) => JoyConnectionChanged?.Invoke(device, connected);
        public static bool IsJoyButtonPressed(int device, JoyButton button) => s_joyButtons.Contains((device, button));
        public static float GetJoyAxis(int device, JoyAxis axis) => s_joyAxes.GetValueOrDefault((device, axis));
        /// <summary>
        /// The joypad name, known-joypad check, vibration, custom cursor, mouse warp and mouse
        /// velocity members from here down do nothing or return fixed values in this stub, unlike
        /// Godot, which asks the device or OS.
        /// </summary>
        public static string GetJoyName(int device) => "";
        public static bool IsJoyKnown(int device) => false;
        public static void StartJoyVibration(int device, float weakMagnitude, float strongMagnitude, float duration = 0) { }
        public static void StopJoyVibration(int device) { }
        public static void VibrateHandheld(int durationMs = 500) { }
        public static void SetCustomMouseCursor(Resource image, CursorShape shape = CursorShape.Arrow, Vector2? hotspot = null) { }
        public static void SetDefaultCursorShape(CursorShape shape = CursorShape.Arrow) { }
        public static void WarpMouse(Vector2 position) { }
        public static Vector2 GetLastMouseVelocity() => Vector2.Zero;

        /// <summary>The engine's name of a key (as OS.GetKeycodeString gives it).</summary>
        internal static string KeyName(Key k) => k switch
        {
            Key.None => "", Key.Escape => "Escape", Key.Enter => "Enter", Key.Space => "Space", Key.Left => "Left", Key.Right => "Right", Key.Up => "Up", Key.Down => "Down",
            Key.Pageup => "PageUp", Key.Pagedown => "PageDown", Key.Backspace => "BackSpace", Key.Ctrl => "Ctrl", Key.Shift => "Shift", Key.Alt => "Alt",
            >= Key.Key0 and <= Key.Key9 => ((char)k).ToString(), >= Key.A and <= Key.Z => ((char)k).ToString(),
            _ => k.ToString(),
        };
    }

    public static partial class InputMap
    {
        static readonly Dictionary<string, (float Deadzone, List<InputEvent> Events)> s_map = new();
        static InputMap()
        {
            InputEventKey K(Key k, bool shift = false) => new InputEventKey { Keycode = k, PhysicalKeycode = k, ShiftPressed = shift };
            void Def(string a, params InputEvent[] evs) { AddAction(a); foreach (var e in evs) ActionAddEvent(a, e); }
            // Only keyboard bindings are given to these ui_ actions here, while Godot's defaults
            // also bind joypad buttons and axes to them.
            Def("ui_accept", K(Key.Enter), K(Key.KpEnter), K(Key.Space));
            Def("ui_select", K(Key.Space));
            Def("ui_cancel", K(Key.Escape));
            Def("ui_focus_next", K(Key.Tab));
            Def("ui_focus_prev", K(Key.Tab, true));
            Def("ui_left", K(Key.Left)); Def("ui_right", K(Key.Right)); Def("ui_up", K(Key.Up)); Def("ui_down", K(Key.Down));
            Def("ui_page_up", K(Key.Pageup)); Def("ui_page_down", K(Key.Pagedown)); Def("ui_home", K(Key.Home)); Def("ui_end", K(Key.End));
        }
        public static bool HasAction(StringName action) => s_map.ContainsKey(action);
        public static void AddAction(StringName action, float deadzone = 0.2f) { if (!s_map.ContainsKey(action)) s_map[action] = (deadzone, new List<InputEvent>()); }
        public static void EraseAction(StringName action) => s_map.Remove(action);
        /// <summary>
        /// Adding an event to an action that does not exist is silently ignored here; Godot reports
        /// an error.
        /// </summary>
        public static void ActionAddEvent(StringName action, InputEvent @event) { if (s_map.TryGetValue(action, out var a) && @event != null && !a.Events.Any(x => x.Same(@event))) a.Events.Add(@event); }
        public static void ActionEraseEvent(StringName action, InputEvent @event) { if (s_map.TryGetValue(action, out var a)) a.Events.RemoveAll(x => x.Same(@event)); }
        public static void ActionEraseEvents(StringName action) { if (s_map.TryGetValue(action, out var a)) a.Events.Clear(); }
        public static bool ActionHasEvent(StringName action, InputEvent @event) => s_map.TryGetValue(action, out var a) && a.Events.Any(x => x.Same(@event));
        public static Collections.Array<InputEvent> ActionGetEvents(StringName action) => new(s_map.TryGetValue(action, out var a) ? a.Events : new List<InputEvent>());
        public static Collections.Array<StringName> GetActions() => new(s_map.Keys.Select(k => (StringName)k));
        public static void ActionSetDeadzone(StringName action, float deadzone) { if (s_map.TryGetValue(action, out var a)) s_map[action] = (deadzone, a.Events); }
        public static float ActionGetDeadzone(StringName action) => s_map.TryGetValue(action, out var a) ? a.Deadzone : 0;
        public static bool EventIsAction(InputEvent @event, StringName action, bool exactMatch = false) => @event != null && @event.IsAction(action, exactMatch);
        public static void LoadFromProjectSettings() { }
        internal static IEnumerable<string> ActionsFor(InputEvent e) => s_map.Where(kv => kv.Value.Events.Any(x => x.Matches(e, false))).Select(kv => kv.Key).ToList();
    }

    public partial class InputEvent
    {
        public int Device { get; set; }
        /// <summary>
        /// Joypad motion events always count as not pressed here, so they never press a mapped
        /// action; Godot treats an axis moved at least halfway as pressed.
        /// </summary>
        public bool IsPressed() => this switch
        {
            InputEventKey k => k.Pressed, InputEventMouseButton m => m.Pressed, InputEventAction a => a.Pressed,
            InputEventJoypadButton j => j.Pressed, InputEventScreenTouch t => t.Pressed, _ => false,
        };
        public bool IsEcho() => this is InputEventKey { Echo: true };
        public bool IsReleased() => !IsPressed() && this is InputEventKey or InputEventMouseButton or InputEventAction or InputEventJoypadButton or InputEventScreenTouch;
        public bool IsAction(StringName action, bool exactMatch = false) =>
            this is InputEventAction a ? a.Action == action : InputMap.HasAction(action) && InputMap.ActionGetEvents(action).Any(x => x.Matches(this, exactMatch));
        public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) => IsAction(action, exactMatch) && IsPressed() && (allowEcho || !IsEcho());
        public bool IsActionReleased(StringName action, bool exactMatch = false) => IsAction(action, exactMatch) && !IsPressed();
        /// <summary>
        /// Always 1 or 0 in this stub, even for joypad motion, for which Godot reports the axis
        /// strength.
        /// </summary>
        public float GetActionStrength(StringName action, bool exactMatch = false) => IsActionPressed(action, true, exactMatch) ? 1 : 0;
        public bool IsMatch(InputEvent @event, bool exactMatch = true) => Matches(@event, exactMatch);
        public string AsText() => this switch
        {
            InputEventKey k => (k.CtrlPressed ? "Ctrl+" : "") + (k.ShiftPressed ? "Shift+" : "") + (k.AltPressed ? "Alt+" : "") + Input.KeyName(k.Keycode != Key.None ? k.Keycode : k.PhysicalKeycode),
            InputEventMouseButton m => m.ButtonIndex switch { MouseButton.Left => "Left Mouse Button", MouseButton.Right => "Right Mouse Button", MouseButton.Middle => "Middle Mouse Button", _ => "Mouse Button " + (int)m.ButtonIndex },
            InputEventJoypadButton j => "Joypad Button " + (int)j.ButtonIndex,
            InputEventAction a => a.Action,
            _ => GetClass(),
        };
        /// <summary>Whether this (an event bound to an action) matches the incoming event.</summary>
        internal bool Matches(InputEvent e, bool exact)
        {
            switch (this, e)
            {
                case (InputEventKey a, InputEventKey b):
                    bool key = (a.Keycode != Key.None && a.Keycode == b.Keycode) || (a.PhysicalKeycode != Key.None && a.PhysicalKeycode == b.PhysicalKeycode) || (a.Keycode == Key.None && a.PhysicalKeycode == Key.None && a.KeyLabel == b.KeyLabel && a.KeyLabel != Key.None);
                    if (!key) return false;
                    if (exact || a.ShiftPressed || a.CtrlPressed || a.AltPressed) return a.ShiftPressed == b.ShiftPressed && a.CtrlPressed == b.CtrlPressed && a.AltPressed == b.AltPressed;
                    return true;
                case (InputEventMouseButton a, InputEventMouseButton b): return a.ButtonIndex == b.ButtonIndex;
                case (InputEventJoypadButton a, InputEventJoypadButton b): return a.ButtonIndex == b.ButtonIndex;
                case (InputEventJoypadMotion a, InputEventJoypadMotion b): return a.Axis == b.Axis && Math.Sign(a.AxisValue) == Math.Sign(b.AxisValue);
                case (InputEventAction a, InputEventAction b): return a.Action == b.Action;
                default: return false;
            }
        }
        internal bool Same(InputEvent e) => Matches(e, true) && e.Matches(this, true);
    }

    public partial class InputEventAction
    {
        public float Strength { get; set; } = 1f;
    }
}
