using Godot;

/// Visual identity for the blue/orange Duo menu: cool navy card surfaces and
/// fine hairline borders in the section blue (#6699FF), gradient-feel amber
/// (#FFD76B glow → #FF9F47 fills) for the primary actions, brighter Rajdhani
/// titles, drop shadows, and a diamond divider. Built once and handed out via Get().
public static class MenuTheme
{
	/// <summary>
	/// Built lazily on first call and cached, so every caller shares one Theme instance; changes
	/// made to it show up on every screen using it.
	/// </summary>
	public static Theme Get() => _theme ??= Build();
	private static Theme _theme;

	private static readonly Color Accent = new Color(0.40f, 0.60f, 1.00f, 1f); // #6699FF section blue

	/// Rewrites the menu title in place (same node, same position/font size — so the
	/// per-screen layout stays untouched): brighter Rajdhani + a small gradient
	/// rule under it in section blue → amber.
	public static void ApplyDuoTitle(Control menuRoot)
	{
		if (menuRoot == null) return;
		var title = menuRoot.FindChild("TitleLabel", true, false) as Label;
		if (title == null) return;
		var parent = title.GetParent() as Control;
		if (parent == null) return;
		// Bails out if the title is already wrapped, so calling this again on the same screen
		// never stacks a second divider or re-parents the title twice.
		if (parent.Name == "DuoTitleStack" || menuRoot.FindChild("DuoTitleStack", true, false) != null) return;

		title.AddThemeColorOverride("font_color", new Color(0.95f, 0.97f, 1f, 1f));
		if (title.LabelSettings != null) title.LabelSettings.Font = DisplayFontBold;
		else title.AddThemeFontOverride("font", DisplayFontBold);

		var line = new HBoxContainer { Name = "DuoTitleLine" };
		line.AddThemeConstantOverride("separation", 6);
		// A minimum height of 10 together with the wrapper's separation of 4 sets the gap between
		// the title and the divider.
		line.CustomMinimumSize = new Vector2(0, 10); // halber Abstand unter dem Titel
		line.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
		var bar1 = new ColorRect { Color = new Color(0.38f, 0.66f, 1.0f, 0.8f), CustomMinimumSize = new Vector2(110, 2) };
		bar1.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		var diamond = new Label { Text = "◆" };
		diamond.AddThemeFontSizeOverride("font_size", 11);
		diamond.AddThemeColorOverride("font_color", new Color(1.0f, 0.84f, 0.42f, 1f));
		var bar2 = new ColorRect { Color = new Color(1.0f, 0.62f, 0.28f, 0.8f), CustomMinimumSize = new Vector2(110, 2) };
		bar2.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
		line.AddChild(bar1);
		line.AddChild(diamond);
		line.AddChild(bar2);

		// The index is read before the title is removed; afterwards GetIndex would no longer refer
		// to its slot under the parent.
		var idx = title.GetIndex();
		var wrapper = new VBoxContainer { Name = "DuoTitleStack" };
		wrapper.AddThemeConstantOverride("separation", 4);
		// The wrapper takes over the title's size flags, because the container now sizes the
		// wrapper, not the title.
		wrapper.SizeFlagsHorizontal = title.SizeFlagsHorizontal; // Layout (z. B. volle Breite + Center) bleibt
		wrapper.SizeFlagsVertical = title.SizeFlagsVertical;
		parent.RemoveChild(title);
		parent.AddChild(wrapper);
		// AddChild appends at the end, so the wrapper is moved back to the title's old slot to
		// keep sibling order in a Box container (a title that was first stays first).
		parent.MoveChild(wrapper, idx);
		wrapper.AddChild(title);
		wrapper.AddChild(line);
		// Reparenting clears Owner; it is restored so the title stays part of the screen's owned
		// tree, for example when the scene is packed or searched by owner.
		title.Owner = menuRoot;
	}

