// Stand-in for the Godot engine (GodotSharp 4.4.1): the behaviour of the GUI nodes the game uses (visibility, focus,
// buttons, ranges, item lists, dialogs). Nothing is drawn; values are kept and signals are raised as the engine does.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public partial class CanvasItem
    {
        bool _visible = true;
        public event Action VisibilityChanged;
        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value) return;
                _visible = value;
                // Only this item is notified and emits VisibilityChanged; Godot also propagates
                // the change to visible descendants, which emit visibility_changed as well, so
                // listeners on children are not called here.
                StandIn.Guard(() => _Notification((int)NotificationVisibilityChanged));
                EmitSignal(SignalName.VisibilityChanged);
            }
        }
        public void Show() => Visible = true;
        public void Hide() => Visible = false;
        public bool IsVisibleInTree()
        {
            if (!IsInsideTree()) return false;
            for (Node n = this; n != null; n = n.GetParent())
            {
                if (n is CanvasItem c && !c._visible) return false;
                if (n is Window w && !w.Visible) return false;
            }
            return true;
        }
    }

    public partial class Control
    {
        Vector2 _size;
        public event Action Resized;
        public Vector2 Size
        {
            get => _size;
            set
            {
                var v = new Vector2(Math.Max(value.X, CustomMinimumSize.X), Math.Max(value.Y, CustomMinimumSize.Y));
                if (_size == v) return;
                _size = v;
                RelayoutChildren();
                StandIn.Guard(() => _Notification((int)NotificationResized));
                EmitSignal(SignalName.Resized);
            }
        }
        /// <summary>
        /// Unlike Godot, which warns and refuses focus to a control whose FocusMode is None, this
        /// stub gives focus to any control that has a viewport.
        /// </summary>
        public void GrabFocus()
        {
            var vp = GetViewport();
            if (vp == null || vp._focus == this) return;
            var old = vp._focus as Control;
            vp._focus = this;
            if (old != null) StandIn.Guard(() => old._Notification((int)NotificationFocusExit));
            StandIn.Guard(() => _Notification((int)NotificationFocusEnter));
        }
        public bool HasFocus() => GetViewport()?._focus == this;
        FocusModeEnum? _focusMode;
        /// <summary>As in the engine: buttons, text fields, lists, sliders and tab bars take focus by default.</summary>
        public FocusModeEnum FocusMode
        {
            get => _focusMode ?? (this is BaseButton or LineEdit or TextEdit or ItemList or Slider or TabContainer ? FocusModeEnum.All : FocusModeEnum.None);
            set => _focusMode = value;
        }
        public void ReleaseFocus() { var vp = GetViewport(); if (vp != null && vp._focus == this) vp._focus = null; }
        public Rect2 GetRect() => new(Position, Size);
        /// <summary>
        /// Only CustomMinimumSize counts in this stub; Godot returns the larger of it and the
        /// control's own minimum size, such as the space a label's text needs, so sizes here can
        /// come out smaller than in the engine.
        /// </summary>
        public Vector2 GetCombinedMinimumSize() => CustomMinimumSize;
        /// <summary>
        /// Positions of Control ancestors are simply added; Godot derives the global rect from the
        /// global transform, so scale, rotation and pivot are not applied here.
        /// </summary>
        public Rect2 GetGlobalRect() { var p = Position; for (var n = GetParent(); n != null; n = n.GetParent()) if (n is Control c) p += c.Position; return new(p, Size); }
        public Vector2 GlobalPosition { get => GetGlobalRect().Position; set => Position += value - GetGlobalRect().Position; }
    }

    public partial class Viewport
    {
        /// <summary>Stand-in of the engine's focus moves (ui_up/down/left/right, ui_focus_next/prev): the next focusable visible control in tree order.</summary>
        internal bool MoveFocus(Node scope, int dir)
        {
            if (_focus is not Control cur || !cur.IsInsideTree()) return false;
            var list = scope.Walk().OfType<Control>().Where(c => c == cur || (c.FocusMode != Control.FocusModeEnum.None && c.IsVisibleInTree() && !(c is BaseButton b && b.Disabled))).ToList();
            int i = list.IndexOf(cur);
            if (i < 0 || list.Count < 2) return false;
            list[(i + dir + list.Count) % list.Count].GrabFocus();
            return true;
        }
        internal Node _focus;
        internal bool _inputHandled;
        public Control GuiGetFocusOwner() => _focus is Control c && GodotObject.IsInstanceValid(c) && c.IsInsideTree() ? c : null;
        public void GuiReleaseFocus() => _focus = null;
        public void SetInputAsHandled() => _inputHandled = true;
        public bool IsInputHandled() => _inputHandled;
        public Rect2 GetVisibleRect() => new(Vector2.Zero, GetWindow() is Window w ? (Vector2)w.Size : new Vector2(1280, 720));
    }

    public partial class Window
    {
        bool _wvisible = true;
        Vector2I _wsize = new(1280, 720);
        public event Action VisibilityChanged;
        public event Action CloseRequested;
        public event Action AboutToPopup;
        public bool Exclusive { get; set; }
        public Vector2I Size
        {
            get => _wsize;
            set
            {
                if (_wsize == value) return;
                _wsize = value;
                foreach (var c in GetChildren(true))
                    if (c is Control ctl && ctl._laidOut && (ctl.AnchorLeft != ctl.AnchorRight || ctl.AnchorTop != ctl.AnchorBottom)) ctl.Layout(0);
                EmitSignal(Viewport.SignalName.SizeChanged);
            }
        }
        public bool Visible
        {
            get => _wvisible;
            set
            {
                if (_wvisible == value) return;
                _wvisible = value;
                UpdateExclusive();
                StandIn.Guard(() => _Notification((int)NotificationVisibilityChanged));
                EmitSignal(SignalName.VisibilityChanged);
            }
        }
        public void Show() => Visible = true;
        public void Hide() => Visible = false;
        /// <summary>
        /// The rect argument is ignored; Godot places and sizes the window from it, while this stub
        /// only raises about_to_popup and shows the window.
        /// </summary>
        public void Popup(Rect2I? rect = null) { EmitSignal("about_to_popup"); Visible = true; }
        /// <summary>
        /// The window is only grown to minsize and never moved; Godot also centers it in its
        /// parent's area.
        /// </summary>
        public void PopupCentered(Vector2I? minsize = null) { if (minsize is Vector2I m && (m.X > 0 || m.Y > 0)) Size = new(Math.Max(Size.X, m.X), Math.Max(Size.Y, m.Y)); Popup(); }
        /// <summary>
        /// Here and in PopupCenteredClamped the sizing arguments are ignored and the window is only
        /// shown; Godot sizes it from the ratio of the parent's area and centers it.
        /// </summary>
        public void PopupCenteredRatio(float ratio = 0.8f) => Popup();
        public void PopupCenteredClamped(Vector2I? minsize = null, float fallbackRatio = 0.75f) => Popup();
        readonly List<Window> _exclusiveChildren = new();
        Window TransientParent() { for (var n = GetParent(); n != null; n = n.GetParent()) if (n is Window w) return w; return null; }
        /// <summary>
        /// As the engine: a shown exclusive window becomes the exclusive child of its parent window, which then passes its
        /// input to it; shown over another exclusive one, the newest holds input (since Godot 4.2) until it closes, then the
        /// one before it again.
        /// </summary>
        internal void UpdateExclusive(bool leaving = false)
        {
            var parent = TransientParent();
            if (parent == null) return;
            parent._exclusiveChildren.Remove(this);
            if (_wvisible && Exclusive && IsInsideTree() && !leaving) parent._exclusiveChildren.Add(this);
        }
        internal Window ExclusiveChild => _exclusiveChildren.LastOrDefault(w => GodotObject.IsInstanceValid(w) && w._wvisible && w.IsInsideTree());
        public override void _Notification(int what)
        {
            base._Notification(what);
            if (what == NotificationEnterTree || what == NotificationExitTree) UpdateExclusive(what == NotificationExitTree);
        }
    }

    public partial class BaseButton
    {
        bool _pressed;
        public bool ButtonPressed
        {
            get => _pressed;
            set
            {
                if (_pressed == value) return;
                _pressed = value;
                if (value && ButtonGroup != null && GetTree() is SceneTree tree)
                    foreach (var other in tree.Root.Walk().OfType<BaseButton>().Where(o => o != this && o.ButtonGroup == ButtonGroup && o._pressed).ToList())
                        other.ButtonPressed = false;
                if (ToggleMode) EmitSignal(SignalName.Toggled, value);
            }
        }
        public void SetPressedNoSignal(bool pressed) => _pressed = pressed;
    }

    public partial class CheckBox
    {
        /// <summary>As in the engine: a CheckBox is a toggle button (toggle_mode is set in its constructor).</summary>
        public CheckBox() { ToggleMode = true; }
    }

    public partial class MenuButton
    {
        readonly PopupMenu _popup = new() { Name = "PopupMenu" };
        /// <summary>As in the engine: the button holds its PopupMenu as an internal child; pressing it opens the popup (about_to_popup first) or closes it.</summary>
        public MenuButton()
        {
            AddChild(_popup, false, InternalMode.Front);
            Pressed += () => { if (_popup.Visible) { _popup.Hide(); return; } EmitSignal(SignalName.AboutToPopup); _popup.Popup(); };
        }
        public PopupMenu GetPopup() => _popup;
    }

    public partial class Popup
    {
        public Popup() { Visible = false; }
    }

    public partial class Range
    {
        double _min, _max = 100, _step = 0.01, _value;
        public event ValueChangedEventHandler ValueChanged;
        public double MinValue { get => _min; set { _min = value; Value = _value; } }
        public double MaxValue { get => _max; set { _max = value; Value = _value; } }
        public double Step { get => _step; set => _step = value; }
        public double Value
        {
            get => _value;
            set
            {
                var v = value;
                if (_step > 0) v = Math.Round((v - _min) / _step) * _step + _min;
                v = Math.Clamp(v, _min, Math.Max(_min, _max));
                if (v == _value) return;
                _value = v;
                EmitSignal(SignalName.ValueChanged, v);
            }
        }
        /// <summary>
        /// Unlike Godot, which also snaps the value to Step here, this stub only clamps it to the
        /// range.
        /// </summary>
        public void SetValueNoSignal(double value) { var v = Math.Clamp(value, _min, Math.Max(_min, _max)); _value = v; }
    }

    public partial class OptionButton
    {
        internal readonly List<(string Text, int Id, Variant Meta, bool Disabled)> _items = new();
        int _selected = -1;
        public event ItemSelectedEventHandler ItemSelected;
        public delegate void ItemFocusedEventHandler(long index);
        public event ItemFocusedEventHandler ItemFocused;
        public OptionButton() { }
        public int ItemCount { get => _items.Count; set { while (_items.Count > value) _items.RemoveAt(_items.Count - 1); while (_items.Count < value) _items.Add(("", _items.Count, default, false)); } }
        public int Selected { get => _selected; set => Select(value); }
        public void AddItem(string label, int id = -1)
        {
            _items.Add((label, id < 0 ? _items.Count : id, default, false));
            if (_selected < 0) Select(0);
        }
        public void AddIconItem(Texture2D texture, string label, int id = -1) => AddItem(label, id);
        public void AddSeparator(string text = "") => _items.Add((text, -1, default, true));
        public void Clear() { _items.Clear(); _selected = -1; Text = ""; }
        public void RemoveItem(int idx) { _items.RemoveAt(idx); if (_selected >= _items.Count) _selected = _items.Count - 1; }
        public int GetItemCount() => _items.Count;
        public string GetItemText(int idx) => idx >= 0 && idx < _items.Count ? _items[idx].Text : "";
        public void SetItemText(int idx, string text) { var it = _items[idx]; it.Text = text; _items[idx] = it; if (idx == _selected) Text = text; }
        public int GetItemId(int idx) => idx >= 0 && idx < _items.Count ? _items[idx].Id : -1;
        public void SetItemId(int idx, int id) { var it = _items[idx]; it.Id = id; _items[idx] = it; }
        public int GetItemIndex(int id) => _items.FindIndex(i => i.Id == id);
        public Variant GetItemMetadata(int idx) => idx >= 0 && idx < _items.Count ? _items[idx].Meta : default;
        public void SetItemMetadata(int idx, Variant metadata) { var it = _items[idx]; it.Meta = metadata; _items[idx] = it; }
        public void SetItemDisabled(int idx, bool disabled) { var it = _items[idx]; it.Disabled = disabled; _items[idx] = it; }
        public bool IsItemDisabled(int idx) => _items[idx].Disabled;
        /// <summary>
        /// Tooltips and icons are dropped in this stub; Godot stores them per item.
        /// </summary>
        public void SetItemTooltip(int idx, string tooltip) { }
        public void SetItemIcon(int idx, Texture2D texture) { }
        public int GetSelectedId() => GetItemId(_selected);
        public Variant GetSelectedMetadata() => GetItemMetadata(_selected);
        public void Select(int idx)
        {
            if (idx < -1 || idx >= _items.Count) return;
            _selected = idx;
            Text = idx >= 0 ? _items[idx].Text : "";
        }
    }

    public partial class ItemList
    {
        internal readonly List<(string Text, Variant Meta, bool Selectable)> _items = new();
        readonly HashSet<int> _sel = new();
        public delegate void ItemSelectedEventHandler(long index);
        public delegate void ItemActivatedEventHandler(long index);
        public delegate void ItemClickedEventHandler(long index, Vector2 atPosition, long mouseButtonIndex);
        public delegate void MultiSelectedEventHandler(long index, bool selected);
        public event ItemSelectedEventHandler ItemSelected;
        public event ItemActivatedEventHandler ItemActivated;
        public event ItemClickedEventHandler ItemClicked;
        public event MultiSelectedEventHandler MultiSelected;
        public ItemList() { }
        public int ItemCount { get => _items.Count; set { while (_items.Count > value) _items.RemoveAt(_items.Count - 1); while (_items.Count < value) _items.Add(("", default, true)); } }
        /// <summary>
        /// The icon argument is dropped, unlike Godot, which keeps it on the item.
        /// </summary>
        public int AddItem(string text, Texture2D icon = null, bool selectable = true) { _items.Add((text, default, selectable)); return _items.Count - 1; }
        public int AddIconItem(Texture2D icon, bool selectable = true) => AddItem("", icon, selectable);
        public void Clear() { _items.Clear(); _sel.Clear(); }
        /// <summary>
        /// The whole selection is cleared, whereas Godot keeps the selection of the remaining items
        /// as they shift down by one.
        /// </summary>
        public void RemoveItem(int idx) { _items.RemoveAt(idx); _sel.Clear(); }
        public int GetItemCount() => _items.Count;
        public string GetItemText(int idx) => idx >= 0 && idx < _items.Count ? _items[idx].Text : "";
        public void SetItemText(int idx, string text) { var it = _items[idx]; it.Text = text; _items[idx] = it; }
        public Variant GetItemMetadata(int idx) => _items[idx].Meta;
        public void SetItemMetadata(int idx, Variant metadata) { var it = _items[idx]; it.Meta = metadata; _items[idx] = it; }
        /// <summary>
        /// Colors, tooltips and the disabled flag are discarded by these setters, while Godot
        /// stores them on the item.
        /// </summary>
        public void SetItemCustomFgColor(int idx, Color customFgColor) { }
        public void SetItemCustomBgColor(int idx, Color customBgColor) { }
        public void SetItemTooltip(int idx, string tooltip) { }
        public void SetItemSelectable(int idx, bool selectable) { var it = _items[idx]; it.Selectable = selectable; _items[idx] = it; }
        public void SetItemDisabled(int idx, bool disabled) { }
        public void Select(int idx, bool single = true) { if (single) _sel.Clear(); if (idx >= 0 && idx < _items.Count) _sel.Add(idx); }
        public void Deselect(int idx) => _sel.Remove(idx);
        public void DeselectAll() => _sel.Clear();
        public bool IsSelected(int idx) => _sel.Contains(idx);
        public bool IsAnythingSelected() => _sel.Count > 0;
        public int[] GetSelectedItems() => _sel.OrderBy(i => i).ToArray();
        public void EnsureCurrentIsVisible() { }
        /// <summary>
        /// Selection indices stay where they were; in Godot the selection belongs to each item and
        /// moves with it when sorting.
        /// </summary>
        public void SortItemsByText() => _items.Sort((a, b) => string.CompareOrdinal(a.Text, b.Text));
    }

    public partial class PopupMenu
    {
        internal readonly List<(string Text, int Id)> _items = new();
        public delegate void IdPressedEventHandler(long id);
        public event IndexPressedEventHandler IndexPressed;
        public event IdPressedEventHandler IdPressed;
        public PopupMenu() { Visible = false; }
        public int ItemCount => _items.Count;
        public void AddItem(string label, int id = -1, Key accel = Key.None) => _items.Add((label, id < 0 ? _items.Count : id));
        public void AddSeparator(string label = "", int id = -1) => _items.Add((label, id));
        public void Clear(bool freeSubmenus = false) => _items.Clear();
        public string GetItemText(int index) => index >= 0 && index < _items.Count ? _items[index].Text : "";
        public int GetItemId(int index) => index >= 0 && index < _items.Count ? _items[index].Id : -1;
        public int GetItemCount() => _items.Count;
    }

    public partial class TabContainer
    {
        readonly Dictionary<Control, string> _titles = new();
        readonly HashSet<Control> _hidden = new();
        int _current;
        public delegate void TabChangedEventHandler(long tab);
        public delegate void TabSelectedEventHandler(long tab);
        public event TabChangedEventHandler TabChanged;
        public event TabSelectedEventHandler TabSelected;
        public TabContainer() { }
        List<Control> Tabs => GetChildren().OfType<Control>().ToList();
        public int CurrentTab
        {
            get => _current;
            set
            {
                var tabs = Tabs;
                if (value < 0 || value >= tabs.Count) return;
                bool changed = value != _current;
                _current = value;
                for (int i = 0; i < tabs.Count; i++) tabs[i].Visible = i == value;
                EmitSignal("tab_selected", value);
                if (changed) EmitSignal("tab_changed", value);
            }
        }
        public int GetTabCount() => Tabs.Count;
        public string GetTabTitle(int tabIdx) { var t = Tabs; return tabIdx >= 0 && tabIdx < t.Count ? (_titles.TryGetValue(t[tabIdx], out var s) ? s : t[tabIdx].Name) : ""; }
        public void SetTabTitle(int tabIdx, string title) { var t = Tabs; if (tabIdx >= 0 && tabIdx < t.Count) _titles[t[tabIdx]] = title; }
        public void SetTabHidden(int tabIdx, bool hidden) { var t = Tabs; if (tabIdx >= 0 && tabIdx < t.Count) { if (hidden) _hidden.Add(t[tabIdx]); else _hidden.Remove(t[tabIdx]); } }
        public bool IsTabHidden(int tabIdx) { var t = Tabs; return tabIdx >= 0 && tabIdx < t.Count && _hidden.Contains(t[tabIdx]); }
        /// <summary>
        /// The disabled flag is discarded; Godot stores it and keeps a disabled tab from being
        /// chosen by the user.
        /// </summary>
        public void SetTabDisabled(int tabIdx, bool disabled) { }
        public Control GetCurrentTabControl() { var t = Tabs; return _current >= 0 && _current < t.Count ? t[_current] : null; }
        public Control GetTabControl(int tabIdx) { var t = Tabs; return tabIdx >= 0 && tabIdx < t.Count ? t[tabIdx] : null; }
        public int GetTabIdxFromControl(Control control) => Tabs.IndexOf(control);
        public override void _Notification(int what)
        {
            base._Notification(what);
            if (what == NotificationReady) { var t = Tabs; for (int i = 0; i < t.Count; i++) t[i].Visible = i == _current; }
        }
    }

    public partial class AcceptDialog
    {
        readonly Button _ok;
        readonly Label _label;
        public delegate void CustomActionEventHandler(StringName action);
        public event Action Confirmed;
        public event Action Canceled;
        public event CustomActionEventHandler CustomAction;
        public AcceptDialog()
        {
            Visible = false;
            Exclusive = true;
            Title = "Alert!";
            _label = new Label { Name = "Label" };
            AddChild(_label, false, InternalMode.Front);
            _ok = new Button { Name = "OkButton", Text = "OK" };
            _ok.Pressed += () => { if (DialogHideOnOk) Hide(); EmitSignal(SignalName.Confirmed); };
            AddChild(_ok, false, InternalMode.Back);
            CloseRequested += () => { Hide(); EmitSignal(SignalName.Canceled); };
        }
        public string DialogText { get => _label.Text; set => _label.Text = value; }
        public string OkButtonText { get => _ok.Text; set => _ok.Text = value; }
        public bool DialogHideOnOk { get; set; } = true;
        public bool DialogCloseOnEscape { get; set; } = true;
        /// <summary>
        /// Stored only; Godot applies autowrap to the dialog's label.
        /// </summary>
        public bool DialogAutowrap { get; set; }
        public Button GetOkButton() => _ok;
        public Label GetLabel() => _label;
        public Button AddButton(string text, bool right = false, string action = "")
        {
            var b = new Button { Text = text };
            // The right argument is ignored; Godot uses it to place the new button to the right of
            // the existing buttons.
            if (!string.IsNullOrEmpty(action)) b.Pressed += () => EmitSignal("custom_action", (StringName)action);
            AddChild(b, false, InternalMode.Back);
            return b;
        }
        public Button AddCancelButton(string name)
        {
            var b = new Button { Text = name };
            b.Pressed += () => { Hide(); EmitSignal(SignalName.Canceled); };
            AddChild(b, false, InternalMode.Back);
            return b;
        }
        public void RemoveButton(Button button) { if (button.GetParent() == this) RemoveChild(button); }
        public void RegisterTextEnter(LineEdit lineEdit) { lineEdit.TextSubmitted += _ => _ok.EmitSignal(BaseButton.SignalName.Pressed); }
    }

    public partial class ConfirmationDialog
    {
        readonly Button _cancel;
        public ConfirmationDialog()
        {
            Title = "Please Confirm...";
            _cancel = AddCancelButton("Cancel");
            _cancel.Name = "CancelButton";
        }
        public string CancelButtonText { get => _cancel.Text; set => _cancel.Text = value; }
        public Button GetCancelButton() => _cancel;
    }

    public partial class MultiplayerApi
    {
        public MultiplayerApi() { }
        public event PeerConnectedEventHandler PeerConnected;
        public event PeerDisconnectedEventHandler PeerDisconnected;
        public event Action ConnectedToServer;
        public event Action ConnectionFailed;
        public event Action ServerDisconnected;
        public MultiplayerPeer MultiplayerPeer { get; set; }
        // Offline, as the engine's OfflineMultiplayerPeer: this peer is the server with id 1.
        public int GetUniqueId() => 1;
        /// <summary>
        /// These results stay fixed even after a real MultiplayerPeer is assigned, and
        /// HasMultiplayerPeer is false until one is set; Godot's default API already holds an
        /// offline peer and reports the assigned peer's id, role and peers.
        /// </summary>
        public bool IsServer() => true;
        public int GetRemoteSenderId() => 0;
        public bool HasMultiplayerPeer() => MultiplayerPeer != null;
        public int[] GetPeers() => System.Array.Empty<int>();
    }
}

