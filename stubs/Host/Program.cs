// The host: runs the game on the engine stand-in (stubs/Godot) in place of the Godot engine, with a text screen.
// It creates the scene tree with the main scene's script `Main` under /root, passes its arguments to OS.GetCmdlineArgs(),
// runs the main loop on the simulated clock and reads commands on stdin (ARCHITECTURE.md, "The host's text screen"):
//   key NAME [SECONDS] | press NAME-OR-TEXT | focus NAME | type TEXT (LineEdit or TextEdit) | select NAME INDEX | set NAME VALUE | tab NAME INDEX
//   | joy N | button N NAME [SECONDS] | axis N AXIS VALUE [SECONDS] | items NAME A|B|C | range NAME MIN MAX STEP | wait SECONDS | screen | quit
// `items` and `range` stand in for the part of a scene (.tscn, not in the project) that gives a list its items or a range
// its bounds; every other command goes through the input rules of a player (an exclusive dialog holds them).
// GetTree().Quit(code) ends the process with that exit code; `quit` and the end of input close the window (after the end
// of input the game first runs on, so that a run that ends by itself, e.g. --duoverify, can finish: 30 simulated minutes
// when game arguments were given, else 10 seconds; env HOST_EOF_SECONDS sets it). On exit every node leaves the tree
// (_ExitTree), as in the engine.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;

public static class HostProgram
{
    const double Frame = 1.0 / 60.0;
    static SceneTree _tree;

