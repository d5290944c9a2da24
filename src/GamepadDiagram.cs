/*
 * Draws a fixed controller sketch that labels which pad controls act on the upper (ice) and lower
 * (amber) field. _Draw picks button glyphs from the kind of pad connected, then paints the
 * shoulder tabs, body, d-pad, face buttons, sticks, Start button and legend lines at fixed offsets
 * from the horizontal centre. A warning line is added when the InputManager's gamepad mapping no
 * longer matches the layout drawn here. _Ready makes the control redraw whenever a joypad connects
 * or disconnects, and DrawLabel aligns every text by measuring it with the fallback font.
 */
using Godot;

/// <summary>
/// Gamepad cheat-sheet: both fields, their buttons, Start = pause
/// and the hard-drop hint.
/// Purely informational - no input handling, just redraws on
/// connect/disconnect so it can sit under any settings tab.
/// Shows PlayStation symbols ✕/○/□/△ when such a pad is connected.
/// </summary>
public partial class GamepadDiagram : Control
{
    private static readonly Color Ice = new(0.45f, 0.68f, 0.9f, 1f);
    private static readonly Color Amber = new(0.9f, 0.6f, 0.28f, 1f);
    private static readonly Color BodyCol = new(0.13f, 0.17f, 0.27f, 1f);
    private static readonly Color LineCol = new(0.55f, 0.6f, 0.72f, 1f);
    private static readonly Color TextCol = new(0.85f, 0.89f, 0.97f, 1f);

    public override void _Ready()
    {
        // The 460 width leaves a margin around the 400-wide body, and the 258 height fits the
        // warning line whose baseline sits at 244.
        CustomMinimumSize = new Vector2(460, 258);
        // Ignore lets mouse events pass through to whatever the diagram sits on.
        MouseFilter = MouseFilterEnum.Ignore;
        // Only connection changes trigger a redraw; a remapping shows up at the next redraw for
        // any other reason.
        Input.JoyConnectionChanged += (_, _) => QueueRedraw();
    }

    public override void _Draw()
    {
        float cx = Size.X / 2f;

        // Each label has three cases: with no pad both names are shown ("△/Y"), with a PlayStation
        // pad only the symbol ("△"), otherwise only the Xbox letter ("Y").
        bool padConnected = Input.GetConnectedJoypads().Count > 0;
        bool psConnected = padConnected && InputManager.AnyPsControllerConnected();
        string triangle = !padConnected ? "△/Y" : psConnected ? "△" : "Y";
        string cross = !padConnected ? "✕/A" : psConnected ? "✕" : "A";
        string square = !padConnected ? "□/X" : psConnected ? "□" : "X";
        string circle = !padConnected ? "○/B" : psConnected ? "○" : "B";
        string leftShoulder = !padConnected ? "LB · L1" : psConnected ? "L1 / L2" : "LB / LT";
        string rightShoulder = !padConnected ? "RB · R1" : psConnected ? "R1 / R2" : "RB / RT";

        var leftTab = new Rect2(cx - 190, 8, 90, 20);
        DrawRect(leftTab, Ice with { A = 0.85f });
        var rightTab = new Rect2(cx + 100, 8, 90, 20);
        DrawRect(rightTab, Amber with { A = 0.85f });
        DrawLabel(cx - 145, 22, leftShoulder, Colors.White, 12, HorizontalAlignment.Center);
        DrawLabel(cx + 145, 22, rightShoulder, Colors.White, 12, HorizontalAlignment.Center);
        DrawLabel(cx - 145, 44, Tr("oben drehen"), Ice, 11, HorizontalAlignment.Center);
        DrawLabel(cx + 145, 44, Tr("unten drehen"), Amber, 11, HorizontalAlignment.Center);

        // The body spans x from cx-200 to cx+200 and y from 52 to 182.
        var body = new Rect2(cx - 200, 52, 400, 130);
        DrawRect(body, BodyCol);
        DrawRect(body, LineCol, false, 2f);

        // Two 28×84 bars crossed at (cx-130, 116) form the d-pad, so each arm reaches 42 from the
        // centre and the ▲ at y 68 sits just above the top arm at 74.
        float tx = cx - 130, ty = 116;
        var dpadVertical = new Rect2(tx - 14, ty - 42, 28, 84);
        DrawRect(dpadVertical, Ice with { A = 0.35f });
        var dpadHorizontal = new Rect2(tx - 42, ty - 14, 84, 28);
        DrawRect(dpadHorizontal, Ice with { A = 0.35f });
        DrawRect(new Rect2(tx - 14, ty - 42, 28, 84), Ice, false, 2f);
        DrawRect(new Rect2(tx - 42, ty - 14, 84, 28), Ice, false, 2f);
        DrawLabel(tx, ty - 48, "▲", Ice, 11, HorizontalAlignment.Center);

        float ux = cx + 130, uy = 116;
        // Offsets of ±30 around (cx+130, 116) put triangle on top, cross below, square left and
        // circle right, as on the pad.
        var faceButtons = new (float x, float y, string label)[4]
        {
            (0, -30, triangle), (0, 30, cross), (-30, 0, square), (30, 0, circle)
        };
        foreach (var (x, y, label) in faceButtons)
        {
            var b = new Vector2(ux + x, uy + y);
            DrawCircle(b, 15, Amber with { A = 0.35f });
            DrawArc(new Vector2(ux + x, uy + y), 15, 0, Mathf.Tau, 24, Amber, 2f);
            // DrawString's y is the baseline, so +4 roughly centres the small text inside the
            // circle.
            DrawLabel(ux + x, uy + y + 4, label, Colors.White, 10, HorizontalAlignment.Center);
        }

        var leftStick = new Vector2(cx - 40, 160);
        DrawCircle(leftStick, 13, LineCol with { A = 0.3f });
        var rightStick = new Vector2(cx + 40, 160);
        DrawCircle(rightStick, 13, LineCol with { A = 0.3f });
        DrawArc(new Vector2(cx - 40, 160), 13, 0, Mathf.Tau, 24, Ice, 2f);
        DrawArc(new Vector2(cx + 40, 160), 13, 0, Mathf.Tau, 24, Amber, 2f);

        var startButton = new Rect2(cx - 12, 88, 24, 10);
        DrawRect(startButton, LineCol with { A = 0.6f });
        DrawLabel(cx, 84, Tr("Start = Pause"), TextCol, 10, HorizontalAlignment.Center);

        DrawLabel(cx - 130, 200, Tr("OBERES Feld: bewegen + fallen"), Ice, 12, HorizontalAlignment.Center);
        DrawLabel(cx + 130, 200, Tr("UNTERES Feld: wie ein zweites D-Pad"), Amber, 12, HorizontalAlignment.Center);
        // The same triangle and cross glyphs chosen above are filled into the hard-drop and
        // soft-drop hint.
        DrawLabel(cx, 222, string.Format(Tr("↑ bzw. {0} = Hard-Drop · ↓ bzw. {1} = schneller · L3/R3 = 🔄 Tausch"), triangle, cross), TextCol, 11, HorizontalAlignment.Center);

        // Wer die Belegung im Gamepad-Menue geaendert hat, sieht: das hier stimmt nicht mehr.
        if (MappingDiffersFromDefault())
        {
            DrawLabel(cx, 244, Tr("⚠️ Deine Belegung weicht vom Standard ab - es gilt deine Liste unten."), new Color(0.95f, 0.62f, 0.28f, 1), 11, HorizontalAlignment.Center);
        }
    }