namespace Godot
{
    public partial class StyleBox
    {
        public void SetContentMarginAll(float offset) { ContentMarginLeft = ContentMarginTop = ContentMarginRight = ContentMarginBottom = offset; }
    }

    public partial class StyleBoxFlat
    {
        public void SetBorderWidth(Side margin, int width)
        {
            switch (margin) { case Side.Left: BorderWidthLeft = width; break; case Side.Top: BorderWidthTop = width; break; case Side.Right: BorderWidthRight = width; break; default: BorderWidthBottom = width; break; }
        }
        public void SetBorderWidthAll(int width) { BorderWidthLeft = BorderWidthTop = BorderWidthRight = BorderWidthBottom = width; }
        public void SetCornerRadiusAll(int radius) { CornerRadiusTopLeft = CornerRadiusTopRight = CornerRadiusBottomRight = CornerRadiusBottomLeft = radius; }
        public int GetBorderWidth(Side margin) => margin switch { Side.Left => BorderWidthLeft, Side.Top => BorderWidthTop, Side.Right => BorderWidthRight, _ => BorderWidthBottom };
        public void SetCornerRadius(Corner corner, int radius)
        {
            switch (corner) { case Corner.TopLeft: CornerRadiusTopLeft = radius; break; case Corner.TopRight: CornerRadiusTopRight = radius; break; case Corner.BottomRight: CornerRadiusBottomRight = radius; break; default: CornerRadiusBottomLeft = radius; break; }
        }
    }
}