	/// Controller/keyboard access: grabs focus on the first focusable button right
	/// away and whenever *this* screen becomes visible, unless a visible control
	/// already holds focus. The focused button shows the amber focus ring from the theme.
	public static void EnableGamepadFocus(Control menuRoot)
	{
		// The handler holds menuRoot for the node's lifetime and is never removed; calling this
		// twice on one screen attaches a second handler.
		menuRoot.VisibilityChanged += () =>
		{
			if (menuRoot.Visible)
				Callable.From(GrabFirst).CallDeferred();
		};
		// Deferred so the first grab runs after the rest of the screen's setup this frame, when
		// sizes and visibility are settled.
		Callable.From(GrabFirst).CallDeferred();

		void GrabFirst()
		{
			// The deferred call can run after the screen was freed or hidden again, so both are
			// checked at call time.
			if (menuRoot == null || !GodotObject.IsInstanceValid(menuRoot) || !menuRoot.IsVisibleInTree())
				return;
			var focusOwner = menuRoot.GetViewport()?.GuiGetFocusOwner();
			if (focusOwner != null && focusOwner.IsVisibleInTree())
				return; // A later focus grabber (deferred higher up the tree) already won.
			FindFirstFocusableButton(menuRoot)?.GrabFocus();
		}
	}

	private static Button FindFirstFocusableButton(Node root)
	{
		// Depth-first, pre-order: the first button in tree order wins, and parents are tested
		// before their children. Returns null if no button qualifies, and GrabFirst then does
		// nothing.
		if (root is Button b && b.Visible && !b.Disabled && b.FocusMode != Control.FocusModeEnum.None && b.IsVisibleInTree())
			return b;

		foreach (var child in root.GetChildren())
		{
			var found = FindFirstFocusableButton(child);
			if (found != null) return found;
		}

		return null;
	}

	/// Gemeinsamer, fixer Zurück‑Button für jede Scene: links unten. Liegt der
	/// Button nicht direkt im Screen, heben wir ihn auf dessen oberste Ebene.
	public static void StandardizeBackButton(Control menuRoot, Button back)
	{
		if (menuRoot == null || back == null || !GodotObject.IsInstanceValid(back))
			return;
		back.Text = menuRoot.Tr("← Zurück");
		back.CustomMinimumSize = new Vector2(140, 44);
		var parent = back.GetParent();
		if (parent != menuRoot)
		{
			// If parent is null the button is outside the tree and is simply added; otherwise it
			// must be removed first, because a node can only have one parent.
			parent?.RemoveChild(back);
			menuRoot.AddChild(back);
		}
		// Anchors at the bottom-left corner; with the offsets below the button spans x 20..160 and
		// y -64..-20 from the bottom edge, so it is 140×44, matching CustomMinimumSize.
		back.AnchorLeft = 0; back.AnchorRight = 0;
		back.AnchorTop = 1; back.AnchorBottom = 1;
		back.OffsetLeft = 20; back.OffsetRight = 160;
		back.OffsetTop = -64; back.OffsetBottom = -20;
		// ZIndex only affects drawing order, not input order.
		back.ZIndex = 50; // ganz vorn, falls doch etwas drüber liegt
	}

	/// <summary>Kartenfläche für eine Listenzeile (z. B. Community-Replays): Navy mit feiner Kante in Section-Blau.</summary>
	public static StyleBoxFlat RowBg() => Box(new Color(0.11f, 0.15f, 0.24f, 0.92f), new Color(Accent, 0.25f), 1, 8, 8);

	private static StyleBoxFlat Box(Color bg, Color border, int borderW, int radius, int contentMargin = 8)
	{
		StyleBoxFlat s = new StyleBoxFlat { BgColor = bg, BorderColor = border };
		s.SetBorderWidthAll(borderW);
		s.SetCornerRadiusAll(radius);
		s.SetContentMarginAll(contentMargin);
		return s;
	}

