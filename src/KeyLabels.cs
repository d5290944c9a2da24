/*
 * Builds short key-hint strings such as "A/D/S/W · Q/E" for the top or bottom play area. Area
 * reads live bindings from an InputManager, while AreaFromProfile reads one named profile from the
 * saved input settings; both fall back to fixed letters per action.
 */
using Godot;

public static class KeyLabels
{
    public static string Area(InputManager im, bool top)
    {
        string K(InputAction a, string fb) {
            string c = im?.GetKeyLabelFor(a);
            // A null im, an empty label or "?" counts as unbound and yields the fallback letter.
            return (!string.IsNullOrEmpty(c) && c != "?") ? Pretty(c) : fb;
        }
        // Order is move left/right, soft drop, hard drop, then rotations; with nothing bound this
        // returns "J/L/K/I · U/O".
        if (!top)
            return $"{K(InputAction.BottomMoveLeft,"J")}/{K(InputAction.BottomMoveRight,"L")}/{K(InputAction.BottomSoftDrop,"K")}/{K(InputAction.BottomHardDrop,"I")} · " +
                   $"{K(InputAction.BottomRotateLeft,"U")}/{K(InputAction.BottomRotateRight,"O")}";
        return $"{K(InputAction.TopMoveLeft,"A")}/{K(InputAction.TopMoveRight,"D")}/{K(InputAction.TopSoftDrop,"S")}/{K(InputAction.TopHardDrop,"W")} · " +
               $"{K(InputAction.TopRotateLeft,"Q")}/{K(InputAction.TopRotateRight,"E")}";
    }

    public static string AreaFromProfile(string profile, bool isUpper)
    {
        // The settings file is reloaded on every call.
        InputSettings ks = InputSettings.LoadFromFile("user://input_settings.json");
        string K(string action, string fb) {
            if (ks?.KeyboardMappings!=null && ks.KeyboardMappings.TryGetValue(profile,out var d) && d!=null &&
                d.TryGetValue(action,out var v) && !string.IsNullOrEmpty(v)) return Pretty(v);
            return fb;
        }
        if (!isUpper)
            return $"{K("BottomMoveLeft","J")}/{K("BottomMoveRight","L")}/{K("BottomSoftDrop","K")}/{K("BottomHardDrop","I")} · " +
                   $"{K("BottomRotateLeft","U")}/{K("BottomRotateRight","O")}";
        return $"{K("TopMoveLeft","A")}/{K("TopMoveRight","D")}/{K("TopSoftDrop","S")}/{K("TopHardDrop","W")} · " +
               $"{K("TopRotateLeft","Q")}/{K("TopRotateRight","E")}";
    }

    /// <summary>
    /// Replaces every "Kp", so "Kp4" becomes "Num 4".
    /// </summary>
    private static string Pretty(string key) => key.Replace("Kp", "Num ");
}