    public static int Main(string[] args)
    {
        StandIn.CmdlineArgs = args;
        var mainType = typeof(HostProgram).Assembly.GetType("Main")
            ?? typeof(HostProgram).Assembly.GetTypes().FirstOrDefault(t => t.Name == "Main" && typeof(Node).IsAssignableFrom(t));
        if (mainType == null)
        {
            Console.Error.WriteLine("[host] The game's class Main is not in this build (src/Main.cs is not compiled yet).");
            return 1;
        }
        _tree = new SceneTree();
        var main = (Node)Activator.CreateInstance(mainType);
        main.Name = "Main";
        _tree.Root.AddChild(main);
        _tree.CurrentScene = main;
        if (Step(2)) return Exit();

        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            switch (cmd)
            {
                case "key": if (Key(arg)) return Exit(); break;
                case "press": if (Press(arg)) return Exit(); break;
                case "type": if (Type(arg)) return Exit(); break;
                case "select": if (Select(arg)) return Exit(); break;
                case "focus": if (Focus(arg)) return Exit(); break;
                case "set": if (Set(arg)) return Exit(); break;
                case "tab": if (Tab(arg)) return Exit(); break;
                case "joy": if (Joy(arg)) return Exit(); break;
                case "button": if (JoyButtonPress(arg)) return Exit(); break;
                case "axis": if (JoyAxisMotion(arg)) return Exit(); break;
                case "items": Items(arg); break;
                case "range": RangeBounds(arg); break;
                case "wait":
                    if (!double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out var s) || s < 0) { Say($"wait: not a number of seconds: '{arg}'"); break; }
                    if (Step(Frames(s))) return Exit();
                    break;
                case "screen": Screen(); break;
                case "quit":
                    // The player closes the window: the game hears NotificationWMCloseRequest and quits unless it keeps the window open.
                    _tree.CloseRequest();
                    if (_tree.QuitRequested || Step(1)) return Exit();
                    break;
                default: Say($"unknown command '{cmd}' (key, press, focus, type, select, set, tab, joy, button, axis, items, range, wait, screen, quit)"); break;
            }
        }
        // End of input: let the game run on in case it ends by itself (a run with game arguments, e.g. --duoverify, for up
        // to 30 simulated minutes, else 10 seconds; env HOST_EOF_SECONDS sets it), then close the window.
        double eofSeconds = double.TryParse(Environment.GetEnvironmentVariable("HOST_EOF_SECONDS"), NumberStyles.Float, CultureInfo.InvariantCulture, out var e) ? e
            : args.Length > 0 ? 1800 : 10;
        if (!Step(Math.Max(1, (int)(eofSeconds * 60)))) _tree.CloseRequest();
        return Exit();
    }

    static void Say(string s) { Console.Out.WriteLine("[host] " + s); Console.Out.Flush(); }
    /// <summary>Ends the tree as the engine does on exit (every node's _ExitTree runs) and gives the game's exit code.</summary>
    static int Exit()
    {
        _tree.Finish();
        Console.Out.Flush(); Console.Error.Flush();
        return _tree.QuitRequested ? _tree.ExitCode : 0;
    }

    static int Frames(double seconds) => Math.Max(1, (int)Math.Round(seconds * 60));
    static bool Num(string s, out double v) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    /// <summary>Splits "NAME REST" at the last space (names may hold spaces, the last word is the value).</summary>
    static (string Name, string Value) Last(string arg) { int sp = arg.LastIndexOf(' '); return sp < 0 ? (arg, "") : (arg.Substring(0, sp).Trim(), arg.Substring(sp + 1)); }

    /// <summary>Runs frames on the simulated clock; true once the game asked to quit.</summary>
    static bool Step(int frames)
    {
        for (int i = 0; i < frames && !_tree.QuitRequested; i++) _tree.Step(Frame);
        return _tree.QuitRequested;
    }

    // ---- commands ----

    /// <summary>Presses a key and releases it one frame later, or after SECONDS of holding it.</summary>
    static bool Key(string arg)
    {
        var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var key = parts.Length is 1 or 2 ? ParseKey(parts[0]) : null;
        double hold = 0;
        if (key == null || (parts.Length == 2 && (!Num(parts[1], out hold) || hold < 0))) { Say($"key: usage 'key NAME [SECONDS]' with a key name: '{arg}'"); return false; }
        var k = key.Value;
        InputEventKey Event(bool pressed) => new()
        {
            Keycode = k, PhysicalKeycode = k, KeyLabel = k, Pressed = pressed,
            Unicode = k >= Godot.Key.Space && k <= Godot.Key.Asciitilde ? (long)k : 0,
        };
        return Hold(Event(true), Event(false), hold);
    }

    /// <summary>Sends the press (or motion), runs one frame or HOLD seconds, sends the release and runs a frame; true once the game asked to quit.</summary>
    static bool Hold(InputEvent down, InputEvent up, double hold)
    {
        Input.ParseInputEvent(down);
        if (Step(Frames(hold))) return true;
        Input.ParseInputEvent(up);
        return Step(1);
    }

    /// <summary>Connects joypad N (a device stand-in: the engine reports it as plugged in).</summary>
    static bool Joy(string arg)
    {
        if (!int.TryParse(arg, out var device) || device < 0) { Say("joy: usage 'joy N'"); return false; }
        if (StandIn.ConnectedJoypads.Contains(device)) { Say($"joy: joypad {device} is already connected"); return false; }
        StandIn.ConnectJoypad(device);
        return Step(1);
    }

    /// <summary>Presses a button (a JoyButton name, e.g. A, Start, DpadLeft) of a connected joypad and releases it one
    /// frame later, or after SECONDS of holding it.</summary>
    static bool JoyButtonPress(string arg)
    {
        var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        double hold = 0;
        if (parts.Length is not (2 or 3) || !int.TryParse(parts[0], out var device) || !Enum.TryParse<JoyButton>(parts[1], true, out var button) || !Enum.IsDefined(button)
            || (parts.Length == 3 && (!Num(parts[2], out hold) || hold < 0)))
        { Say($"button: usage 'button N NAME [SECONDS]' with a joypad button name: '{arg}'"); return false; }
        if (!StandIn.ConnectedJoypads.Contains(device)) { Say($"button: joypad {device} is not connected (joy {device})"); return false; }
        return Hold(new InputEventJoypadButton { Device = device, ButtonIndex = button, Pressed = true },
            new InputEventJoypadButton { Device = device, ButtonIndex = button, Pressed = false }, hold);
    }

    /// <summary>Moves an axis (a JoyAxis name, e.g. LeftX, RightY, TriggerLeft) of a connected joypad to VALUE (-1..1), holds
    /// it one frame or SECONDS, then moves it back to 0.</summary>
    static bool JoyAxisMotion(string arg)
    {
        var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        double value = 0, hold = 0;
        if (parts.Length is not (3 or 4) || !int.TryParse(parts[0], out var device) || !Enum.TryParse<JoyAxis>(parts[1], true, out var axis) || !Enum.IsDefined(axis)
            || !Num(parts[2], out value) || value < -1 || value > 1 || (parts.Length == 4 && (!Num(parts[3], out hold) || hold < 0)))
        { Say($"axis: usage 'axis N AXIS VALUE [SECONDS]' with a joypad axis name and a value from -1 to 1: '{arg}'"); return false; }
        if (!StandIn.ConnectedJoypads.Contains(device)) { Say($"axis: joypad {device} is not connected (joy {device})"); return false; }
        return Hold(new InputEventJoypadMotion { Device = device, Axis = axis, AxisValue = (float)value },
            new InputEventJoypadMotion { Device = device, Axis = axis, AxisValue = 0 }, hold);
    }

    static Key? ParseKey(string name)
    {
        var n = name.Trim();
        var alias = n.ToLowerInvariant() switch { "esc" => "Escape", "return" => "Enter", "pgup" => "Pageup", "pgdn" => "Pagedown", "del" => "Delete", _ => n };
        if (alias.Length == 1 && char.IsDigit(alias[0])) alias = "Key" + alias;
        return Enum.TryParse<Key>(alias, true, out var k) && Enum.IsDefined(k) ? k : null;
    }

    /// <summary>The nodes the player can reach now: inside the exclusive dialog that holds input, else the whole tree.</summary>
    static IEnumerable<Node> Reachable()
    {
        var scope = Input.InputScope(_tree);
        return Walk(scope).Where(n => n is not CanvasItem c || c.IsVisibleInTree());
    }
    static IEnumerable<Node> Walk(Node n)
    {
        yield return n;
        foreach (var c in n.GetChildren(true))
        {
            if (c is CanvasItem ci && !ci.Visible) continue;
            if (c is Window w && !w.Visible) continue;
            foreach (var d in Walk(c)) yield return d;
        }
    }
    static T Find<T>(string nameOrText, Func<T, string> text, Func<T, bool> where = null) where T : Node
    {
        var all = Reachable().OfType<T>().Where(where ?? (_ => true)).ToList();
        return all.FirstOrDefault(n => n.Name == nameOrText) ?? all.FirstOrDefault(n => text(n) == nameOrText)
            ?? all.FirstOrDefault(n => string.Equals(n.Name, nameOrText, StringComparison.OrdinalIgnoreCase) || string.Equals(text(n)?.Trim(), nameOrText, StringComparison.OrdinalIgnoreCase));
    }
    static bool Held(string what)
    {
        var scope = Input.InputScope(_tree);
        Say(scope != _tree.Root ? $"{what} (input is held by {scope.GetClass()} '{scope.Name}')" : what);
        return false;
    }

    static bool Press(string target)
    {
        var b = Find<BaseButton>(target, x => x is Button bt ? bt.Text : x is LinkButton lb ? lb.Text : "");
        if (b == null) return Held($"press: no visible button '{target}'");
        if (b.Disabled) { Say($"press: button '{target}' is disabled"); return false; }
        if (b.ToggleMode && !(b.ButtonGroup != null && b.ButtonPressed)) b.ButtonPressed = !b.ButtonPressed;
        b.EmitSignal(BaseButton.SignalName.Pressed);
        return Step(1);
    }

    /// <summary>Gives a control the focus of its window (as a click does), e.g. a text field before `type`.</summary>
    static bool Focus(string name)
    {
        var c = Find<Control>(name, x => x is Button b ? b.Text : "");
        if (c == null) return Held($"focus: no visible control '{name}'");
        if (c.FocusMode == Control.FocusModeEnum.None) { Say($"focus: '{name}' takes no focus"); return false; }
        c.GrabFocus();
        return Step(1);
    }

    /// <summary>Types into the focused (or only) text field of the window holding input: a LineEdit is then submitted
    /// (Enter), a multi-line TextEdit is not.</summary>
    static bool Type(string text)
    {
        var edits = Reachable().OfType<Control>().Where(e => e is LineEdit { Editable: true } or TextEdit).ToList();
        // The window that holds input has its own focus (a dialog's field, not the one behind it).
        var focus = ((Viewport)Input.InputScope(_tree)).GuiGetFocusOwner();
        var edit = focus != null && edits.Contains(focus) ? focus : edits.Count == 1 ? edits[0] : null;
        if (edit == null) return Held(edits.Count == 0 ? "type: no visible text field" : "type: several text fields and none has the focus");
        if (edit is TextEdit box)
        {
            box.Text = text;
            box.EmitSignal("text_changed");
            return Step(1);
        }
        var line = (LineEdit)edit;
        if (line.MaxLength > 0 && text.Length > line.MaxLength) text = text.Substring(0, line.MaxLength);
        line.Text = text;
        line.EmitSignal(LineEdit.SignalName.TextChanged, text);
        if (Step(1)) return true;
        line.EmitSignal(LineEdit.SignalName.TextSubmitted, text);
        return Step(1);
    }

    static bool Select(string arg)
    {
        var (name, value) = Last(arg);
        if (!int.TryParse(value, out var index)) { Say("select: usage 'select NAME INDEX'"); return false; }
        var node = Find<Node>(name, x => x is MenuButton mb ? mb.Text : "", x => x is OptionButton or ItemList or PopupMenu or MenuButton);
        // A MenuButton is clicked open first (the game may fill its popup on about_to_popup), then its item is clicked.
        if (node is MenuButton menu)
        {
            if (menu.Disabled) { Say($"select: button '{name}' is disabled"); return false; }
            if (!menu.GetPopup().Visible) { menu.EmitSignal(BaseButton.SignalName.Pressed); if (Step(1)) return true; }
            node = menu.GetPopup();
        }
        switch (node)
        {
            case OptionButton ob when index >= 0 && index < ob.ItemCount:
                ob.Select(index);
                ob.EmitSignal(OptionButton.SignalName.ItemSelected, index);
                break;
            case ItemList il when index >= 0 && index < il.ItemCount:
                il.Select(index);
                il.EmitSignal("item_selected", index);
                break;
            case PopupMenu pm when index >= 0 && index < pm.ItemCount:
                pm.EmitSignal("id_pressed", pm.GetItemId(index));
                pm.EmitSignal(PopupMenu.SignalName.IndexPressed, index);
                pm.Hide();
                break;
            case OptionButton or ItemList or PopupMenu: Say($"select: index {index} out of range"); return false;
            default: return Held($"select: no visible OptionButton, ItemList, PopupMenu or MenuButton '{name}'");
        }
        return Step(1);
    }

    /// <summary>Sets a Range (slider, SpinBox) as a drag or a typed number does: value_changed when the value changes.</summary>
    static bool Set(string arg)
    {
        var (name, value) = Last(arg);
        if (!Num(value, out var v)) { Say("set: usage 'set NAME VALUE'"); return false; }
        var r = Find<Godot.Range>(name, _ => "");
        if (r == null) return Held($"set: no visible Range '{name}'");
        if (r is Slider { Editable: false }) { Say($"set: '{name}' is not editable"); return false; }
        r.Value = v;
        return Step(1);
    }

    static bool Tab(string arg)
    {
        var (name, value) = Last(arg);
        if (!int.TryParse(value, out var index)) { Say("tab: usage 'tab NAME INDEX'"); return false; }
        var tc = Find<TabContainer>(name, _ => "");
        if (tc == null) return Held($"tab: no visible TabContainer '{name}'");
        if (index < 0 || index >= tc.GetTabCount()) { Say($"tab: index {index} out of range ({tc.GetTabCount()} tabs)"); return false; }
        tc.CurrentTab = index;
        return Step(1);
    }

    // ---- the scene's own data (items, ranges), which the project's missing .tscn files would give ----

    static void Items(string arg)
    {
        int sp = arg.IndexOf(' ');
        if (sp < 0) { Say("items: usage 'items NAME A|B|C'"); return; }
        var name = arg.Substring(0, sp);
        var ob = Find<OptionButton>(name, _ => "");
        if (ob == null) { Held($"items: no visible OptionButton '{name}'"); return; }
        if (ob.ItemCount > 0) { Say($"items: '{name}' has its items already"); return; }
        foreach (var item in arg.Substring(sp + 1).Split('|')) ob.AddItem(item.Trim());
    }

    static void RangeBounds(string arg)
    {
        var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        double min = 0, max = 0, step = 0;
        if (parts.Length != 4 || !Num(parts[1], out min) || !Num(parts[2], out max) || !Num(parts[3], out step) || max < min || step < 0) { Say("range: usage 'range NAME MIN MAX STEP'"); return; }
        var r = Find<Godot.Range>(parts[0], _ => "");
        if (r == null) { Held($"range: no visible Range '{parts[0]}'"); return; }
        r.Step = step;
        r.MinValue = min;
        r.MaxValue = max;
    }

    // ---- screen ----

    static void Screen()
    {
        var lines = new List<string>();
        Print(_tree.Root, 0, lines);
        foreach (var l in lines) Console.Out.WriteLine(l);
        Console.Out.Flush();
    }
    static void Print(Node n, int depth, List<string> lines)
    {
        bool shown = n is Control || n is Window;
        if (shown)
        {
            var desc = Describe(n);
            lines.Add(new string(' ', depth * 2) + n.GetClass() + " " + n.Name + (desc.Length > 0 ? " " + desc : ""));
        }
        foreach (var c in n.GetChildren(true))
        {
            if (c is CanvasItem ci && !ci.Visible) continue;
            if (c is Window w && !w.Visible) continue;
            Print(c, shown ? depth + 1 : depth, lines);
        }
    }
    static string Q(string s) => "\"" + (s ?? "").Replace("\n", "\\n") + "\"";
    static string Describe(Node n) => n switch
    {
        AcceptDialog d => $"title={Q(d.Title)} text={Q(d.DialogText)}" + (d.Exclusive ? " (exclusive)" : ""),
        PopupMenu pm => $"items=[{string.Join(", ", Enumerable.Range(0, pm.ItemCount).Select(i => Q(pm.GetItemText(i))))}]",
        Window w => w.Title is { Length: > 0 } t ? $"title={Q(t)}" : "",
        OptionButton ob => $"selected={ob.Selected} {Q(ob.Selected >= 0 ? ob.GetItemText(ob.Selected) : "")} items=[{string.Join(", ", Enumerable.Range(0, ob.ItemCount).Select(i => Q(ob.GetItemText(i))))}]",
        CheckBox cb => $"{Q(cb.Text)} pressed={cb.ButtonPressed.ToString().ToLowerInvariant()}",
        Button b => Q(b.Text) + (b.Disabled ? " (disabled)" : "") + (b.ToggleMode ? $" pressed={b.ButtonPressed.ToString().ToLowerInvariant()}" : ""),
        LinkButton lb => Q(lb.Text),
        Label l => Q(l.Text),
        RichTextLabel r => Q(r.Text),
        LineEdit e => $"text={Q(e.Text)}" + (e.PlaceholderText is { Length: > 0 } p ? $" placeholder={Q(p)}" : "") + (e.HasFocus() ? " (focus)" : ""),
        TextEdit te => $"text={Q(te.Text)}",
        ItemList il => $"items=[{string.Join(", ", Enumerable.Range(0, il.ItemCount).Select(i => Q(il.GetItemText(i))))}]",
        Godot.Range r => $"value={r.Value.ToString(CultureInfo.InvariantCulture)}",
        TabContainer tc => $"tab={tc.CurrentTab}",
        _ => "",
    };
}