	/// <summary>
	/// Loaded once on first access and cached; a failed load returns null, and ??= then tries again
	/// on the next access.
	/// </summary>
	public static FontFile DisplayFont => _displayFont ??= ResourceLoader.Load<FontFile>("res://assets/fonts/Rajdhani-SemiBold.ttf");
	public static FontFile DisplayFontBold => _displayFontBold ??= ResourceLoader.Load<FontFile>("res://assets/fonts/Rajdhani-Bold.ttf");
	private static FontFile _displayFont;
	private static FontFile _displayFontBold;
	private static Theme Build()
	{
		var theme = new Theme();
		theme.DefaultFont = DisplayFont;
		theme.DefaultFontSize = 17;

		var amberGlow = new Color(1.0f, 0.84f, 0.42f, 1f);   // #FFD76B
		var amberFill = new Color(1.0f, 0.62f, 0.28f, 1f);   // #FF9F47

		// Default (secondary) buttons
		var btnNormal = Box(new Color(0.13f, 0.18f, 0.29f, 0.95f), new Color(Accent, 0.35f), 1, 9, 8);
		var btnHover = Box(new Color(0.17f, 0.24f, 0.38f, 1f), new Color(amberGlow, 0.85f), 1, 9, 8);
		btnHover.ShadowColor = new Color(amberGlow, 0.22f); btnHover.ShadowSize = 6;
		var btnPressed = Box(new Color(0.09f, 0.13f, 0.22f, 1f), new Color(amberGlow, 1f), 1, 9, 8);
		var btnDisabled = Box(new Color(0.12f, 0.13f, 0.17f, 0.7f), new Color(1f, 1f, 1f, 0.1f), 1, 9, 8);
		// Transparent centre with DrawCenter off, so the focus ring is drawn over the normal/hover
		// box without hiding it.
		var btnFocus = Box(new Color(0f, 0f, 0f, 0f), new Color(amberGlow, 0.95f), 2, 9, 8);
		btnFocus.DrawCenter = false; btnFocus.ShadowColor = new Color(amberGlow, 0.28f); btnFocus.ShadowSize = 8;

		foreach (var t in new[] { "Button", "OptionButton" })
		{
			// Each control type gets its own copy so that editing one type's stylebox later leaves
			// the other type unchanged.
			theme.SetStylebox("normal", t, (StyleBoxFlat)btnNormal.Duplicate());
			theme.SetStylebox("hover", t, (StyleBoxFlat)btnHover.Duplicate());
			theme.SetStylebox("pressed", t, (StyleBoxFlat)btnPressed.Duplicate());
			theme.SetStylebox("disabled", t, (StyleBoxFlat)btnDisabled.Duplicate());
			theme.SetStylebox("focus", t, (StyleBoxFlat)btnFocus.Duplicate());
			theme.SetColor("font_color", t, new Color(0.85f, 0.92f, 1f, 1f));
			theme.SetColor("font_hover_color", t, new Color(1f, 0.95f, 0.8f, 1f));
			theme.SetColor("font_pressed_color", t, new Color(1f, 0.92f, 0.7f, 1f));
			theme.SetColor("font_disabled_color", t, new Color(0.6f, 0.62f, 0.7f, 0.6f));
			theme.SetFontSize("font_size", t, 15);
		}

		// PrimaryButton (amber) variation for key actions (New Game, Play…)
		theme.SetTypeVariation("PrimaryButton", "Button");
		var prim = Box(new Color(0.34f, 0.2f, 0.08f, 0.97f), new Color(amberFill, 0.75f), 1, 9, 8);
		var primH = Box(new Color(0.45f, 0.26f, 0.1f, 1f), new Color(amberGlow, 0.95f), 1, 9, 8);
		primH.ShadowColor = new Color(amberFill, 0.3f); primH.ShadowSize = 7;
		var primP = Box(new Color(0.26f, 0.15f, 0.06f, 1f), new Color(amberGlow, 1f), 1, 9, 8);
		theme.SetStylebox("normal", "PrimaryButton", prim);
		theme.SetStylebox("hover", "PrimaryButton", primH);
		theme.SetStylebox("pressed", "PrimaryButton", primP);
		theme.SetStylebox("disabled", "PrimaryButton", (StyleBoxFlat)btnDisabled.Duplicate());
		theme.SetStylebox("focus", "PrimaryButton", (StyleBoxFlat)btnFocus.Duplicate());
		theme.SetColor("font_color", "PrimaryButton", new Color(1f, 0.93f, 0.8f, 1f));
		theme.SetColor("font_hover_color", "PrimaryButton", Colors.White);
		theme.SetFontSize("font_size", "PrimaryButton", 16);

		// PopupMenu (OptionButton dropdowns)
		theme.SetStylebox("panel", "PopupMenu", Box(new Color(0.08f, 0.1f, 0.16f, 1f), new Color(Accent, 0.4f), 1, 8, 6));
		theme.SetStylebox("hover", "PopupMenu", Box(new Color(0.2f, 0.3f, 0.48f, 1f), new Color(0f, 0f, 0f, 0f), 0, 6, 8));
		theme.SetColor("font_color", "PopupMenu", new Color(0.85f, 0.92f, 1f, 1f));
		theme.SetColor("font_hover_color", "PopupMenu", Colors.White);

		// LineEdit
		theme.SetStylebox("normal", "LineEdit", Box(new Color(0.1f, 0.12f, 0.18f, 1f), new Color(1f, 1f, 1f, 0.15f), 1, 8, 8));
		var leFocus = Box(new Color(0.12f, 0.15f, 0.24f, 1f), new Color(amberGlow, 0.85f), 2, 8, 8);
		leFocus.ShadowColor = new Color(amberGlow, 0.2f); leFocus.ShadowSize = 5;
		theme.SetStylebox("focus", "LineEdit", leFocus);
		theme.SetColor("font_color", "LineEdit", new Color(0.9f, 0.93f, 1f, 1f));
		theme.SetColor("font_placeholder_color", "LineEdit", new Color(0.7f, 0.72f, 0.8f, 0.5f));
		theme.SetColor("caret_color", "LineEdit", amberGlow);

		// CheckBox / labels
		theme.SetColor("font_color", "CheckBox", new Color(0.85f, 0.9f, 1f, 1f));
		theme.SetColor("font_hover_color", "CheckBox", Colors.White);
		theme.SetColor("font_color", "Label", new Color(0.88f, 0.92f, 1f, 1f));

		// TabContainer
		theme.SetStylebox("panel", "TabContainer", Box(new Color(0.06f, 0.075f, 0.12f, 1f), new Color(Accent, 0.2f), 1, 10, 10));
		theme.SetStylebox("tab_selected", "TabContainer", Box(new Color(0.15f, 0.24f, 0.4f, 1f), new Color(amberGlow, 0.7f), 1, 8, 8));
		theme.SetStylebox("tab_unselected", "TabContainer", Box(new Color(0.1f, 0.12f, 0.18f, 0.9f), new Color(0f, 0f, 0f, 0f), 0, 8, 8));
		theme.SetStylebox("tab_hovered", "TabContainer", Box(new Color(0.18f, 0.26f, 0.42f, 1f), new Color(0f, 0f, 0f, 0f), 0, 8, 8));
		theme.SetColor("font_selected_color", "TabContainer", Colors.White);
		theme.SetColor("font_unselected_color", "TabContainer", new Color(0.7f, 0.75f, 0.85f, 1f));

		// PanelContainer (cards in modals/sections)
		theme.SetStylebox("panel", "PanelContainer", Box(new Color(0.06f, 0.075f, 0.12f, 0.96f), new Color(Accent, 0.18f), 1, 14, 12));

		// AcceptDialog
		var dlg = Box(new Color(0.06f, 0.075f, 0.12f, 1f), new Color(amberGlow, 0.28f), 1, 14, 16);
		theme.SetStylebox("panel", "AcceptDialog", dlg);
		theme.SetColor("title_color", "AcceptDialog", new Color(0.95f, 0.97f, 1f, 1f));

		// HSlider
		theme.SetStylebox("slider", "HSlider", Box(new Color(0.1f, 0.12f, 0.18f, 1f), new Color(1f, 1f, 1f, 0.12f), 1, 4, 2));
		theme.SetStylebox("grabber_area", "HSlider", Box(new Color(amberGlow, 0.55f), new Color(0f, 0f, 0f, 0f), 0, 4, 2));
		theme.SetStylebox("grabber_area_highlight", "HSlider", Box(new Color(amberGlow, 0.8f), new Color(0f, 0f, 0f, 0f), 0, 4, 2));

		// This overrides the white CheckBox hover colour set earlier; with Theme.SetColor the last
		// call for a name/type pair wins, so moving either line changes the result.
		theme.SetColor("font_hover_color", "CheckBox", new Color(1f, 0.92f, 0.7f, 1f));
		theme.SetColor("font_hover_color", "CheckButton", new Color(1f, 0.92f, 0.7f, 1f));
		theme.SetColor("font_color", "CheckButton", new Color(0.85f, 0.9f, 1f, 1f));

		return theme;
	}
}
