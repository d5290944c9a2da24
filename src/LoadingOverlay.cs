/*
 * Shows a full-screen loading notice as one shared instance on its own CanvasLayer at layer 100.
 * Show and ShowSpinner go through GetOrCreate, which builds the overlay once and attaches it to
 * the tree root. Hide only hides it, so the same node is reused. While visible, _Process steps the
 * spinner glyph.
 */
using Godot;

/// <summary>
/// Vollbild-Ladehinweis über allem (eigene CanvasLayer unter /root): abgedunkelter Hintergrund,
/// drehender Spinner und optional ein Text. Show/ShowSpinner legen ihn bei Bedarf an, Hide blendet ihn aus.
/// </summary>
public partial class LoadingOverlay : CanvasLayer
{
    private static LoadingOverlay _instance;
    private static readonly string[] SpinnerFrames = { "◐", "◓", "◑", "◒" };

    private Label _spinner;
    private Label _text;
    private double _spinTime;

    public static void ShowSpinner() => Show("");

    public static void Show(string text)
    {
        var overlay = GetOrCreate();
        // GetOrCreate returns null when there is no SceneTree with a root; nothing is shown then.
        if (overlay == null) return;
        overlay._text.Text = text ?? "";
        // Null or empty text hides the label, so only the spinner shows.
        overlay._text.Visible = !string.IsNullOrEmpty(text);
        overlay.Visible = true;
        GD.Print($"⏳ LoadingOverlay: {text}");
    }

    public static new void Hide()
    {
        // Hide never creates an overlay, and it skips an instance that has already been freed.
        if (_instance != null && GodotObject.IsInstanceValid(_instance))
            _instance.Visible = false;
    }

    private static LoadingOverlay GetOrCreate()
    {
        if (_instance != null && GodotObject.IsInstanceValid(_instance)) return _instance;
        var tree = Engine.GetMainLoop() as SceneTree;
        if (tree?.Root == null) return null;
        _instance = new LoadingOverlay { Name = "LoadingOverlay", Layer = 100 };
        // Deferred: the node joins the root later, but it is returned and set up at once.
        tree.Root.CallDeferred(Node.MethodName.AddChild, _instance);
        return _instance;
    }

    public LoadingOverlay()
    {
        // Stop makes the dimmed rect take mouse input meant for the UI below.
        var dim = new ColorRect { Color = new Color(0, 0, 0, 0.55f), MouseFilter = Control.MouseFilterEnum.Stop };
        dim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(dim);
        var center = new CenterContainer();
        center.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        dim.AddChild(center);
        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 12);
        center.AddChild(vbox);
        _spinner = new Label { Text = SpinnerFrames[0], HorizontalAlignment = HorizontalAlignment.Center };
        _spinner.AddThemeFontSizeOverride("font_size", 48);
        vbox.AddChild(_spinner);
        _text = new Label { HorizontalAlignment = HorizontalAlignment.Center };
        _text.AddThemeFontSizeOverride("font_size", 18);
        vbox.AddChild(_text);
    }

    public override void _Process(double delta)
    {
        if (!Visible) return;
        _spinTime += delta;
        // The spinner turns at eight frames per second: 0.4 s gives (int)3.2 = 3, 3 % 4 = 3, so
        // the glyph is "◒".
        _spinner.Text = SpinnerFrames[(int)(_spinTime * 8) % SpinnerFrames.Length];
    }
}