namespace Godot
{
    // Anchors: a control set to a preset takes its place and size from its parent (or the window) as the engine lays it
    // out; a stretched one follows its parent's size. Containers do not arrange their children here.
    public partial class Control
    {
        internal bool _laidOut;
        static (float L, float T, float R, float B) Anchors(LayoutPreset p) => p switch
        {
            LayoutPreset.TopLeft => (0, 0, 0, 0), LayoutPreset.TopRight => (1, 0, 1, 0), LayoutPreset.BottomLeft => (0, 1, 0, 1), LayoutPreset.BottomRight => (1, 1, 1, 1),
            LayoutPreset.CenterLeft => (0, .5f, 0, .5f), LayoutPreset.CenterTop => (.5f, 0, .5f, 0), LayoutPreset.CenterRight => (1, .5f, 1, .5f), LayoutPreset.CenterBottom => (.5f, 1, .5f, 1),
            LayoutPreset.Center => (.5f, .5f, .5f, .5f), LayoutPreset.LeftWide => (0, 0, 0, 1), LayoutPreset.TopWide => (0, 0, 1, 0), LayoutPreset.RightWide => (1, 0, 1, 1),
            LayoutPreset.BottomWide => (0, 1, 1, 1), LayoutPreset.VcenterWide => (0, .5f, 1, .5f), LayoutPreset.HcenterWide => (.5f, 0, .5f, 1), _ => (0, 0, 1, 1),
        };
        Vector2 ParentSize() => GetParent() is Control c ? c.Size : GetViewport()?.GetVisibleRect().Size ?? new Vector2(1280, 720);
        public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
        {
            (AnchorLeft, AnchorTop, AnchorRight, AnchorBottom) = Anchors(preset);
            if (!keepOffsets) Layout(0);
        }
        public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
        {
            (AnchorLeft, AnchorTop, AnchorRight, AnchorBottom) = Anchors(preset);
            // resizeMode is ignored; Godot uses it to decide whether the width, the height or both
            // are kept or reset to the minimum size.
            Layout(margin);
        }
        internal void Layout(float margin)
        {
            _laidOut = true;
            var ps = ParentSize();
            var min = new Vector2(Math.Max(Size.X, CustomMinimumSize.X), Math.Max(Size.Y, CustomMinimumSize.Y));
            static (float Pos, float Len) Axis(float a0, float a1, float parent, float len, float m) =>
                a0 != a1 ? (a0 * parent + m, (a1 - a0) * parent - 2 * m) : a0 == 0 ? (m, len) : a0 == 1 ? (parent - len - m, len) : (parent * a0 - len / 2, len);
            var (x, w) = Axis(AnchorLeft, AnchorRight, ps.X, min.X, margin);
            var (y, h) = Axis(AnchorTop, AnchorBottom, ps.Y, min.Y, margin);
            Position = new Vector2(x, y);
            Size = new Vector2(w, h);
        }
        /// <summary>Stand-in: stretched children follow a new parent size.</summary>
        internal void RelayoutChildren()
        {
            foreach (var c in GetChildren(true))
                if (c is Control ctl && ctl._laidOut && (ctl.AnchorLeft != ctl.AnchorRight || ctl.AnchorTop != ctl.AnchorBottom)) ctl.Layout(0);
        }
    }
}