    /// <summary>
    /// Returns false when no InputManager node is found, so no warning is drawn. Otherwise it
    /// checks ten button bindings, and any one missing or bound to another action gives true;
    /// entries for other buttons are not looked at.
    /// </summary>
    bool MappingDiffersFromDefault()
    {
        // Searches the whole tree recursively by node name, with owned set to false so nodes
        // without a scene owner are found too.
        var input = GetTree()?.Root?.FindChild("InputManager", true, false) as InputManager;
        var mappings = input?.GamepadMappings;
        if (mappings is null)
        {
            return false;
        }
        // A button absent from the mapping counts as differing.
        bool Is(JoyButton b, InputAction a) => mappings.TryGetValue(b, out var v) && v == a;
        return !Is(JoyButton.DpadLeft, InputAction.TopMoveLeft) || !Is(JoyButton.DpadRight, InputAction.TopMoveRight) || !Is(JoyButton.DpadDown, InputAction.TopSoftDrop) || !Is(JoyButton.DpadUp, InputAction.TopHardDrop) || !Is(JoyButton.X, InputAction.BottomMoveLeft) || !Is(JoyButton.B, InputAction.BottomMoveRight) || !Is(JoyButton.A, InputAction.BottomSoftDrop) || !Is(JoyButton.Y, InputAction.BottomHardDrop) || !Is(JoyButton.LeftShoulder, InputAction.TopRotateLeft) || !Is(JoyButton.RightShoulder, InputAction.BottomRotateLeft);
    }

    private void DrawLabel(float x, float y, string s, Color c, int size = 12, HorizontalAlignment align = HorizontalAlignment.Left)
    {
        var font = ThemeDB.FallbackFont;
        float w = font.GetStringSize(s, HorizontalAlignment.Left, -1, size).X;
        // Center shifts the start left by half the width, Right by the full width; a 60-pixel
        // string centred at x 100 starts at 70.
        float dx = align == HorizontalAlignment.Center ? -w / 2f : align == HorizontalAlignment.Right ? -w : 0f;
        DrawString(font, new Vector2(x + dx, y), s, HorizontalAlignment.Left, -1, size, c);
    }
}
